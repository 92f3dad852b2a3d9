/*
 * Builds command frames for a device and holds the replies it sends back. ItosMessage takes a
 * command code from its enum and splits it into a command byte and a sub-command byte. It writes
 * them, with a payload length, into a header and appends an XOR checksum; RawMessage then joins
 * header, payload and checksum into the bytes to send. MessageData must be set before
 * InitMessageStructure, because the length and checksum are computed from it at that moment.
 * ItosResponse derives a status, and for kernel-group replies a kernel return code, whenever Data
 * is assigned, so Command and SubCommand must be set first.
 */
using System;
using System.Text;
using fi.zenleren.EMVLumoUtil;

namespace fi.zenleren.EMVLumoDevice
{
    class ItosMessage
    {
        #region Enums
        /// <summary>
        /// Each value packs two bytes: the high byte becomes the command byte at header index 1 and
        /// the low byte the sub-command. So SCRICCPowerOn 0x3302 is sent as command 0x33,
        /// sub-command 0x02, and values sharing a high byte form one group.
        /// </summary>
        public enum MPEDCommand
        {
            GetSystemInfo = 0x0100,
            ResetPad = 0x0006,
            RestartPad = 0x0602,
            // RTC
            GetRTC = 0x3601,
            SetRTC = 0x3602,
            // BUZZER
            Beep = 0x3603,
            // LED
            LEDsControl = 0x3604,
            //LCD
            ShowStatusLine = 0x3605,
            // MISC
            PlayMelody = 0x3606,
            // FLASH
            EraseFlashPage = 0x3607,
            WriteFlashPage = 0x3608,
            // SCR
            SCREnable = 0x3301,
            SCRDisable = 0x3306,
            SCRCheckForCard = 0x3304,
            SCRICCPowerOn = 0x3302,
            SCRICCPowerOff = 0x3303,
            SCRExchangeCommandAPDU = 0x3305,
            // MCR
            MSREnable = 0x3401,
            MSRCheckForCardRead = 0x3402,
            MSRGetCardData = 0x3403,
            MSRDisable = 0x3404,
            // GUI etc.
            DisplayMessage = 0x3501,
            PlayAnimation = 0x3510,
            FuncButtonCaptionText = 0x3511,
            OpenTextWindow = 0x3505,
            SetDisplayContrast = 0x350c,
            DrawPixel = 0x350d,
            FillRectangle = 0x350b,
            DrawBitmap = 0x350e,
            SetKeyTone = 0x3507,
            AllKeysReadModeEnable = 0x3503,
            AllKeysReadModeDisable = 0x3504,
            ReadKeyStroke = 0x3502,
            GetPINData = 0x3509,
            // KERNEL API
            EMVKernelInit = 0x3701,
            EMVKernelDeinit = 0x3702,
            EMVGetVersion = 0x3703,
            EMVATRValidation = 0x3704,
            EMVLoadTermAppList = 0x3705,
            EMVGetCommonAppList = 0x3706,
            EMVInitialAppProcessing = 0x3707,
            EMVReadAppData = 0x3708,
            EMVAuthentication = 0x3709,
            EMVProcessRestrictions = 0x370A,
            EMVTerminalRisk = 0x370B,
            EMVGetAuthMethod = 0x370C,
            EMVSetAuthResult = 0x370D,
            EMVVerifyPinOffline = 0x370E,
            EMVSetBypassMode = 0x371F,
            EMVGenerateCertificate = 0x370F,
            EMVMakeTransDecision = 0x3710,
            EMVMakeDefaultDecision = 0x3711,
            EMVAuthenticateIssuer = 0x3712,
            EMVScriptProcessing = 0x3713,
            EMVUpdateTVR = 0x3714,
            EMVUpdateTSI = 0x3715,
            EMVCheckTVR = 0x3716,
            EMVCheckTSI = 0x3717,
            EMVLoadPublicKey = 0x3718,
            EMVRemovePublicKey = 0x3719,
            EMVSetDataAsBinary = 0x371A,
            EMVSetDataAsString = 0x371B,
            EMVGetDataAsBinary = 0x371C,
            EMVGetDataAsString = 0x371D,
            // KERNEL PINPAD
            EMVKeysInfo = 0x3202,
        }

        #endregion

        #region Variables

        /// <summary>
        /// Defaults to 0, which matches no member, until InitMessageStructure stores the chosen
        /// command.
        /// </summary>
        private MPEDCommand m_MPEDCmd = new MPEDCommand();
        public MPEDCommand MPEDCommandID
        {
            set { this.m_MPEDCmd = value; }
            get { return this.m_MPEDCmd; }
        }
        /// <summary>
        /// Header layout: index 0 is the fixed start byte, 1 the command byte, 2 stays zero, 3 and
        /// 4 hold the length high and low bytes, and 5 the sub-command.
        /// </summary>
        private byte[] m_MsgHeader = new byte[6] { 0x3E, 0x00, 0x00, 0x00, 0x00, 0x00 };
        private byte[] m_Message = new byte[0];
        /// <summary>
        /// Holds the single checksum byte written by InitMessageStructure.
        /// </summary>
        private byte[] m_MsgFooter = new byte[1];
        private byte m_Cmd = new byte(); 
        public byte Command
        {
            set { m_Cmd = value; }
            get { return m_Cmd; }
        }
        /// <summary>
        /// Length written into the header: payload bytes plus one for the sub-command byte, or zero
        /// for GetSystemInfo and RestartPad.
        /// </summary>
        private int m_DataLen = new int();
        private byte m_SubCmd = new byte();
        public byte SubCommand
        {
            set { m_SubCmd = value; }
            get { return m_SubCmd; }
        }
        public byte[] MessageData
        {
            // Setting data after InitMessageStructure leaves the header length and checksum
            // describing the old data, so InitMessageStructure has to run again afterwards.
            set { m_Message = value; }
            get { return m_Message; }
        }

        #endregion

        #region Definition

        //Constructor
        public ItosMessage()
        {
        }

        #region Functions

        /// <summary>
        /// Concatenates header, payload and checksum in that order, and is a complete frame only
        /// after InitMessageStructure has filled header and footer. For example, SCRICCPowerOn with
        /// no data gives 3E 33 00 00 01 02 0E.
        /// </summary>
        public byte[] RawMessage()
        {
            byte[] ret = new byte[m_MsgHeader.Length + m_Message.Length + m_MsgFooter.Length];
            Array.Copy(m_MsgHeader, 0, ret, 0, m_MsgHeader.Length);
            Array.Copy(m_Message, 0, ret, m_MsgHeader.Length, m_Message.Length);
            Array.Copy(m_MsgFooter, 0, ret, (m_MsgHeader.Length + m_Message.Length), m_MsgFooter.Length);
            return ret;
        }

        public Boolean InitMessageStructure(MPEDCommand Cmd)
        {
            bool ret = false;
            // BitConverter follows machine byte order; on a little-endian machine index 0 is the
            // low byte (sub-command) and index 1 the high byte (command), which the next lines
            // assume.
            byte[] cmdtemp = BitConverter.GetBytes((int)Cmd);
            m_MPEDCmd = Cmd;
            m_Cmd = cmdtemp[1];
            m_SubCmd = cmdtemp[0];
            m_MsgHeader[1] = cmdtemp[1];
            // The extra one counts the sub-command byte at header index 5 as data, so a 3-byte
            // payload gives length 4.
            m_DataLen = (m_Message.Length + 1);

            switch (Cmd)
            {
                case MPEDCommand.ResetPad:
                    m_MsgHeader[1] = 0x00;
                    break;

                case MPEDCommand.GetSystemInfo:
                    // The header is resized to five bytes, so this request carries no sub-command
                    // byte, and its length is zero.
                    ArrayEx.Resize(ref m_MsgHeader, 5);

                    m_DataLen = 0;
                    break;

                case MPEDCommand.RestartPad:
                    m_DataLen = 0;
                    break;

                case MPEDCommand.EraseFlashPage:
                    break;

                case MPEDCommand.EMVSetBypassMode:
                    break;
            }

            // Only the low two bytes of the length are written, high byte first, so the field
            // holds at most 65535. With length 4, index 3 gets 0x00 and index 4 gets 0x04.
            byte[] lengthBytes = BitConverter.GetBytes(m_DataLen);
            m_MsgHeader[3] = lengthBytes[1];
            m_MsgHeader[4] = lengthBytes[0];

            if (Cmd != MPEDCommand.GetSystemInfo)
            {	//Don't add subcmd if get SystemInfo
                m_MsgHeader[5] = m_SubCmd;
            }
            // Computed last because it covers the finished header and the payload.
            m_MsgFooter[0] = CalculateCheckSum();
            return ret;
        }

        /// <summary>
        /// XORs every header and payload byte together, leaving the footer out. For header 3E 33 00
        /// 00 01 02 with no payload: 3E^33=0D, ^01=0C, ^02=0E.
        /// </summary>
        private byte CalculateCheckSum()
        {
            byte ret = 0x00;

            byte[] Msg = new byte[(m_MsgHeader.Length + m_Message.Length)];
            Array.Copy(m_MsgHeader, 0, Msg, 0, m_MsgHeader.Length);
            Array.Copy(m_Message, 0, Msg, m_MsgHeader.Length, m_Message.Length);

            for (int i = 0; i < Msg.Length; i++)
            {
                ret ^= Msg[i];
            }
            return ret;
        }
        #endregion

        #endregion //Definition
    }

    /// <summary>
    /// Holds a device reply split into command, sub-command, length and data, with the status
    /// fields derived from Data when it is assigned.
    /// </summary>
    class ItosResponse
    {
        #region Variables

        private byte m_Command = new byte();
        private byte m_SubCommand = new byte();
        private int m_DataLength = new int();
        private byte[] m_Data = new byte[0];
        private Itos.ItosStatus m_Status = new Itos.ItosStatus();
        /// <summary>
        /// Stays NONE unless the reply is a successful reply in command group 0x37.
        /// </summary>
        private Itos.ItosKernelReturnCode m_KernelCode = Itos.ItosKernelReturnCode.NONE;

        public byte Command
        {
            set { m_Command = value; }
            get { return m_Command; }
        }
        public byte SubCommand
        {
            set { m_SubCommand = value; }
            get { return m_SubCommand; }
        }
        public int DataLength
        {
            set { m_DataLength = value; }
            get { return m_DataLength; }
        }
        public byte[] Data
        {
            set 
            { 
                m_Data = value;
                // Status is recomputed on every assignment and reads Command and SubCommand, so
                // those must be set before Data.
                SetStatus();
            }
            get { return m_Data; }
        }
        public Itos.ItosStatus Status
        {
            set { m_Status = value; }
            get { return m_Status; }
        }
        public Itos.ItosKernelReturnCode KernelReturnCode
        {
            get { return m_KernelCode; }
        }
        #endregion

        #region Funktions

        /// <summary>
        /// Reads the status from the first data byte, so Data must hold at least one byte; a
        /// successful 0x37 reply must hold at least five.
        /// </summary>
        private void SetStatus()
        {
            m_KernelCode = Itos.ItosKernelReturnCode.NONE;
            Status = (Itos.ItosStatus)m_Data[0];

            //Workaround Kernel StatusCodes doesn't work with real Itos toopouch
            if (Status == Itos.ItosStatus.SUCCESS && Command == 0x37)
            {
                // Bytes 3 and 4 are read as a little-endian 16-bit code, with the upper two bytes
                // zero; data[3]=0x05 and data[4]=0x00 give kernel code 5.
                byte[] temp = new byte[4];
                temp[0] = m_Data[3];
                temp[1] = m_Data[4];
                m_KernelCode = (Itos.ItosKernelReturnCode)BitConverter.ToInt32(temp, 0);
            }

            // Sub-command 0x04 in group 0x37 is EMVATRValidation; a DATA_FORMAT_ERROR from it is
            // reported as SUCCESS.
            if (Command == 0x37 && SubCommand == 0x04 && KernelReturnCode == Itos.ItosKernelReturnCode.DATA_FORMAT_ERROR)
                m_KernelCode = Itos.ItosKernelReturnCode.SUCCESS;

        }

        #endregion
    }
}
