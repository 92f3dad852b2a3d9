/*
 * Holds the state of one payment as plain private fields behind get and set methods, with no
 * checks between them. Initialize empties every string field by reflection, restores a few
 * defaults and stamps the creation time, so the constructor and any later reuse start from the
 * same state. The transaction date and time getters all derive from that one timestamp, so a
 * message and the card tags built from the same record carry the same moment. Only SetPan and
 * SetApprovalCode turn null into empty; the other string setters store null as given.
 */
using System;
using fi.zenleren.EMVLumoErrors;

/// <summary>
/// The record of one payment as the kernel reads it from the card and the host.
/// </summary>
internal sealed class TransactionData
{
	/// <summary>LookupHotcard casts -1 (no table), 0 (no row) or the hotcard row's code digit.</summary>
	internal enum BlacklistControlCodes { ERROR = -1, PASSED = 0, HOTCARD = 1, HOTCARD_TAKE_CARD = 2, HOTCARD_CALL_POLICE = 3, NOT_STARTED = 9 }
	/// <summary>
	/// MagStripe is an alias of Magstripe with the same value, so either name matches a record set
	/// through the other.
	/// </summary>
	internal enum AgreementSelection { None, Debit, Credit, Combined, Other, Chip, KeyedIn, Fallback, Magstripe, Nordea, MagStripe = Magstripe }
	/// <summary>
	/// Several names share a value: FullCancel and FullReversal equal Cancellation, and
	/// PartialCancel and PartialReversal equal PartialCancellation. The record cannot tell these
	/// apart, and a switch may list only one name of each value.
	/// </summary>
	internal enum DecisionCode
	{
		None, Invalid, Online, Offline, Cancellation, PartialCancellation, Refund, PartialRefund, FullReversalAdvice, PartialReversalAdvice, MSD, MSD_PIN,
		FullCancel = Cancellation, PartialCancel = PartialCancellation, FullReversal = Cancellation, PartialReversal = PartialCancellation,
		RefundAllowed = Refund, RefundDenied = PartialRefund, Rejected = Invalid
	}
	/// <summary>
	/// DeclineOffline is 0, the default of an unset enum field, so cardAction reads as
	/// DeclineOffline until SetCardAction is called.
	/// </summary>
	internal enum CardAction { DeclineOffline = 0, None, Offline, Accept, AcceptOffline, ApproveOffline, GoOnline, ForcedAcceptance, ManualAuthorization, Referenced }
	/// <summary>
	/// None is 0, so terminalMode and verificationAction read as None until they are set; Signature
	/// is an alias of ACTION_SIGNATURE_PERFORMED.
	/// </summary>
	internal enum TerminalMode
	{
		None, Chip, Contactless, Magstripe, Manual, NonChip, PinAndSignature, ACTION_PIN_NOT_PERFORMED, ACTION_PIN_PERFORMED_OFFLINE_OK,
		ACTION_PIN_PERFORMED_ONLINE_OK, ACTION_SIGNATURE_PERFORMED, Signature = ACTION_SIGNATURE_PERFORMED
	}
	internal enum ErrorCode { None, CardRequestedOnline }

	private ErrorMessageEventHandler errorHandler;
	/// <summary>
	/// Initialize sets all of these to empty, so no getter returns null unless a setter has stored
	/// null.
	/// </summary>
	private string accountType, acquirerId, agreementNumber, aid, aidKey, aip, appId, appVersion, cryptogram, usageControl, approvalCode, atc,
		responseText, cardBrand, cardNumber, cardProduct, conditionCode, cryptogramInformation, cvmResults, entryMode, issuerApplicationData,
		issuerCodeTableIndex, issuerCountryCode, languagePreference, language, messageType, pan, referenceData, serviceCode, sessionToken,
		binInfo, loggingStatus, society, trackData, certificate, transactionCode, tsi, tvr, unpredictableNumber, preferredName, scriptResults,
		customerReference, additionalData, schemeCode, dedicatedFileName;
	/// <summary>
	/// currencyCode starts as a fixed two-byte default, and both dates start as three zero bytes.
	/// </summary>
	private byte[] currencyCode, effectiveDate, expiryDate;
	private byte panSequenceNumber;
	/// <summary>
	/// Initialize does not touch these flags, the ints other than the three it sets, the enums,
	/// pendingMessage or errorHandler. After a reuse they keep their earlier values, and on a new
	/// record they hold the language defaults.
	/// </summary>
	private bool panSequenceNumberPresent, forcedAcceptance, forcedOnline, identificationRequired, pinBypassed, reversalPending, serviceCodeFlag,
		signatureRequired, tpsFlag, sameBin;
	/// <summary>
	/// responseCode, resultCode and transactionNumber use -1 as "not set yet"; otherAmount counts
	/// as present only when it is above zero.
	/// </summary>
	private int responseCode, resultCode, sufStatus, otherAmount, reasonCode, transactionNumber;
	private AgreementSelection agreementSelection;
	private DecisionCode decisionCode;
	private CardAction cardAction;
	private ErrorCode errorCode;
	private TerminalMode terminalMode, verificationAction;
	/// <summary>
	/// The host message built for this payment; the record only holds it and does not pack or send
	/// it.
	/// </summary>
	private IsoMessage pendingMessage;
	/// <summary>
	/// Read by every date and time getter; Initialize stamps it again.
	/// </summary>
	private DateTime created;

	/// <summary>
	/// Replaces any earlier handler rather than adding to it.
	/// </summary>
	public void SetErrorHandler(ErrorMessageEventHandler handler) { errorHandler = handler; }

	/// <summary>Empties the record and stamps it with the current time.</summary>
	public void Initialize()
	{
		// Lists the private instance fields of this class. Only those typed string are reset, so a
		// string field added later is cleared with no change here.
		foreach (System.Reflection.FieldInfo field in GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic))
		{
			if (field.FieldType == typeof(string)) field.SetValue(this, string.Empty);
		}
		// New arrays are made on each call, so a reference handed out earlier by GetExpiryDate or
		// GetCurrencyCode no longer points into the record.
		currencyCode = new byte[] { 9, 120 };
		effectiveDate = new byte[3];
		expiryDate = new byte[3];
		responseCode = -1;
		resultCode = -1;
		transactionNumber = -1;
		// Local time, not UTC, feeds tags 9A and 9F21 and the message timestamp.
		created = DateTime.Now;
	}

	/// <summary>
	/// Makes a new record equal to one that has just been reset by Initialize.
	/// </summary>
	public TransactionData() { Initialize(); }

	/// <summary>
	/// Packs a value from 0 to 99 into one BCD byte: 23 gives (2 &lt;&lt; 4) | 3 = 0x23. Every
	/// caller stays in that range, since the year is taken modulo 100.
	/// </summary>
	private static byte Bcd(int value) { return (byte)(((value / 10) << 4) | (value % 10)); }

	// Getters
	public string GetAdditionalData() { return additionalData; }
	public string GetAgreementNumber() { return agreementNumber; }
	public string GetAid() { return aid; }
	public string GetAip() { return aip; }
	/// <summary>
	/// Joined with one space, so with both parts empty the result is a single space.
	/// </summary>
	public string GetAppIdAndVersion() { return appId + " " + appVersion; }
	public string GetApplicationCryptogram() { return cryptogram; }
	public string GetApprovalCode() { return approvalCode; }
	public string GetAtc() { return atc; }
	public string GetAuthorisationResponseCode() { return responseText; }
	public string GetCardBrand() { return cardBrand; }
	public string GetCardNumber() { return cardNumber; }
	public string GetCardProduct() { return cardProduct; }
	public string GetConditionCode() { return conditionCode; }
	public string GetCryptogramInformation() { return cryptogramInformation; }
	public string GetCustomerReference() { return customerReference; }
	public string GetCvmResults() { return cvmResults; }
	/// <summary>
	/// Falls back to the AID while no dedicated file name is set, which is the state right after
	/// Initialize.
	/// </summary>
	public string GetDedicatedFileName() { return dedicatedFileName != string.Empty ? dedicatedFileName : aid; }
	public string GetEntryMode() { return entryMode; }
	public string GetIssuerApplicationData() { return issuerApplicationData; }
	public string GetLanguage() { return language; }
	public string GetLanguagePreference() { return languagePreference; }
	public string GetMessageType() { return messageType; }
	public string GetReferenceData() { return referenceData; }
	public string GetSchemeCode() { return schemeCode; }
	public string GetSessionToken() { return sessionToken; }
	public string GetTrackData() { return trackData; }
	public string GetTsi() { return tsi; }
	public string GetTvr() { return tvr; }
	public string GetUnpredictableNumber() { return unpredictableNumber; }
	public string GetPan() { return pan; }

	/// <summary>Masked: all but the first six and the last four digits become '*'.</summary>
	public string GetPan(bool masked)
	{
		// A PAN of ten digits or fewer has no middle to hide and is returned as is.
		if (!masked || pan.Length <= 10) return pan;
		// A 16-digit "1234567890123456" gives "123456" + 6 stars + "3456".
		return pan.Substring(0, 6) + new string('*', pan.Length - 10) + pan.Substring(pan.Length - 4);
	}

	/// <summary>yyMMddHHmmss for a host message, else yyMMdd (tag 9A as hex).</summary>
	public string GetTransactionDate(bool forMessage) { return created.ToString(forMessage ? "yyMMddHHmmss" : "yyMMdd"); }
	/// <summary>Tag 9A: YY MM DD in BCD.</summary>
	public byte[] GetTransactionDate() { return new byte[] { Bcd(created.Year % 100), Bcd(created.Month), Bcd(created.Day) }; }
	/// <summary>Tag 9F21: HH MM SS in BCD.</summary>
	public byte[] GetTransactionTime() { return new byte[] { Bcd(created.Hour), Bcd(created.Minute), Bcd(created.Second) }; }
	/// <summary>
	/// Returns the stored array itself, so a change through the result changes the record.
	/// </summary>
	public byte[] GetCurrencyCode() { return currencyCode; }
	/// <summary>Tag 5F24 as the card gives it (YY MM DD in BCD); the keyed-in path writes into it.</summary>
	public byte[] GetExpiryDate() { return expiryDate; }
	public int GetOtherAmount() { return otherAmount; }
	public int GetReasonCode() { return reasonCode; }
	public int GetResponseCode() { return responseCode; }
	public int GetResultCode() { return resultCode; }
	public int GetTransactionNumber() { return transactionNumber; }
	/// <summary>
	/// Always 0, whatever kind of transaction the record holds.
	/// </summary>
	public byte GetTransactionType() { return 0; }
	public AgreementSelection GetAgreementSelection() { return agreementSelection; }
	public CardAction GetCardAction() { return cardAction; }
	public DecisionCode GetDecisionCode() { return decisionCode; }
	public ErrorCode GetErrorCode() { return errorCode; }
	public IsoMessage GetPendingMessage() { return pendingMessage; }
	public TerminalMode GetTerminalMode() { return terminalMode; }
	public TerminalMode GetVerificationAction() { return verificationAction; }
	/// <summary>
	/// Zero and negative amounts both count as no other amount.
	/// </summary>
	public bool HasOtherAmount() { return otherAmount > 0; }
	/// <summary>
	/// Any non-empty approval code counts as authorized; SetApprovalCode turns null into empty so
	/// this test holds.
	/// </summary>
	public bool IsAuthorized() { return approvalCode != string.Empty; }
	/// <summary>
	/// Contactless counts as a chip read here.
	/// </summary>
	public bool IsChipRead() { return terminalMode == TerminalMode.Chip || terminalMode == TerminalMode.Contactless; }
	public bool IsIdentificationRequired() { return identificationRequired; }
	/// <summary>
	/// True only for the Fallback selection; no separate fallback flag is kept.
	/// </summary>
	public bool IsFallback() { return agreementSelection == AgreementSelection.Fallback; }
	public bool IsOnlineForced() { return forcedOnline; }
	/// <summary>
	/// Reads the same flag that SetSignatureRequired writes.
	/// </summary>
	public bool IsSignatureForced() { return signatureRequired; }

	// Setters
	public void SetAccountType(string v) { accountType = v; }
	public void SetAcquirerId(string v) { acquirerId = v; }
	public void SetAgreementNumber(string v) { agreementNumber = v; }
	public void SetAgreementSelection(AgreementSelection v) { agreementSelection = v; }
	public void SetAid(string v) { aid = v; }
	public void SetAidKey(string v) { aidKey = v; }
	public void SetAip(string v) { aip = v; }
	public void SetAppId(string v) { appId = v; }
	public void SetAppVersion(string v) { appVersion = v; }
	public void SetApplicationCryptogram(string v) { cryptogram = v; }
	public void SetApplicationUsageControl(string v) { usageControl = v; }
	/// <summary>
	/// Null becomes empty so that IsAuthorized stays false when no code is given.
	/// </summary>
	public void SetApprovalCode(string v) { approvalCode = v ?? string.Empty; }
	public void SetAuthorisationResponseCode(string v) { responseText = v; }
	public void SetAtc(string v) { atc = v; }
	public void SetCardAction(CardAction v) { cardAction = v; }
	public void SetCardBrand(string v) { cardBrand = v; }
	public void SetCardNumber(string v) { cardNumber = v; }
	public void SetCardProduct(string v) { cardProduct = v; }
	public void SetConditionCode(string v) { conditionCode = v; }
	public void SetCryptogramInformationData(string v) { cryptogramInformation = v; }
	/// <summary>
	/// Stores the caller's array without copying it.
	/// </summary>
	public void SetCurrencyCode(byte[] v) { currencyCode = v; }
	public void SetCvmResults(string v) { cvmResults = v; }
	public void SetDecisionCode(DecisionCode v) { decisionCode = v; }
	public void SetEffectiveDate(byte[] v) { effectiveDate = v; }
	public void SetEntryMode(string v) { entryMode = v; }
	public void SetErrorCode(ErrorCode v) { errorCode = v; }
	/// <summary>
	/// Replaces the array; a reference taken earlier through GetExpiryDate or xu keeps the old
	/// bytes.
	/// </summary>
	public void SetExpirationDate(byte[] v) { expiryDate = v; }
	public void SetForcedAcceptance(bool v) { forcedAcceptance = v; }
	public void SetForcedOnline(bool v) { forcedOnline = v; }
	public void SetIdentificationRequired(bool v) { identificationRequired = v; }
	public void SetIssuerApplicationData(string v) { issuerApplicationData = v; }
	public void SetIssuerCodeTableIndex(string v) { issuerCodeTableIndex = v; }
	public void SetIssuerCountryCode(string v) { issuerCountryCode = v; }
	public void SetLanguage(string v) { language = v; }
	public void SetLanguagePreference(string v) { languagePreference = v; }
	public void SetMessageType(string v) { messageType = v; }
	/// <summary>
	/// Null becomes empty so that GetPan(bool) can read Length safely.
	/// </summary>
	public void SetPan(string v) { pan = v ?? string.Empty; }
	public void SetPanSequenceNumber(byte v) { panSequenceNumber = v; }
	public void SetPanSequenceNumberPresent(bool v) { panSequenceNumberPresent = v; }
	public void SetPendingMessage(IsoMessage v) { pendingMessage = v; }
	public void SetPinBypassed(bool v) { pinBypassed = v; }
	public void SetPreferredName(string v) { preferredName = v; }
	public void SetReferenceData(string v) { referenceData = v; }
	public void SetResponseCode(int v) { responseCode = v; }
	public void SetResultCode(int v) { resultCode = v; }
	public void SetReversalPending(bool v) { reversalPending = v; }
	public void SetSameBin(bool v) { sameBin = v; }
	public void SetScriptResults(string v) { scriptResults = v; }
	public void SetServiceCode(string v) { serviceCode = v; }
	public void SetServiceCodeFlag(bool v) { serviceCodeFlag = v; }
	public void SetSessionToken(string v) { sessionToken = v; }
	public void SetSignatureRequired(bool v) { signatureRequired = v; }
	/// <summary>
	/// The Suf setters fill the binInfo, loggingStatus and society fields, which have no getter in
	/// this class.
	/// </summary>
	public void SetSufBinInfo(string v) { binInfo = v; }
	public void SetSufLoggingStatus(string v) { loggingStatus = v; }
	public void SetSufSociety(string v) { society = v; }
	public void SetSufStatus(int v) { sufStatus = v; }
	public void SetTerminalMode(TerminalMode v) { terminalMode = v; }
	public void SetTpsFlag(bool v) { tpsFlag = v; }
	public void SetTrackData(string v) { trackData = v; }
	public void SetTransactionCertificate(string v) { certificate = v; }
	public void SetTransactionCode(string v) { transactionCode = v; }
	public void SetTsi(string v) { tsi = v; }
	public void SetTvr(string v) { tvr = v; }
	public void SetUnpredictableNumber(string v) { unpredictableNumber = v; }
	public void SetVerificationAction(TerminalMode v) { verificationAction = v; }

	/// <summary>The expiry date (tag 5F24) under a second name; the keyed-in path writes through it.</summary>
	public byte[] xu() { return GetExpiryDate(); }
}
