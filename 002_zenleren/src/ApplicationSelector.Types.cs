using fi.zenleren.EMVLumoErrors;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Maestro.Tests")]

/// <summary>
/// The kernel's own small types and the raisers its other pieces call. Names that the pieces set
/// under one name and read under another stand for one value.
/// </summary>
internal sealed partial class ApplicationSelector
{
	internal enum Outcome
	{
		Unknown, NotStarted, Approved, Declined, Rejected, Failed, Aborted, Fallback, OnlineDeclined,
		DeclinedOffline, DeclinedByCard, Error, EmvTransaction, MOVE_SELECT_DATA_READ_ERROR, MOVE_SELECT_ONLINE_AUTHORIZED,
		MOVE_SELECT_SOFT_ERROR_OFFLINE, WAIT_FOR_CARD_REMOVAL_SOFT_ERROR, WAIT_FOR_CARD_REMOVAL_SOFT_ERROR_SUSA_TIMEOUT,
		Accepted = Approved
	}

	internal enum EndpointKind
	{
		Authorization, DEVICE_CONFIGURATION, DLF, OFFLINE_REQUEST, ECHO, BATCH_LOCK, CHECK_TRANSACTION, ErrorReport,
		AUTHORIZATION = Authorization
	}

	/// <summary>Sent to the PIN pad as a byte by EMVSetAuthenticationResult.</summary>
	internal enum AuthOutcome : byte
	{
		Failed = 0, Success = 1, NoPINVerification = 2, Declined = 3, OnlinePINRequested = 4
	}

	internal enum NumberEncoding
	{
		ASCIIDigitToByteBCD, ASCIIToByteArray, ByteArrayToString,
		PACK_BCD = ASCIIDigitToByteBCD
	}

	internal enum ReceiptPart
	{
		Merchant = 0, Customer = 1,
		Cardholder = Customer
	}

	private void ReportError(string className, string source, string message)
	{
		ReportError(className + "." + source, message);
	}

	private void OnDisplayMessage(string message)
	{
		ShowMessage(false, message);
	}

	/// <summary>No listener type exists for this one: nothing is raised.</summary>
	private void OnSignatureNotRequired()
	{
	}
}
