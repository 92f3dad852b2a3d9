using System;

namespace Maestro.CashRegister.PointProtocol.PointProtocol
{
    /// <summary>
    /// Terminal report of the current transaction phase and result. Each field sits at a fixed byte
    /// offset in InternalData and is read or written through the base class helpers.
    /// </summary>
    internal class TransactionStatusMessage : TransactionMessage
    {
        #region TransactionStatusMessage Data Offsets & Sizes

        // Byte array data offset and size for fields in Point data:
        // Transaction phase
        private const int TransactionPhaseOffset = 1;
        private const int TransactionPhaseSize = 1;
        // Result code
        private const int ResultCodeOffset = TransactionPhaseOffset + TransactionPhaseSize;
        private const int ResultCodeSize = 4;
        // Extra info or error message
        private const int ExtraInfoOffset = ResultCodeOffset + ResultCodeSize;
        private const int ExtraInfoSize = 20;
        // Extra info 2
        private const int ExtraInfo2Offset = ExtraInfoOffset + ExtraInfoSize;
        private const int ExtraInfo2Size = 4;
        /// <summary>
        /// The offsets work out as phase 1, result code 2, extra info 6, extra info 2 at 26 and RFU
        /// at 30, so the fields end at byte 32.
        /// </summary>
        private const int RFUOffset = ExtraInfo2Offset + ExtraInfo2Size;
        private const int RFUSize = 2;
        // Transaction status data size
        private const int TransactionStatusSize = RFUOffset + RFUSize;

        // Transaction status message id
        private const string TransactionStatusMessageMessageId = "2";
        #endregion // TransactionStatusMessage Data Offsets & Sizes

        internal enum TransactionPhaseType : byte
        {
            // Transaction is waiting for card insertion or swipe
            WaitingCard = 0x30,
            // Chip card is inserted and power is switched on
            ChipCardInserted = 0x31,
            // Waiting for magnetic stripe reading
            WaitingMagStripe = 0x32,
            // Magnetic stripe reading is ready
            MagStripeReady = 0x33,
            // Magnetic stripe card number is manually entered
            ManuallyEnteredCardNumber = 0x34,
            // Language selection
            LanguageSelection = 0x35,
            // Application selection
            ApplicationSelection = 0x36,
            // Reading of PIN code entered on PinPad unit
            PINEntry = 0x37,
            // Communication with acquirer
            Authorization = 0x38,
            // Contactless card is read
            ContactlessCardRead = 0x39,
            // Transaction initialization
            TransactionInitialization = 0x41,
            // Transaction preparation.
            TransactionPreparation = 0x42,
            // Data authentication phase
            DataAuthentication = 0x43,
            // Waiting for Customer Acceptance Question (React to a DisplayQuestion message)
            QuestionAcceptance = 0x51,
            // Transaction is ready to be proceeded (i.e. Start of completion or handling of abnormal situation)
            TransactionReady = 0x52
        };

        #region Properties
        internal TransactionPhaseType TransactionPhase
        {
            // The cast does not check the byte, so a phase value missing from the enum comes back
            // as an unnamed TransactionPhaseType instead of failing.
            get { return (TransactionPhaseType)InternalData[TransactionPhaseOffset]; }
            set
            {
                InsertData(new[] { (byte)value }, TransactionPhaseOffset, TransactionPhaseSize);
            }
        }
        internal string ResultCode
        {
            get { return GetString(ResultCodeOffset, ResultCodeSize); }
            set { InsertString(value, ResultCodeOffset, ResultCodeSize); }
        }
        /// <summary>
        /// The four Is... properties look only at the first character of ResultCode: '0'
        /// informational, '1' interrupted, '2' suspended, '9' declined. Any other first character,
        /// or a code shorter than two characters, makes all four false.
        /// </summary>
        internal bool IsInformational
        {
            get
            {
                string resultCode = ResultCode;
                return (resultCode.Length > 1 && resultCode[0] == '0');
            }
        }
        internal bool IsInterrupted
        {
            get
            {
                string resultCode = ResultCode;
                return (resultCode.Length > 1 && resultCode[0] == '1');
            }
        }
        internal bool IsSuspended
        {
            get
            {
                string resultCode = ResultCode;
                return (resultCode.Length > 1 && resultCode[0] == '2');
            }
        }
        internal bool IsAuthorisationDeclined
        {
            get
            {
                string resultCode = ResultCode;
                return (resultCode.Length > 1 && resultCode[0] == '9');
            }
        }
        internal string ExtraInfo
        {
            get { return GetString(ExtraInfoOffset, ExtraInfoSize); }
            set { InsertString(value, ExtraInfoOffset, ExtraInfoSize); }
        }
        internal string ExtraInfo2
        {
            get { return GetString(ExtraInfo2Offset, ExtraInfo2Size); }
            set { InsertString(value, ExtraInfo2Offset, ExtraInfo2Size); }
        }
        private string RFU
        {
            get { return GetString(RFUOffset, RFUSize); }
            set { InsertString(value, RFUOffset, RFUSize); }
        }

        #endregion // Properties

        /// <summary>
        /// Private, so instances come only from CreateMessage, which checks the input length first.
        /// </summary>
        private TransactionStatusMessage()
        {
        }

        internal static TransactionStatusMessage CreateMessage(byte[] dataBuffer, int length)
        {
            // A null buffer, a buffer shorter than length and any length other than 35 are all
            // refused with ArgumentException.
            if (dataBuffer == null || dataBuffer.Length < length || length != 35)
            {
                throw new ArgumentException();
            }
            TransactionStatusMessage transactionStatus = new TransactionStatusMessage();
            if(transactionStatus.AddData(dataBuffer, length))
            {
                throw new ArgumentException();
            }
            return transactionStatus;
        }
        protected override void VerifyMessageContent()
        {
            // This is an ordinal string comparison, so any message ID other than "2" is refused.
            if (TransactionStatusMessageMessageId != MessageID)
            {
                throw new ArgumentException();
            }
        }
    }
}
