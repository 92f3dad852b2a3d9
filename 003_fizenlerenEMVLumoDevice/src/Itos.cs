/*
 * Talks to a card terminal over one of three transports: a NetworkStream, a raw Winsock socket
 * handle, or a SerialPort. Each request is packed into an ItosMessage and the framed reply is
 * awaited. Every public command builds a small byte payload, assigns it as MessageData, picks an
 * MPEDCommand and ends in SendCommand. SendCommand writes the raw message and reads a reply whose
 * header starts with '>' and carries a status byte and a two-byte length. When that read succeeds,
 * ParseReply copies the payload into instance fields such as m_ATR, m_APDU, m_TagString or
 * m_CommonAppList, which callers read through properties after the call returns. Failures come
 * back as ItosStatus values and are also raised through the HasErrorMessage event.
 */
using System;
using System.IO;
using System.Text;
using System.IO.Ports; 
using System.Collections;
using System.Net.Sockets;
using System.Management;
using System.Threading;
using System.Runtime.InteropServices;
using fi.zenleren.EMVLumoUtil;
using fi.zenleren.EMVLumoErrors;

namespace fi.zenleren.EMVLumoDevice
{
	/// <summary>
	/// Results live in instance fields that the properties expose, and a method fills them only
	/// after its reply has been read in full, so callers read them right after the call that
	/// produced them.
	/// </summary>
	public class Itos
	{
		/// <summary>
		/// Library for the three DllImport entry points at the end of the class; they are reached
		/// only when BtSocket holds a non-zero handle.
		/// </summary>
		private const String WINSOCK_DLL = "Ws2_32.dll";

		#region Messages found in AppSpecification 
		/// <summary>
		/// GetControlCharStr turns these values into one-character strings that are mixed into
		/// DisplayMessage text; ClearDisplay, for example, becomes the char with code 1.
		/// </summary>
		public enum DisplayMessageControlChars : int
		{
			ClearDisplay = 1,
			MoveCursor = 2,
			MoveCursorBack = 3,
			MoveCursorForward = 4,
			ClearLineToEnd = 6,
			Backspace = 8,
			NextLine = 10,
			MoveToBeginning = 13,
			TurnOnInverse = 11,
			TurnOffInverse = 12,
			// The names 002 uses for these values.
			EnableMessageDisplaying = 14, ITOS_FORMAT_POSITION_4th_ROW = 15, ITOS_FORMAT_SELECT_FONT = 16, ITOS_FORMAT_ADD_EMPTY_CHAR = 17
		}

		/// <summary>
		/// The reply's kernel code is stored in m_EMV_RC, and ParseReply sorts it into quiet codes,
		/// codes reported by name, and codes reported with a hex dump. Alias names share the value
		/// of the name assigned to them, so a switch over this enum can list only one name per
		/// value; the values from 100 upward have no base name here.
		/// </summary>
		public enum ItosKernelReturnCode : int
		{
			ONLINE_FAILED_DEFAULT_PROCESSING = -2,
			NONE = -1,
			SUCCESS = 0,
			LIST_AVAILABLE = 1,
			APPLICATION_AVAILABLE = 2,
			NO_COMMON_APPLICATION = 3,
			EASY_ENTRY_APP = 4,
			AMOUNT_NEEDED = 5,
			RESULT_NEEDED = 6,       
			AUTH_COMPLETED = 7,
			AUTH_NOT_DONE = 8,
			OFFLINE_PIN_PLAIN = 9,
			ONLINE_PIN = 10,
			OFFLINE_PIN_CIPHERED = 11,
			BLOCKED_APPLICATION = 12, 
			TRANSACTION_ONLINE = 13,
			TRANSACTION_APPROVED = 14,
			TRANSACTION_DENIED = 15,
			CDA_FAILED = 16,
			INVALID_PIN = 17,
			INVALID_PIN_LAST_ATTEMPT = 18,
			FAILURE = 50,       //  0x32 00110010	Main failure.[OFF/RC module didn't read the card]
			NO_DATA_FOUND = 51, //  0x33 00110011	Tag does not exist.
			SYSTEM_ERROR = 52,  //  0x34 00110100	Internal error e.g.: File read error, Code validation...
			DATA_FORMAT_ERROR = 53,	//  0x35 00110101	Problem with the data format, ex: Empty/Invalid data...
			INVALID_ATR = 54,		// 0x36 00110110
			ABORT_TRANSACTION = 55,	//  0x37 00110111	Transaction aborted due to incident
			APPLICATION_NOT_FOUND = 56,	// 0x38 00111000	Application not found in the list
			INVALID_APPLICATION = 57,// 0x39 00111001	Invalid application, Can not select, Restictions...
			ERROR_IN_APPLICATION = 58,// 0x3a 00111010	Error in the application (no begin or bad structure)
			CARD_BLOCKED = 59,		// 0x3b 00111011
			NO_SCRIPT_LOADED = 60,	// 0x3c 00111100	No script to execute based on the script type supplied
			NO_SCRIPT_LOADED_61 = 61,// 0x3d 00111101
			INVALID_TAG = 62,		// 0x3e 00111110
			INVALID_LENGTH = 63,	// 0x3f 00111111
			INVALID_HASH = 64,		// 0x40 01000000
			INVALID_KEY = 65,		// 0x41 01000001
			NO_MORE_KEYS = 66,		// 0x42 01000010
			EMV_ERROR_AC_PROCESS = 67,//  0x43 01000011
			EMV_ERROR_AC_DENIED = 68,//  0x44 01000100
			NO_CURRENT_METHOD = 69,	//  0x45 01000101
			RESULT_ALREADY_LOADED = 70,//0x46 01000110	Step not executed, result sent before getting amount
			INVALID_REMAINDER = 80,//  0x50 01010000
			INVALID_HEADER = 81,	//  0x51 01010001
			INVALID_FOOTER = 82,	//  0x52 01010010
			INVALID_FORMAT = 83,	//  0x53 01010011
			INVALID_CERTIFICATE = 84,// 0x54 01010100   format with no error
			INVALID_SIGNATURE = 85,	// 0x55 01010101   signature with no error
			// The names 002 uses for these values.
			Normal = SUCCESS, EMVKernel_Success = SUCCESS, NO_ERROR = SUCCESS, RC_OK = SUCCESS, RC_NOT_SET = NONE,
			Approved = TRANSACTION_APPROVED, Declined = TRANSACTION_DENIED, GoOnline = TRANSACTION_ONLINE,
			EMVKernel_Prompt_For_PIN = OFFLINE_PIN_PLAIN, EMVKernel_Prompt_For_Enciphered_PIN = OFFLINE_PIN_CIPHERED,
			EMVKernel_Offline_Request_Online = INVALID_PIN, EMVKernel_Offline_Request_Online_PIN_OK = INVALID_PIN_LAST_ATTEMPT,
			EMVKernel_Online_Approved = AUTH_COMPLETED, RC_CARD_BLOCKED = CARD_BLOCKED, CardBlockedTryLater = CARD_BLOCKED,
			RC_APPLICATION_BLOCKED = BLOCKED_APPLICATION, AIDMissmatch = APPLICATION_NOT_FOUND, ExternalApplicationError = ABORT_TRANSACTION,
			AID2Card = 100, LuhnNotOk = 101, Error = 102, ExternalAMError = 103, EndApplication = 104, ExternalCommunicationError = 105,
			ExternalApplicationErrorNoDataFromRestarting = 106, ReadApplicationData = 107, SDAFailedReadCAPublicKeyNotFound = 108,
			EMVKernel_CVM_NONE = 109, EMVKernel_Dual_Error_End_Application = 110, EMVKernel_PIN_Verification_Not_Supported = 111,
			EMVKernel_Waiting_Card_Setting_Selected_AID = 112, RC_KERNEL_BUSY = 113, RC_RESET_TIMEOUT = 114, RC_NO_CONTACTLESS_HARDWARE = 115,
			RC_NOT_SUPPORTED = 116, RC_IO_ERROR = 117, RC_RESET_FAILED = 118, RC_PARAMETER_ERROR = 119, RC_INTERNAL_ERROR = 120,
			RC_REMOVE_CARD_FAILED = 121
		}
		#endregion

		/// <summary>
		/// One entry of CommonApplicationsList as filled by ParseReply: AID as uppercase hex
		/// digits, PreferredName as one char per reply byte, and Selected true only on the first
		/// entry.
		/// </summary>
		public struct CommonApplication
		{
			public bool ConfirmationRequired;
			public string AID;
			public string PreferredName;
			public bool Selected;
		}

		/// <summary>
		/// One record of EMVKeysInfo: RID as ten uppercase hex digits built from five reply bytes,
		/// followed by the two single bytes that come after them in the reply.
		/// </summary>
		public struct EMVKeyInfo
		{
			public string RID;
			public byte CAPKindex;
			public byte CAPKModLength;
		}

		#region EMV tag constants

		/// <summary>
		/// Tags are sent as the low two bytes of the int in host byte order (see EMVSetTagData and
		/// EMVGetTagData), so every value must fit in 16 bits; on a little-endian host 0x9F02 goes
		/// out as 02 9F.
		/// </summary>
		public enum EMVTag : int
		{
			TAG_TRACK2_DAT = 0x57,
			TAG_PAN = 0x5A,
			TAG_CDOL_1 = 0x8C,
			TAG_CDOL_2 = 0x8D,
			TAG_CVM_LIST = 0x8E,
			TAG_TDOL = 0x97,
			TAG_ISSUER_PK_CERTIFICATE = 0x90,
			TAG_SIGNED_STA_APP_DAT = 0x93,
			TAG_ISSUER_PK_REMAINDER = 0x92,
			TAG_CA_PK_INDEX = 0x8F,
			TAG_CARDHOLDER_NAME = 0x5F20,
			TAG_SERVICE_CODE = 0x5F30,
			TAG_CARDHOLDER_NAME_EXTEN = 0x9F0B,
			TAG_EXPIRY_DATE = 0x5F24,
			TAG_EFFECTIVE_DATE = 0x5F25,
			TAG_ISSUER_COUNTRY_CODE = 0x5F28,
			TAG_ISSUER_COUNTRY_CODE_A2 = 0x5F55,
			TAG_ISSUER_COUNTRY_CODE_A3 = 0x5F56,
			TAG_PAN_SEQUENCE_NUMBER = 0x5F34,
			TAG_APP_DISCRETION_DAT = 0x9F05,
			TAG_APP_USAGE_CONTROL = 0x9F07,
			TAG_ICC_APP_VERSION_NUMBER = 0x9F08,
			TAG_ISSUER_ACTION_DEFAULT = 0x9F0D,
			TAG_ISSUER_ACTION_DENIAL = 0x9F0E,
			TAG_ISSUER_ACTION_ONLINE = 0x9F0F,
			TAG_APPL_REF_CURRENCY = 0x9F3B,
			TAG_APPL_CURRENCY_CODE = 0x9F42,
			TAG_APPL_REF_CURRENCY_EXP = 0x9F43,
			TAG_APPL_CURRENCY_EXP = 0x9F44,
			TAG_ICC_PK_CERTIFICATE = 0x9F46,
			TAG_ICC_PIN_PK_CERTIFICATE = 0x9F2D,
			TAG_ICC_PK_EXP = 0x9F47,
			TAG_ICC_PIN_PK_EXP = 0x9F2E,
			TAG_ICC_PK_REMAINDER = 0x9F48,
			TAG_ICC_PIN_PK_REMAINDER = 0x9F2F,
			TAG_STA_DAT_AUTH_TAG_LIST = 0x9F4A,
			TAG_DDOL = 0x9F49,
			TAG_ISSUER_PK_EXP = 0x9F32,
			TAG_LOW_CONSEC_OFFLINE_LIMIT = 0x9F14,
			TAG_UPP_CONSEC_OFFLINE_LIMIT = 0x9F23,
			TAG_TRACK2_DISCRETION_DAT = 0x9F20,
			TAG_TRACK1_DISCRETION_DAT = 0x9F1F,
			TAG_UNPREDICTABLE_NUMBER = 0x9F37,
			TAG_ACQUIRER_IDENTIFIER = 0x9F01,
			TAG_ADD_TERM_CAPABILITIES = 0x9F40,
			TAG_AMOUNT_AUTHORISED_BINARY = 0x81,
			TAG_AMOUNT_AUTHORISED_NUM = 0x9F02,
			TAG_AMOUNT_OTHER_BINARY = 0x9F04,
			TAG_AMOUNT_OTHER_NUM = 0x9F03,
			TAG_AMOUNT_REF_CURR = 0x9F3A,
			TAG_APP_CRYPTOGRAM = 0x9F26,
			TAG_AFL = 0x94,
			TAG_ICC_AID = 0x4F,
			TAG_TERM_AID = 0x9F06,
			TAG_AIP = 0x82,
			TAG_APP_LABEL = 0x50,
			TAG_APP_PREFERRED_NAME = 0x9F12,
			TAG_APP_PRIORITY_INDICATOR = 0x87,
			TAG_ATC = 0x9F36,
			TAG_APP_VERSION_NUMBER = 0x9F09,
			TAG_AUTH_CODE = 0x89,
			TAG_AUTH_RESP_CODE = 0x8A,
			TAG_CH_VERIF_METHOD_RESULT = 0x9F34,
			TAG_CA_PUBLIC_KEY_INDEX = 0x9F22,
			TAG_CRYPT_INFO_DATA = 0x9F27,
			TAG_DAT_AUTH_CODE = 0x9F45,
			TAG_ICC_DYN_NUMBER = 0x9F4C,
			TAG_SERIAL_NUMBER = 0x9F1E,
			TAG_ISSUER_APP_DAT = 0x9F10,
			TAG_ISSUER_AUTH_DAT = 0x91,
			TAG_ISSUER_CODE_INDEX = 0x9F11,
			TAG_LANGUAGE_PREFERENCE = 0x5F2D,
			TAG_LATC = 0x9F13,
			TAG_MERCHANT_CATEGORY_CODE = 0x9F15,
			TAG_MERCHANT_IDENTIFIER = 0x9F16,
			TAG_PIN_TRY_COUNTER = 0x9F17,
			TAG_POS_ENTRY_MODE = 0x9F39,
			TAG_PDOL = 0x9F38,
			TAG_TERMINAL_CAPABILITIES = 0x9F33,
			TAG_TERMINAL_COUNTRY_CODE = 0x9F1A,
			TAG_TERMINAL_FLOOR_LIMIT = 0x9F1B,
			TAG_TERMINAL_ID = 0x9F1C,
			TAG_TERMINAL_RISK_DAT = 0x9F1D,
			TAG_TERMINAL_TYPE = 0x9F35,
			TAG_TVR = 0x95,
			TAG_TRANSACTION_CURR_CODE = 0x5F2A,
			TAG_TRANSACTION_CURR_EXP = 0x5F36,
			TAG_TRANSACTION_DATE = 0x9A,
			TAG_TRANSACTION_REF_CURR_CODE = 0x9F3C,
			TAG_TRANSACTION_REF_CURR_EXP = 0x9F3D,
			TAG_TRANSACTION_SEQ_COUNTER = 0x9F41,
			TAG_TSI = 0x9B,
			TAG_TRANSACTION_TIME = 0x9F21,
			TAG_TRANSACTION_TYPE = 0x9C,
			TAG_SIGNED_DYN_APP_DAT = 0x9F4B,
			TAG_TC_HASH_VALUE = 0x98,
			TAG_ACCOUNT_TYPE = 0x5F37,
			TAG_BANK_IDENTIFIER_CODE = 0x5F54,
			TAG_IBAN = 0x5F53,
			TAG_ISSUER_IDENTIFICATION_NUMBER = 0x42,
			TAG_ISSUER_URL = 0x5F50,
			TAG_LOG_ENTRY = 0x9F4D,
			TAG_TRANSACTION_CATEGORY_CODE = 0x9F53,

			/* Non EMV Tags */
			TAG_NON_EMV_RISK_AMOUNT = 0xDF02,
			TAG_NON_EMV_TERM_ACTION_DEFAULT = 0xDF03,
			TAG_NON_EMV_TERM_ACTION_DENIAL = 0xDF04,
			TAG_NON_EMV_TERM_ACTION_ONLINE = 0xDF05,
			TAG_NON_EMV_THRESHOLD_VALUE = 0xDF07,
			TAG_NON_EMV_TARGET_PERCENTAGE = 0xDF08,
			TAG_NON_EMV_MAX_TARGET_PERCENTAGE = 0xDF09,
			TAG_NON_EMV_DEFAULT_DDOL = 0xDF15,
			TAG_NON_EMV_DEFAULT_TDOL = 0xDF18,
			TAG_NON_EMV_FLOOR_LIMIT_CURRENCY = 0xDF19,
			TAG_NON_EMV_OFF_AUTH_DAT = 0xDF23,
			TAG_NON_EMV_ISSUER_SCRIPTS = 0xDF24,
			TAG_NON_EMV_ISSUER_SCRIPTS_RESULT = 0xDF25,
			// The names 002 uses for these values.
			TagPAN = TAG_PAN, TagAIP = TAG_AIP, TagAID = TAG_ICC_AID, TagATC = TAG_ATC, TagTVR = TAG_TVR, TagTSI = TAG_TSI,
			TagCVMResults = TAG_CH_VERIF_METHOD_RESULT, TagApplicationCryptogram = TAG_APP_CRYPTOGRAM, TagCryptogramInformationData = TAG_CRYPT_INFO_DATA,
			TagIssuerApplicationData = TAG_ISSUER_APP_DAT, TagUnpredictableNumber = TAG_UNPREDICTABLE_NUMBER, TagPINTryCounter = TAG_PIN_TRY_COUNTER,
			TagLanguagePreference = TAG_LANGUAGE_PREFERENCE, TagIssuerCodeTableIndex = TAG_ISSUER_CODE_INDEX, TagApplicationEffectiveDate = TAG_EFFECTIVE_DATE,
			TagApplicationExpirationDate = TAG_EXPIRY_DATE, TagPANSequenceNumber = TAG_PAN_SEQUENCE_NUMBER, TagTrack2EquivalentData = TAG_TRACK2_DAT,
			TagIssuerCountryCode = TAG_ISSUER_COUNTRY_CODE, TagApplicationUsageControl = TAG_APP_USAGE_CONTROL, TagApplicationVersionNumber = TAG_APP_VERSION_NUMBER,
			TagTerminalCapabilities = TAG_TERMINAL_CAPABILITIES, TagAdditionalTerminalCapabilities = TAG_ADD_TERM_CAPABILITIES, TagIFDSerialNumber = TAG_SERIAL_NUMBER,
			TagTerminalCountryCode = TAG_TERMINAL_COUNTRY_CODE, TagTransactionCurrencyCode = TAG_TRANSACTION_CURR_CODE, TagTerminalCurrencyCode = TAG_TRANSACTION_CURR_CODE,
			TagPOSEntryMode = TAG_POS_ENTRY_MODE, TagTerminalType = TAG_TERMINAL_TYPE, TagTerminalID = TAG_TERMINAL_ID,
			TagTransactionCategoryCode = TAG_TRANSACTION_CATEGORY_CODE, TransactionCategoryCode = TAG_TRANSACTION_CATEGORY_CODE,
			TagMerchantCategoryCode = TAG_MERCHANT_CATEGORY_CODE, TagMerchantID = TAG_MERCHANT_IDENTIFIER, TagTransactionTime = TAG_TRANSACTION_TIME,
			TagTransactionDate = TAG_TRANSACTION_DATE, TagTransactionType = TAG_TRANSACTION_TYPE, TagTransactionSequenceCounter = TAG_TRANSACTION_SEQ_COUNTER,
			TagAmountAuthorized = TAG_AMOUNT_AUTHORISED_NUM, TagAmountOther = TAG_AMOUNT_OTHER_NUM, TagAmountAuthorizedBinary = TAG_AMOUNT_AUTHORISED_BINARY,
			TagTerminalFloorLimit = TAG_TERMINAL_FLOOR_LIMIT, TagTerminalActionCodeDefault = TAG_NON_EMV_TERM_ACTION_DEFAULT,
			TagTerminalActionCodeDenial = TAG_NON_EMV_TERM_ACTION_DENIAL, TagTerminalActionCodeOnline = TAG_NON_EMV_TERM_ACTION_ONLINE,
			TagDefaultDDOL = TAG_NON_EMV_DEFAULT_DDOL, TagDefaultTDOL = TAG_NON_EMV_DEFAULT_TDOL, TagThresholdValue = TAG_NON_EMV_THRESHOLD_VALUE,
			TagTargetPercentage = TAG_NON_EMV_TARGET_PERCENTAGE, TagMaxTargetPercentage = TAG_NON_EMV_MAX_TARGET_PERCENTAGE, TagTotalAmount = TAG_NON_EMV_RISK_AMOUNT,
			EMVResponseCode = TAG_AUTH_RESP_CODE, IssuerAuthenticationData = TAG_ISSUER_AUTH_DAT, IssuerScriptData = TAG_NON_EMV_ISSUER_SCRIPTS,
			IssuerScriptResults = TAG_NON_EMV_ISSUER_SCRIPTS_RESULT
		}
		#endregion

		#region MSR defines
		/// <summary>
		/// Sent as a single byte by PlayAnimation.
		/// </summary>
		public enum ItosAnimations : int
		{
			InsertCard = 0,
			RemoveCard = 1,
			SandClock = 2,
			FallingDrop = 3,
			// The names 002 uses for these values.
			ANIM_TYPE_4 = 4, RedLed = 5, YellowLed = 6, ANIM_DIRECTION_LEFT_TO_RIGHT = 7, ANIM_DIRECTION_RIGHT_TO_LEFT = 8
		}
		#endregion

		#region Keyboard defines
		/// <summary>
		/// ReadKeyStroke casts the first payload byte of the reply to this type, so a byte with no
		/// name here still arrives as a plain number.
		/// </summary>
		public enum ItosKeyCode : int
		{
			NONE = 0x00,
			MODE1_NUM_KEY = 0x01,
			NUM_KEY_F1 = 0x61,  // 'a'
			NUM_KEY_F2 = 0x62,  // 'b'
			NUM_KEY_F3 = 0x63,  // 'c'
			NUM_KEY_CANCEL = 0x43,  // 'C'
			NUM_KEY_OK = 0x41,  // 'A'
			NUM_KEY_0 = 0x30,  // '0'
			NUM_KEY_1 = 0x31,  // '1'
			NUM_KEY_2 = 0x32,  // '2'
			NUM_KEY_3 = 0x33,  // '3'
			NUM_KEY_4 = 0x34,  // '4'
			NUM_KEY_5 = 0x35,  // '5'
			NUM_KEY_6 = 0x36,  // '6'
			NUM_KEY_7 = 0x37,  // '7'
			NUM_KEY_8 = 0x38,  // '8'
			NUM_KEY_9 = 0x39, // '9'
			// The names 002 uses for these values.
			ITOS_KEY_NONE = NONE, KEY_ENTER = NUM_KEY_OK, ITOS_KEY_ENTER = NUM_KEY_OK, CONFIRM = NUM_KEY_OK,
			KEY_CANCEL = NUM_KEY_CANCEL, ITOS_KEY_CANCEL = NUM_KEY_CANCEL, CANCEL = NUM_KEY_CANCEL, DIGIT_0 = NUM_KEY_0,
			MINUS = 0x3A, BACKSPACE = 0x08, ITOS_KEY_UP = NUM_KEY_F1, ITOS_KEY_DOWN = NUM_KEY_F2
		}

		/// <summary>
		/// Sent as one byte, the third, in the AllKeysReadMode payloads.
		/// </summary>
		public enum ItosLanguage : int
		{
			English = 0,
			Bulgarian = 1,
			Spanish = 2,
			Russian = 3,
			Romanian = 4,
			French = 5,
			Finnish = 6,
			Swedish = 7
		}

		/// <summary>
		/// Cast to one byte and sent right after the 0x1B byte by the AllKeysReadMode overloads
		/// that take it.
		/// </summary>
		public enum ItosSecureMessage : int
		{
			Empty = 0x00,
			Amount = 0x01,
			New = 0x02,
			Total = 0x03,
			Repeat = 0x04,
			Enter = 0x05,
			Add = 0x06,
			Input = 0x07,
			CallYourBank = 0x08,
			Balance = 0x09,
			Tip = 0x0A,
			Receipt = 0x0B,
			Service = 0x0C,
			Donation = 0x0D,
			Waiter = 0x0E,
			Operator = 0x0F,
			Number = 0x10,
			Table = 0x11,
			Reference = 0x12,
			Invoice = 0x13,
			Incidence = 0x14,
			PAN = 0x15,
			Card = 0x16,
			Date = 0x17,
			Expiry = 0x18,
			Start = 0x19,
			End = 0x1A,
			MMYY = 0x1B,
			CVV_CVC = 0x1C,
			SplitBy = 0x1D,
			Parties = 0x1E,
			Topay = 0x1F,
			Cashback = 0x20,
			Due = 0x21,
			Maximum = 0x22,
			Minimum = 0x23,
			MultiplesOf = 0x24,
			Format = 0x25,
			ID = 0x26,
			Numero = 0x27,
			Bill = 0x28,
			Cash = 0x29,
			Cheque = 0x2A,
			Voucher = 0x2B,
			Payment = 0x2C,
			Refund = 0x2D,
			Password = 0x2E,
			CardNumber = 0x2F,
			ExpiryDate = 0x30,
			And = 0x31,
			Length = 0x32,
			Error = 0x33,
			Erroneous = 0x34,
			To = 0x35,
			Again = 0x36,
			No = 0x37,
			Valid = 0x38,
			Inexistant = 0x39,
			Existant = 0x3A,
			Select = 0x3B,
			Language = 0x3C,
			Your = 0x3D,
			Of = 0x3E,
			From = 0x3F,
			Code = 0x40,
			Authorization = 0x41,
			Ticket = 0x42
		}


		#endregion
		/// <summary>
		/// Cast to byte as the first payload byte of EMVGenerateCertificate; NONE at 0xff still
		/// fits in that byte.
		/// </summary>
		public enum EMVCertificateType : int
		{
			AAC = 0x00,			//	0x41	‘A’	CH Declined the transaction, challenges the issuer
			TC = 0x01,			//	0x54	‘T’	CH Transaction approved locally
			ARQC = 0x02,		//	0x52	‘R’	CH Sent a request to the Issuer
			NONE = 0xff
		}

		/// <summary>
		/// Second payload byte of EMVGenerateCertificate.
		/// </summary>
		public enum EMVCDOLType : int
		{
			CDOL_1 = 0x01,
			CDOL_2 = 0x02
		}

		/// <summary>
		/// First payload byte of LEDsControl.
		/// </summary>
		public enum ItosLED : int
		{
			GreenLED = 0,
			BlueLED = 1
		}
		
		/// <summary>
		/// LEDsControl sends these 16-bit patterns as two bytes, high byte first on a little-endian
		/// host: NORMAL_FLASHING goes out as 00 01 and LED_ON as FF FF.
		/// </summary>
		public enum ItosLEDPattern : int
		{
			LED_OFF = 0x0000,
			LED_ON = 0xFFFF,
			NORMAL_FLASHING = 0x0001
		}

		#region Outcome classes
		

		/// <summary>
		/// Values from 0 upward come from the reply's status byte, which is cast straight from a
		/// byte, so only 0 to 255 can arrive that way. The negative values are produced locally by
		/// SendCommand and GetItosResponse for write and read failures. The values from 0x100 up
		/// are never produced by the status byte. UNKNOWN_ERR is the starting value in several
		/// methods before SendCommand replaces it.
		/// </summary>
		public enum ItosStatus : int
		{
			CommDataError = -4,
			CommPortNotOpen = -2,
			CommNotInitialized = -1,
			SUCCESS = 0,
			ERROR = 1,
			INVALID_COMMAND = 2,
			INVALID_PARAMETER = 3,
			INVALID_ADDRESS = 4,
			INVALID_VALUE = 5,
			INVALID_DATA_LENGTH = 6,
			FAILURE_COMMAND = 7,
			DATA_NOT_READ = 8,
			USER_ENTRY_TIMEOUT = 9,
			INVALID_KEY_USAGE = 0x0B,
			INVALID_SCR_INTERFACE = 0x0C,
			PIN_EXHAUSTIVE_LIMIT_REACHED = 0x0E,
			FLASH_ERROR = 0x0F,
			PIN_ENTRY_CANCELLED = 18,
			INVALID_SIGRATURE = 19,
			INVALID_HEADER = 20,
			SCR_HW_ERROR = 23,
			INVALID_AIK_PWD = 21,
			HAL_ERROR = 24,
			INVALID_CA_KEY = 25,
			NO_PIN_DATA = 26,
			CommNoData = -3,
			UNKNOWN_ERR = -255,
			// The names 002 uses for these values.
			OK = SUCCESS, Success = SUCCESS, ITOS_STATUS_SUCCESS = SUCCESS, ITOS_SUCCESS = SUCCESS, ACCEPTED = SUCCESS,
			Failure = ERROR, ERR_OTHER = ERROR, ERROR_SYSTEM = UNKNOWN_ERR, ITOS_STATUS_COMMAND_FAILED = FAILURE_COMMAND,
			PIN_CANCELED = PIN_ENTRY_CANCELLED, ERR_TRNS_CANCELED = PIN_ENTRY_CANCELLED, ExecutionTimeOut = USER_ENTRY_TIMEOUT,
			CommunicationError = CommDataError, DeviceNotConnected = CommPortNotOpen, ITOS_STATUS_COMM_ERROR_CONNECTION = CommPortNotOpen,
			NOT_FOUND = 0x100, ITOS_STATUS_NO_IC_CARD = 0x101, ITOS_STATUS_CARD_REMOVED = 0x102, ITOS_STATUS_INVALID_STATE = 0x103,
			PIN_INCORRECT = 0x104, DataProcessingErrors = 0x105, ExternalApplicationErrors = 0x106
		}

		#endregion

		#region local class variables
		/// <summary>
		/// These fields and the three on the next line are filled by the GetSystemInfo branch of
		/// ParseReply by appending. GetDeviceVersionInfo asks the device only while m_AppVersion is
		/// still empty, so they are normally built once per instance.
		/// </summary>
		private string m_AppVersion = "", m_AppName = ""; 
		private string m_USIPSerialNumber = "", m_DeviceSerialNumber = "", m_RSA_PKversion = "";
		/// <summary>
		/// Reset to NONE at the start of every SendCommand and set only when a reply is parsed, so
		/// KernelResponseCode reports NONE after any send or read failure.
		/// </summary>
		private ItosKernelReturnCode m_EMV_RC = ItosKernelReturnCode.NONE;
		#endregion

		/// <summary>
		/// Raised with the class name, the reporting method (plus a letter in parentheses marking
		/// which spot failed) and the message; with no subscriber the text goes to
		/// Debugging.BreakHere instead.
		/// </summary>
		public event ErrorMessageEventHandler HasErrorMessage;
		private void OnErrors(String functionName, String errorMessage)
		{
			if (HasErrorMessage != null)
				HasErrorMessage("Itos", functionName, errorMessage);
			else
				Debugging.BreakHere("Itos", functionName, "[Event not handled] " + errorMessage);
		}
		
		#region Constructor and properties
		/// <summary>
		/// The flag picks the transport for every later read and write. True means the
		/// NetworkStream in CommStream. False means the Winsock handle in BtSocket when it is
		/// non-zero, and otherwise the SerialPort in CommPort. Nothing is opened here, so the
		/// matching property must be set before the first command.
		/// </summary>
		public Itos(bool useInTheHand)
		{
			m_UseInTheHand = useInTheHand;
		}
		public NetworkStream CommStream
		{
			get { return m_CommStream;}
			set {m_CommStream = value;}
		}
		public SerialPort CommPort
		{
			get { return m_Port;}
			set {m_Port = value;}
		}
		/// <summary>
		/// Filled by GetDeviceDateTime as 14 digits with "20" in front; DeviceDate and DeviceTime
		/// hold its first 8 and next 6 digits.
		/// </summary>
		public string DeviceDateTime
		{
			get { return m_DateTime;}
		}
		public string DeviceDate
		{
			get { return m_Date;}
			set { m_Date = value;}
		}
		public string DeviceTime
		{
			get { return m_Time;}
			set { m_Time = value;}
		}
		/// <summary>
		/// Set to a fixed text by every parsed GetSystemInfo reply, even one that then fails the
		/// length checks.
		/// </summary>
		public string DeviceModel
		{
			get { return m_DevModel;}
		}
		/// <summary>
		/// Dotted version from GetDeviceVersionInfo; it stays empty until that reply is parsed.
		/// </summary>
		public string DeviceVersion
		{
			get { return m_AppVersion;}
		}
		public string DeviceSystemMode
		{
			get { return m_SystemMode;}
		}
		public string DeviceSerialNumber
		{
			get { return m_DeviceSerialNumber;}
		}
		public string EMVVersionInfo
		{
			get { return m_EMVVerInfo;}
		}
		/// <summary>
		/// Cleared when MSRInitialize(true) runs and filled by MSRGetCardData with every reply Data
		/// byte as one char.
		/// </summary>
		public string MSRCardData
		{
			get { return m_MGStipeData;}
		}
		public ItosKeyCode KeyStrokeCode
		{
			get { return m_KeyStrokeCode;}
		}
		/// <summary>
		/// Set to null by each ICC power-on reply, then to the ATR bytes when the reply holds one.
		/// </summary>
		public byte[] ATR
		{
			get { return m_ATR;}
			set { m_ATR = value;}
		}
		public ItosKernelReturnCode KernelResponseCode
		{
			get { return m_EMV_RC;}
		}
		/// <summary>
		/// Rebuilt by each EMVGetCommonApplications reply; keys are the 0-based positions in the
		/// reply.
		/// </summary>
		public SortedList CommonApplicationsList
		{
			get { return m_CommonAppList;}
		}
		/// <summary>
		/// Cleared at the start of SCRExchangeCommandAPDU, so it stays null unless that exchange's
		/// reply was read and parsed.
		/// </summary>
		public byte[] APDU
		{
			get { return m_APDU; }
		}
		/// <summary>
		/// This property and TagValueBinary are both cleared by EMVGetTagData before it sends; only
		/// the one matching the requested format is filled.
		/// </summary>
		public string TagValueString
		{
			get { return m_TagString;}
		}
		public byte[] TagValueBinary
		{
			get { return m_TagBinary;}
		}
		/// <summary>
		/// Rebuilt by each EMVGetKeysInfo reply and keyed by RID plus index.
		/// </summary>
		public Hashtable EMVKeysInfo
		{
			get { return m_EMVKeysInfo;}
		}
		#endregion
		#region Local class variables
		private string m_DateTime, m_Date, m_Time;
		private string m_DevModel, m_SystemMode;
		private string m_EMVVerInfo, m_MGStipeData;
		private ItosKeyCode m_KeyStrokeCode;
		private byte[] m_ATR;

		private bool m_UseInTheHand;
		private SerialPort m_Port = null;
		private SortedList m_CommonAppList;
		private byte[] m_APDU;
		private NetworkStream m_CommStream = null;
		string m_TagString;
		byte[] m_TagBinary;
		Hashtable m_EMVKeysInfo;

		
		#endregion
		//-----------------------------------------------------------------
		public ItosStatus GetDeviceVersionInfo()
		{
			// Returns SUCCESS without contacting the device once m_AppVersion is filled, because
			// ParseReply appends to the version fields and a second reply would extend them.
			ItosStatus itosStatus = ItosStatus.SUCCESS;
			if (this.m_AppVersion == "")
			{
				ItosMessage itosMessage = new ItosMessage();
				itosMessage.InitMessageStructure(ItosMessage.MPEDCommand.GetSystemInfo);
				itosStatus = SendCommand(itosMessage);
			}
			return itosStatus;
		}
		//-----------------------------------------------------------------
		public ItosStatus GetDeviceDateTime()
		{
			ItosStatus itosStatus = ItosStatus.SUCCESS;

			ItosMessage itosMessage = new ItosMessage();
			// The reply fills DeviceDateTime, DeviceDate and DeviceTime; they keep their old
			// values if the reply is short or reports an error.
			itosMessage.InitMessageStructure(ItosMessage.MPEDCommand.GetRTC);
			itosStatus = SendCommand(itosMessage);
			return itosStatus;
		}
		//-----------------------------------------------------------------
		public ItosStatus SetDeviceDateTime(DateTime NewDateTime)
		{
			ItosStatus itosStatus = ItosStatus.SUCCESS;
			itosStatus = SetDeviceDateTime(NewDateTime.Year, NewDateTime.Month, NewDateTime.Day, NewDateTime.Hour, NewDateTime.Minute,NewDateTime.Second);
			return itosStatus;
		}
		//-----------------------------------------------------------------
		public ItosStatus SetDeviceDateTime(int Year, int Month, int Day, int Hour, int Minute, int Second)
		{
			ItosStatus itosStatus = ItosStatus.SUCCESS;
			ItosMessage itosMessage = new ItosMessage();
			// Sends six bytes, year first. Substring(1) drops the first digit of the year text, so
			// a four-digit year whose hundreds digit is 0 arrives as its last two digits, and
			// GetDeviceDateTime puts "20" back in front when reading. A remaining value above 255
			// makes Convert.ToByte throw.
			byte[] msgData = new byte[6]{ Convert.ToByte(Year.ToString().Substring(1)), (byte)Month, (byte)Day, (byte)Hour, (byte)Minute, (byte)Second};
			itosMessage.MessageData = msgData;
			itosMessage.InitMessageStructure(ItosMessage.MPEDCommand.SetRTC);
			itosStatus = SendCommand(itosMessage);
			return itosStatus;
		}
		//-----------------------------------------------------------------
		public ItosStatus Beep(int Frequency, int Duration, byte Duty)
		{
			ItosStatus itosStatus = ItosStatus.SUCCESS;
			ItosMessage itosMessage = new ItosMessage();
			// Only the two low bytes of each int are sent, low byte first on a little-endian host:
			// 700 (0x02BC) goes out as BC 02. SetKeyTone sends the same fields high byte first.
			byte[] freq = BitConverter.GetBytes(Frequency);
			byte[] duration = BitConverter.GetBytes(Duration);
			byte[] msgData = new byte[5]{freq[0], freq[1], duration[0], duration[1], Duty};
			itosMessage.MessageData = msgData;
			itosMessage.InitMessageStructure(ItosMessage.MPEDCommand.Beep);
			itosStatus = SendCommand(itosMessage);
			return itosStatus;
		}
		//-----------------------------------------------------------------
		public ItosStatus PlayMelody(String Pattern)
		{
			ItosStatus itosStatus = ItosStatus.SUCCESS;
			ItosMessage itosMessage = new ItosMessage();
			// Pattern is read as hex pairs, one byte per two digits, because the loop steps y by
			// two. It must have an even length, since with an odd length the last Substring(y,2)
			// throws. "02f2", for example, becomes 02 F2.
			byte [] bytePattern = new byte[(Pattern.Length/2)];
			for (int y=0,z=0;y<Pattern.Length;y++,y++,z++)
			{
				bytePattern[z] = (byte) Convert.ToInt32(Pattern.Substring(y,2), 16);
			}
			byte[] msgData = bytePattern;
			itosMessage.MessageData = msgData;
			itosMessage.InitMessageStructure(ItosMessage.MPEDCommand.PlayMelody);
			itosStatus = SendCommand(itosMessage);
			return itosStatus;
		}
		//-----------------------------------------------------------------
		public ItosStatus LEDsControl(ItosLED LED, ItosLEDPattern Pattern)
		{
			ItosStatus itosStatus = ItosStatus.SUCCESS;
			ItosMessage itosMessage = new ItosMessage();
			byte[] pattern = BitConverter.GetBytes((int) Pattern);
			// Bytes are the LED id, then the pattern's second and first bytes, so on a
			// little-endian host the 16-bit pattern goes out high byte first.
			byte[] msgData = new byte[3]{(byte)LED, pattern[1], pattern[0]};
			itosMessage.MessageData = msgData;
			itosMessage.InitMessageStructure(ItosMessage.MPEDCommand.LEDsControl);
			itosStatus = SendCommand(itosMessage);
			return itosStatus;
		}
		//-----------------------------------------------------------------
		public ItosStatus ShowStatusLine(bool Visible)
		{
			ItosStatus itosStatus = ItosStatus.SUCCESS;
			ItosMessage itosMessage = new ItosMessage();
			// Convert.ToByte(bool) gives 1 for true and 0 for false; PlayAnimation uses the same
			// conversion for its two flags.
			byte[] msgData = new byte[1]{Convert.ToByte(Visible)};
			itosMessage.MessageData = msgData;
			itosMessage.InitMessageStructure(ItosMessage.MPEDCommand.ShowStatusLine);
			itosStatus = SendCommand(itosMessage);
			return itosStatus;
		}
		//-----------------------------------------------------------------
		public ItosStatus PlayAnimation(bool Running, ItosAnimations AnimToPlay, byte X, byte Y, bool PlayEndless)
		{
			ItosStatus itosStatus = ItosStatus.SUCCESS;
			ItosMessage itosMessage = new ItosMessage();
			// Payload order is running flag, animation id, X, Y and endless flag, one byte each.
			byte[] msgData = new byte[5]{Convert.ToByte(Running),(byte)AnimToPlay, X, Y, Convert.ToByte(PlayEndless)};
			itosMessage.MessageData = msgData;
			itosMessage.InitMessageStructure(ItosMessage.MPEDCommand.PlayAnimation);
			itosStatus = SendCommand(itosMessage);
			return itosStatus;
		}
		//-----------------------------------------------------------------
		public ItosStatus SCRInitialize(bool Enable)
		{
			ItosStatus itosStatus = ItosStatus.UNKNOWN_ERR;
			ItosMessage itosMessage = new ItosMessage();
			// The same three bytes go with both the enable and the disable command.
			byte[] msgData = new byte[3]{0, 3, 0};
			itosMessage.MessageData = msgData;
			if (Enable)
			{
				itosMessage.InitMessageStructure(ItosMessage.MPEDCommand.SCREnable);
			}
			else
			{
				itosMessage.InitMessageStructure(ItosMessage.MPEDCommand.SCRDisable);
			}
			itosStatus = SendCommand(itosMessage);
			return itosStatus;
		}
		//-----------------------------------------------------------------
		public ItosStatus SCRCheckForCard()
		{
			ItosStatus itosStatus = ItosStatus.UNKNOWN_ERR;
			ItosMessage itosMessage = new ItosMessage();
			// The answer is only the reply status, because ParseReply has no branch for this
			// command.
			byte[] msgData = new byte[1]{0};
			itosMessage.MessageData = msgData;
			itosMessage.InitMessageStructure(ItosMessage.MPEDCommand.SCRCheckForCard);
			itosStatus = SendCommand(itosMessage);
			return itosStatus;

		}
		//-----------------------------------------------------------------
		public ItosStatus SCR_ICCPower(bool PowerOn)
		{
			ItosStatus itosStatus = ItosStatus.UNKNOWN_ERR;
			ItosMessage itosMessage = new ItosMessage();
			byte[] msgData = new byte[1]{0};
			itosMessage.MessageData = msgData;
			// Only the power-on reply is parsed, into ATR; power-off returns the status alone.
			if (PowerOn)
			{
				itosMessage.InitMessageStructure(ItosMessage.MPEDCommand.SCRICCPowerOn);
			}
			else
			{
				itosMessage.InitMessageStructure(ItosMessage.MPEDCommand.SCRICCPowerOff);
			}
			itosStatus = SendCommand(itosMessage);
			return itosStatus;

		}
		//-----------------------------------------------------------------
		public ItosStatus SCRExchangeCommandAPDU(String APDU)
		{
			// Cleared first so a failed exchange leaves APDU null instead of showing the previous
			// response.
			m_APDU = null;
			// The payload is a leading 0x00 followed by the bytes of the hex string: "0084000008"
			// gives 00 00 84 00 00 08. The loop advances two characters per pass, one step in its
			// header and one in its body, so the string needs an even number of hex digits.
			byte [] apdu = new byte[1+(APDU.Length/2)];
			apdu[0] = 0x00;
			for (int y=0,z=0;y<APDU.Length;y++,z++)
			{
				string temp = APDU.Substring(y,2);
				long hexNumber = Convert.ToInt32(temp, 16);
				apdu[z+1] = Convert.ToByte(hexNumber);
				y++;
			}
			return InitAndSendItosCommand(ItosMessage.MPEDCommand.SCRExchangeCommandAPDU, apdu);
		}
		//-----------------------------------------------------------------
		public ItosStatus MSRInitialize(bool Enable)
		{
			ItosStatus itosStatus = ItosStatus.SUCCESS;
			ItosMessage itosMessage = new ItosMessage();
			if (Enable)
			{
				// Enabling clears the stored track data so MSRCardData cannot show an earlier
				// swipe.
				itosMessage.InitMessageStructure(ItosMessage.MPEDCommand.MSREnable);
				this.m_MGStipeData = "";
			}
			else
			{
				itosMessage.InitMessageStructure(ItosMessage.MPEDCommand.MSRDisable);
			}
			itosStatus = SendCommand(itosMessage);
			return itosStatus;
		}
		//-----------------------------------------------------------------
		public ItosStatus MSRCheckForCardRead()
		{
			ItosStatus itosStatus = ItosStatus.ERROR;
			ItosMessage itosMessage = new ItosMessage();
			// As with SCRCheckForCard, only the reply status comes back; the track data itself
			// needs MSRGetCardData.
			itosMessage.InitMessageStructure(ItosMessage.MPEDCommand.MSRCheckForCardRead);
			itosStatus = SendCommand(itosMessage);
			return itosStatus;
		}
		//-----------------------------------------------------------------
		public ItosStatus MSRGetCardData(int TrackId)
		{
			ItosStatus itosStatus = ItosStatus.SUCCESS;
			ItosMessage itosMessage = new ItosMessage();
			byte[] msgData = new byte[1];
			// Maps the caller's track number to the device's selector byte: 1, 2 and 3 become
			// 0x00, 0x02 and 0x04, while 0x40 and 0x80 pass unchanged. Any other TrackId leaves
			// the byte at 0, the same as track 1.
			switch (TrackId)
			{
				case 0x01:
					msgData[0] = 0x00;
					break;
				case 0x02:
					msgData[0] = 0x02;
					break;
				case 0x03:
					msgData[0] = 0x04;
					break;
				case 0x40:
					msgData[0] = 0x40;
					break;
				case 0x80:
					msgData[0] = 0x80;
					break;
			}
			itosMessage.MessageData = msgData;
			itosMessage.InitMessageStructure(ItosMessage.MPEDCommand.MSRGetCardData);
			itosStatus = SendCommand(itosMessage);
			return itosStatus;
		}
		//-----------------------------------------------------------------
		public ItosStatus SetKeyTone(int Frequency, int Duration, byte Duty)
		{
			ItosStatus itosStatus = ItosStatus.SUCCESS;
			ItosMessage itosMessage = new ItosMessage();
			byte[] freq = BitConverter.GetBytes(Frequency);
			byte[] duration = BitConverter.GetBytes(Duration);
			// Unlike Beep, each value is sent high byte first on a little-endian host: 700
			// (0x02BC) goes out as 02 BC.
			byte[] msgData = new byte[5]{freq[1], freq[0], duration[1], duration[0], Duty};
			itosMessage.MessageData = msgData;
			itosMessage.InitMessageStructure(ItosMessage.MPEDCommand.SetKeyTone);
			itosStatus = SendCommand(itosMessage);
			return itosStatus;
		}
		//-----------------------------------------------------------------
		public ItosStatus ReadKeyStroke()
		{
			ItosStatus itosStatus = ItosStatus.SUCCESS;
			ItosMessage itosMessage = new ItosMessage();
			// The reply's first payload byte becomes KeyStrokeCode; a reply with no payload sets
			// it to NONE.
			itosMessage.InitMessageStructure(ItosMessage.MPEDCommand.ReadKeyStroke);
			itosStatus = SendCommand(itosMessage);
			return itosStatus;
		}
		//-----------------------------------------------------------------
		public ItosStatus AllKeysReadMode(bool Enable)
		{
			ItosStatus itosStatus = ItosStatus.SUCCESS;
			ItosMessage itosMessage = new ItosMessage();
			if (Enable)
			{
				// Enabling sends five zero bytes. Disabling sends no payload, here and in every
				// overload below.
				byte[] msgData = new byte[5]{0,0,0,0,0};
				itosMessage.MessageData = msgData;
				itosMessage.InitMessageStructure(ItosMessage.MPEDCommand.AllKeysReadModeEnable);
			}
			else
			{
				itosMessage.InitMessageStructure(ItosMessage.MPEDCommand.AllKeysReadModeDisable);
			}
			itosStatus = SendCommand(itosMessage);
			return itosStatus;
		}
		//-----------------------------------------------------------------
		public ItosStatus AllKeysReadMode(bool Enable, ItosSecureMessage Message, ItosLanguage LanguageCode)
		{
			ItosStatus itosStatus = ItosStatus.SUCCESS;
			ItosMessage itosMessage = new ItosMessage();
			if (Enable)
			{
				// Layout is X and Y (both 0 here), the language byte, 0x1B, the message code and
				// one more byte. The resize asks for Length+3, which is 6 bytes, and the sixth
				// byte is left unwritten.
				byte[] msgData = new byte[3]{0,0,(byte)LanguageCode};
				ArrayEx.Resize<byte>(ref msgData, msgData.Length+3);
				msgData[3] = 0x1B;
				msgData[4] = (byte)Message;
				itosMessage.MessageData = msgData;
				itosMessage.InitMessageStructure(ItosMessage.MPEDCommand.AllKeysReadModeEnable);
			}
			else
			{
				itosMessage.InitMessageStructure(ItosMessage.MPEDCommand.AllKeysReadModeDisable);
			}
			itosStatus = SendCommand(itosMessage);
			return itosStatus;

		}
		//-----------------------------------------------------------------
		public ItosStatus AllKeysReadMode(bool Enable, byte[] Message, ItosLanguage LanguageCode)
		{
			ItosStatus itosStatus = ItosStatus.SUCCESS;
			ItosMessage itosMessage = new ItosMessage();
			if (Enable)
			{
				// Layout is 0, 0, the language byte, the caller's Message bytes unchanged, then
				// one unwritten final byte. Message must not be null, since its Length sizes the
				// buffer.
				byte[] msgData = new byte[3]{0,0,(byte)LanguageCode};
				ArrayEx.Resize<byte>(ref msgData, msgData.Length+Message.Length+1);
				Array.Copy(Message, 0, msgData, 3, Message.Length);
				itosMessage.MessageData = msgData;
				itosMessage.InitMessageStructure(ItosMessage.MPEDCommand.AllKeysReadModeEnable);
			}
			else
			{
				itosMessage.InitMessageStructure(ItosMessage.MPEDCommand.AllKeysReadModeDisable);
			}
			itosStatus = SendCommand(itosMessage);
			return itosStatus;
		}
		//-----------------------------------------------------------------
		public ItosStatus AllKeysReadMode(bool Enable, ItosSecureMessage Message, ItosLanguage LanguageCode, byte X, byte Y)
		{
			ItosStatus itosStatus = ItosStatus.SUCCESS;
			ItosMessage itosMessage = new ItosMessage();
			if (Enable)
			{
				// Same layout as the overload without a position, except that X and Y come first
				// instead of zeros.
				byte[] msgData = new byte[3]{X,Y,(byte)LanguageCode};
				ArrayEx.Resize<byte>(ref msgData, msgData.Length+3);
				msgData[3] = 0x1B;
				msgData[4] = (byte)Message;
				itosMessage.MessageData = msgData;
				itosMessage.InitMessageStructure(ItosMessage.MPEDCommand.AllKeysReadModeEnable);
			}
			else
			{
				itosMessage.InitMessageStructure(ItosMessage.MPEDCommand.AllKeysReadModeDisable);
			}
			itosStatus = SendCommand(itosMessage);
			return itosStatus;
		}
		//-----------------------------------------------------------------
		public ItosStatus AllKeysReadMode(bool Enable, byte[] Message, ItosLanguage LanguageCode, byte X, byte Y)
		{
			ItosStatus itosStatus = ItosStatus.SUCCESS;
			ItosMessage itosMessage = new ItosMessage();
			if (Enable)
			{
				// Same layout as the byte[] overload without a position, with X and Y in place of
				// the two leading zeros.
				byte[] msgData = new byte[3]{X,Y,(byte)LanguageCode};
				ArrayEx.Resize<byte>(ref msgData, msgData.Length+Message.Length+1);
				Array.Copy(Message, 0, msgData, 3, Message.Length);
				itosMessage.MessageData = msgData;
				itosMessage.InitMessageStructure(ItosMessage.MPEDCommand.AllKeysReadModeEnable);
			}
			else
			{
				itosMessage.InitMessageStructure(ItosMessage.MPEDCommand.AllKeysReadModeDisable);
			}
			itosStatus = SendCommand(itosMessage);
			return itosStatus;
		}
		//-----------------------------------------------------------------
		public ItosStatus SetFunctionButtonCaption(byte ButtonID, string CaptionText)
		{
			// Payload is the button id followed by one byte per caption char, with no terminator.
			// Convert.ToByte throws OverflowException for any char above 255.
			byte[] msgData = new byte[CaptionText.Length + 1];
			msgData[0] = ButtonID;
			char[] captionText = CaptionText.ToCharArray();
			for (int x = 1; x < msgData.Length; x++)
			{
				msgData[x] = Convert.ToByte(captionText[x-1]);
			}
			return InitAndSendItosCommand(ItosMessage.MPEDCommand.FuncButtonCaptionText, msgData);
		}
		//-----------------------------------------------------------------
		public ItosStatus GetPINData(String Message, byte X, byte Y, int Timeout)
		{
			ItosStatus itosStatus = ItosStatus.SUCCESS;
			ItosMessage itosMessage = new ItosMessage();
			char[] temp = Message.ToCharArray();
			// Payload is X, Y, the '*' byte, the timeout as one byte, the prompt bytes and a final
			// 0. Chars are cast with (byte), so a char above 255 keeps only its low byte. A
			// Timeout above 255 wraps in the payload, while the read wait below still uses the
			// full value.
			byte[] msgData = new byte[Message.Length + 1 + 4];
			msgData[0] = X;
			msgData[1] = Y;
			msgData[2] = Convert.ToByte('*');
			msgData[3] = (byte) Timeout;
			for (int x = 0; x < temp.Length; x++)
			{
				msgData[x+4] = (byte) temp[x];
			}
			msgData[msgData.Length-1] = 0x00;
			itosMessage.MessageData = msgData;
			itosMessage.InitMessageStructure(ItosMessage.MPEDCommand.GetPINData);
			// The read wait is one second longer than the value sent to the device: Timeout 30
			// gives 31000 ms instead of the usual 3000 ms default.
			itosStatus = SendCommand(itosMessage, ((Timeout+1)*1000));
			return itosStatus;
		}
		//-----------------------------------------------------------------
		public ItosStatus OpenTextWindow(byte X, byte Y, byte Width, byte Height, byte FontType, byte CodeTable)
		{
			ItosStatus itosStatus = ItosStatus.SUCCESS;
			ItosMessage itosMessage = new ItosMessage();
			// Six one-byte fields in parameter order.
			byte[] msgData = new byte[6]{X,Y,Width,Height,FontType,CodeTable};
			itosMessage.MessageData = msgData;
			itosMessage.InitMessageStructure(ItosMessage.MPEDCommand.OpenTextWindow);
			itosStatus = SendCommand(itosMessage);
			return itosStatus;
		}
		//-----------------------------------------------------------------
		public ItosStatus DisplayMessage(String Message)
		{
			// Each char becomes one byte through Convert.ToByte, which throws on chars above 255;
			// control codes from GetControlCharStr pass through as their numeric values.
			char[] temp = Message.ToCharArray();
			byte[] msgData = new byte[temp.Length];
			for (int x = 0; x < Message.Length; x++)
			{
				msgData[x] = Convert.ToByte(temp[x]);
			}
			return DisplayMessage(msgData);
		}
		//-----------------------------------------------------------------
		public ItosStatus DisplayMessage(byte[] Message)
		{
			ItosStatus itosStatus = ItosStatus.SUCCESS;
			ItosMessage itosMessage = new ItosMessage();
			// The bytes go out unchanged, so control values and raw byte sequences, such as the
			// one in DoFirmwareUpdate, can be mixed with text.
			itosMessage.MessageData = Message;
			itosMessage.InitMessageStructure(ItosMessage.MPEDCommand.DisplayMessage);
			itosStatus = SendCommand(itosMessage);
			return itosStatus;
		}
		//-----------------------------------------------------------------
		public ItosStatus ClearFullDisplay()
		{
			ItosStatus itosStatus = ItosStatus.SUCCESS;
			ItosMessage itosMessage = new ItosMessage();
			// The rectangle is filled only if hiding the status line succeeded; otherwise that
			// failure status is returned and the second command is never sent.
			itosStatus = ShowStatusLine(false);
			if (itosStatus == ItosStatus.SUCCESS)
			{
				byte[] msgData = new byte[5]{0,0,128,64,0};
				itosMessage.MessageData = msgData;
				itosMessage.InitMessageStructure(ItosMessage.MPEDCommand.FillRectangle);
				itosStatus = SendCommand(itosMessage);
			}
			return itosStatus;
		}
		//-----------------------------------------------------------------
		public string GetControlCharStr(DisplayMessageControlChars code)
		{
			// Returns a one-character string whose code is the enum value; ClearDisplay gives the
			// char with code 1.
			return Convert.ToChar((int)code).ToString();
		}
		//-----------------------------------------------------------------
		public ItosStatus EMVGetVersionInfo()
		{
			// The reply fills EMVVersionInfo.
			return InitAndSendItosCommand(ItosMessage.MPEDCommand.EMVGetVersion, null);
		}
		//-----------------------------------------------------------------
		public ItosStatus EMVKernelInit(bool Initialize)
		{
			// True sends the init command and false the deinit command; neither carries a payload.
			if (Initialize)
			{
				return InitAndSendItosCommand(ItosMessage.MPEDCommand.EMVKernelInit, null);
			}
			else
			{
				return InitAndSendItosCommand(ItosMessage.MPEDCommand.EMVKernelDeinit, null);
			}
		}
		//-----------------------------------------------------------------
		public ItosStatus EMVValidateATR(byte[] ATR)
		{
			// With a non-null ATR the payload is 0x01 followed by the ATR bytes. With null, the
			// 255-byte zero array created here is sent as it is.
			byte[] msgData = new byte[255];
			if (ATR != null)
			{
				msgData = new byte[1 + ATR.Length];
				msgData[0] = 0x01;
				Array.Copy(ATR, 0, msgData, 1, ATR.Length);
			}
			return InitAndSendItosCommand(ItosMessage.MPEDCommand.EMVATRValidation, msgData);
		}
		//-----------------------------------------------------------------
		public ItosStatus EMVLoadTerminalApplicationList(SortedList ApplicationList)
		{
			// The payload starts with two zero bytes and the entry count as one byte, so 256
			// entries would be sent as 0. Each value must be a byte[], or the cast below throws,
			// and is appended unchanged. SortedList enumerates in key order, so the keys set the
			// order of the entries in the payload.
			byte[] msgData = new byte[3];
			msgData[0] = 0x00;
			msgData[1] = 0x00;
			msgData[2] = (byte) ApplicationList.Count;
			byte[]  temp;
			foreach (DictionaryEntry tListItem in ApplicationList)
			{
				temp = (byte[]) tListItem.Value;
				ArrayEx.Resize<byte>(ref msgData, msgData.Length + temp.Length);
				Array.Copy(temp, 0, msgData, msgData.Length - temp.Length, temp.Length);
			}
			return InitAndSendItosCommand(ItosMessage.MPEDCommand.EMVLoadTermAppList, msgData);
		}
		//-----------------------------------------------------------------
		public ItosStatus EMVGetCommonApplications()
		{
			return InitAndSendItosCommand(ItosMessage.MPEDCommand.EMVGetCommonAppList, null);
		}
		//-----------------------------------------------------------------
		public ItosStatus EMVInitialApplicationProcessing(String AID)
		{
			// AID is a hex string turned into bytes two digits at a time: "A1B2C3" becomes A1 B2
			// C3. An odd digit count makes the last Substring throw.
			byte[] msgData = new byte[(AID.Length/2)];
			int arrayindex = 0;
			for (int y=0;y<AID.Length;y++)
			{
				string temp = AID.Substring(y,2);
				msgData[arrayindex] = Convert.ToByte(temp, 16);
				y++;
				arrayindex++;
			}
			return InitAndSendItosCommand(ItosMessage.MPEDCommand.EMVInitialAppProcessing, msgData);
		}
		//-----------------------------------------------------------------
		public ItosStatus EMVReadApplicationData(byte[] TagList)
		{
			// An empty TagList is sent as no payload at all, because InitAndSendItosCommand drops
			// zero-length arrays.
			return InitAndSendItosCommand(ItosMessage.MPEDCommand.EMVReadAppData, TagList);
		}
		//-----------------------------------------------------------------
		public ItosStatus EMVReadApplicationData()
		{
			// Sends a single 0 byte, which differs from passing an empty array to the overload
			// above.
			byte[] msgData = new byte[1];
			return InitAndSendItosCommand(ItosMessage.MPEDCommand.EMVReadAppData, msgData);
		}
		//-----------------------------------------------------------------
		public ItosStatus EMVCardDataAuthentication(bool AmountChecked)
		{
			// One byte: 1 when AmountChecked is true, otherwise 0.
			byte[] msgData = new byte[1];
			if (AmountChecked)
			{
				msgData[0] = 0x01;
			}
			return InitAndSendItosCommand(ItosMessage.MPEDCommand.EMVAuthentication, msgData);
		}
		//-----------------------------------------------------------------
		public ItosStatus EMVProcessRestrictions()
		{
			return InitAndSendItosCommand(ItosMessage.MPEDCommand.EMVProcessRestrictions, null);
		}
		//-----------------------------------------------------------------
		public ItosStatus EMVTerminalRiskManagement()
		{
			// Always sends the single byte 0x01.
			byte[] msgData = new byte[1]{0x01};
			return InitAndSendItosCommand(ItosMessage.MPEDCommand.EMVTerminalRisk, msgData);
		}

		//-----------------------------------------------------------------
		public ItosStatus EMVGetAuthenticationMethod()
		{
			return InitAndSendItosCommand(ItosMessage.MPEDCommand.EMVGetAuthMethod, null);
		}
		//-----------------------------------------------------------------
		public ItosStatus EMVSetAuthenticationResult(byte Result)
		{
			byte[] msgData = new byte[1]{Result};
			return InitAndSendItosCommand(ItosMessage.MPEDCommand.EMVSetAuthResult, msgData);
		}
		//-----------------------------------------------------------------
		public ItosStatus EMVVerifyPINOffline()
		{
			return InitAndSendItosCommand(ItosMessage.MPEDCommand.EMVVerifyPinOffline, null);
		}
		//-----------------------------------------------------------------
		public ItosStatus EMVSetBypassMode(bool BypassAllMethods)
		{
			// One byte: 1 to bypass all methods, otherwise 0.
			byte[] msgData = new byte[1];
			if (BypassAllMethods)
			{
				msgData[0] = 0x01;
			}
			return InitAndSendItosCommand(ItosMessage.MPEDCommand.EMVSetBypassMode, msgData);
		}
		//-----------------------------------------------------------------
		public ItosStatus EMVGenerateCertificate(EMVCertificateType CertificateType, EMVCDOLType CDOLType)
		{
			// Two bytes: certificate type, then CDOL type.
			byte[] msgData = new byte[2]{(byte)CertificateType, (byte)CDOLType};
			return InitAndSendItosCommand(ItosMessage.MPEDCommand.EMVGenerateCertificate, msgData);
		}
		//-----------------------------------------------------------------
		public ItosStatus EMVMakeTransactionDecision()
		{
			return InitAndSendItosCommand(ItosMessage.MPEDCommand.EMVMakeTransDecision, null);
		}
		//-----------------------------------------------------------------
		public ItosStatus EMVMakeDefaultDecision()
		{
			return InitAndSendItosCommand(ItosMessage.MPEDCommand.EMVMakeDefaultDecision, null);
		}
		//------------------------------------------------
		public ItosStatus EMVAuthenticateIssuer()
		{
			return InitAndSendItosCommand(ItosMessage.MPEDCommand.EMVAuthenticateIssuer, null);
		}
		//-----------------------------------------------------------------
		public ItosStatus EMVProcessIssuerScript(byte ScriptType)
		{
			byte[] msgData = new byte[1]{ScriptType};
			return InitAndSendItosCommand(ItosMessage.MPEDCommand.EMVScriptProcessing, msgData);
		}
		//-----------------------------------------------------------------
		public ItosStatus EMVCheckTVRBit(byte ByteNumber, byte BitNumber)
		{
			// Byte number and bit number are passed to the device unchanged; the TSI check and
			// both update methods below pack them the same way.
			byte[] msgData = new byte[2]{ByteNumber, BitNumber};
			return InitAndSendItosCommand(ItosMessage.MPEDCommand.EMVCheckTVR, msgData);
		}
		//-----------------------------------------------------------------
		public ItosStatus EMVCheckTSIBit(byte ByteNumber, byte BitNumber)
		{
			byte[] msgData = new byte[2]{ByteNumber, BitNumber};
			return InitAndSendItosCommand(ItosMessage.MPEDCommand.EMVCheckTSI, msgData);
		}

		//-----------------------------------------------------------------
		public ItosStatus EMVUpdateTVRBit(byte ByteNumber, byte BitNumber, byte Value)
		{
			// Same two bytes as the check commands, plus the value to write.
			byte[] msgData = new byte[3]{ByteNumber, BitNumber, Value};
			return InitAndSendItosCommand(ItosMessage.MPEDCommand.EMVUpdateTVR, msgData);
		}

		//-----------------------------------------------------------------
		public ItosStatus EMVUpdateTSIBit(byte ByteNumber, byte BitNumber, byte Value)
		{
			byte[] msgData = new byte[3]{ByteNumber, BitNumber, Value};
			return InitAndSendItosCommand(ItosMessage.MPEDCommand.EMVUpdateTSI, msgData);
		}
		//-----------------------------------------------------------------
		public ItosStatus EMVGetKeysInfo(byte KeyIndex)
		{
			// The reply is parsed into EMVKeysInfo, replacing the previous table.
			byte[] msgData = new byte[1]{KeyIndex};
			return InitAndSendItosCommand(ItosMessage.MPEDCommand.EMVKeysInfo, msgData);
		}
		//-----------------------------------------------------------------
		public ItosStatus EMVCAPublicKeyUpdate(String RID, String CAPKIndex, String CAHashId, String CAPKAlgId, String CAPKModLength, String CAPKModulus, String CAPKExpLength, String CAPKExp, String CAPKCheckSum)
		{
			int 
				temp = 0,
				tmpIdx = 0;
			// Both length fields are padded on the right to four hex digits, so "80" becomes
			// "8000" and is sent as bytes 80 00. A field that already has four or more digits is
			// left as it is.
			CAPKModLength = CAPKModLength.PadRight(4, '0');
			CAPKExpLength = CAPKExpLength.PadRight(4, '0');
			// The buffer size is half the total hex digit count, so each field is expected to hold
			// an even number of digits. The fields are then copied back to back in parameter
			// order, with tmpIdx tracking the next free byte.
			temp = ((RID.Length + 
				CAPKIndex.Length +
				CAHashId.Length +
				CAPKAlgId.Length +
				CAPKModLength.Length +
				CAPKModulus.Length +
				CAPKExpLength.Length +
				CAPKExp.Length +
				CAPKCheckSum.Length)/2);
			byte[] msgData = new byte[temp];
			byte[] tempArr;


			tempArr = CommonFunctions.HexStringToByteArray(RID);
			// The three-argument Array.Copy writes the RID at offset 0, which is why tmpIdx starts
			// at 0.
			Array.Copy(tempArr,msgData, tempArr.Length);
			tmpIdx += tempArr.Length;
			tempArr = CommonFunctions.HexStringToByteArray(CAPKIndex);
			Array.Copy(tempArr, 0, msgData, tmpIdx, tempArr.Length);
			tmpIdx += tempArr.Length;
			tempArr = CommonFunctions.HexStringToByteArray(CAHashId);
			Array.Copy(tempArr, 0, msgData, tmpIdx, tempArr.Length);
			tmpIdx += tempArr.Length;
			tempArr = CommonFunctions.HexStringToByteArray(CAPKAlgId);
			Array.Copy(tempArr, 0, msgData, tmpIdx, tempArr.Length);
			tmpIdx += tempArr.Length;
			tempArr = CommonFunctions.HexStringToByteArray(CAPKModLength);
			Array.Copy(tempArr, 0, msgData, tmpIdx, tempArr.Length);
			tmpIdx += tempArr.Length;
			tempArr = CommonFunctions.HexStringToByteArray(CAPKModulus);
			Array.Copy(tempArr, 0, msgData, tmpIdx, tempArr.Length);
			tmpIdx += tempArr.Length;
			tempArr = CommonFunctions.HexStringToByteArray(CAPKExpLength);
			Array.Copy(tempArr, 0, msgData, tmpIdx, tempArr.Length);
			tmpIdx += tempArr.Length;
			tempArr = CommonFunctions.HexStringToByteArray(CAPKExp);
			Array.Copy(tempArr, 0, msgData, tmpIdx, tempArr.Length);
			tmpIdx += tempArr.Length;
			tempArr = CommonFunctions.HexStringToByteArray(CAPKCheckSum);
			Array.Copy(tempArr, 0, msgData, tmpIdx, tempArr.Length);

			return InitAndSendItosCommand(ItosMessage.MPEDCommand.EMVLoadPublicKey, msgData);
		}
		//-----------------------------------------------------------------
		public ItosStatus EMVCAPublicKeyRemove(String RID, byte CAPKIndex)
		{
			// Payload is five RID bytes taken from the first ten hex digits of RID, then the index
			// byte. A RID shorter than ten digits makes Substring throw, and extra digits are
			// ignored.
			byte[] msgData = new byte[6];
			for (int y=0;y<5;y++)
			{
				string temp = RID.Substring(y*2,2);
				msgData[y] = Convert.ToByte(temp, 16);
			}
			msgData[5] = CAPKIndex;
			return InitAndSendItosCommand(ItosMessage.MPEDCommand.EMVRemovePublicKey, msgData);
		}
		//-----------------------------------------------------------------
		public ItosStatus EMVSetTagData(EMVTag TagID, byte[] TagData)
		{
			// Payload is the tag as two bytes, then the data unchanged. BitConverter gives the int
			// in host byte order and only the first two bytes are kept, so on a little-endian host
			// TAG_PAN (0x5A) goes out as 5A 00 and 0x9F02 as 02 9F.
			byte[] msgData = new byte[(2+TagData.Length)];
			byte[] temp = BitConverter.GetBytes((int)TagID);
			ArrayEx.Resize<byte>(ref temp, 2);
			Array.Copy(temp, msgData, 2);
			Array.Copy(TagData, 0, msgData, 2, TagData.Length);
			return InitAndSendItosCommand(ItosMessage.MPEDCommand.EMVSetDataAsBinary, msgData);
		}
		//-----------------------------------------------------------------
		public ItosStatus EMVSetTagData(EMVTag TagID, string TagData)
		{
			// The buffer is one byte longer than tag plus text, and that last byte is never
			// written, so it stays 0 from the allocation and ends the text. Each char is cast to
			// byte, keeping only its low 8 bits.
			byte[] msgData = new byte[(2+TagData.Length + 1)];
			byte[] temp = BitConverter.GetBytes((int)TagID);
			ArrayEx.Resize<byte>(ref temp, 2);
			Array.Copy(temp, msgData, 2);
			for (int x=0;x<TagData.Length;x++)
			{
				msgData[2+x] = (byte) TagData.Substring(x,1).ToCharArray()[0];
			}
			return InitAndSendItosCommand(ItosMessage.MPEDCommand.EMVSetDataAsString, msgData);
		}
		//-----------------------------------------------------------------
		public ItosStatus EMVGetTagData(EMVTag TagID, bool StringFormat)
		{
			// Both result fields are cleared first, so a failed read leaves null instead of an
			// older tag's value.
			m_TagString = null;
			m_TagBinary = null;
			byte[] msgData = new byte[4];
			// The four-byte array from the line above is replaced here. The tag goes out as two
			// bytes in the same order as in EMVSetTagData.
			msgData = BitConverter.GetBytes((int)TagID);
			ArrayEx.Resize<byte>(ref msgData, 2);
			
			// StringFormat decides which ParseReply branch runs, and so whether TagValueString or
			// TagValueBinary is filled.
			ItosMessage.MPEDCommand tmpCommand = ItosMessage.MPEDCommand.EMVGetDataAsBinary;
			if (StringFormat)
			{
				tmpCommand = ItosMessage.MPEDCommand.EMVGetDataAsString;
			}
			return InitAndSendItosCommand(tmpCommand, msgData);
		}
		#region private itos functions
		//-----------------------------------------------------------------
		private ItosStatus InitAndSendItosCommand(ItosMessage.MPEDCommand Cmd, byte[] Message)
		{
			// Shared tail of most EMV and card reader commands. Null and zero-length arrays both
			// leave MessageData unassigned, so the command goes out without a payload. As
			// everywhere in this class, the data is assigned before InitMessageStructure.
			ItosStatus itosStatus = ItosStatus.UNKNOWN_ERR;
			ItosMessage cmdMessage = new ItosMessage();
			if (Message != null)
			{
				if (Message.Length > 0)
				{
					cmdMessage.MessageData = Message;
				}
			}
			cmdMessage.InitMessageStructure(Cmd);
			itosStatus = SendCommand(cmdMessage);
			return itosStatus;
		}
		//-----------------------------------------------------------------
		private ItosStatus SendCommand(ItosMessage ItosMsg)
		{
			// Used by every command except GetPINData, which passes its own timeout.
			return SendCommand(ItosMsg, 0); // Zero timeout(param#2) means default_timeout
		}
		private ItosStatus SendCommand(ItosMessage ItosMsg, int CommandTimeout)
		{
			ItosStatus itosStatus = ItosStatus.SUCCESS;
			// Cleared first so KernelResponseCode never shows an earlier command's code after this
			// one fails.
			m_EMV_RC = ItosKernelReturnCode.NONE;
			int	retCode = 0;
			byte[] rawMessage =  ItosMsg.RawMessage();
			// SendDataToPort returns 0 after a write and -1, -2 or -3 on failure. It never returns
			// a positive value, so the two branches below cover every outcome.
			retCode = SendDataToPort(rawMessage);
			if (retCode < 0)
			{
				// some fatal error in port writing
				if (retCode == -1)
				{
					return ItosStatus.CommNoData;
				}
				if (retCode == -2)
				{
					return ItosStatus.CommDataError;
				}
				if (retCode == -3)
				{
					return ItosStatus.CommPortNotOpen;
				}
				return ItosStatus.CommNoData;

			}
			else if (retCode == 0)
			{
				ItosResponse itosResponse = null;
				// A read failure skips ParseReply, so no result field is touched and m_EMV_RC
				// stays NONE.
				itosStatus = GetItosResponse(out itosResponse, CommandTimeout, ItosMsg);
				if (itosStatus == ItosStatus.SUCCESS)
				{
					ParseReply(ItosMsg, itosResponse);
					// The result is the reply's own status byte, not ParseReply's return value,
					// which is SUCCESS in every case.
					itosStatus = itosResponse.Status;
				}
				else  // parse what you can from error
				{
					// GetItosResponse always creates the response object first, so after a read
					// failure this takes the status it stored when that is an error (DATA_NOT_READ
					// after a timeout); a SUCCESS byte from a reply not read in full is no success.
					if (itosResponse != null && itosResponse.Status != ItosStatus.SUCCESS)
					{
						itosStatus = itosResponse.Status;
					}
				}
			}
			return itosStatus;
		}
		//-----------------------------------------------------------------
		private int SendDataToPort(byte[] Data)
		{
			// Returns 0 on a completed write, -1 on a write timeout, -3 on a socket failure and -2
			// for I/O or any other exception. No exception leaves this method; each is reported
			// through OnErrors with a letter naming the catch block.
			int retCode = 0;
			try
			{
				if( m_UseInTheHand)
				{
					// Left-over bytes are read and dropped before writing, so the reply reader
					// does not start on older data; at most 1024 bytes are dropped per call.
					if( m_CommStream.DataAvailable )
					{
						// There is old data in comm
						byte[] tempBuffer = new byte[1024];
						m_CommStream.Read(tempBuffer,0,tempBuffer.Length );
					}

					// Set the timeout to five seconds.
					if (!Environment.OSVersion.Platform.ToString().ToUpper().StartsWith("WINCE"))
					{
						m_CommStream.WriteTimeout = 5000;
					}
					#region InTheHand Write data
					m_CommStream.Write(Data,0,Data.Length);

					#endregion
				}
				else if (m_btSocket != IntPtr.Zero)
				{
					#region WindowsSocket Write data
					// send needs an unmanaged buffer, so Data is copied into HGlobal memory that
					// is freed right after the call. send returns the number of bytes written or a
					// negative error, and any result of 0 or less becomes -3.
					IntPtr ptr = Marshal.AllocHGlobal(Data.Length);
					Marshal.Copy(Data, 0, ptr, Data.Length);
					retCode = SendToSocket(m_btSocket, ptr, Data.Length, 0);
					Marshal.FreeHGlobal(ptr);
					if (retCode > 0)
					{
						retCode = 0;
					}
					else
					{
						retCode = -3;
					}
					#endregion
				}
				else
				{
					#region Native SerialPort Write data
					// Unread serial input is discarded, as on the stream path, and a 10 ms pause
					// comes before the write.
					m_Port.DiscardInBuffer();

					m_Port.WriteTimeout = 5000;
					Thread.Sleep(10);

					m_Port.Write(Data, 0, Data.Length);
					#endregion
				}
			}
			catch (TimeoutException tex)
			{
				OnErrors("SendDataToPort(A)", tex.Message);
				retCode = -1;
			}
			catch (SocketException sex)
			{
				OnErrors("SendDataToPort(B)", sex.Message);
				retCode = -3;
			}
			catch (IOException ioex)
			{
				OnErrors("SendDataToPort(C)", ioex.Message);
				retCode = -2;
			}
			catch(Exception ex) 
			{
				OnErrors("SendDataToPort(D)", ex.Message);
				retCode = -2;
			}
			return retCode;
		}

		//-----------------------------------------------------------------
		private ItosStatus GetItosResponse(out ItosResponse ItosRsp, int CommandTimeout, ItosMessage ItosMsg)
		{
			// Reads one reply frame. It waits for any byte, reads a five-byte header starting at
			// '>', reads the payload and then one closing byte.
			Boolean ready = false;
			ItosStatus retCode = ItosStatus.CommDataError;
			ItosRsp = new ItosResponse();
			// The default wait is 3000 ms; SendCommand passes 0 for the default, and GetPINData
			// passes its own longer value.
			int itosCommandTimeout = 3000;

			if (CommandTimeout > 0)
			{
				itosCommandTimeout = CommandTimeout;
			}
			// The deadline starts at the full command timeout, and once reply bytes arrive it is
			// set to 200 ms after each read.
			TimeOuts timeOuts = new TimeOuts(itosCommandTimeout);
			if (m_UseInTheHand)
			{
				#region Set InTheHand timeout
				// Set the timeout to timeout interval seconds.
				if (!Environment.OSVersion.Platform.ToString().ToUpper().StartsWith("WINCE"))
				{
					m_CommStream.ReadTimeout = itosCommandTimeout;
				}
				#endregion
			}
			else if (m_btSocket != IntPtr.Zero)
			{
				#region WindowsSocket does not have set timeout, poll must be used with its own timeout
				// The socket path skips the wait loop below; ReadCommData polls the socket on each
				// read instead.
				ready = true;
				#endregion
			}
			else
			{
				#region Serial Port Set Comm timeouts
				m_Port.ReadTimeout = itosCommandTimeout;
				#endregion
			}
			#region Wait for 62 start byte
			if (!ready)
			{
				try
				{
					// Polls every 10 ms until a byte is available or the deadline passes. On
					// timeout ready stays false, so the method returns CommNoData with
					// ItosRsp.Status set to DATA_NOT_READ, which SendCommand then reports.
					while (!ready)
					{
						if( timeOuts.HasTimedOut())
						{
							OnErrors("GetItosResponse(A)", "Timeout");
							ItosRsp.Status = ItosStatus.DATA_NOT_READ;
							break;
						}
						ready = CommDataAvailable();
						if (!ready)
						{
							Thread.Sleep(10);
						}
					}
				}
				catch (Exception ex)
				{
					OnErrors("GetItosResponse(B)", ex.Message);
					retCode = ItosStatus.CommDataError;
					return retCode;
				}
			}
			#endregion
			if (ready)
			{
				try
				{
					#region SCMD return 4byte
					// Header layout: [0] is '>', [1] is not used after the read, [2] is the
					// status, and [3] and [4] are the payload length, high byte first.
					byte[] readBuffer = new byte[5];
					readBuffer[1] = 0xFF;
					ready = false;
					int CurrentIndex = 0;
					int ReadCount = 1;
					int readCount = 0;
					int InitialReads = 5;
					// Bytes are read one at a time until a '>' arrives; any other byte resets the
					// index and is overwritten, which drops noise before the frame. After the '>',
					// the read asks for the remaining four bytes. Because each successful read
					// sets the timer to 200 ms, a gap of that length ends the read once data is
					// flowing.
					while (!ready)
					{
						readCount = ReadCommData(ref readBuffer, CurrentIndex, ReadCount);
						if (readCount > 0)
						{
							CurrentIndex += readCount;
							timeOuts.SetMilliSeconds(200);
							if (CurrentIndex == 1)// no start code, flush
							{
								if (readBuffer[0] != 0x3e)// i.e. '>'
								{
									CurrentIndex = 0;
								}
								else
								{
									ReadCount = InitialReads - CurrentIndex;
								}
							}
							else if (CurrentIndex == InitialReads)
							{
								ItosRsp.Status = (ItosStatus)readBuffer[2];
								// On a little-endian host the int equals readBuffer[3]*256 +
								// readBuffer[4]: header bytes 01 2C give 300 payload bytes.
								ItosRsp.DataLength = BitConverter.ToInt32(new byte[4]{readBuffer[4], readBuffer[3], 0x00, 0x00}, 0);
								ready = true;
							}
						}
						else
						{
							if (timeOuts.HasTimedOut())
							{
								OnErrors("GetItosResponse(C)", "Timeout");
								return ItosStatus.DATA_NOT_READ;
							}
							Thread.Sleep(5);
						}
					}
					// The header has no command field, so the response is tagged with the
					// request's command and subcommand for ParseReply's error messages.
					ItosRsp.Command = ItosMsg.Command;
					ItosRsp.SubCommand = ItosMsg.SubCommand;
					if (ItosRsp.DataLength > 0)
					{
						// Data holds the status byte, the two length bytes and then the payload,
						// so its length is DataLength + 3. ParseReply's branches rely on this,
						// finding the status at Data[0] and the length at Data[1] and Data[2].
						byte[] tempReadBuffer = new byte[ItosRsp.DataLength+3];
						Array.Copy(readBuffer, 2, tempReadBuffer, 0, 3);
						CurrentIndex = 3;
						// Reads until the buffer is full, each read asking only for the bytes
						// still missing.
						while(ready)
						{
							readCount = ReadCommData(ref tempReadBuffer, CurrentIndex, tempReadBuffer.Length - CurrentIndex);
							if (readCount > 0)
							{
								CurrentIndex  += readCount;
								timeOuts.SetMilliSeconds(200);

								if (CurrentIndex == tempReadBuffer.Length)
								{
									ready = false;
									break;
								}
							}
							else
							{
								if (timeOuts.HasTimedOut())
								{
									OnErrors("GetItosResponse(D)", "Timeout");
									return ItosStatus.DATA_NOT_READ;
								}
								Thread.Sleep(5);
							}
						}
						ItosRsp.Data = tempReadBuffer;
					}
					#endregion
					#region SCMD return 1byte
					byte[] End0D = new byte[1];
					// One closing byte follows the payload, and its value is not checked. The loop
					// repeats only while a read reports a negative count.
					while (ReadCommData(ref End0D, 0, 1) < 0)
					{
						if (timeOuts.HasTimedOut())
						{
							OnErrors("GetItosResponse(E)", "Timeout");
							return ItosStatus.DATA_NOT_READ;
						}
					}
					retCode = ItosStatus.SUCCESS;
					#endregion

				}
				catch (Exception ex)
				{
					// Any exception while reading, such as a read timeout from the serial port or
					// the stream, ends the frame with DATA_NOT_READ.
					OnErrors("GetItosResponse(F)", ex.Message);
					retCode = ItosStatus.DATA_NOT_READ;
				}
			}
			else
			{
				retCode = ItosStatus.CommNoData;
			}
			return retCode;

		}
		//-----------------------------------------------------------------
		private Boolean CommDataAvailable()
		{
			// Reports whether at least one byte can be read without blocking on the active
			// transport.
			Boolean ready = false;
			if(m_UseInTheHand)
			{
				ready = m_CommStream.DataAvailable;
			}
			else if (m_btSocket != IntPtr.Zero)
			{
				#region WindowsSocket
				// select is called with a one-socket set passed as both the read set and the
				// exception set, and with a timeout of 1 µs, so the call returns almost at once. A
				// result of 1 means ready, and 0 or a negative value means not ready. A larger
				// count is thrown as an exception, which the calling method's catch block turns
				// into an error status.
				fd_set fds;
				fds = new fd_set();
				fds.fd_count = 1;
				fds.fd_array = new IntPtr[1];
				fds.fd_array[0] = m_btSocket;

				timeval timeout;
				timeout = new timeval();
				timeout.tv_sec = 0;
				timeout.tv_usec = 1;
				int signaled = PollSocket(1, ref fds, new fd_set(), ref fds, ref timeout);
				if (signaled == 1)
				{
					ready = true;
				}
				if (signaled > 1)
				{
					throw new Exception();
				}
				#endregion
			}
			else if (m_Port.BytesToRead == 0)
			{
				ready = false;
			}
			else
			{
				ready = true;
			}
			return ready;
		}
		//-----------------------------------------------------------------
		private int ReadCommData(ref byte[] buffer, int offset, int count)
		{
			// Returns the number of bytes actually read; callers advance their index by that
			// value, not by count.
			int readCount = 0;
			if(m_UseInTheHand)
			{
				readCount = m_CommStream.Read(buffer, offset, count);
			}
			else if (m_btSocket != IntPtr.Zero)
			{
				// recv blocks until data comes, so the socket is polled first; with nothing to
				// read this returns 0 and the caller checks its own timeout.
				if (!CommDataAvailable())
				{
					return 0;
				}
				// recv fills an unmanaged buffer of count bytes, and all of them are copied into
				// buffer at offset; callers treat only the first readCount as received.
				System.IntPtr unmanagedPointer = System.Runtime.InteropServices.Marshal.AllocHGlobal(count);
				readCount = ReadFromSocket(m_btSocket, unmanagedPointer, count, 0);
				System.Runtime.InteropServices.Marshal.Copy(unmanagedPointer, buffer, offset, count);
				System.Runtime.InteropServices.Marshal.FreeHGlobal(unmanagedPointer);
			}
			else
			{
				// SerialPort.Read waits up to the ReadTimeout set in GetItosResponse and throws
				// TimeoutException when nothing arrives.
				readCount = m_Port.Read(buffer, offset, count);
			}
			return readCount;
		}
		#endregion

		//-----------------------------------------------------------------
		public Boolean IsFirmwareUpdateNeeded(int WantedVersion)
		{
			Boolean retBool = false;
			// Makes sure the version has been requested from the device before the comparison
			// below.
			if (this.m_AppVersion == "")
			{
				GetDeviceVersionInfo();
			}

			int ver = 0;
			if (ver < WantedVersion)
			{
				retBool = true;
			}

			return retBool;
		}
		//-----------------------------------------------------------------
		public ItosStatus DoFirmwareUpdate(ref byte[] FirmwareData)
		{

			// Erases two flash pages, writes FirmwareData in chunks of 256 bytes, and shows
			// progress on the display with beeps. The first failing command stops the process, and
			// its status is returned; Beep and DisplayMessage results are not checked.
			ItosStatus tempItosStatus;
			Beep(700, 150, 0x01);
			Beep(400, 150, 0x01);
			Beep(500, 150, 0x01);
			DisplayMessage("\n" +
				GetControlCharStr(DisplayMessageControlChars.ClearDisplay) +
				"Firmware Update\n[.................]\n- Erasing flash");

			ItosMessage itosMessage = new ItosMessage();
			// The erase payload is a four-byte address from BitConverter, so it is in host byte
			// order.
			itosMessage.MessageData = BitConverter.GetBytes(0x00200000);
			itosMessage.InitMessageStructure(ItosMessage.MPEDCommand.EraseFlashPage);
			tempItosStatus = SendCommand(itosMessage);
			// The second page is erased only after the first erase succeeded.
			if (tempItosStatus == ItosStatus.SUCCESS)
			{
				itosMessage.MessageData = BitConverter.GetBytes(0x00220000);
				itosMessage.InitMessageStructure(ItosMessage.MPEDCommand.EraseFlashPage);
				tempItosStatus = SendCommand(itosMessage);
			}

			if (tempItosStatus == ItosStatus.SUCCESS)
			{
				Beep(300, 100, 1);
				DisplayMessage("\n" + 
					GetControlCharStr(DisplayMessageControlChars.ClearDisplay) +
					"Firmware Update\n[X................]\n- Writing flash");

				byte[] readyDot = new byte[]{0x02, 0x82, 0x81};
				DisplayMessage(readyDot);
				// secStep marks each sixteenth of the image: 65536 bytes give a first mark at 4096
				// and a step of 4096, since length >> 4 equals length / 16 for these sizes.
				int secStep = FirmwareData.Length / 16;
				int i = 0, size = 256;
				while (i < FirmwareData.Length)
				{
					// Each write payload is the four-byte address 0x200000 + offset, one 0 byte,
					// then up to 256 image bytes. The last chunk shrinks to what is left: 1000
					// bytes go out as 256, 256, 256 and 232.
					byte[] temp = BitConverter.GetBytes(0x200000 + i);
					if ((i + size) > FirmwareData.Length)
					{
						size = FirmwareData.Length - i;
					}
					ArrayEx.Resize<byte>(ref temp, temp.Length + 1 + size );
					temp[4] = 0x00;
					Array.Copy(FirmwareData, i, temp, 5, size);
					itosMessage.MessageData = temp;
					itosMessage.InitMessageStructure(ItosMessage.MPEDCommand.WriteFlashPage);
					tempItosStatus = SendCommand(itosMessage);
					// The loop stops on the first failed write, leaving that failure in
					// tempItosStatus to be returned.
					if (tempItosStatus != ItosStatus.SUCCESS)
					{
						break;
					}

					i += size;
					// The check follows the advance of i, so with 65536 bytes the first X appears
					// after the 17th chunk, at i = 4352.
					if (i > secStep)
					{
						Beep(300, 100, 1);
						DisplayMessage("X");
						secStep += (FirmwareData.Length >> 4);
					}
				}
			}

			if (tempItosStatus == ItosStatus.SUCCESS)
			{
				Beep(300, 800, 1);
				DisplayMessage(
					GetControlCharStr(DisplayMessageControlChars.ClearDisplay) +
					"Firmware Update\n[XXXXXXXXXXXXXXXXX]\n- Completed\n- Please restart");
			}
			else
			{
				Beep(600, 75, 1);
				Beep(600, 75, 1);
				Beep(600, 75, 1);
				DisplayMessage(
					GetControlCharStr(DisplayMessageControlChars.ClearDisplay) +
					"Firmware Update\n[XXXXXXXXXXXXXXXXX]\n- FAILED\n- Please restart");
			}
			return tempItosStatus;
		}
		//-----------------------------------------------------------------
		public ItosStatus RestartItos()
		{
			ItosStatus itosStatus = ItosStatus.UNKNOWN_ERR;
			ItosMessage itosMessage = new ItosMessage();
			// Sends one 0 byte; the reply status is all that comes back.
			byte[] msgData = new byte[1]{0};
			itosMessage.MessageData = msgData;
			itosMessage.InitMessageStructure(ItosMessage.MPEDCommand.RestartPad);
			itosStatus = SendCommand(itosMessage);
			return itosStatus;
		}
		//-----------------------------------------------------------------
		#region Itos Message handling
		private ItosStatus ParseReply(ItosMessage ItosMsg, ItosResponse ItosRsp)
		{
			// Runs only after a full frame has been read. It first records and reports the kernel
			// code, then fills the result fields for the command that was sent, chosen by the
			// request's MPEDCommandID.
			ItosMessage.MPEDCommand mpedCommand = ItosMsg.MPEDCommandID;
			byte[] returnedData = new byte[0];
			string textData = "";
			int length = 0;

			m_EMV_RC = ItosRsp.KernelReturnCode;
			ItosStatus itosStatus = ItosStatus.SUCCESS;

			// Codes in the first group are not reported. The five in the second group are reported
			// by name only. Every other code is reported with the request and reply command bytes
			// and both data buffers in hex.
			switch (m_EMV_RC)
			{
				case ItosKernelReturnCode.NONE:
				case ItosKernelReturnCode.SUCCESS:
				case ItosKernelReturnCode.LIST_AVAILABLE:
				case ItosKernelReturnCode.APPLICATION_AVAILABLE:
				case ItosKernelReturnCode.AUTH_COMPLETED:
				case ItosKernelReturnCode.OFFLINE_PIN_PLAIN:
				case ItosKernelReturnCode.TRANSACTION_ONLINE:
				case ItosKernelReturnCode.TRANSACTION_APPROVED:
				case ItosKernelReturnCode.TRANSACTION_DENIED:
				case ItosKernelReturnCode.INVALID_PIN:
					break;
				case ItosKernelReturnCode.NO_COMMON_APPLICATION:
				case ItosKernelReturnCode.BLOCKED_APPLICATION:
				case ItosKernelReturnCode.INVALID_PIN_LAST_ATTEMPT:
				case ItosKernelReturnCode.ABORT_TRANSACTION:
				case ItosKernelReturnCode.CARD_BLOCKED:
					OnErrors("ParseReply", "Kernel Code: " + m_EMV_RC);
					break;
				default:
					string msg = "Kernel Error Code: " + m_EMV_RC
						+ " S: cmd"+ ItosMsg.Command.ToString("X2")
						+ ItosMsg.SubCommand.ToString("X2");
					if (ItosMsg.MessageData.Length > 0)
					{
						msg += " data:" + BitConverter.ToString(ItosMsg.MessageData, 0, ItosMsg.MessageData.Length);
					}
					msg += " R cmd:" + ItosRsp.Command.ToString("X2")
						+ ItosRsp.SubCommand.ToString("X2");
					if (ItosRsp.Data.Length > 0)
					{
						msg += " data:" + BitConverter.ToString(ItosRsp.Data, 0, ItosRsp.Data.Length);
					}
					OnErrors("ParseReply", msg);
					break;
			}

			switch (mpedCommand)
			{
				case ItosMessage.MPEDCommand.GetRTC:
					#region GetRTC
					// Data[0] is the status and Data[1..2] the payload length, high byte first;
					// the last length bytes of Data are taken as the payload.
					if (ItosRsp.Data.Length > 2) // Data OK
					{
						if (ItosRsp.Data[0] == 0x00) // No errors
						{
							length = BitConverter.ToInt32(new byte[4]{ItosRsp.Data[2], ItosRsp.Data[1], 0x00, 0x00}, 0);
							if (length > ItosRsp.Data.Length)
							{
								break;
							}
							returnedData = new byte[length];
							Array.Copy(ItosRsp.Data, (ItosRsp.Data.Length - returnedData.Length), returnedData, 0, returnedData.Length);
							// Each byte becomes two decimal digits after a leading "20". Six bytes
							// give 14 digits, of which the first 8 become DeviceDate and the next
							// 6 DeviceTime.
							textData = "20";
							for (int y = 0; y < returnedData.Length; y++)
							{
								textData += returnedData[y].ToString().PadLeft(2, '0');
							}
							if (textData.Length > 8)
							{
								m_Date = textData.Substring(0, 8);
								m_Time = textData.Substring(8, 6);
								m_DateTime = textData;
							}
						}
					}
					#endregion
					break;
				case ItosMessage.MPEDCommand.GetSystemInfo:
					#region GetSystemInfo
					// Set for every parsed GetSystemInfo reply, before any check.
					m_DevModel = "MPED-400";
					if (ItosRsp.Data.Length > 2 && ItosRsp.Data[0] == 0x00) // No errors
					{
						// The length bytes are swapped on a little-endian host so the value is
						// read high byte first. A payload under 41 bytes leaves every other field
						// as it was.
						if (BitConverter.IsLittleEndian)
						{
							length = BitConverter.ToInt16(new byte[]{ItosRsp.Data[2], ItosRsp.Data[1]}, 0);
						}
						else
						{
							length = BitConverter.ToInt16(ItosRsp.Data, 2);
						}

						if (length < 41 || length > ItosRsp.Data.Length)
						{
							break;
						}
						returnedData = new byte[length];
						Array.Copy(ItosRsp.Data, (ItosRsp.Data.Length - returnedData.Length), returnedData, 0, returnedData.Length);
						this.m_SystemMode = returnedData[0].ToString("X");
						#region Version & Model
						int x = 1;
						for (x = 1; x < 5; x++)
						{
							m_AppVersion += returnedData[5-x].ToString();
							if (x < 4)
							{
								m_AppVersion += ".";
							}
						}
						// Bytes 5..20 hold the name, up to 16 chars, ending early at a 0 byte.
						for (x = 5; x < 21; x++)
						{
							if (returnedData[x] == 0)
							{
								break;
							}
							m_AppName += Convert.ToChar(returnedData[x]);
						}
						// Bytes 21..36 become 32 uppercase hex digits.
						for (x = 21; x < 37; x++)
						{
							this.m_USIPSerialNumber += returnedData[x].ToString("X2");
						}

						// Both branches read bytes 37..40 as a little-endian int, whatever the
						// host byte order.
						if (BitConverter.IsLittleEndian)
						{
							m_DeviceSerialNumber = BitConverter.ToInt32(returnedData, 37).ToString();
						}
						else
						{
							m_DeviceSerialNumber = BitConverter.ToInt32(new byte[4]{returnedData[40], returnedData[39], returnedData[38], returnedData[37]}, 0).ToString();
						}

						// Bytes 41..44 are read backwards and joined with dots, in the same way as
						// the version.
						for (x = 41; x < 45; x++)
						{
							m_RSA_PKversion += returnedData[85-x].ToString();
							if (x < 44)
							{
								m_RSA_PKversion += ".";
							}
						}

						#endregion
					}
					break;
				#endregion
				case ItosMessage.MPEDCommand.EMVGetVersion:
					#region EMV version info
					if (ItosRsp.Data.Length > 2 && ItosRsp.Data[0] == 0x00) // No errors
					{
						// Needs at least 17 payload bytes. Bytes 2..6, 7..9 and 10..16 are joined
						// with no separator, and any 0 byte becomes a tab.
						length = BitConverter.ToInt32(new byte[4]{ItosRsp.Data[2], ItosRsp.Data[1], 0x00, 0x00}, 0);
						if (length < 17 || length > ItosRsp.Data.Length)
						{
							break;
						}
						returnedData = new byte[length];
						Array.Copy(ItosRsp.Data, (ItosRsp.Data.Length - returnedData.Length), returnedData, 0, returnedData.Length);
						string versionPart1 = "", versionPart2 = "", versionPart3 = "";
						textData = "";
						for (int x = 2; x < 7; x++)
						{
							textData += (char)returnedData[x];
						}
						versionPart1 = textData;
						textData = "";
						for (int x = 7; x < 10; x++)
						{
							textData += (char)returnedData[x];
						}
						versionPart2 = textData;
						textData = "";
						for (int x = 10; x < 17; x++)
						{
							textData += (char)returnedData[x];
						}
						versionPart3 = textData;
						m_EMVVerInfo = (versionPart1 + versionPart2 + versionPart3).Replace('\0', '\t');
					}
					break;
					#endregion
				case ItosMessage.MPEDCommand.EMVATRValidation:
					#region EMV ATR validation
					// The payload is copied into a local only; no field changes for this command.
					returnedData = new byte[ItosRsp.Data.Length];
					Array.Copy(ItosRsp.Data, (ItosRsp.Data.Length - returnedData.Length), returnedData, 0, returnedData.Length);
					break;
					#endregion
				case ItosMessage.MPEDCommand.MSRGetCardData:
					#region MSRGetCardData
					// Every Data byte, including the leading status and length bytes, becomes one
					// char of MSRCardData.
					returnedData = new byte[ItosRsp.Data.Length];
					Array.Copy(ItosRsp.Data, (ItosRsp.Data.Length - returnedData.Length), returnedData, 0, returnedData.Length);
					textData = "";
					for (int y = 0; y < returnedData.Length; y++)
					{
						textData+= (char)returnedData[y];
					}
					m_MGStipeData = textData;
					break;
					#endregion
				case ItosMessage.MPEDCommand.ReadKeyStroke:
					#region ReadKeyStroke
					returnedData = new byte[ItosRsp.Data.Length];
					Array.Copy(ItosRsp.Data, (ItosRsp.Data.Length - returnedData.Length), returnedData, 0, returnedData.Length);
					// Data[3] is the first payload byte; with no payload the key code becomes
					// NONE.
					if (returnedData.Length > 3)
					{
						m_KeyStrokeCode = (ItosKeyCode)returnedData[3];
					}
					else
					{
						m_KeyStrokeCode = ItosKeyCode.NONE;
					}
					break;
					#endregion
				case ItosMessage.MPEDCommand.SCRICCPowerOn:
					#region SCR get ATR
					m_ATR = null;
					if (ItosStatus.SUCCESS == ItosRsp.Status && ItosRsp.Data.Length > 3)
					{
						// Data[2] is the low byte of the payload length, so normally the whole
						// payload is the ATR; when that byte is 0, the first payload byte is used
						// as the length instead. The ATR is taken from the end of Data, so a
						// 19-byte payload gives Data[2] = 19 and an ATR of the last 19 bytes.
						int lenOfATR = ItosRsp.Data[2];
						if (0 == lenOfATR)
						{
							lenOfATR = ItosRsp.Data[3];
						}
						if (lenOfATR > ItosRsp.Data.Length)
						{
							break;
						}
						returnedData = new byte[lenOfATR];
						Array.Copy(ItosRsp.Data, (ItosRsp.Data.Length - returnedData.Length), returnedData, 0, lenOfATR);
						m_ATR = returnedData;
					}
					break;
					#endregion
				case ItosMessage.MPEDCommand.SCRExchangeCommandAPDU:
					#region SCR Send APDU
					// Skips the status and length bytes, so APDU is exactly the payload; Math.Max
					// keeps the size at 0 when Data is shorter.
					returnedData = new byte[Math.Max(0, ItosRsp.Data.Length - 3)];
					Array.Copy(ItosRsp.Data, (ItosRsp.Data.Length - returnedData.Length), returnedData, 0, returnedData.Length);
					m_APDU = returnedData;
					break;
					#endregion
				case ItosMessage.MPEDCommand.EMVKeysInfo:
					#region EMV Keys Info
					// Only two bytes are skipped, so returnedData[0] is the low length byte and
					// the payload starts at index 1. Because pos is incremented before each
					// record, records are read from payload offsets 0, 8, 16 and so on, each 7
					// bytes long: five RID bytes, the index, then the modulus length. The loop
					// ends when fewer than 7 bytes remain or a record starts with 0.
					returnedData = new byte[Math.Max(0, ItosRsp.Data.Length - 2)];
					Array.Copy(ItosRsp.Data, (ItosRsp.Data.Length - returnedData.Length), returnedData, 0, returnedData.Length);
					m_EMVKeysInfo = new Hashtable();
					int pos = 0;
					while (true)
					{
						pos++;
						if (pos + 7 > returnedData.Length || returnedData[pos] == 0x00)
						{
							break;
						}

						EMVKeyInfo ekInfo = new EMVKeyInfo();
						ekInfo.RID = "";
						for (int z = 0; z < 5; z++)
						{
							ekInfo.RID = ekInfo.RID + returnedData[pos].ToString("X2");
							pos++;
						}
						ekInfo.CAPKindex = returnedData[pos];
						pos++;
						ekInfo.CAPKModLength = returnedData[pos];
						pos++;
						try
						{
							// Keys look like "1122334455.05". A duplicate key makes Hashtable.Add
							// throw; the error is reported and the first entry is kept.
							m_EMVKeysInfo.Add(ekInfo.RID + "." + ekInfo.CAPKindex.ToString("X2"), ekInfo);
						}
						catch(ArgumentException argEX)
						{
							OnErrors("ParseReply", argEX.Message);
						}
					}
					break;
					#endregion
				case ItosMessage.MPEDCommand.EMVGetCommonAppList:
					#region EMV Common APP to User Interface
					// Skips five bytes: the status, the two length bytes and the first two payload
					// bytes. What follows is a confirmation flag, an application count, and then,
					// for each application, a length-prefixed AID and a length-prefixed name.
					returnedData = new byte[Math.Max(0, ItosRsp.Data.Length - 5)];
					Array.Copy(ItosRsp.Data, (ItosRsp.Data.Length - returnedData.Length), returnedData, 0, returnedData.Length);
					textData = "";

					m_CommonAppList = new SortedList();
					// CommonApplication is a struct, so each Add stores a boxed copy, and reusing
					// appItem does not change earlier entries.
					CommonApplication appItem = new CommonApplication();
					appItem.ConfirmationRequired = returnedData.Length > 0 && Convert.ToBoolean(returnedData[0]);
					int appCount = returnedData.Length > 1 ? returnedData[1] : 0;
					int index = 2;
					for (int y = 0; y < appCount; y++)
					{
						textData = "";
						// Each length is checked against the bytes left; a short reply stops the
						// list early but keeps the entries already added.
						if (index >= returnedData.Length)
						{
							break;
						}
						int len = returnedData[index];
						index++;
						if (len > returnedData.Length - index)
						{
							break;
						}
						for(int x = 0; x < len; x++)
						{
							textData += returnedData[x + index].ToString("X2");
						}
						appItem.AID = textData;
						textData = "";
						index += len;

						if (index >= returnedData.Length)
						{
							break;
						}
						len = returnedData[index];
						index++;
						if (len > returnedData.Length - index)
						{
							break;
						}
						for(int x = 0; x < len; x++)
						{
							textData += (char)returnedData[x + index];
						}
						appItem.PreferredName = textData;
						index += len;
						// Only the first entry is marked Selected.
						if (y == 0)
						{
							appItem.Selected = true;
						}
						else
						{
							appItem.Selected = false;
						}
						// The key is the 0-based position, so the SortedList keeps the reply's
						// order.
						m_CommonAppList.Add(y, appItem);
					}
					break;
					#endregion
				case ItosMessage.MPEDCommand.EMVGetDataAsString:
					#region Get EMV Tag data (String)
					// Skips five bytes, as in the common-application branch. EMVGetTagData set
					// m_TagString to null, and null plus a char gives a one-char string, so only
					// an empty payload leaves TagValueString null.
					returnedData = new byte[Math.Max(0, ItosRsp.Data.Length - 5)];
					Array.Copy(ItosRsp.Data, (ItosRsp.Data.Length - returnedData.Length), returnedData, 0, returnedData.Length);
					for (int x = 0; x < returnedData.Length; x++)
					{
						m_TagString += Convert.ToChar(returnedData[x]);
					}
					break;
					#endregion
				case ItosMessage.MPEDCommand.EMVGetDataAsBinary:
					#region Get EMV Tag data (Binary)
					// Same five-byte skip; a short reply gives an empty array, not null.
					returnedData = new byte[Math.Max(0, ItosRsp.Data.Length - 5)];
					Array.Copy(ItosRsp.Data, (ItosRsp.Data.Length - returnedData.Length), returnedData, 0, returnedData.Length);
					m_TagBinary = returnedData;
					break;
					#endregion
				// Commands without a branch change no field; their result is only the status that
				// SendCommand returns.
				case ItosMessage.MPEDCommand.EMVLoadTermAppList:
				default:
					break;
			}
			return itosStatus;
		}
		#endregion
		
		/// <summary>
		/// Raw Winsock socket handle used when the constructor flag is false; a non-zero value
		/// takes priority over CommPort for every read and write.
		/// </summary>
		public IntPtr BtSocket
		{
			get{return m_btSocket;}
			set{m_btSocket = value;}
		}
		private IntPtr m_btSocket;

		//-----------------------------------------------------------------
		public void playMelody()
		{
			// Builds the hex string that PlayMelody turns into bytes: a tempo pair, a volume pair,
			// then one four-digit group per note.
			string melody = "";
			melody += Tempo("2");
			melody += Volume("2");
			melody += Note("C", "1/16", 6);
			melody += Note("C", "1/16", 6);
			melody += Note("C", "1/16", 6);
			melody += Note("F", "1/2", 6);
			melody += Note("C", "1/2", 7);
			melody += Note("B", "1/16", 6);
			melody += Note("A", "1/16", 6);
			melody += Note("G", "1/16", 6);
			melody += Note("F", "1/2", 7);
			melody += Note("C", "1/4", 7);
			melody += Note("B", "1/16", 6);
			melody += Note("A", "1/16", 6);
			melody += Note("G", "1/16", 6);
			melody += Note("F", "1/2", 7);
			melody += Note("C", "1/4", 7);
			melody += Note("B", "1/16", 6);
			melody += Note("A", "1/16", 6);
			melody += Note("B", "1/16", 6);
			melody += Note("G", "1/2", 6);
			PlayMelody(melody);
		}
		//-----------------------------------------------------------------
		private string Tempo(string tempo)
		{
			// Gives "0" followed by the digit, e.g. "02"; a single-digit argument keeps the pair
			// two characters long.
			return "0" + tempo;
		}
		//-----------------------------------------------------------------
		private string Volume(string volume)
		{
			// Gives "f" followed by the digit, e.g. "f2", forming one byte once PlayMelody parses
			// it.
			return "f" + volume;
		}
		//-----------------------------------------------------------------
		private string Note(string note, string duration, int octave)
		{
			// Builds "e" plus the octave, a duration digit and a pitch digit: Note("F", "1/2", 6)
			// gives "e636". Octave 0 drops the "e" part and leaves two digits. Octaves must stay
			// single-digit so the whole string keeps the even length PlayMelody needs. An unknown
			// duration falls back to the "1/4" digit.
			string noteCode = "";
			if (octave != 0)
			{
				noteCode = "e" + octave.ToString();
			}
			switch (duration)
			{
				case "1":
					noteCode += "1";
					break;
				case "3/4":
					noteCode += "2";
					break;
				case "1/2":
					noteCode += "3";
					break;
				case "3/8":
					noteCode += "4";
					break;
				case "1/4":
					noteCode += "5";
					break;
				case "3/16":
					noteCode += "6";
					break;
				case "1/8":
					noteCode += "7";
					break;
				case "3/32":
					noteCode += "8";
					break;
				case "1/16":
					noteCode += "9";
					break;
				default:
					noteCode += "5";
					break;
			}
			// Pitch names are matched in upper case, so "f" and "cis" also work; an unknown name
			// gives "0", and B and H get different digits.
			switch (note.ToUpper())
			{
				case "C":
					noteCode += "1";
					break;
				case "C#":
				case "CIS":
					noteCode += "2";
					break;
				case "D":
					noteCode += "3";
					break;
				case "D#":
				case "DIS":
					noteCode += "4";
					break;
				case "E":
					noteCode += "5";
					break;
				case "F":
					noteCode += "6";
					break;
				case "F#":
				case "FIS":
					noteCode += "7";
					break;
				case "G":
					noteCode += "8";
					break;
				case "G#":
				case "GIS":
					noteCode += "9";
					break;
				case "A":
					noteCode += "a";
					break;
				case "B":
					noteCode += "b";
					break;
				case "H":
					noteCode += "c";
					break;
				default:
					noteCode += "0";
					break;
			}
			return noteCode;
		}

		/// <summary>
		/// Passed to select as the poll timeout; CommDataAvailable sets 0 seconds and 1
		/// microsecond.
		/// </summary>
		public struct timeval
		{
			public long tv_sec;
			public long tv_usec;
		}
		/// <summary>
		/// Marshalled with room for exactly one socket handle, matching the single handle
		/// CommDataAvailable puts into it.
		/// </summary>
		public struct fd_set
		{
			public uint fd_count;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst=1)]
			public IntPtr[] fd_array;
		}

		/// <summary>
		/// Winsock send, called by SendDataToPort with an unmanaged copy of the message.
		/// </summary>
		[DllImport(WINSOCK_DLL, EntryPoint = "send")]
		static extern int SendToSocket(IntPtr s, IntPtr buf, int len, int flags);

		/// <summary>
		/// Winsock recv, called by ReadCommData only after the socket has polled as readable.
		/// </summary>
		[DllImport(WINSOCK_DLL, EntryPoint = "recv")]
		static extern int ReadFromSocket(IntPtr s, IntPtr buf, int len, int flags);

		/// <summary>
		/// Winsock select, called by CommDataAvailable to poll the single socket.
		/// </summary>
		[DllImport(WINSOCK_DLL, EntryPoint = "select")]
		static extern int PollSocket(int nfds, ref fd_set readfds, fd_set writefds, ref fd_set exceptfds, ref timeval timeout);
	}
}
