/*
 * Builds binary command messages for a Sagem payment terminal and wraps them for sending. Every
 * InitMessageStructure overload rebuilds m_Message as an 11-byte header followed by TLV items made
 * by GetTLVTag. The header holds a two-byte command ID, the fixed bytes 00 01 00 01, a
 * message-type byte and a four-byte big-endian payload length. In the cases it handles, an
 * overload also sets m_CmdStatus to match the type byte, and every overload ends by calling
 * MakeFrame, which writes the message length into the 7-byte prefix m_Frame. RawMessage is called
 * afterwards; it joins m_Frame and m_Message and appends a two-byte CRC-CCITT. Screen texts are
 * nested inside TLV values through MakeChangeableTextsPacket and the two MakeDisplayPacket
 * methods.
 */
using System;
using System.Text;
using System.Collections;
using fi.zenleren.EMVLumoUtil;

namespace fi.zenleren.EMVLumoDevice
{
	/// <summary>
	/// Holds one message at a time: each InitMessageStructure call replaces the previous command,
	/// payload and frame length. A caller that needs two messages takes RawMessage before
	/// reinitialising, or uses two instances.
	/// </summary>
	class SagemMessage
	{
		/// <summary>
		/// Command IDs go into header bytes 0 and 1 as the low 16 bits of the value, high byte
		/// first, so every member must fit in 0x0000 to 0xFFFF.
		/// </summary>
		public enum SagemCommands : int
		{
			HTTP_Request					= 0x0001,
			GenericPrintRequest				= 0x0002,
			PrintTransactionReceipt			= 0x0003,
			PrintTransmissionReceipt		= 0x0004,
			MakeTransaction					= 0x0005,
			RequestPINBypass				= 0x0006,
			RequestMagStripe				= 0x0007,
			SendTransactions				= 0x0008,
			ReportCurrentTime				= 0x0009,
			ContinueStartUp					= 0x000A,
			RestartingTerminal				= 0x000B,
			ManualAuthorization				= 0x000C,
			AcceptRefund					= 0x000D,
			GetTerminalProperties			= 0x000E,
			CardVisualIdentification		= 0x000F,
			GetTerminalState				= 0x0010,
			RestartTerminal					= 0x0011,
			CancelTransaction				= 0x0012,
			EnableDisableMenu				= 0x0013,
			SetDefaultLanguage				= 0x0014,
			GetNumberInput					= 0x0015,
			GetAmountInput					= 0x0016,
			GetButton						= 0x0017,
			DoDisplay						= 0x0018,
			DoDisplayMenu					= 0x0019,
			DoPrint							= 0x001A,
			HotCardAction					= 0x001B,
			IsCardPresent					= 0x001C,
			SendingTransmissionData			= 0x001D,
			PrintPreviousReceipt			= 0x001E,
			PrintMerchantInfo				= 0x001F,
			MakeUpdateCheck					= 0x0020,
			ReadBonusInformation			= 0x0021,
			CreateBonusTransaction			= 0x0022,
			IdleState						= 0x0023,
			PrintPreviousPaymentReceipt		= 0x0024,
			GetPreviousPaymentParameters	= 0x0025,
			Framed_HTTP_Request				= 0x0026,
			Send_Logs						= 0x0027,

			/// <summary>
			/// The largest value the two-byte ID field can carry; it is written as FF FF.
			/// </summary>
			GetSystemInfo					= 0xFFFF
		};

		/// <summary>
		/// Seven-byte prefix sent ahead of the message. Bytes 3 to 6 hold the message length in
		/// big-endian order and stay zero until MakeFrame runs.
		/// </summary>
		private byte[] m_Frame		= new Byte[] {0x53, 0x57, 0x02, 0x00, 0x00, 0x00, 0x00};
		/// <summary>
		/// Header plus TLV payload. It starts empty and is resized to 11 bytes at the start of
		/// every InitMessageStructure call.
		/// </summary>
		private byte[] m_Message	= new Byte[] {};
		/// <summary>
		/// Receives the two CRC bytes of the last RawMessage call; on a little-endian host the low
		/// byte is at index 0.
		/// </summary>
		private byte[] m_CRC		= new Byte[2];
		/// <summary>
		/// Stays UnknownError until an InitMessageStructure case sets it to the status matching the
		/// type byte it writes: REQUEST for 0x01, RESPONSE_OK_LAST for 0x02, RESPONSE_ASYNC_OK for
		/// 0x04.
		/// </summary>
		private fi.zenleren.EMVLumoDevice.Sagem.SagemStatus m_CmdStatus = fi.zenleren.EMVLumoDevice.Sagem.SagemStatus.UnknownError;
		/// <summary>
		/// Last command passed to InitMessageStructure or set through SagemCommand. RawMessage does
		/// not read it; the ID bytes it sends come from m_Message.
		/// </summary>
		private SagemCommands m_Cmd;

		public SagemCommands SagemCommand
		{
			get {return m_Cmd;}
			// Setting the command does not rebuild the message; only InitMessageStructure writes
			// the ID into the header.
			set {m_Cmd = value;}
		}
		/// <summary>
		/// Sets/retuns the message to be sent to the Sagem terminal
		/// </summary>
		public byte[] MessageData
		{
			get {return m_Message;}
			// Replacing the message here does not call MakeFrame, so the length in m_Frame still
			// describes the previous message until an InitMessageStructure overload runs.
			set {m_Message = value;}
		}
		public fi.zenleren.EMVLumoDevice.Sagem.SagemStatus CommandStatus
		{
			// Read-only: only the InitMessageStructure cases change it.
			get {return m_CmdStatus;}
		}

		public SagemMessage()
		{
		}

		/// <summary>
		/// Returns the raw message ready to be sent to the Sagem terminal
		/// </summary>
		/// <returns></returns>
		public byte[] RawMessage()
		{
			// The result is laid out as 7 frame bytes, then the message, then 2 CRC bytes. For a
			// header-only command the message is 11 bytes, so the result is 7 + 11 + 2 = 20 bytes.
			byte[] Message = new byte[m_Frame.Length + m_Message.Length];

			Array.Copy(m_Frame, 0, Message, 0, m_Frame.Length);
			Array.Copy(m_Message, 0, Message, m_Frame.Length, m_Message.Length);

			// The CRC covers the frame prefix as well as the message, so the frame length must
			// already be correct when this runs.
			CRCTool CRC = new CRCTool();
			CRC.Init(fi.zenleren.EMVLumoUtil.CRCTool.CRCCode.CRC_CCITT);
			ushort Value = CRC.CalcCRCITT(Message);
			CRC = null;
			byte[] crcBytes = BitConverter.GetBytes(Value);
			// Two extra bytes at the end receive the CRC.
			ArrayEx.Resize(ref Message, Message.Length + 2);
			Array.Copy(crcBytes, this.m_CRC, 2);

			// BitConverter gives the CRC in host order; on a little-endian host index 1 is the
			// high byte, so the CRC goes on the wire high byte first.
			Message[Message.Length - 2] = this.m_CRC[1];
			Message[Message.Length - 1] = this.m_CRC[0];

			return Message;
		}

		/// <summary>
		/// Sets the message to be sent to the Sagem terminal for the specified command
		/// </summary>
		/// <param name="Cmd">SagemCommands.ManualAuthorization</param>
		/// <param name="AuthorizationCode">Authorizationcode given by the Processor</param>
		/// <returns>True if succesfully</returns>
		public bool InitMessageStructure(SagemCommands Cmd, string AuthorizationCode)
		{
			// Handles three commands. ManualAuthorization sends the code byte by byte as tag 4.
			// SetDefaultLanguage and DoPrint send the string as tag 0, encoded with code page
			// 28605 or ASCII.
			m_Cmd = Cmd;
			bool Result = false;

			byte[] NewTag = new byte[0];
			byte[] TempLength = new byte[0];

			// On a little-endian host, TagID[1] and TagID[0] are the high and low bytes of the
			// command's low 16 bits. For DoPrint (0x001A), bytes 0 and 1 become 00 1A.
			byte[] TagID = BitConverter.GetBytes((int) Cmd);
			// Resizing to 11 drops any payload left from an earlier call. Bytes 2 to 5 are fixed
			// at 00 01 00 01 below, byte 6 is the message type and bytes 7 to 10 are the payload
			// length.
			ArrayEx.Resize(ref m_Message, 11);
			m_Message[0] = TagID[1];
			m_Message[1] = TagID[0];
			m_Message[2] = 0x00;
			m_Message[3] = 0x01;
			m_Message[4] = 0x00;
			m_Message[5] = 0x01;

			switch (Cmd)
			{
				case SagemCommands.ManualAuthorization:
					m_Message[6] = 0x02;
					m_CmdStatus = fi.zenleren.EMVLumoDevice.Sagem.SagemStatus.RESPONSE_OK_LAST;

					// Each character is copied as one byte by its code value. Convert.ToByte
					// throws OverflowException for a character above 255, and a null code throws
					// before any tag is added.
					char[] Chars = AuthorizationCode.ToCharArray();
					byte[] TaggiAuth = new byte[Chars.Length];
					for (int i=0; i<TaggiAuth.Length; i++)
					{
						TaggiAuth[i] = System.Convert.ToByte(Chars[i]);
					}

					// Tag IDs are four bytes with the number in the last byte, so this is tag 00
					// 00 00 04.
					byte[] TagID4 = new byte[4];
					TagID4[3] = 0x04;
					NewTag = GetTLVTag(TagID4, TaggiAuth);

					ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
					Array.Copy(NewTag, 0, m_Message, 11, NewTag.Length);

					// The payload length excludes the 11-byte header. Array.Reverse turns
					// BitConverter's little-endian output big-endian before it lands in bytes 7 to
					// 10. Example: a six-character code gives a 14-byte TLV, so bytes 7 to 10 read
					// 00 00 00 0E.
					TempLength = BitConverter.GetBytes(m_Message.Length - 11);
					Array.Reverse(TempLength);
					Array.Copy(TempLength, 0, m_Message, 7, 4);
					break;

				case SagemCommands.SetDefaultLanguage:
				case SagemCommands.DoPrint:
					m_Message[6] = 0x02;
					m_CmdStatus = fi.zenleren.EMVLumoDevice.Sagem.SagemStatus.RESPONSE_OK_LAST;

					Encoding enc;
					// Code page 28605 is tried first. If the platform cannot supply it,
					// GetEncoding throws and plain ASCII is used, which turns characters outside
					// ASCII into '?'.
					try
					{
						enc = Encoding.GetEncoding(28605);
					}
					catch
					{
						enc = Encoding.ASCII;
					}
					TaggiAuth = enc.GetBytes(AuthorizationCode);
					TagID4 = new byte[4];
					// Unlike ManualAuthorization, this text goes out as tag 0.
					NewTag = GetTLVTag(TagID4, TaggiAuth);

					ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
					Array.Copy(NewTag, 0, m_Message, 11, NewTag.Length);

					TempLength = BitConverter.GetBytes(m_Message.Length - 11);
					Array.Reverse(TempLength);
					Array.Copy(TempLength, 0, m_Message, 7, 4);
					break;
			}

			// MakeFrame must run after the payload is final, because it copies m_Message.Length
			// into the frame prefix.
			MakeFrame();

			return Result;
		}

		public bool InitMessageStructure(SagemCommands Cmd, bool Accepted)
		{
			// Builds single-flag replies, sending the flag inverted as a four-byte big-endian
			// integer: Accepted true gives 00 00 00 00 and false gives 00 00 00 01. The tag number
			// depends on the command: 0 for RequestPINBypass, IsCardPresent and EnableDisableMenu;
			// 1 for CardVisualIdentification; 2 for RequestMagStripe; 3 for HotCardAction.
			m_Cmd = Cmd;
			bool Result = false;

			byte[] NewTag = new byte[0];
			byte[] TempLength = new byte[0];

			byte[] TagID = BitConverter.GetBytes((int) Cmd);
			ArrayEx.Resize(ref m_Message, 11);
			m_Message[0] = TagID[1];
			m_Message[1] = TagID[0];
			m_Message[2] = 0x00;
			m_Message[3] = 0x01;
			m_Message[4] = 0x00;
			m_Message[5] = 0x01;

			byte[] Acc1 = null;
			byte[] Acc2 = null;
			byte[] Acc3 = null;

			switch (Cmd)
			{
				case SagemCommands.RequestPINBypass:
					m_Message[6] = 0x02;
					m_CmdStatus = fi.zenleren.EMVLumoDevice.Sagem.SagemStatus.RESPONSE_OK_LAST;
					
					// ToInt32 of the negated flag gives 0 or 1, and reversing makes it 00 00 00 00
					// or 00 00 00 01.
					Acc1 = BitConverter.GetBytes(System.Convert.ToInt32(!Accepted));
					Array.Reverse(Acc1);

					byte[] TagID0 = new byte[4];
					// Example: Accepted true yields the 12-byte TLV 00 00 00 00 00 00 00 04 00 00
					// 00 00, making the whole message 23 bytes.
					NewTag = GetTLVTag(TagID0, Acc1);
					ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
					Array.Copy(NewTag, 0, m_Message, 11, NewTag.Length);
					break;
				case SagemCommands.CardVisualIdentification:
					m_Message[6] = 0x02;
					m_CmdStatus = fi.zenleren.EMVLumoDevice.Sagem.SagemStatus.RESPONSE_OK_LAST;
					
					Acc2 = BitConverter.GetBytes(System.Convert.ToInt32(!Accepted));
					Array.Reverse(Acc2);

					byte[] TagID1 = new byte[4];
					TagID1[3] = 0x01;
					NewTag = GetTLVTag(TagID1, Acc2);
					ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
					Array.Copy(NewTag, 0, m_Message, 11, NewTag.Length);
					break;
				case SagemCommands.RequestMagStripe:
					m_Message[6] = 0x02;
					m_CmdStatus = fi.zenleren.EMVLumoDevice.Sagem.SagemStatus.RESPONSE_OK_LAST;

					Acc3 = BitConverter.GetBytes(System.Convert.ToInt32(!Accepted));
					Array.Reverse(Acc3);

					byte[] TagID2 = new byte[4];
					TagID2[3] = 0x02;
					NewTag = GetTLVTag(TagID2, Acc3);
					ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
					Array.Copy(NewTag, 0, m_Message, 11, NewTag.Length);
					break;
				case SagemCommands.IsCardPresent:
					m_Message[6] = 0x02;
					m_CmdStatus = fi.zenleren.EMVLumoDevice.Sagem.SagemStatus.RESPONSE_OK_LAST;
					Acc1 = BitConverter.GetBytes(System.Convert.ToInt32(!Accepted));
					Array.Reverse(Acc1);

					byte[] TagID3 = new byte[4];
					NewTag = GetTLVTag(TagID3, Acc1);
					ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
					Array.Copy(NewTag, 0, m_Message, 11, NewTag.Length);
					break;
				case SagemCommands.EnableDisableMenu:
					m_Message[6] = 0x02;
					m_CmdStatus = fi.zenleren.EMVLumoDevice.Sagem.SagemStatus.RESPONSE_OK_LAST;
					Acc1 = BitConverter.GetBytes(System.Convert.ToInt32(!Accepted));
					Array.Reverse(Acc1);

					byte[] TagID4 = new byte[4];
					NewTag = GetTLVTag(TagID4, Acc1);
					ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
					Array.Copy(NewTag, 0, m_Message, 11, NewTag.Length);
					break;
				case SagemCommands.HotCardAction:
					m_Message[6] = 0x02;
					m_CmdStatus = fi.zenleren.EMVLumoDevice.Sagem.SagemStatus.RESPONSE_OK_LAST;
					byte[] Acc5 = BitConverter.GetBytes(System.Convert.ToInt32(!Accepted));
					Array.Reverse(Acc5);

					byte[] TagID5 = new byte[4];
					TagID5[3] = 0x03;
					NewTag = GetTLVTag(TagID5, Acc5);
					ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
					Array.Copy(NewTag, 0, m_Message, 11, NewTag.Length);
					break;
				case SagemCommands.Framed_HTTP_Request:
					// This is the only case in the file that uses message type 0x04, paired with
					// RESPONSE_ASYNC_OK. The value sent is the constant 1, not the Accepted
					// argument.
					m_Message[6] = 0x04;
					m_CmdStatus = fi.zenleren.EMVLumoDevice.Sagem.SagemStatus.RESPONSE_ASYNC_OK;
					Acc5 = BitConverter.GetBytes(1);
					Array.Reverse(Acc5);

					byte[] TagID6 = new byte[4];
					TagID6[3] = 0x05;
					NewTag = GetTLVTag(TagID6, Acc5);
					ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
					Array.Copy(NewTag, 0, m_Message, 11, NewTag.Length);
					break;
			}

			// Here the length is written after the switch, so it covers whichever case ran. With a
			// single 12-byte tag it reads 00 00 00 0C.
			TempLength = BitConverter.GetBytes(m_Message.Length - 11);
			Array.Reverse(TempLength);
			Array.Copy(TempLength, 0, m_Message, 7, 4);

			MakeFrame();

			return Result;
		}

		public bool InitMessageStructure(SagemCommands Cmd, bool Accepted, bool FullRefund)
		{
			// Only AcceptRefund is handled. Tag 0 carries the inverted Accepted flag and tag 1
			// carries FullRefund, each as four big-endian bytes.
			m_Cmd = Cmd;
			bool Result = false;

			int Pos = 0;
			byte[] NewTag = new byte[0];
			byte[] TempLength = new byte[0];

			byte[] TagID = BitConverter.GetBytes((int) Cmd);
			ArrayEx.Resize(ref m_Message, 11);
			m_Message[0] = TagID[1];
			m_Message[1] = TagID[0];
			m_Message[2] = 0x00;
			m_Message[3] = 0x01;
			m_Message[4] = 0x00;
			m_Message[5] = 0x01;

			if (Cmd == SagemCommands.AcceptRefund)
			{
				m_Message[6] = 0x02;
				m_CmdStatus = fi.zenleren.EMVLumoDevice.Sagem.SagemStatus.RESPONSE_OK_LAST;

				byte[] Acc = BitConverter.GetBytes(System.Convert.ToInt32(!Accepted));
				Array.Reverse(Acc);

				Pos = 0;
				byte[] TagID7 = new byte[4];
				NewTag = GetTLVTag(TagID7, Acc);
				ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
				Array.Copy(NewTag, 0, m_Message, 11, NewTag.Length);
				// Pos counts the payload bytes already written, so the next tag goes at 11 + Pos.
				Pos += NewTag.Length;

				// FullRefund is not negated, unlike Accepted above, so true gives 00 00 00 01.
				Acc = BitConverter.GetBytes(System.Convert.ToInt32(FullRefund));
				Array.Reverse(Acc);

				byte[] TagID8 = new byte[4];
				TagID8[3] = 0x01;
				NewTag = GetTLVTag(TagID8, Acc);
				ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
				Array.Copy(NewTag, 0, m_Message, 11 + Pos, NewTag.Length);

				// Two 12-byte tags make the payload 24 bytes, written as 00 00 00 18.
				TempLength = BitConverter.GetBytes(m_Message.Length - 11);
				Array.Reverse(TempLength);
				Array.Copy(TempLength, 0, m_Message, 7, 4);
			}
			MakeFrame();

			return Result;
		}

		public bool InitMessageStructure(SagemCommands Cmd, bool Cancelled, bool Manually, ref ChangeableTexts ct)
		{
			// Builds replies that can flag manual entry or cancellation and can carry the
			// bonus-reading screen texts. A flag is added as a tag holding 00 00 00 01 only when
			// it is true; a false flag adds nothing. RequestMagStripe uses tag 1 for manual and
			// tag 2 for cancelled. ReadBonusInformation uses tag 3 for cancelled and tag 6 for
			// manual.
			m_Cmd = Cmd;
			bool Result = false;

			int Pos = 0;
			byte[] NewTag = new byte[0];
			byte[] TempLength = new byte[0];

			byte[] TagID = BitConverter.GetBytes((int) Cmd);
			ArrayEx.Resize(ref m_Message, 11);
			m_Message[0] = TagID[1];
			m_Message[1] = TagID[0];
			m_Message[2] = 0x00;
			m_Message[3] = 0x01;
			m_Message[4] = 0x00;
			m_Message[5] = 0x01;

			byte[] value = BitConverter.GetBytes(0);
			byte[] bytes = new byte[0];
			// Here Pos is an absolute offset into m_Message, starting right after the header at
			// 11.
			Pos = m_Message.Length;

			switch (Cmd)
			{
				case SagemCommands.RequestMagStripe:
					m_Message[6] = 0x02;
					m_CmdStatus = fi.zenleren.EMVLumoDevice.Sagem.SagemStatus.RESPONSE_OK_LAST;

					if (Manually == true)
					{
						value = BitConverter.GetBytes(System.Convert.ToInt32(Manually));
						Array.Reverse(value);

						byte[] TagID01 = new byte[4];
						TagID01[3] = 0x01;
						NewTag = GetTLVTag(TagID01, value);
						ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
						Array.Copy(NewTag, 0, m_Message, Pos, NewTag.Length);
						Pos += NewTag.Length;
					}

					if (Cancelled == true)
					{
						value = BitConverter.GetBytes(System.Convert.ToInt32(Cancelled));
						Array.Reverse(value);

						byte[] TagID02 = new byte[4];
						TagID02[3] = 0x02;
						NewTag = GetTLVTag(TagID02, value);
						ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
						Array.Copy(NewTag, 0, m_Message, Pos, NewTag.Length);
						Pos += NewTag.Length;
					}

					// With TryToRead and Prepare false, only tags 0x20 to 0x22 (pre-bonus, OK and
					// NOK texts) can be produced. A null ct, or no texts, returns an empty array
					// and adds nothing.
					bytes = MakeChangeableTextsPacket(ref ct, ReadBonusState.TryToRead, false);
					if (bytes.Length > 0)
					{
						ArrayEx.Resize(ref m_Message, m_Message.Length + bytes.Length);
						Array.Copy(bytes, 0, m_Message, Pos, bytes.Length);
						Pos += bytes.Length;
					}

					// Example: Manually and Cancelled both true with no texts give two 12-byte
					// tags, so the payload length reads 00 00 00 18.
					TempLength = BitConverter.GetBytes(m_Message.Length - 11);
					Array.Reverse(TempLength);
					Array.Copy(TempLength, 0, m_Message, 7, 4);
					break;
				case SagemCommands.ReadBonusInformation:
					m_Message[6] = 0x02;
					m_CmdStatus = fi.zenleren.EMVLumoDevice.Sagem.SagemStatus.RESPONSE_OK_LAST;

					if (Cancelled == true)
					{
						value = BitConverter.GetBytes(System.Convert.ToInt32(Cancelled));
						Array.Reverse(value);

						byte[] TagID03 = new byte[4];
						TagID03[3] = 0x03;
						NewTag = GetTLVTag(TagID03, value);
						ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
						Array.Copy(NewTag, 0, m_Message, Pos, NewTag.Length);
						Pos += NewTag.Length;
					}
					if (Manually == true)
					{
						value = BitConverter.GetBytes(System.Convert.ToInt32(Manually));
						Array.Reverse(value);

						byte[] TagID04 = new byte[4];
						TagID04[3] = 0x06;
						NewTag = GetTLVTag(TagID04, value);
						ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
						Array.Copy(NewTag, 0, m_Message, Pos, NewTag.Length);
						Pos += NewTag.Length;
					}
					bytes = MakeChangeableTextsPacket(ref ct, ReadBonusState.TryToRead, false);
					if (bytes.Length > 0)
					{
						ArrayEx.Resize(ref m_Message, m_Message.Length + bytes.Length);
						Array.Copy(bytes, 0, m_Message, Pos, bytes.Length);
						Pos += bytes.Length;
					}

					TempLength = BitConverter.GetBytes(m_Message.Length - 11);
					Array.Reverse(TempLength);
					Array.Copy(TempLength, 0, m_Message, 7, 4);
					break;
			}
			MakeFrame();

			return Result;
		}

		public bool InitMessageStructure(SagemCommands Cmd, string Title, int Timeout, string Items)
		{
			// Only DoDisplayMenu is handled. Tag 0 is the title and tag 2 the item string, both
			// encoded with code page 28605 or ASCII. Tag 1 is the timeout as a four-byte
			// big-endian integer. A null Title or Items makes GetBytes throw.
			m_Cmd = Cmd;
			bool Result = false;

			int Pos = 0;
			byte[] NewTag = new byte[0];
			byte[] TempLength = new byte[0];

			byte[] TagID = BitConverter.GetBytes((int) Cmd);
			ArrayEx.Resize(ref m_Message, 11);
			m_Message[0] = TagID[1];
			m_Message[1] = TagID[0];
			m_Message[2] = 0x00;
			m_Message[3] = 0x01;
			m_Message[4] = 0x00;
			m_Message[5] = 0x01;

			switch (Cmd)
			{
				case SagemCommands.DoDisplayMenu:
					m_Message[6] = 0x02;
					m_CmdStatus = fi.zenleren.EMVLumoDevice.Sagem.SagemStatus.RESPONSE_OK_LAST;

					Pos = 0;
					Encoding enc;
					try
					{
						enc = Encoding.GetEncoding(28605);
					}
					catch
					{
						enc = Encoding.ASCII;
					}
					byte[] bytes = enc.GetBytes(Title);
					byte[] TagID05 = new byte[4];
					NewTag = GetTLVTag(TagID05, bytes);
					ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
					Array.Copy(NewTag, 0, m_Message, 11, NewTag.Length);
					Pos += NewTag.Length;

					// Example: a timeout of 30 is sent as 00 00 00 1E.
					byte[] value = BitConverter.GetBytes(Timeout);
					Array.Reverse(value);

					byte[] TagID06 = new byte[4];
					TagID06[3] = 0x01;
					NewTag = GetTLVTag(TagID06, value);
					ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
					Array.Copy(NewTag, 0, m_Message, 11 + Pos, NewTag.Length);
					Pos += NewTag.Length;

					byte[] bytes2 = enc.GetBytes(Items);
					byte[] TagID07 = new byte[4];
					TagID07[3] = 0x02;
					NewTag = GetTLVTag(TagID07, bytes2);
					ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
					Array.Copy(NewTag, 0, m_Message, 11 + Pos, NewTag.Length);

					// Example: a 4-byte title and 10 bytes of items give TLVs of 12, 12 and 18
					// bytes, so the payload length is 42 (00 00 00 2A).
					TempLength = BitConverter.GetBytes(m_Message.Length - 11);
					Array.Reverse(TempLength);
					Array.Copy(TempLength, 0, m_Message, 7, 4);
					break;
			}
			MakeFrame();

			return Result;
		}


		/// <summary>
		/// Returns a run of complete TLV items, not one wrapping tag, so callers append it straight
		/// into the payload. With ReadBonus equal to TryToRead it adds tags 0x20, 0x21 and 0x22 for
		/// PreBonusCardText, OKText and NOKText. With Prepare true it adds 0x23, 0x24 and 0x25 for
		/// PrePaycardText, WaitingWithBonusCardText and WaitingWithPaycardText. A text is skipped
		/// when it, or its row array, is null. Null Texts gives an empty array.
		/// </summary>
		private byte[] MakeChangeableTextsPacket(ref ChangeableTexts Texts, ReadBonusState ReadBonus, bool Prepare)
		{
			byte[] NewTag = new byte[0];
			int Pos = 0;

			byte[] Packet = new byte[0];
			byte[] TextTag = new byte[0];

			if (Texts == null) return NewTag;

			DisplayRow[] DispRows = null;
			if (ReadBonus == ReadBonusState.TryToRead)
			{
				if (Texts.PreBonusCardText != null)
				{
					DispRows = Texts.PreBonusCardText.GetRows();
					if (DispRows != null)
					{
						Packet = MakeDisplayPacket(Texts.PreBonusCardText.ClearScreen, ref DispRows);
						if (Packet.Length > 0)
						{
							byte[] TagID20 = new byte[4];
							TagID20[3] = 0x20;
							TextTag = GetTLVTag(TagID20, Packet);
							// NewTag grows by one TLV at a time and Pos marks where the next one
							// starts, so the tags keep the fixed order 0x20 to 0x25.
							ArrayEx.Resize(ref NewTag, NewTag.Length + TextTag.Length);
							Array.Copy(TextTag, 0, NewTag, Pos, TextTag.Length);
							Pos += TextTag.Length;
						}
					}
				}
				if (Texts.OKText != null)
				{
					DispRows = Texts.OKText.GetRows();
					if (DispRows != null)
					{
						Packet = MakeDisplayPacket(Texts.OKText.ClearScreen, ref DispRows);
						if (Packet.Length > 0)
						{
							byte[] TagID21 = new byte[4];
							TagID21[3] = 0x21;
							TextTag = GetTLVTag(TagID21, Packet);
							ArrayEx.Resize(ref NewTag, NewTag.Length + TextTag.Length);
							Array.Copy(TextTag, 0, NewTag, Pos, TextTag.Length);
							Pos += TextTag.Length;
						}
					}
				}
				if (Texts.NOKText != null)
				{
					DispRows = Texts.NOKText.GetRows();
					if (DispRows != null)
					{
						Packet = MakeDisplayPacket(Texts.NOKText.ClearScreen, ref DispRows);
						if (Packet.Length > 0)
						{
							byte[] TagID22 = new byte[4];
							TagID22[3] = 0x22;
							TextTag = GetTLVTag(TagID22, Packet);
							ArrayEx.Resize(ref NewTag, NewTag.Length + TextTag.Length);
							Array.Copy(TextTag, 0, NewTag, Pos, TextTag.Length);
							Pos += TextTag.Length;
						}
					}
				}
			}

			if (Prepare == true)
			{
				if (Texts.PrePaycardText != null)
				{
					DispRows = Texts.PrePaycardText.GetRows();
					if (DispRows != null)
					{
						Packet = MakeDisplayPacket(Texts.PrePaycardText.ClearScreen, ref DispRows);
						if (Packet.Length > 0)
						{
							byte[] TagID23 = new byte[4];
							TagID23[3] = 0x23;
							TextTag = GetTLVTag(TagID23, Packet);
							ArrayEx.Resize(ref NewTag, NewTag.Length + TextTag.Length);
							Array.Copy(TextTag, 0, NewTag, Pos, TextTag.Length);
							Pos += TextTag.Length;
						}
					}
				}
				if (Texts.WaitingWithBonusCardText != null)
				{
					DispRows = Texts.WaitingWithBonusCardText.GetRows();
					if (DispRows != null)
					{
						Packet = MakeDisplayPacket(Texts.WaitingWithBonusCardText.ClearScreen, ref DispRows);
						if (Packet.Length > 0)
						{
							byte[] TagID24 = new byte[4];
							TagID24[3] = 0x24;
							TextTag = GetTLVTag(TagID24, Packet);
							ArrayEx.Resize(ref NewTag, NewTag.Length + TextTag.Length);
							Array.Copy(TextTag, 0, NewTag, Pos, TextTag.Length);
							Pos += TextTag.Length;
						}
					}
				}
				if (Texts.WaitingWithPaycardText != null)
				{
					DispRows = Texts.WaitingWithPaycardText.GetRows();
					if (DispRows != null)
					{
						Packet = MakeDisplayPacket(Texts.WaitingWithPaycardText.ClearScreen, ref DispRows);
						if (Packet.Length > 0)
						{
							byte[] TagID25 = new byte[4];
							TagID25[3] = 0x25;
							TextTag = GetTLVTag(TagID25, Packet);
							ArrayEx.Resize(ref NewTag, NewTag.Length + TextTag.Length);
							Array.Copy(TextTag, 0, NewTag, Pos, TextTag.Length);
							Pos += TextTag.Length;
						}
					}
				}
			}
			return NewTag;
		}

		/// <summary>
		/// Encodes each row as four parts: row number byte, attribute byte, text length byte, then
		/// the text. The attribute byte is 0x10 for inverse, ORed with the row's alignment.
		/// Example: row 2, inverse, alignment 1, text "AB" gives 02 11 02 41 42. A null array gives
		/// an empty packet.
		/// </summary>
		private byte[] MakeDisplayPacket(ref DisplayRow[] Rows)
		{
			byte[] Packet = new byte[0];

			Encoding enc;
			try
			{
				enc = Encoding.GetEncoding(28605);
			}
			catch
			{
				enc = Encoding.ASCII;
			}
			int Pos = 0;
			if (Rows != null)
			{
				foreach (DisplayRow screenRow in Rows)
				{
					// Space is reserved, and Pos advanced, by character count rather than encoded
					// byte count, so each character must encode to exactly one byte.
					ArrayEx.Resize(ref Packet, Pos + (screenRow.Text.Length + 3));
					Packet[Pos] = screenRow.RowNumber;
					if (screenRow.Inverse == true)
					{
						Packet[Pos+1] = 0x10;
					}
					Packet[Pos+1] |= screenRow.Alignment;
					byte[] screenMessage = enc.GetBytes(screenRow.Text);
					// The length is cast to a single byte, so a row's encoded text must stay below
					// 256 bytes.
					Packet[Pos+2] = (byte)screenMessage.Length;
					Array.Copy(screenMessage, 0, Packet, Pos + 3, screenMessage.Length);
					Pos += screenRow.Text.Length + 3;
				}
			}
			return Packet;
		}

		/// <summary>
		/// Prefixes the row data with one flag byte and a four-byte big-endian length of the rows.
		/// BitConverter.GetBytes on a bool yields a single byte, so ClearScreen true gives 00 and
		/// false gives 01. Example: the 5-byte row packet 02 11 02 41 42 becomes 00 00 00 00 05 02
		/// 11 02 41 42 when ClearScreen is true.
		/// </summary>
		private byte[] MakeDisplayPacket(bool ClearScreen, ref DisplayRow[] Rows)
		{
			byte[] Packet = new byte[0];
			int Pos = 0;

			Packet = MakeDisplayPacket(ref Rows);
			Pos = Packet.Length;

			byte[] RowPacket = BitConverter.GetBytes(!ClearScreen);
			// Growing the one-byte bool array to Pos + 5 keeps the flag at index 0 and leaves room
			// for the length and the rows.
			ArrayEx.Resize(ref RowPacket, (Pos + 5));

			byte[] TagLen = BitConverter.GetBytes(Pos);
			Array.Reverse(TagLen);
			Array.Copy(TagLen, 0, RowPacket, 1, 4);
			
			Array.Copy(Packet, 0, RowPacket, 5, Pos);
			return RowPacket;
		}

		/// <summary>
		/// Sets the message to be sent to the Sagem terminal for the specified command
		/// </summary>
		/// <param name="Cmd">Command id DoDisplay</param>
		/// <param name="ClearScreen">Clear screen or not on display</param>
		/// <param name="Active">True = Activate operator OK button, false = deactivate operator ok button</param>
		/// <param name="Rows">Settings for each line to be displayed</param>
		/// <returns>True if succesfully, false if not</returns>
		public bool InitMessageStructure(SagemCommands Cmd, bool ClearScreen, bool Active, DisplayRow[] Rows)
		{
			// Only DoDisplay is handled. Tag 0 holds the display packet (clear flag, length,
			// rows). Tag 1 holds Active as four big-endian bytes, not inverted, so true sends 00
			// 00 00 01.
			m_Cmd = Cmd;
			bool Result = false;

			int Pos = 0;
			byte[] NewTag = new byte[0];
			byte[] TempLength = new byte[0];

			byte[] TagID = BitConverter.GetBytes((int) Cmd);
			ArrayEx.Resize(ref m_Message, 11);
			m_Message[0] = TagID[1];
			m_Message[1] = TagID[0];
			m_Message[2] = 0x00;
			m_Message[3] = 0x01;
			m_Message[4] = 0x00;
			m_Message[5] = 0x01;

			switch (Cmd)
			{
				case SagemCommands.DoDisplay:
					m_Message[6] = 0x02;
					m_CmdStatus = fi.zenleren.EMVLumoDevice.Sagem.SagemStatus.RESPONSE_OK_LAST;

					byte[] Packet = MakeDisplayPacket(ClearScreen, ref Rows);
					byte[] TagID9 = new byte[4];
					// The display packet is itself wrapped in a TLV, so a 10-byte packet becomes
					// an 18-byte tag.
					NewTag = GetTLVTag(TagID9, Packet);
					ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
					Array.Copy(NewTag, 0, m_Message, 11, NewTag.Length);
					Pos += NewTag.Length;

					byte[] Acc = BitConverter.GetBytes(System.Convert.ToInt32(Active));
					Array.Reverse(Acc);

					byte[] TagIDa = new byte[4];
					TagIDa[3] = 0x01;
					NewTag = GetTLVTag(TagIDa, Acc);
					ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
					Array.Copy(NewTag, 0, m_Message, 11 + Pos, NewTag.Length);

					TempLength = BitConverter.GetBytes(m_Message.Length - 11);
					Array.Reverse(TempLength);
					Array.Copy(TempLength, 0, m_Message, 7, 4);
					break;
			}
			MakeFrame();

			return Result;
		}


		/// <summary>
		/// Sets the message to be sent to the Sagem terminal for the specified command
		/// </summary>
		/// <param name="Cmd">SagemCommands.MakeTransaction</param>
		/// <param name="TransactionType">Transaction type</param>
		/// <param name="TransactionAmount">Amount of money</param>
		/// <param name="ArchiveID">Archive code</param>
		/// <param name="Bonus">Addition of bonus cards</param>
		/// <param name="ManualInput">Manual input or not</param>
		/// <param name="ReadBonus">Bonus card position within the bonus card barcode</param>
		/// <param name="PrepareTransaction">Terminal enabled to start transaction or not</param>
		/// <param name="DebitOnlyPurchase">Transaction not to be applicated for credit</param>
		/// <param name="ForceOnlineAuthorization">Transaction to be authorized online</param>
		/// <param name="Texts">Predefined changeable text lines to be displayed</param>
		/// <returns>True if succesfully, false if not</returns>
		public bool InitMessageStructure(SagemCommands Cmd, int TransactionType, Hashtable TransactionAmount, Hashtable AmountOther, string ArchiveID, 
			bool Bonus, bool ManualInput, ReadBonusState ReadBonus, 
			bool PrepareTransaction, bool DebitOnlyPurchase, bool ForceOnlineAuthorization, ref ChangeableTexts Texts)
		{
			// Only MakeTransaction is handled, as a request (type 0x01). Tags follow in a fixed
			// order: 0 for transaction type; tag 1 once per TransactionAmount entry; 2 for the
			// archive ID when it is non-empty; tag 0x0A once per AmountOther entry; 0x0B for
			// bonus; 0x0C for manual input; 0x0E for the read-bonus state unless DontRead; 0x0F
			// plus screen texts when preparing; then 0x10 and 0x11 for debit-only and forced
			// online authorization.
			m_Cmd = Cmd;
			bool Result = false;

			byte[] Otag = new byte[0];
			int Pos = 0;
			byte[] NewTag = new byte[0];
			byte[] TempLength = new byte[0];

			byte[] TagID = BitConverter.GetBytes((int) Cmd);
			ArrayEx.Resize(ref m_Message, 11);
			m_Message[0] = TagID[1];
			m_Message[1] = TagID[0];
			m_Message[2] = 0x00;
			m_Message[3] = 0x01;
			m_Message[4] = 0x00;
			m_Message[5] = 0x01;

			// Pos starts right after the header, so each tag is copied to an absolute offset.
			Pos = m_Message.Length;

			byte[] Amount = new byte[0];
			byte[] AccNum = new byte[0];
			byte[] AccValue = new byte[0];
			byte[] Cycle = new byte[0];
			byte[] TaggiAmount = new byte[0];

			switch (Cmd)
			{
				case SagemCommands.MakeTransaction:
					m_Message[6] = 0x01;
					m_CmdStatus = fi.zenleren.EMVLumoDevice.Sagem.SagemStatus.REQUEST;

					Cycle = BitConverter.GetBytes(TransactionType);
					Array.Reverse(Cycle);

					// Archive ID characters become bytes by code value. A character above 255
					// makes Convert.ToByte throw, and a null ArchiveID throws here.
					char[] Chars = ArchiveID.ToCharArray();
					byte[] TaggiAuth = new byte[Chars.Length];
					for (int i=0; i<TaggiAuth.Length; i++)
					{
						TaggiAuth[i] = System.Convert.ToByte(Chars[i]);
					}

					byte[] TagID21 = new byte[4];
					NewTag = GetTLVTag(TagID21, Cycle);

					ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
					Array.Copy(NewTag, 0, m_Message, Pos, NewTag.Length);
					Pos += NewTag.Length;

					// TransactionAmount must not be null, unlike AmountOther, which is checked.
					// Each entry becomes an 8-byte value, the amount first and then the key, both
					// big-endian. Keys and values must be boxed ints, or the casts throw
					// InvalidCastException. Hashtable enumeration order is not defined, so several
					// entries can go out in any order. Example: key 1 with value 1500 gives 00 00
					// 05 DC 00 00 00 01.
					foreach (DictionaryEntry entry in TransactionAmount)
					{
						Amount = BitConverter.GetBytes((int)entry.Value);
						AccNum = BitConverter.GetBytes((int)entry.Key);

						Array.Reverse(Amount);
						Array.Reverse(AccNum);

						TaggiAmount = new byte[8];

						Array.Copy(Amount, 0, TaggiAmount, 0, 4);
						Array.Copy(AccNum, 0, TaggiAmount, 4, 4);

						byte[] TagID23 = new byte[4];
						TagID23[3] = 0x01;
						NewTag = GetTLVTag(TagID23, TaggiAmount);

						ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
						Array.Copy(NewTag, 0, m_Message, Pos, NewTag.Length);
						Pos += NewTag.Length;
					}
					if (TaggiAuth.Length > 0)
					{
						byte[] TagID24 = new byte[4];
						TagID24[3] = 0x02;
						NewTag = GetTLVTag(TagID24, TaggiAuth);

						ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
						Array.Copy(NewTag, 0, m_Message, Pos, NewTag.Length);
						Pos += NewTag.Length;
					}

					if (AmountOther != null)
					{
						foreach (DictionaryEntry entry in AmountOther)
						{
							Amount = BitConverter.GetBytes((int)entry.Value);
							AccNum = BitConverter.GetBytes((int)entry.Key);

							Array.Reverse(Amount);
							Array.Reverse(AccNum);

							TaggiAmount = new byte[8];

							Array.Copy(Amount, 0, TaggiAmount, 0, 4);
							Array.Copy(AccNum, 0, TaggiAmount, 4, 4);

							byte[] TagID30 = new byte[4];
							TagID30[3] = 0x0A;
							NewTag = GetTLVTag(TagID30, TaggiAmount);

							ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
							Array.Copy(NewTag, 0, m_Message, Pos, NewTag.Length);
							Pos += NewTag.Length;
						}
					}

					// Bonus and ManualInput are sent as given (true gives 00 00 00 01) and are
					// always present, unlike the optional tags that follow.
					Otag = BitConverter.GetBytes(System.Convert.ToInt32(Bonus));
					Array.Reverse(Otag);

					byte[] TagIDb = new byte[4];
					TagIDb[3] = 0x0B;
					NewTag = GetTLVTag(TagIDb, Otag);

					ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
					Array.Copy(NewTag, 0, m_Message, Pos, NewTag.Length);
					Pos += NewTag.Length;

					Otag = BitConverter.GetBytes(System.Convert.ToInt32(ManualInput));
					Array.Reverse(Otag);

					byte[] TagIDc = new byte[4];
					TagIDc[3] = 0x0C;
					NewTag = GetTLVTag(TagIDc, Otag);

					ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
					Array.Copy(NewTag, 0, m_Message, Pos, NewTag.Length);
					Pos += NewTag.Length;

					if (ReadBonus != ReadBonusState.DontRead)
					{
						// The state is sent as the enum's integer value, four bytes big-endian.
						Otag = BitConverter.GetBytes((int) ReadBonus);
						Array.Reverse(Otag);

						byte[] TagIDe = new byte[4];
						TagIDe[3] = 0x0E;
						NewTag = GetTLVTag(TagIDe, Otag);

						ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
						Array.Copy(NewTag, 0, m_Message, Pos, NewTag.Length);
						Pos += NewTag.Length;
					}

					// Setting PrepareTransaction adds tag 0x0F holding 00 00 00 00; leaving it
					// false omits the tag and the screen texts.
					if (PrepareTransaction == true)
					{
						Otag = BitConverter.GetBytes(System.Convert.ToInt32(false));
						Array.Reverse(Otag);

						byte[] TagIDf = new byte[4];
						TagIDf[3] = 0x0F;
						NewTag = GetTLVTag(TagIDf, Otag);

						ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
						Array.Copy(NewTag, 0, m_Message, Pos, NewTag.Length);
						Pos += NewTag.Length;

						// Texts are requested with Prepare true, so tags 0x23 to 0x25 are
						// included, and 0x20 to 0x22 as well when ReadBonus is TryToRead. They sit
						// between tag 0x0F and tag 0x10.
						NewTag = MakeChangeableTextsPacket(ref Texts, ReadBonus, PrepareTransaction);
						if (NewTag.Length > 0)
						{
							ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
							Array.Copy(NewTag, 0, m_Message, Pos, NewTag.Length);
							Pos += NewTag.Length;
						}
					}
					// The debit-only and forced-online flags follow the same pattern: present with
					// value 00 00 00 00 when requested, absent otherwise.
					if (DebitOnlyPurchase == true)
					{
						Otag = BitConverter.GetBytes(System.Convert.ToInt32(false));
						Array.Reverse(Otag);

						byte[] TagID10 = new byte[4];
						TagID10[3] = 0x10;
						NewTag = GetTLVTag(TagID10, Otag);

						ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
						Array.Copy(NewTag, 0, m_Message, Pos, NewTag.Length);
						Pos += NewTag.Length;
					}
					if (ForceOnlineAuthorization == true)
					{
						Otag = BitConverter.GetBytes(System.Convert.ToInt32(false));
						Array.Reverse(Otag);

						byte[] TagID11 = new byte[4];
						TagID11[3] = 0x11;
						NewTag = GetTLVTag(TagID11, Otag);

						ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
						Array.Copy(NewTag, 0, m_Message, Pos, NewTag.Length);
						Pos += NewTag.Length;
					}

					// Written last so the length counts every optional tag appended above.
					byte[] TempLength1 = BitConverter.GetBytes(m_Message.Length - 11);
					Array.Reverse(TempLength1);
					Array.Copy(TempLength1, 0, m_Message, 7, 4);

					break;
			}
			MakeFrame();

			return Result;
		}

		/// <summary>
		/// Sets the message to be sent to the Sagem terminal for the specified command
		/// </summary>
		/// <param name="Cmd">SagemCommands.MakeTransaction</param>
		/// <param name="TransactionType">Transaction type</param>
		/// <param name="TransactionAmount">Amount of money</param>
		/// <param name="ArchiveID">Archive code</param>
		/// <param name="Bonus">Addition of bonus cards</param>
		/// <param name="ManualInput">Manual input or not</param>
		/// <param name="ReadBonus">Bonus card position within the bonus card barcode</param>
		/// <param name="PrepareTransaction">Terminal enabled to start transaction or not</param>
		/// <param name="DebitOnlyPurchase">Transaction not to be applicated for credit</param>
		/// <param name="ForceOnlineAuthorization">Transaction to be authorized online</param>
		/// <param name="ct">Predefined changeable text lines to be displayed</param>
		/// <returns>True if succesfully, false if not</returns>
		public bool InitMessageStructure(SagemCommands Cmd, int TransactionType, int TransactionAmount, int AmountOther, string ArchiveID, 
			bool Bonus, bool ManualInput, ReadBonusState ReadBonus, 
			bool PrepareTransaction, bool DebitOnlyPurchase, bool ForceOnlineAuthorization, 
			ref ChangeableTexts ct, ref Hashtable TransactionHT)
		{
			// Sends the same request as the Hashtable overload, but with one amount. Tag 1 carries
			// only the 4-byte amount, with no key, and AmountOther becomes a single tag 0x0A only
			// when it is above zero. After the flag tags it can append bonus data from
			// TransactionHT. BonusPAN goes as tag 0x16 and BonusValidity as 0x17, both ASCII
			// strings skipped when empty. BonusType goes as 0x18 and BonusAmount as 0x19, both
			// boxed ints.
			m_Cmd = Cmd;
			bool Result = false;

			byte[] Otag = new byte[0];
			// Pos starts at 11, the first byte after the header.
			int Pos = 11;
			byte[] NewTag = new byte[0];
			byte[] TempLength = new byte[0];

			byte[] TagID = BitConverter.GetBytes((int) Cmd);
			ArrayEx.Resize(ref m_Message, 11);
			m_Message[0] = TagID[1];
			m_Message[1] = TagID[0];
			m_Message[2] = 0x00;
			m_Message[3] = 0x01;
			m_Message[4] = 0x00;
			m_Message[5] = 0x01;

			switch (Cmd)
			{
				case SagemCommands.MakeTransaction:
					m_Message[6] = 0x01;
					m_CmdStatus = fi.zenleren.EMVLumoDevice.Sagem.SagemStatus.REQUEST;

					Otag = BitConverter.GetBytes(TransactionType);
					Array.Reverse(Otag);

					// Example: an amount of 2500 is sent as 00 00 09 C4 inside a 12-byte tag.
					byte[] TaggiAmount = BitConverter.GetBytes(TransactionAmount);
					Array.Reverse(TaggiAmount);

					char[] Chars = ArchiveID.ToCharArray();
					byte[] TaggiAuth = new byte[Chars.Length];
					for (int i=0; i<TaggiAuth.Length; i++)
					{
						TaggiAuth[i] = System.Convert.ToByte(Chars[i]);
					}

					byte[] TagID21 = new byte[4];
					NewTag = GetTLVTag(TagID21, Otag);
					ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
					Array.Copy(NewTag, 0, m_Message, Pos, NewTag.Length);
					Pos += NewTag.Length;

					byte[] TagID22 = new byte[4];
					TagID22[3] = 0x01;
					NewTag = GetTLVTag(TagID22, TaggiAmount);
					ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
					Array.Copy(NewTag, 0, m_Message, Pos, NewTag.Length);
					Pos += NewTag.Length;

					if (TaggiAuth.Length > 0)
					{
						byte[] TagID23 = new byte[4];
						TagID23[3] = 0x02;
						NewTag = GetTLVTag(TagID23, TaggiAuth);
						ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
						Array.Copy(NewTag, 0, m_Message, Pos, NewTag.Length);
						Pos += NewTag.Length;

					}

					// Zero or a negative AmountOther leaves tag 0x0A out.
					if(AmountOther > 0)
					{
						byte[] AmountOtherBytes = BitConverter.GetBytes(AmountOther);
						Array.Reverse(AmountOtherBytes);

						byte[] TagID30 = new byte[4];
						TagID30[3] = 0x0A;
						NewTag = GetTLVTag(TagID30, AmountOtherBytes);
						ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
						Array.Copy(NewTag, 0, m_Message, Pos, NewTag.Length);
						Pos += NewTag.Length;
					}

					Otag = BitConverter.GetBytes(System.Convert.ToInt32(Bonus));
					Array.Reverse(Otag);

					byte[] TagID24 = new byte[4];
					TagID24[3] = 0x0B;
					NewTag = GetTLVTag(TagID24, Otag);
					ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
					Array.Copy(NewTag, 0, m_Message, Pos, NewTag.Length);
					Pos += NewTag.Length;

					Otag = BitConverter.GetBytes(System.Convert.ToInt32(ManualInput));
					Array.Reverse(Otag);

					byte[] TagID25 = new byte[4];
					TagID25[3] = 0x0C;
					NewTag = GetTLVTag(TagID25, Otag);
					ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
					Array.Copy(NewTag, 0, m_Message, Pos, NewTag.Length);
					Pos += NewTag.Length;

					if (ReadBonus != ReadBonusState.DontRead)
					{
						Otag = BitConverter.GetBytes((int) ReadBonus);
						Array.Reverse(Otag);

						byte[] TagID26 = new byte[4];
						TagID26[3] = 0x0E;
						NewTag = GetTLVTag(TagID26, Otag);
						ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
						Array.Copy(NewTag, 0, m_Message, Pos, NewTag.Length);
						Pos += NewTag.Length;
					}

					// Same placement as the Hashtable overload: tag 0x0F with value 00 00 00 00,
					// then the screen texts, before the debit-only tag.
					if (PrepareTransaction == true)
					{
						Otag = BitConverter.GetBytes(System.Convert.ToInt32(false));
						Array.Reverse(Otag);

						byte[] TagID27 = new byte[4];
						TagID27[3] = 0x0F;
						NewTag = GetTLVTag(TagID27, Otag);
						ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
						Array.Copy(NewTag, 0, m_Message, Pos, NewTag.Length);
						Pos += NewTag.Length;

						NewTag = MakeChangeableTextsPacket(ref ct, ReadBonus, PrepareTransaction);
						if (NewTag.Length > 0)
						{
							ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
							Array.Copy(NewTag, 0, m_Message, Pos, NewTag.Length);
							Pos += NewTag.Length;
						}
					}
					if (DebitOnlyPurchase == true)
					{
						Otag = BitConverter.GetBytes(System.Convert.ToInt32(false));
						Array.Reverse(Otag);

						byte[] TagID28 = new byte[4];
						TagID28[3] = 0x10;
						NewTag = GetTLVTag(TagID28, Otag);
						ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
						Array.Copy(NewTag, 0, m_Message, Pos, NewTag.Length);
						Pos += NewTag.Length;
					}
					if (ForceOnlineAuthorization == true)
					{
						Otag = BitConverter.GetBytes(System.Convert.ToInt32(false));
						Array.Reverse(Otag);

						byte[] TagID29 = new byte[4];
						TagID29[3] = 0x11;
						NewTag = GetTLVTag(TagID29, Otag);
						ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
						Array.Copy(NewTag, 0, m_Message, Pos, NewTag.Length);
						Pos += NewTag.Length;
					}

					// A missing key adds nothing. A value of the wrong type makes the cast throw
					// InvalidCastException, and a null string under BonusPAN or BonusValidity
					// makes Encoding.ASCII.GetBytes throw.
					if (TransactionHT != null)
					{
						// Bonus PAN
						if (TransactionHT.ContainsKey("BonusPAN") == true)
						{
							string bonusPan = (string) TransactionHT["BonusPAN"];
							// Encoding.ASCII replaces characters outside ASCII with '?', so the
							// byte count always equals the string length.
							byte[] bonusPanBytes = Encoding.ASCII.GetBytes(bonusPan);

							if (bonusPanBytes.Length > 0)
							{
								byte[] TagIdBonusPan = new byte[4];
								TagIdBonusPan[3] = 0x16;
								NewTag = GetTLVTag(TagIdBonusPan, bonusPanBytes);
								ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
								Array.Copy(NewTag, 0, m_Message, Pos, NewTag.Length);
								Pos += NewTag.Length;
							}
						}

						// Bonus Validity
						if (TransactionHT.ContainsKey("BonusValidity") == true)
						{
							string bonusValidity = (string) TransactionHT["BonusValidity"];
							byte[] bonusValidityBytes = Encoding.ASCII.GetBytes(bonusValidity);

							if (bonusValidityBytes.Length > 0)
							{
								byte[] TagIdBonusValidity = new byte[4];
								TagIdBonusValidity[3] = 0x17;
								NewTag = GetTLVTag(TagIdBonusValidity, bonusValidityBytes);
								ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
								Array.Copy(NewTag, 0, m_Message, Pos, NewTag.Length);
								Pos += NewTag.Length;
							}
						}

						// Bonus Type
						if (TransactionHT.ContainsKey("BonusType") == true)
						{
							// The stored value is unboxed straight to int, so a value of any other
							// type under this key throws.
							byte[] bonusTypeBytes = BitConverter.GetBytes((int)TransactionHT["BonusType"]);
							Array.Reverse(bonusTypeBytes);

							byte[] TagIdBonusType = new byte[4];
							TagIdBonusType[3] = 0x18;
							NewTag = GetTLVTag(TagIdBonusType, bonusTypeBytes);
							ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
							Array.Copy(NewTag, 0, m_Message, Pos, NewTag.Length);
							Pos += NewTag.Length;
						}

						// Bonus Amount
						if (TransactionHT.ContainsKey("BonusAmount") == true)
						{
							byte[] bonusAmountBytes = BitConverter.GetBytes((int)TransactionHT["BonusAmount"]);
							Array.Reverse(bonusAmountBytes);

							byte[] TagIdBonusAmount = new byte[4];
							TagIdBonusAmount[3] = 0x19;
							NewTag = GetTLVTag(TagIdBonusAmount, bonusAmountBytes);
							ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
							Array.Copy(NewTag, 0, m_Message, Pos, NewTag.Length);
							Pos += NewTag.Length;
						}
					}

					byte[] TempLength1 = BitConverter.GetBytes(m_Message.Length - 11);
					Array.Reverse(TempLength1);
					Array.Copy(TempLength1, 0, m_Message, 7, 4);
					break;
			}
			MakeFrame();

			return Result;
		}

		/// <summary>
		/// Sets the message to be sent to the Sagem terminal for the specified command
		/// </summary>
		/// <param name="Cmd">Command ID SendTransactions or GetButton</param>
		/// <param name="parameter">Requested transactions for SendTransactions, key group for GetButton</param>
		/// <returns>True if succesfully, false if not</returns>
		public bool InitMessageStructure(SagemCommands Cmd, int parameter)
		{
			// SendTransactions sends the parameter as tag 1, and GetButton sends it as tag 0, each
			// as a four-byte big-endian integer in a request (type 0x01). Either way the payload
			// is one 12-byte TLV, so bytes 7 to 10 read 00 00 00 0C.
			m_Cmd = Cmd;
			bool Result = false;

			// Pos stays at 11 because only one tag is written.
			int Pos = 11;
			byte[] NewTag = new byte[0];
			byte[] TempLength = new byte[0];

			byte[] TagID = BitConverter.GetBytes((int) Cmd);
			ArrayEx.Resize(ref m_Message, 11);
			m_Message[0] = TagID[1];
			m_Message[1] = TagID[0];
			m_Message[2] = 0x00;
			m_Message[3] = 0x01;
			m_Message[4] = 0x00;
			m_Message[5] = 0x01;

			switch (Cmd)
			{
				case SagemCommands.SendTransactions:
					m_Message[6] = 0x01;
					m_CmdStatus = fi.zenleren.EMVLumoDevice.Sagem.SagemStatus.REQUEST;
					
					byte[] type = BitConverter.GetBytes(parameter);
					Array.Reverse(type);
					byte[] TagID31 = new byte[4];
					TagID31[3] = 0x01;
					NewTag = GetTLVTag(TagID31, type);
					ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
					Array.Copy(NewTag, 0, m_Message, Pos, NewTag.Length);

					TempLength = BitConverter.GetBytes(m_Message.Length - 11);
					Array.Reverse(TempLength);
					Array.Copy(TempLength, 0, m_Message, 7, 4);
					break;
				case SagemCommands.GetButton:
					m_Message[6] = 0x01;
					m_CmdStatus = fi.zenleren.EMVLumoDevice.Sagem.SagemStatus.REQUEST;
					
					byte[] keyGroup = BitConverter.GetBytes(parameter);
					Array.Reverse(keyGroup);

					byte[] TagID32 = new byte[4];
					NewTag = GetTLVTag(TagID32, keyGroup);
					ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
					Array.Copy(NewTag, 0, m_Message, Pos, NewTag.Length);

					TempLength = BitConverter.GetBytes(m_Message.Length - 11);
					Array.Reverse(TempLength);
					Array.Copy(TempLength, 0, m_Message, 7, 4);
					break;
			}
			MakeFrame();

			return Result;
		}

		public bool InitMessageStructure(SagemCommands Cmd, int UILine1, int UILine2, int UILine3, int UINextScreen, int UITimeout, bool Active)
		{
			// Handles GetNumberInput and GetAmountInput as requests. The five integers go out as
			// tags 0 to 4 in argument order, and Active as tag 6, each value in four big-endian
			// bytes; no tag 5 is written. Six 12-byte tags make a 72-byte payload (00 00 00 48).
			m_Cmd = Cmd;
			bool Result = false;

			int Pos = 0;
			byte[] NewTag = new byte[0];
			byte[] TempLength = new byte[0];

			byte[] TagID = BitConverter.GetBytes((int) Cmd);
			ArrayEx.Resize(ref m_Message, 11);
			m_Message[0] = TagID[1];
			m_Message[1] = TagID[0];
			m_Message[2] = 0x00;
			m_Message[3] = 0x01;
			m_Message[4] = 0x00;
			m_Message[5] = 0x01;

			switch (Cmd)
			{
				case SagemCommands.GetNumberInput:
				case SagemCommands.GetAmountInput:
					m_Message[6] = 0x01;
					m_CmdStatus = fi.zenleren.EMVLumoDevice.Sagem.SagemStatus.REQUEST;

					byte[] UI1 = BitConverter.GetBytes(UILine1);
					Array.Reverse(UI1);

					byte[] UI2 = BitConverter.GetBytes(UILine2);
					Array.Reverse(UI2);

					byte[] UI3 = BitConverter.GetBytes(UILine3);
					Array.Reverse(UI3);

					byte[] UIN = BitConverter.GetBytes(UINextScreen);
					Array.Reverse(UIN);

					byte[] UIT = BitConverter.GetBytes(UITimeout);
					Array.Reverse(UIT);

					// Here Pos counts payload bytes only, so the copies use 11 + Pos.
					Pos = 0;

					byte[] TagID33 = new byte[4];
					NewTag = GetTLVTag(TagID33, UI1);
					ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
					Array.Copy(NewTag, 0, m_Message, 11, NewTag.Length);
					Pos += NewTag.Length;

					byte[] TagID34 = new byte[4];
					TagID34[3] = 0x01;
					NewTag = GetTLVTag(TagID34, UI2);
					ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
					Array.Copy(NewTag, 0, m_Message, 11 + Pos, NewTag.Length);
					Pos += NewTag.Length;

					byte[] TagID35 = new byte[4];
					TagID35[3] = 0x02;
					NewTag = GetTLVTag(TagID35, UI3);
					ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
					Array.Copy(NewTag, 0, m_Message, 11 + Pos, NewTag.Length);
					Pos += NewTag.Length;

					byte[] TagID36 = new byte[4];
					TagID36[3] = 0x03;
					NewTag = GetTLVTag(TagID36, UIN);
					ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
					Array.Copy(NewTag, 0, m_Message, 11 + Pos, NewTag.Length);
					Pos += NewTag.Length;

					byte[] TagID37 = new byte[4];
					TagID37[3] = 0x04;
					NewTag = GetTLVTag(TagID37, UIT);
					ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
					Array.Copy(NewTag, 0, m_Message, 11 + Pos, NewTag.Length);
					Pos += NewTag.Length;

					byte[] Act = BitConverter.GetBytes(System.Convert.ToInt32(Active));
					Array.Reverse(Act);

					byte[] TagID38 = new byte[4];
					TagID38[3] = 0x06;
					NewTag = GetTLVTag(TagID38, Act);
					ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
					Array.Copy(NewTag, 0, m_Message, 11 + Pos, NewTag.Length);

					TempLength = BitConverter.GetBytes(m_Message.Length - 11);
					Array.Reverse(TempLength);
					Array.Copy(TempLength, 0, m_Message, 7, 4);
					break;
			}
			MakeFrame();

			return Result;
		}

		/// <summary>
		/// Sets the message to be sent to the Sagem terminal for the specified command
		/// </summary>
		/// <param name="Cmd">SagemCommands.Framed_HTTP_Request</param>
		/// <param name="httpResponse">HTTP response data</param>
		/// <returns>True if succesfully, false if not</returns>
		public bool InitMessageStructure(SagemCommands Cmd, byte[] httpResponse)
		{
			// Only Framed_HTTP_Request is handled. The bytes go out unchanged as tag 4 under
			// message type 0x02, whereas the bool overload sends tag 5 under type 0x04. A null
			// httpResponse makes GetTLVTag throw when it reads the length.
			m_Cmd = Cmd;
			bool Result = false;

			int Pos = 0;
			byte[] NewTag = new byte[0];
			byte[] TempLength = new byte[0];

			byte[] TagID = BitConverter.GetBytes((int) Cmd);
			ArrayEx.Resize(ref m_Message, 11);
			m_Message[0] = TagID[1];
			m_Message[1] = TagID[0];
			m_Message[2] = 0x00;
			m_Message[3] = 0x01;
			m_Message[4] = 0x00;
			m_Message[5] = 0x01;

			switch (Cmd)
			{
				case SagemCommands.Framed_HTTP_Request:
					m_Message[6] = 0x02;
					m_CmdStatus = fi.zenleren.EMVLumoDevice.Sagem.SagemStatus.RESPONSE_OK_LAST;
					Pos = 0;

					byte[] TagID40 = new byte[4];
					TagID40[3] = 0x04;
					NewTag = GetTLVTag(TagID40, httpResponse);
					ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
					Array.Copy(NewTag, 0, m_Message, 11, NewTag.Length);
					Pos += NewTag.Length;

					// Example: a 100-byte response gives a 108-byte TLV, so bytes 7 to 10 read 00
					// 00 00 6C.
					TempLength = BitConverter.GetBytes(m_Message.Length - 11);
					Array.Reverse(TempLength);
					Array.Copy(TempLength, 0, m_Message, 7, 4);
					break;
			}
			MakeFrame();

			return Result;
		}

		/// <summary>
		/// Sets the message to be sent to the Sagem terminal for the specified command
		/// </summary>
		/// <param name="Cmd">Command ID</param>
		/// <returns>True if succesfully, false if not</returns>
		public bool InitMessageStructure(SagemCommands Cmd)
		{
			// Builds header-only requests. Every case, default included, writes type 0x01, sets
			// REQUEST and writes a zero payload length. The message is therefore 11 bytes and the
			// frame length reads 00 00 00 0B.
			m_Cmd = Cmd;
			bool Result = false;
			byte[] TempLength = new byte[0];

			byte[] TagID = BitConverter.GetBytes((int) Cmd);
			ArrayEx.Resize(ref m_Message, 11);
			m_Message[0] = TagID[1];
			m_Message[1] = TagID[0];
			m_Message[2] = 0x00;
			m_Message[3] = 0x01;
			m_Message[4] = 0x00;
			m_Message[5] = 0x01;

			switch (Cmd)
			{
				case SagemCommands.RequestMagStripe:
				case SagemCommands.ReportCurrentTime:
				case SagemCommands.ContinueStartUp:
					m_Message[6] = 0x01;
					m_CmdStatus = fi.zenleren.EMVLumoDevice.Sagem.SagemStatus.REQUEST;

					TempLength = BitConverter.GetBytes(m_Message.Length - 11);
					Array.Reverse(TempLength);
					Array.Copy(TempLength, 0, m_Message, 7, 4);
					break;
				case SagemCommands.GetTerminalProperties:
					m_Message[6] = 0x01;
					m_CmdStatus = fi.zenleren.EMVLumoDevice.Sagem.SagemStatus.REQUEST;

					TempLength = BitConverter.GetBytes(m_Message.Length - 11);
					Array.Reverse(TempLength);
					Array.Copy(TempLength, 0, m_Message, 7, 4);
					break;
				case SagemCommands.GetTerminalState:
				case SagemCommands.CancelTransaction:
					m_Message[6] = 0x01;
					m_CmdStatus = fi.zenleren.EMVLumoDevice.Sagem.SagemStatus.REQUEST;

					TempLength = BitConverter.GetBytes(m_Message.Length - 11);
					Array.Reverse(TempLength);
					Array.Copy(TempLength, 0, m_Message, 7, 4);
					break;
				default:
					m_Message[6] = 0x01;
					m_CmdStatus = fi.zenleren.EMVLumoDevice.Sagem.SagemStatus.REQUEST;

					TempLength = BitConverter.GetBytes(m_Message.Length - 11);
					Array.Reverse(TempLength);
					Array.Copy(TempLength, 0, m_Message, 7, 4);
					break;
			}
			MakeFrame();

			return Result;
		}

		/// <summary>
		/// Builds a TLV item: the tag ID, then the value length as four big-endian bytes, then the
		/// value. The ID is copied at whatever length it has, and every caller in this class passes
		/// four bytes. Example: tag 00 00 00 01 with a 4-byte value gives 00 00 00 01 00 00 00 04
		/// followed by the value, 12 bytes in all. An empty value gives an 8-byte item with length
		/// zero.
		/// </summary>
		private byte[] GetTLVTag(byte[] TagID, byte[] TagValue)
		{
			byte[] NewTag = new byte[0];
			

			ArrayEx.Resize(ref NewTag, TagID.Length + 4 + TagValue.Length);
			Array.Copy(TagID, NewTag, TagID.Length);

			byte[] TagLen = BitConverter.GetBytes(TagValue.Length);
			Array.Reverse(TagLen);
			Array.Copy(TagLen, 0, NewTag, TagID.Length, 4);
			Array.Copy(TagValue, 0, NewTag, TagID.Length + 4, TagValue.Length);

			return NewTag;
		}

		/// <summary>
		/// Rebuilds the 7-byte prefix from scratch and stores m_Message.Length, header included,
		/// big-endian in bytes 3 to 6. Example: a 23-byte message gives 53 57 02 00 00 00 17.
		/// </summary>
		private void MakeFrame()
		{
			m_Frame = new Byte[] {0x53, 0x57, 0x02, 0x00, 0x00, 0x00, 0x00};

			byte[] TempLength = BitConverter.GetBytes(m_Message.Length);
			Array.Reverse(TempLength);
			Array.Copy(TempLength, 0, m_Frame, 3, 4);
		}

		/// <summary>
		/// Sets the message to be sent to the SAGEM terminal for the specified command
		/// </summary>
		/// <param name="Cmd">Command ID CreateBonusTransaction</param>
		/// <param name="PAN">PAN from bonus card if known otherwise null</param>
		/// <param name="BonusType">Bonus Type</param>
		/// <param name="BonusAmount">Points for bonus</param>
		/// <param name="BonusValidity">Bonus validity</param>
		/// <returns>True if succesfully, false if not</returns>
		public bool InitMessageStructure(SagemCommands Cmd, string PAN, int BonusType, Hashtable BonusAmount, string BonusValidity)
		{
			// Only CreateBonusTransaction is handled, as a request. Tag 0 is the PAN, always
			// present and zero-length when PAN is null. Tag 1 is the bonus type. Tag 2 appears
			// once per BonusAmount entry, amount then key as in MakeTransaction. Tag 3 is the
			// validity, sent only when BonusValidity is not empty. BonusValidity and BonusAmount
			// must not be null, since ToCharArray and foreach run on them before any check.
			m_Cmd = Cmd;
			bool Result = false;

			int Pos = 0;
			byte[] NewTag = new byte[0];
			byte[] TempLength = new byte[0];

			byte[] TagID = BitConverter.GetBytes((int) Cmd);
			ArrayEx.Resize(ref m_Message, 11);
			m_Message[0] = TagID[1];
			m_Message[1] = TagID[0];
			m_Message[2] = 0x00;
			m_Message[3] = 0x01;
			m_Message[4] = 0x00;
			m_Message[5] = 0x01;

			switch (Cmd)
			{
				case SagemCommands.CreateBonusTransaction:
					m_Message[6] = 0x01;
					m_CmdStatus = fi.zenleren.EMVLumoDevice.Sagem.SagemStatus.REQUEST;

					// PAN, empty when not known
					char[] PANbytes = (PAN ?? "").ToCharArray();
					// A null PAN becomes an empty array, so tag 0 is still sent, as eight bytes
					// with a zero length.
					byte[] TagPan = new byte[PANbytes.Length];
					for (int i = 0; i < TagPan.Length; i++)
					{
						TagPan[i] = System.Convert.ToByte(PANbytes[i]);
					}

					// BonusValidity
					char[] ValidityBytes = BonusValidity.ToCharArray();
					byte[] TagValidity = new byte[ValidityBytes.Length];
					for (int i = 0; i < TagValidity.Length; i++)
					{
						TagValidity[i] = System.Convert.ToByte(ValidityBytes[i]);
					}

					// Pos lags one tag behind: it is advanced by the previous tag's length just
					// before the next copy, so NewTag always holds the last tag written.
					Pos = 0;
					byte[] TagId = new byte[4];
					NewTag = GetTLVTag(TagId, TagPan);
					ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
					Array.Copy(NewTag, 0, m_Message, (11 + Pos), NewTag.Length);

					// BonusType
					byte[] TagType = BitConverter.GetBytes(BonusType);
					Array.Reverse(TagType);
					Pos += NewTag.Length;
					byte[] Taggi = new byte[4];
					Taggi[3] = 0x01;
					NewTag = GetTLVTag(Taggi, TagType);
					ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
					Array.Copy(NewTag, 0, m_Message, (11 + Pos), NewTag.Length);

					// BonusAmount
					foreach (DictionaryEntry entry in BonusAmount)
					{
						// Advancing at the top of each pass uses the length of the tag written
						// just before it, which is the type tag on the first pass.
						Pos += NewTag.Length;
						byte[] amount = BitConverter.GetBytes((int)entry.Value);
						byte[] AccNum = BitConverter.GetBytes((int)entry.Key);

						Array.Reverse(amount);
						Array.Reverse(AccNum);

						byte[] TaggiAmount = new byte[8];
						Array.Copy(amount, 0, TaggiAmount, 0, 4);
						Array.Copy(AccNum, 0, TaggiAmount, 4, 4);

						byte[] Taggi2 = new byte[4];
						Taggi2[3] = 0x02;
						NewTag = GetTLVTag(Taggi2, TaggiAmount);
						ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
						Array.Copy(NewTag, 0, m_Message, 11 + Pos, NewTag.Length);
					}

					// BonusValidity
					if (BonusValidity != "")
					{
						Pos += NewTag.Length;
						byte[] TagId2 = new byte[4];
						TagId2[3] = 0x03;
						NewTag = GetTLVTag(TagId2, TagValidity);
						ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
						Array.Copy(NewTag, 0, m_Message, 11 + Pos, NewTag.Length);
					}

					// The length uses m_Message.Length rather than Pos, so it matches whichever
					// optional tags were added.
					TempLength = BitConverter.GetBytes(m_Message.Length - 11);
					Array.Reverse(TempLength);
					Array.Copy(TempLength, 0, m_Message, 7, 4);
					break;
			}
			MakeFrame();

			return Result;
		}

		/// <summary>
		/// Sets the message to be sent to the SAGEM terminal for the specified command
		/// </summary>
		/// <param name="Cmd">Command id CreateBonusTransaction</param>
		/// <param name="TransactionType">The current transaction type</param>
		/// <param name="ManualEntry">If one of the compound transactions was entered manually or not</param>
		/// <param name="ArchiveCode">Archive code of the original payment transaction</param>
		/// <param name="PAN">PAN number of the bonus card if known otherwise null</param>
		/// <param name="BonusType">Type of the bonus</param>
		/// <param name="BonusAmount">Bonus points for the bonus</param>
		/// <param name="BonusValidity">Bonus validity</param>
		/// <returns>True if succesfully, false if not</returns>

		public bool InitMessageStructure(SagemCommands Cmd, int TransactionType, int ManualEntry, string ArchiveCode, string PAN, int BonusType, int BonusAmount, string BonusValidity)
		{
			// Single-amount form of the bonus request. Tags go out in this order: 0 for PAN, 1 for
			// bonus type, 2 for bonus amount, 3 for validity when not empty, 6 for archive code
			// when not empty, 7 for transaction type and 8 for manual entry. ManualEntry is sent
			// as the integer given, not converted from a bool. BonusValidity and ArchiveCode must
			// not be null, because ToCharArray runs on both.
			m_Cmd = Cmd;
			bool Result = false;

			int Pos = 0;
			byte[] NewTag = new byte[0];
			byte[] TempLength = new byte[0];

			byte[] TagID = BitConverter.GetBytes((int) Cmd);
			ArrayEx.Resize(ref m_Message, 11);
			m_Message[0] = TagID[1];
			m_Message[1] = TagID[0];
			m_Message[2] = 0x00;
			m_Message[3] = 0x01;
			m_Message[4] = 0x00;
			m_Message[5] = 0x01;

			switch (Cmd)
			{
				case SagemCommands.CreateBonusTransaction:
					m_Message[6] = 0x01;
					m_CmdStatus = fi.zenleren.EMVLumoDevice.Sagem.SagemStatus.REQUEST;

					// PAN, empty when not known
					char[] PANbytes = (PAN ?? "").ToCharArray();
					byte[] TagPan = new byte[PANbytes.Length];
					for (int i = 0; i < TagPan.Length; i++)
					{
						TagPan[i] = System.Convert.ToByte(PANbytes[i]);
					}

					// BonusValidity
					char[] ValidityBytes = BonusValidity.ToCharArray();
					byte[] TagValidity = new byte[ValidityBytes.Length];
					for (int i = 0; i < TagValidity.Length; i++)
					{
						TagValidity[i] = System.Convert.ToByte(ValidityBytes[i]);
					}

					//ArcvhiveCode
					char[] ArchiveCodeBytes = ArchiveCode.ToCharArray();
					byte[] TagArchiveCode = new byte[ArchiveCodeBytes.Length];
					for (int i = 0; i < TagArchiveCode.Length; i++)
					{
						TagArchiveCode[i] = System.Convert.ToByte(ArchiveCodeBytes[i]);
					}

					Pos = 0;
					byte[] TagId = new byte[4];
					NewTag = GetTLVTag(TagId, TagPan);
					ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
					Array.Copy(NewTag, 0, m_Message, 11 + Pos, NewTag.Length);

					// Bonus type
					byte[] TagType = BitConverter.GetBytes(BonusType);
					Array.Reverse(TagType);
					Pos += NewTag.Length;
					byte[] Taggi = new byte[4];
					Taggi[3] = 0x01;
					NewTag = GetTLVTag(Taggi, TagType);
					ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
					Array.Copy(NewTag, 0, m_Message, 11 + Pos, NewTag.Length);

					// BonusAmount
					byte[] TagAmount = BitConverter.GetBytes(BonusAmount);
					Array.Reverse(TagAmount);
					Pos += NewTag.Length;
					byte[] Taggi2 = new byte[4];
					Taggi2[3] = 0x02;
					NewTag = GetTLVTag(Taggi2, TagAmount);
					ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
					Array.Copy(NewTag, 0, m_Message, 11 + Pos, NewTag.Length);

					// BonusValidity
					if (BonusValidity != "")
					{
						Pos += NewTag.Length;
						byte[] Taggi3 = new byte[4];
						Taggi3[3] = 0x03;
						NewTag = GetTLVTag(Taggi3, TagValidity);
						ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
						Array.Copy(NewTag, 0, m_Message, 11 + Pos, NewTag.Length);
					}

					// ArchiveCode
					if (ArchiveCode != "")
					{
						// Pos is advanced by whichever tag was written last, so skipping the
						// validity tag still places the archive code right after the amount tag.
						Pos += NewTag.Length;
						byte[] Taggi6 = new byte[4];
						Taggi6[3] = 0x06;
						NewTag = GetTLVTag(Taggi6, TagArchiveCode);
						ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
						Array.Copy(NewTag, 0, m_Message, 11 + Pos, NewTag.Length);
					}

					// TransactionType
					byte[] TransType = BitConverter.GetBytes(TransactionType);
					Array.Reverse(TransType);
					Pos += NewTag.Length;
					byte[] Taggi7 = new byte[4];
					Taggi7[3] = 0x07;
					NewTag = GetTLVTag(Taggi7, TransType);
					ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
					Array.Copy(NewTag, 0, m_Message, 11 + Pos, NewTag.Length);
					

					// ManualEntry
					byte[] Entry = BitConverter.GetBytes(ManualEntry);
					Array.Reverse(Entry);
					Pos += NewTag.Length;
					byte[] Taggi8 = new byte[4];
					Taggi8[3] = 0x08;
					NewTag = GetTLVTag(Taggi8, Entry);
					ArrayEx.Resize(ref m_Message, m_Message.Length + NewTag.Length);
					Array.Copy(NewTag, 0, m_Message, 11 + Pos, NewTag.Length);

					// Example: a 16-digit PAN with empty validity and archive code gives TLVs of
					// 24, 12, 12, 12 and 12 bytes, a 72-byte payload (00 00 00 48).
					TempLength = BitConverter.GetBytes(m_Message.Length - 11);
					Array.Reverse(TempLength);
					Array.Copy(TempLength, 0, m_Message, 7, 4);
					break;
			}
			MakeFrame();

			return Result;
		}
	}
}
