/*
 * Holds the state of one card transaction and connects the payment flow to the host application.
 * Callers fill it through the Set methods and attach delegates through the Add/Remove listener
 * methods, and the flow raises events that reach whichever delegates are attached. A single
 * DataStorage, kept in a static field and replaced by each constructor call, receives error
 * reports and supplies the batch counter. UpdateSequenceNumber derives systemTraceCounter from
 * that counter, and BuildTransactionId reads it, so an id reflects the newest counter only after
 * UpdateSequenceNumber has run. RequestManualAuthorization and BuildReceiptLines read the
 * transaction field directly, so it must be set before they run.
 */
using System;
using System.Collections;
using System.Data;
using System.Runtime.CompilerServices;

using fi.zenleren.EMVLumoCore;
using static fi.zenleren.EMVLumoCore.Terminal;
using fi.zenleren.EMVLumoDevice;
using fi.zenleren.EMVLumoUtil;
using fi.zenleren.EMVLumoUtil.Storage;

internal sealed partial class ApplicationSelector
{
    private Configuration configuration;
    private Itos device;

    private TransactionData transaction;

    private TransactionTypes transactionType;
    private int Amount = 0;
    private int sequenceNumber = 0;
    private string sessionId = String.Empty;

    /// <summary>
    /// OnStatusUpdate checks this text: status codes of 1000 or more reach listeners only while it
    /// contains "SALE_STRONGAUTH".
    /// </summary>
    private string activeScreen = String.Empty;
    /// <summary>
    /// GetPendingMessage returns this text and ClearPendingMessage resets it to empty.
    /// </summary>
    private string formattedAmount = String.Empty;
    private string lastMessage = String.Empty;

    private bool isDuplicate = false;

    /// <summary>
    /// OnTransactionReceipt stores the customer receipt here and the merchant receipt in logFooter
    /// before it forwards either one.
    /// </summary>
    private string logBody = String.Empty;
    private string logFooter = String.Empty;

    private TransactionState transactionState = TransactionState.Unknown;
    private bool isLoggingEnabled = false;
    private TxtLogger logger = null;

    /// <summary>
    /// GetParameters and SetParameters read and replace this table as a whole; SetParameters stores
    /// the caller's table itself, not a copy.
    /// </summary>
    private Hashtable failureCodes = new Hashtable();

    private bool transactionAborted = false;
    private bool isAbortRequested = false;
    private int pinTimeout = 60;
    private int cardWaitSeconds = 10;

    private Outcome outcome = Outcome.Unknown;

    private AidEntry currentAid;
    private Agreement currentApplication;
    private AgreementInfo agreementInfo;
    private Translator translator;

    private StatusUpdateEventHandler statusUpdateHandler;
    private TransactionStateEventHandler transactionStateHandler;
    private TransactionReceiptHandler transactionReceiptHandler;
    private RawReceiptHandler rawReceiptHandler;
    private GenericPrintHandler genericPrintHandler;
    private PINBypassRequestHandler pinBypassRequestHandler;
    private RefundRequestHandler refundRequestHandler;
    private CheckIdentityHandler checkIdentityHandler;
    private ManualAuthorizationHandler manualAuthorizationHandler;
    private VisualIdentificationHandler visualIdentificationHandler;
    private HotCardActionHandler hotCardActionHandler;
    private IsCardPresentHandler isCardPresentHandler;
    private CheckSignatureHandler checkSignatureHandler;

    /// <summary>
    /// Static, so every instance shares the storage passed to the most recent constructor call.
    /// ReportFault uses it as well, so it throws NullReferenceException if no instance has been
    /// built yet.
    /// </summary>
    private static DataStorage storage;

    /// <summary>
    /// BuildTransactionId uses this value. It starts at 1, and UpdateSequenceNumber overwrites it
    /// with POS_ID followed by three counter digits.
    /// </summary>
    private int systemTraceCounter = 1;
    /// <summary>
    /// Holds the highest storage counter seen so far. Starting at 0 means the first positive
    /// counter value is always accepted.
    /// </summary>
    private int batchNumber = 0;
    private IsoMessage currentMessage;
    private DataTable recordTable;

    /// <summary>
    /// IsBusy and SetBusy read and write this flag.
    /// </summary>
    private bool proxyAuthentication = false;
    private bool onlineEnabled = true;
    private bool isChipEnabled = true;

    private bool hasErrorBanner = false;
    private bool isIccDisabled = false;
    private bool batchRequested = false;
    /// <summary>
    /// While this is true, IsVoiceReferralAllowed permits a voice referral only after a network
    /// error.
    /// </summary>
    private bool awaitingSplit = false;

    #region Public Constructors
    /// <summary>
    /// The ref parameters are only read. The storage goes into the static field, so building a
    /// second instance redirects error reports for every instance.
    /// </summary>
    public ApplicationSelector(ref DataStorage dataStorage, ref TxtLogger txtLogger)
    {
        storage = dataStorage;
        this.logger = txtLogger;
    }
    #endregion

    private void ReportError(string source, string message)
    {
        storage.ReceiveError("ERROR", source, message);
    }

    /// <summary>
    /// Static, so it can be called without an instance. It still needs a constructor to have set
    /// storage first.
    /// </summary>
    public static void ReportFault(string category, string source, string message)
    {
        storage.ReceiveError(category, source, message);
    }

    #region Event Listeners
    /// <summary>
    /// Synchronized on an instance method locks the whole instance, so concurrent add and remove
    /// calls on one selector are serialized. Adding the same delegate twice makes it run twice, and
    /// each remove takes away one copy.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public void AddStatusUpdateListener(StatusUpdateEventHandler handler)
    {
        this.statusUpdateHandler += handler;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void RemoveStatusUpdateListener(StatusUpdateEventHandler handler)
    {
        this.statusUpdateHandler -= handler;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void AddTransactionStateListener(TransactionStateEventHandler handler)
    {
        this.transactionStateHandler += handler;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void RemoveTransactionStateListener(TransactionStateEventHandler handler)
    {
        this.transactionStateHandler -= handler;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void AddTransactionReceiptListener(TransactionReceiptHandler handler)
    {
        this.transactionReceiptHandler += handler;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void RemoveTransactionReceiptListener(TransactionReceiptHandler handler)
    {
        this.transactionReceiptHandler -= handler;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void AddRawReceiptListener(RawReceiptHandler handler)
    {
        this.rawReceiptHandler += handler;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void RemoveRawReceiptListener(RawReceiptHandler handler)
    {
        this.rawReceiptHandler -= handler;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void AddGenericPrintListener(GenericPrintHandler handler)
    {
        this.genericPrintHandler += handler;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void RemoveGenericPrintListener(GenericPrintHandler handler)
    {
        this.genericPrintHandler -= handler;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void AddPinBypassListener(PINBypassRequestHandler handler)
    {
        this.pinBypassRequestHandler += handler;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void RemovePinBypassListener(PINBypassRequestHandler handler)
    {
        this.pinBypassRequestHandler -= handler;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void AddRefundRequestListener(RefundRequestHandler handler)
    {
        this.refundRequestHandler += handler;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void RemoveRefundRequestListener(RefundRequestHandler handler)
    {
        this.refundRequestHandler -= handler;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void AddCheckIdentityListener(CheckIdentityHandler handler)
    {
        this.checkIdentityHandler += handler;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void RemoveCheckIdentityListener(CheckIdentityHandler handler)
    {
        this.checkIdentityHandler -= handler;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void AddManualAuthorizationListener(ManualAuthorizationHandler handler)
    {
        this.manualAuthorizationHandler += handler;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void RemoveManualAuthorizationListener(ManualAuthorizationHandler handler)
    {
        this.manualAuthorizationHandler -= handler;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void AddVisualIdentificationListener(VisualIdentificationHandler handler)
    {
        this.visualIdentificationHandler += handler;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void RemoveVisualIdentificationListener(VisualIdentificationHandler handler)
    {
        this.visualIdentificationHandler -= handler;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void AddHotCardActionListener(HotCardActionHandler handler)
    {
        this.hotCardActionHandler += handler;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void RemoveHotCardActionListener(HotCardActionHandler handler)
    {
        this.hotCardActionHandler -= handler;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void AddIsCardPresentListener(IsCardPresentHandler handler)
    {
        this.isCardPresentHandler += handler;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void RemoveIsCardPresentListener(IsCardPresentHandler handler)
    {
        this.isCardPresentHandler -= handler;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void AddCheckSignatureListener(CheckSignatureHandler handler)
    {
        this.checkSignatureHandler += handler;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void RemoveCheckSignatureListener(CheckSignatureHandler handler)
    {
        this.checkSignatureHandler -= handler;
    }
    #endregion

    #region Private Methods
    /// <summary>
    /// Reads the number that starts at the first digit of BuildLabel. For a label such as
    /// "build-7-me", the first digit is '7', the substring is "7-me", and removing "-me" leaves
    /// "7".
    /// </summary>
    private int ParseBuildNumber()
    {
        try
        {
            // If the label has no digit, IndexOfAny returns -1 and Substring throws. That
            // exception, and a FormatException from leftover non-digits, both end up in the catch
            // below.
            int index = fi.zenleren.VersionInfo.BuildLabel.IndexOfAny(new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' });
            String result = fi.zenleren.VersionInfo.BuildLabel.Substring(index, fi.zenleren.VersionInfo.BuildLabel.Length - index).Replace("-me", String.Empty);
            return Convert.ToInt32(result);
        }
        catch (Exception e)
        {
            this.ReportError("GetBuildNumber", e.Message);
        }
        // Returned only when parsing threw, after the error has gone to storage.
        return 4;
    }
    #endregion

    #region Get / Set Methods
    public void SetTranslator(Translator value)
    {
        this.translator = value;
    }

    public Configuration GetConfiguration()
    {
        return this.configuration;
    }

    public void SetConfiguration(Configuration value)
    {
        this.configuration = value;
    }

    public Itos GetDisplayDevice()
    {
        return this.device;
    }

    public void SetDisplayDevice(Itos value)
    {
        this.device = value;
    }

    public TransactionTypes GetTransactionType()
    {
        return this.transactionType;
    }

    public void SetTransactionType(TransactionTypes value)
    {
        this.transactionType = value;
    }

    public int GetAmount()
    {
        return this.Amount;
    }

    public void SetAmount(int value)
    {
        this.Amount = value;
    }

    public int GetSequenceNumber()
    {
        return this.sequenceNumber;
    }

    public void SetSequenceNumber(int value)
    {
        this.sequenceNumber = value;
    }

    public String GetMerchantReference()
    {
        return this.sessionId;
    }

    public void SetMerchantReference(String value)
    {
        this.sessionId = value;
    }

    public void SetDuplicate(bool value)
    {
        this.isDuplicate = value;
    }

    public Hashtable GetParameters()
    {
        return this.failureCodes;
    }

    public void SetParameters(Hashtable value)
    {
        this.failureCodes = value;
    }

    public TransactionState GetTransactionState()
    {
        return this.transactionState;
    }

    public bool IsBusy()
    {
        return proxyAuthentication;
    }

    public void SetBusy(bool value)
    {
        proxyAuthentication = value;
    }

    public bool IsChipEnabled()
    {
        return isChipEnabled;
    }

    public void SetChipEnabled(bool value)
    {
        isChipEnabled = value;
    }

    public bool IsOnlineEnabled()
    {
        return onlineEnabled;
    }

    public void SetOnlineEnabled(bool value)
    {
        onlineEnabled = value;
    }

    public String GetPendingMessage()
    {
        return this.formattedAmount;
    }

    public void ClearPendingMessage(string value)
    {
        this.formattedAmount = String.Empty;
    }
    #endregion

    #region Events Handlers

    /// <summary>
    /// Each On method calls the attached delegates only when at least one listener is registered;
    /// otherwise the event is dropped silently. The ref variants leave the caller's values
    /// unchanged when no listener is attached.
    /// </summary>
    protected void OnGenericPrint(string text)
    {
        if (this.genericPrintHandler != null)
        {
            this.genericPrintHandler(text);
        }
    }

    protected void OnRawReceipt(byte[] data)
    {
        if (this.rawReceiptHandler != null)
        {
            this.rawReceiptHandler(data);
        }
    }

    /// <summary>
    /// The part is cached before the listener runs, so logBody and logFooter are set even when no
    /// receipt listener is attached. A part other than Merchant or Customer is forwarded without
    /// being cached.
    /// </summary>
    protected void OnTransactionReceipt(ReceiptPart part, string receipt)
    {
        if (part == ReceiptPart.Merchant)
        {
            this.logFooter = receipt;
        }
        else if (part == ReceiptPart.Customer)
        {
            this.logBody = receipt;
        }

        if (this.transactionReceiptHandler != null)
        {
            this.transactionReceiptHandler((int)part, receipt);
        }
    }

    protected void OnStatusUpdate(int status, string message)
    {
        // Codes below 1000 always pass. Higher codes, such as 1620 from
        // RequestManualAuthorization, are filtered out unless the active screen name contains
        // "SALE_STRONGAUTH".
        if (CommonFunctions.StringContains(this.activeScreen, "SALE_STRONGAUTH") == false)
        {
            if (status >= 1000)
                return;
        }

        if (this.statusUpdateHandler != null)
        {
            this.statusUpdateHandler(status, message);
        }
    }

    /// <summary>
    /// Reduces the state to a 0/1 status. Interrupted gives 1, Completed gives 1 unless the outcome
    /// is OnlineDeclined, and every other state, including Unknown, gives 0.
    /// </summary>
    protected void OnTransactionState()
    {
        int status = 0;
        if (this.transactionState == TransactionState.TransactionInterrupted)
        {
            status = 1;
        }
        else if (this.transactionState == TransactionState.Completed)
        {
            if (this.outcome == Outcome.OnlineDeclined)
            {
                status = 0;
            }
            else
            {
                status = 1;
            }
        }

        // Empty when no application has been chosen, so listeners get "" rather than null.
        string cardLabel = string.Empty;
        if (this.currentApplication != null)
        {
            cardLabel = this.currentApplication.GetCardName();
        }

        if (this.transactionStateHandler != null)
        {
            bool checkIdentity = false;
            if (this.transaction != null)
            {
                checkIdentity = this.transaction.IsIdentificationRequired();
            }

            int duplicateFlag = 0;
            string tvr = String.Empty;
            string tsi = String.Empty;

            // A null TVR or TSI becomes an empty string, so listeners never receive null for
            // either one.
            if (this.transaction != null)
            {
                tvr = this.transaction.GetTvr() == null ? String.Empty : this.transaction.GetTvr();
                tsi = this.transaction.GetTsi() == null ? String.Empty : this.transaction.GetTsi();
            }

            if (this.isDuplicate == true)
            {
                duplicateFlag = 1;
            }

            // The raw state also goes out as a byte, so listeners can tell apart the states that
            // share a status. The last two arguments are always 0 and an empty string.
            this.transactionStateHandler((int)this.transactionType, this.Amount, this.sessionId, status, duplicateFlag, tvr, tsi, (byte)this.transactionState, cardLabel, checkIdentity, 0, String.Empty);
        }
    }

    /// <summary>
    /// When awaitingSplit is false, referral is always allowed. When it is true, referral needs a
    /// non-zero networkError and AllowVoiceReferralOnChipWhenNetworkError to be set; for example,
    /// error 0 gives false.
    /// </summary>
    private bool IsVoiceReferralAllowed(int networkError)
    {
        bool result = false;
        if (this.awaitingSplit)
        {
            if (networkError != 0 && configuration.AllowVoiceReferralOnChipWhenNetworkError == true)
            {
                result = true;
            }
            else
            {
                result = false;
            }
        }
        else
        {
            result = true;
        }
        return result;
    }

    /// <summary>
    /// When referral is not allowed, the method only logs and returns, and authorizationCode keeps
    /// the value the caller passed in. Otherwise the manual authorization listener is expected to
    /// write the code through the ref parameter.
    /// </summary>
    protected void RequestManualAuthorization(string title, string reference, string details, ref string authorizationCode, int networkError)
    {
        if (this.IsVoiceReferralAllowed(networkError) == false)
        {
            this.logger.Log(TxtLogger.LogLevel.Error, TxtLogger.LogType.FILE, "Voice referral not allowed");
            return;
        }

        // 1620 is at least 1000, so OnStatusUpdate forwards it only while the active screen
        // contains "SALE_STRONGAUTH".
        this.OnStatusUpdate(1620, "");

        this.ShowMessage(false, String.Empty);

        string message = device.GetControlCharStr(fi.zenleren.EMVLumoDevice.Itos.DisplayMessageControlChars.EnableMessageDisplaying) +
            Translate(configuration.DefaultLanguage, "call_center_voice_referral_1", "Call our") +
            device.GetControlCharStr(fi.zenleren.EMVLumoDevice.Itos.DisplayMessageControlChars.NextLine) +
            device.GetControlCharStr(fi.zenleren.EMVLumoDevice.Itos.DisplayMessageControlChars.NextLine);

        // Requires transaction to be set. The card number is grouped for display: a 16-character
        // value prints as "aaaa bbbb cccc " then a new line, then "dddd".
        for (int idx = 0; idx < this.transaction.GetCardNumber().Length; idx++)
        {
            if (idx > 0 && idx % 4 == 0)
            {
                message = message + " ";
            }
            // At index 12 both checks pass, so the space is added before the line break and the
            // third group ends in a trailing space.
            if (idx > 0 && idx % 12 == 0)
            {
                message = message + this.device.GetControlCharStr(Itos.DisplayMessageControlChars.NextLine);
            }
            message = message + this.transaction.GetCardNumber()[idx];
            
        }
        device.DisplayMessage(message);

        if (this.manualAuthorizationHandler != null)
        {
            // The listener receives the value returned by GetPan(false), which can differ from the
            // card number shown on the display.
            this.manualAuthorizationHandler(title, this.transaction.GetPan(false), reference, details, ref authorizationCode);
        }
    }

    protected void OnPinBypassRequest(ref bool bypass)
    {
        if (this.pinBypassRequestHandler != null)
        {
            this.pinBypassRequestHandler(ref bypass);
        }
    }

    protected void OnRefundRequest(ref bool accepted, ref bool cancelled)
    {
        if (this.refundRequestHandler != null)
        {
            this.refundRequestHandler(ref accepted, ref cancelled);
        }
    }

    protected void OnIsCardPresent(ref bool present)
    {
        if (this.isCardPresentHandler != null)
        {
            this.isCardPresentHandler(ref present);
        }
    }

    protected void OnVisualIdentification(string message, ref bool identified)
    {
        if (this.visualIdentificationHandler != null)
        {
            this.visualIdentificationHandler(message, ref identified);
        }
    }

    protected void OnHotCardAction(int code, string title, string message, ref int action)
    {
        if (this.hotCardActionHandler != null)
        {
            this.hotCardActionHandler(code, title, message, ref action);
        }
    }

    protected void OnCheckSignature()
    {
        if (this.checkSignatureHandler != null)
        {
            this.checkSignatureHandler();
        }
    }

    protected void OnCheckIdentity()
    {
        if (this.checkIdentityHandler != null)
        {
            this.checkIdentityHandler();
        }
    }
    #endregion

    #region Receipts
    /// <summary>
    /// Returns true only when storage hands out a counter above batchNumber. SetPinTryTag runs
    /// whenever storage exists, whether or not the counter advanced.
    /// </summary>
    private bool UpdateSequenceNumber()
    {
        bool result = false;
        if (storage != null)
        {
            // Each call asks storage for a new counter value. A value at or below the last one
            // seen leaves batchNumber and systemTraceCounter unchanged.
            int counter = storage.NewCounterValue("xml_batch_sentence");
            if (counter > this.batchNumber)
            {
                this.batchNumber = counter;

                string substring = counter.ToString().PadLeft(3, '0');

                // The counter is padded to at least three digits and its last three are appended
                // to POS_ID. With POS_ID 12, counter 7 gives "007" and 12007, and counter 1234
                // gives "234" and 12234. A non-numeric or too-long result makes Convert.ToInt32
                // throw, and this method does not catch it.
                this.systemTraceCounter = Convert.ToInt32(configuration.POS_ID + substring.Substring(substring.Length - 3));

                result = true;
            }
            this.SetPinTryTag();
        }
        return result;
    }

    /// <summary>
    /// Builds a date prefix in the form yyMMdd from the local clock, followed by the trace digits,
    /// for example "240315" + "012007".
    /// </summary>
    private string BuildTransactionId()
    {
        String result = String.Empty;
        // Substring(2) drops the first two digits of a four-digit year, leaving two.
        result += System.DateTime.Now.Year.ToString().Substring(2);
        result += System.DateTime.Now.Month.ToString().PadLeft(2, '0');
        result += System.DateTime.Now.Day.ToString().PadLeft(2, '0');

        // Six digits keep the id at twelve characters. The counter 12007 becomes "012007". A
        // counter of more than six digits keeps its last six, so the batch counter's digits stay.
        String batch = systemTraceCounter.ToString().PadLeft(6, '0');
        result += batch.Substring(batch.Length - 6);
        return result;
    }

    /// <summary>
    /// Looks up key "PRINT_" + key in either the default language or the card's language. Any
    /// exception, such as a null transaction when the card language is used, is reported and the
    /// English default is returned.
    /// </summary>
    private String LocalizeMessage(bool useDefaultLanguage, String key, String defaultText)
    {
        try
        {
            if (useDefaultLanguage)
            {
                return this.Translate(this.configuration.DefaultLanguage, "PRINT_" + key, defaultText);
            }
            else
            {
                return this.Translate(this.transaction.GetLanguage(), "PRINT_" + key, defaultText);
            }
        }
        catch (Exception e)
        {
            this.ReportError("PrintTranslate", e.Message);
            return defaultText;
        }
    }

    /// <summary>
    /// Appends to the caller's receiptText and replaces amountLine in place. Transaction types not
    /// handled below leave receiptText ending with the padded "Application:" label and amountLine
    /// unchanged.
    /// </summary>
    private void BuildReceiptLines(bool useDefaultLanguage, int labelWidth, ref String receiptText, ref String amountLine)
    {
        String language = String.Empty;
        if (useDefaultLanguage)
        {
            language = configuration.DefaultLanguage;
        }
        else
        {
            language = this.transaction.GetLanguage();
        }

        // PadRight widens the label to labelWidth so the value lines up in a column; a label
        // already longer than labelWidth stays as it is.
        receiptText += (this.LocalizeMessage(useDefaultLanguage, "APPLI", "Application") + ": ").PadRight(labelWidth);

        switch (transactionType)
        {
            case TransactionTypes.Purchase:
                receiptText += this.Translate(language, "PRINT_PURCHASE", "PURCHASE");
                amountLine = FormatAmount(Amount) + "€";
                string totalLabel = this.LocalizeMessage(useDefaultLanguage, "TOTAL_AMOUNT", "TOTAL AMOUNT");
                // Right-aligns the amount on a 40-character line. A 12-character label and an
                // 8-character amount get 20 spaces between them. If label and amount exceed 40
                // characters together, the pad count is negative and PadLeft throws
                // ArgumentOutOfRangeException.
                amountLine = totalLabel + String.Empty.PadLeft(40 - totalLabel.Length - amountLine.Length) + amountLine;
                break;
            case TransactionTypes.Refund_Cancel:
                amountLine = FormatAmount(Amount) + "€";
                // MSD and MSD_PIN decision codes are printed as magstripe refunds; every other
                // decision code is printed as a chip refund.
                if (this.transaction.GetDecisionCode() == TransactionData.DecisionCode.MSD || this.transaction.GetDecisionCode() == TransactionData.DecisionCode.MSD_PIN)
                {
                    receiptText += this.Translate(language, "PRINT_MAG_REFUND", "MAGSTRIPE REFUND");
                    // The amount is right-aligned in a 32-character field after the refund label.
                    // A 6-character amount gets 26 spaces, so the line length depends on how long
                    // the translated label is.
                    amountLine = this.Translate(language, "PRINT_MAG_REFUND", "MAGSTRIPE REFUND") + String.Empty.PadLeft(32 - amountLine.Length) + amountLine;
                }
                else
                {
                    receiptText += this.Translate(language, "PRINT_CHIP_REFUND", "CHIP REFUND");
                    amountLine = this.Translate(language, "PRINT_CHIP_REFUND", "CHIP REFUND") + String.Empty.PadLeft(33 - amountLine.Length) + amountLine;
                }
                break;
            // These types add nothing after the application label and leave amountLine as the
            // caller passed it.
            case TransactionTypes.CashWithdrawal:
            case TransactionTypes.Cashback:
            case TransactionTypes.AuthorizeWithoutAmount:
            case TransactionTypes.ConfirmWithoutAmount:
            case TransactionTypes.Bonus:
                break;
        }
    }
    #endregion
}
