/*
 * Puts one of two back ends behind a single set of events. With a Sagem device, calls pass to the
 * device and its events are forwarded. With an Itos device, an ApplicationSelector kernel is built
 * from the storage and its transaction runs on a background thread. Both routes send state reports
 * through SagemTransactionStateChanged, which stores the last state and raises
 * OnTransactionFinished when m_Running is set and a final state arrives. m_Running is set by a
 * start and cleared by a failed start or by the first final state. The constructor used decides
 * which of m_Sagem and m_Selector is set, and the other stays null.
 */
using System.Collections;
using fi.zenleren.EMVLumoDevice;
using fi.zenleren.EMVLumoUtil;
using fi.zenleren.EMVLumoUtil.Storage;

namespace fi.zenleren.EMVLumoCore
{
    /// <summary>
    /// The payment terminal as the transaction dialog and the EMV kernel see it. Over a Sagem the calls
    /// go to the device and its events are relayed; OnTransactionFinished is raised once per payment
    /// from its final state.
    /// </summary>
    public class Terminal
    {
        // The kernel's names and the dialog's names stand for the same payments.
        public enum TransactionTypes { Purchase, Refund_Cancel, CashWithdrawal, Cashback, AuthorizeWithoutAmount, ConfirmWithoutAmount, Bonus, Sale, SendTransactions, CANCEL_REFUND = Refund_Cancel }

        // The state bytes that TransactionDialog.GetStateText shows; 0x50 + n are the authorization attempts.
        public enum TransactionState : byte
        {
            /// <summary>
            /// These are the raw bytes that SagemTransactionStateChanged compares: 0x80 and 0xF0
            /// end a payment there, and so does 0xF2, which has no member here.
            /// </summary>
            InsertCard = 0x00, SelectApplication = 0x20, ReadingCard = 0x30, EnterPin = 0x40, IncorrectPIN = 0x41, LastPinTry = 0x42,
            PinLocked = 0x43, PinEntryCompleted = 0x45, Authorized = 0x60, PrintingReceipts = 0x70, Completed = 0x80,
            CompletedCardRemoved = 0x81, SendingBatches = 0x90, SendingBatchesDone = 0x91, TransactionInterrupted = 0xF0,
            FallbackToMagStripe = 0xF1, ChecksumDoesNotMatch = 0xF3, Unknown = 0xFF
        }

        // Codes 1..999 are the host's authorization responses, so these start at 1000.
        public enum FailureCodes
        {
            /// <summary>
            /// UNDEFINED is 1000 and each later member counts up by one in declaration order, so
            /// AGREEMENT_NOT_FOUND is 1001 and AUTHORIZATION_DECLINE is 1004. Inserting a member
            /// shifts every value after it.
            /// </summary>
            UNDEFINED = 1000, AGREEMENT_NOT_FOUND, AID_OUTDATED, AUTHORIZATION_CODE_CHECKSUM_MISMATCH, AUTHORIZATION_DECLINE,
            AUTHORIZATION_DECLINE_TAKE_CARD, AUTHORIZATION_ERROR, AUTHORIZATION_NO_ONLINE_CONNECTION, BIN_OUTDATED, BLACKLIST_FAILURE,
            BLOCKED_APPLICATION, CANCELLATION_NOT_ALLOWED, CANCEL_ON_API, CANCEL_ON_TERMINAL, CARD_BLOCKED, CARD_ON_BLACKLIST,
            CARD_ON_BLACKLIST_CALL_POLICE, CARD_ON_BLACKLIST_TAKE_CARD, CARD_REMOVED, CASHWITHDRAWAL_NOT_ALLOWED,
            CONFIG_INVALID_OR_NOT_FOUND, CONFIG_OUTDATED, DATA_NOT_READ, EXPIRED_CARD, HOTCARD_OUTDATED, INCORRECT_SW_ON_TERMINAL,
            INVALID_CANCELLATION, INVALID_PAN_LENGTH, KEYING_IN_NOT_ALLOWED, NO_CONNECTION_TO_DEVICE, NO_MATCHING_APPLICATIONS_ON_CHIP,
            PARTIAL_CANCELLATION_NOT_ALLOWED, PARTIAL_REFUND_NOT_ALLOWED, PUBLIC_KEYS_OUTDATED, PURCHASE_MAX_LIMIT_EXCEEDED,
            PURCHASE_MIN_LIMIT_EXCEEDED, REFUND_FALLBACK_REJECTED, REFUND_NOT_ALLOWED, SERIAL_NBR_ERROR, TRANSLATION_OUTDATED,
            EMVLUMO_ERROR, EMVLUMO_COMMUNICATION_ERROR, EMVLUMO_TRANSACTION_CANCELLED, EMVLUMO_TERMINAL_STATE_DOWN,
            EMVLUMO_COULD_NOT_CONNECT_TO_AUTHORIZATION_SERVER
        }

        // Sagem reports 1 when its port is disconnected.
        public enum TerminalState { TERMINAL_DEVICE_NOT_CONNECTED = 1, TERMINAL_CONNECTION_DOWN = 2 }

        // ISO 4217 numbers; the name is printed after the amount.
        public enum CurrencyCodes { EUR = 978, SEK = 752, NOK = 578, DKK = 208, GBP = 826, USD = 840 }

        public enum ReaderMode { READERMODE_EMV_LUMO_HYBRID, READERMODE_MANUAL }

        /// <summary>
        /// Terminal itself reads only State, which is stored in m_State and checked for a final
        /// value, and it passes Result and TransactionReceiverAN on to OnTransactionFinished. The
        /// other arguments go to listeners unchanged.
        /// </summary>
        public delegate void TransactionStateEventHandler(int TransactionType, int Amount, string ArchiveID, int Result, int InputType, string TVR, string TSI, byte State, string TransactionReceiverAN, bool CheckIdentity, int IssuerCountryCode, string TransactionSyncID);
        public delegate void TransactionReceiptHandler(int ReceiptType, string ReceiptData);
        public delegate void TransactionFinishedHandler(byte StatusCode, int Result, string TransactionReceiverAN);
        /// <summary>
        /// In the ref handlers the subscriber writes its answer back; the relays pass the same ref
        /// through, so that answer reaches the device or the kernel.
        /// </summary>
        public delegate void PINBypassRequestHandler(ref bool BypassAccepted);
        public delegate void CheckIdentityHandler();
        public delegate void ManualAuthorizationHandler(string MerchantID, string PAN, string Amount, string PhoneNumber, ref string AuthorizationCode);
        public delegate void TransmissionReceiptHandler(string ReceiptData);
        public delegate void RefundRequestHandler(ref bool RefundAccepted, ref bool FullRefund);
        public delegate void GenericPrintHandler(string ReceiptData);
        public delegate void VisualIdentificationHandler(string CardName, ref bool Accepted);
        public delegate void HotCardActionHandler(int ActionCode, string Instructions, string Question, ref int Result);
        public delegate void IsCardPresentHandler(ref bool Result);
        /// <summary>
        /// The device's int is cast to TerminalState, so a number other than 1 or 2 arrives as an
        /// unnamed value without error.
        /// </summary>
        public delegate void TerminalStateChangedHandler(TerminalState State);
        // The kernel's (ApplicationSelector) other listeners.
        public delegate void StatusUpdateEventHandler(int StatusCode, string StatusInfo);
        public delegate void CheckSignatureHandler();
        public delegate void RawReceiptHandler(byte[] ReceiptData);

        /// <summary>
        /// Every event is raised with ?.Invoke, so an event without a subscriber is skipped, and a
        /// ref value then stays as the device or kernel set it.
        /// </summary>
        public event TransactionStateEventHandler OnTransactionStateChanged;
        public event TransactionReceiptHandler OnPrintTransactionReceipt;
        public event TransactionFinishedHandler OnTransactionFinished;
        public event PINBypassRequestHandler OnBypassPINRequest;
        public event CheckIdentityHandler OnCheckIdentity;
        public event ManualAuthorizationHandler OnManualAuthorization;
        public event TransmissionReceiptHandler OnPrintTransmissionReceipt;
        public event RefundRequestHandler OnRefundRequest;
        public event GenericPrintHandler OnPrintGenericReceipt;
        public event VisualIdentificationHandler OnVisualIdentificationRequest;
        public event HotCardActionHandler OnHotCardAction;
        public event IsCardPresentHandler OnIsCardPresent;
        public event TerminalStateChangedHandler OnTerminalStateChanged;

        /// <summary>
        /// This is set only by the Sagem constructor and is null over the kernel.
        /// </summary>
        private Sagem m_Sagem;
        /// <summary>
        /// This is set only by the Itos constructor; StartPayment, StartPaymentH and
        /// CancelTransaction test it for null to choose the kernel route.
        /// </summary>
        private ApplicationSelector m_Selector;
        private int m_State = -1;
        /// <summary>
        /// This is true from a start until the first final state. It makes OnTransactionFinished
        /// fire once per payment and makes the kernel route refuse a second start.
        /// </summary>
        private bool m_Running;

        /// <summary>
        /// The lambdas read this Terminal's events when the device fires, so subscribers added
        /// after construction still get the calls. DataStorage stays null on this route.
        /// </summary>
        public Terminal(Sagem Device)
        {
            m_Sagem = Device;
            // State reports go through the shared handler rather than a plain relay, so m_State
            // and finish detection stay current.
            Device.OnTransactionStateChanged += SagemTransactionStateChanged;
            Device.OnPrintTransactionReceipt += (t, d) => OnPrintTransactionReceipt?.Invoke(t, d);
            Device.OnBypassPINRequest += (ref bool a) => OnBypassPINRequest?.Invoke(ref a);
            Device.OnCheckIdentity += () => OnCheckIdentity?.Invoke();
            Device.OnManualAuthorization += (string m, string p, string a, string n, ref string c) => OnManualAuthorization?.Invoke(m, p, a, n, ref c);
            // TransmissionReceiptHandler takes a string, so the device's bytes are decoded here
            // before the event is raised.
            Device.OnPrintTransmissionReceipt += d => OnPrintTransmissionReceipt?.Invoke(System.Text.Encoding.GetEncoding(28605).GetString(d)); // latin9, as Sagem's receipts
            Device.OnRefundRequest += (ref bool a, ref bool f) => OnRefundRequest?.Invoke(ref a, ref f);
            Device.OnPrintGenericReceipt += d => OnPrintGenericReceipt?.Invoke(d);
            Device.OnVisualIdentification += (string n, ref bool a) => OnVisualIdentificationRequest?.Invoke(n, ref a);
            Device.OnHotCardAction += (int c, string i, string q, ref int r) => OnHotCardAction?.Invoke(c, i, q, ref r);
            Device.OnIsCardPresent += (ref bool r) => OnIsCardPresent?.Invoke(ref r);
            Device.OnTerminalStateChanged += s => OnTerminalStateChanged?.Invoke((TerminalState)s);
        }

        /// <summary>
        /// Over the Itos PIN pad the payment runs in 002's EMV kernel: it gets the configuration
        /// (loaded from the storage's parameter files) and records its failures in the configuration's
        /// failure table; it gets the storage, the log and the device, and its listeners are relayed
        /// as this terminal's events.
        /// </summary>
        public Terminal(Itos Device, DataStorage Storage)
        {
            DataStorage = Storage;
            // The logger is copied to a local because ApplicationSelector takes it by ref, and a
            // ref argument must be a variable, not a property.
            TxtLogger logger = TxtLogger.Instance;
            m_Selector = new ApplicationSelector(ref Storage, ref logger);
            Configuration configuration = new Configuration(ref Storage);
            // The configuration is initialised before it and its FailureReasonInfo are handed to
            // the kernel below.
            configuration.InitConfiguration(false);
            m_Selector.SetConfiguration(configuration);
            m_Selector.SetParameters(configuration.FailureReasonInfo);
            m_Selector.SetDisplayDevice(Device);
            // The Translator property initializer runs before the constructor body, so the value
            // passed here is not null.
            m_Selector.SetTranslator(Translator);
            // Kernel state reports use the same handler as the device's, so State and
            // OnTransactionFinished behave the same on both routes.
            m_Selector.AddTransactionStateListener(SagemTransactionStateChanged);
            m_Selector.AddTransactionReceiptListener((t, d) => OnPrintTransactionReceipt?.Invoke(t, d));
            m_Selector.AddRawReceiptListener(d => OnPrintTransmissionReceipt?.Invoke(System.Text.Encoding.GetEncoding(28605).GetString(d)));
            m_Selector.AddGenericPrintListener(d => OnPrintGenericReceipt?.Invoke(d));
            m_Selector.AddPinBypassListener((ref bool a) => OnBypassPINRequest?.Invoke(ref a));
            m_Selector.AddRefundRequestListener((ref bool a, ref bool f) => OnRefundRequest?.Invoke(ref a, ref f));
            m_Selector.AddCheckIdentityListener(() => OnCheckIdentity?.Invoke());
            m_Selector.AddManualAuthorizationListener((string m, string p, string a, string n, ref string c) => OnManualAuthorization?.Invoke(m, p, a, n, ref c));
            m_Selector.AddVisualIdentificationListener((string n, ref bool a) => OnVisualIdentificationRequest?.Invoke(n, ref a));
            m_Selector.AddHotCardActionListener((int c, string i, string q, ref int r) => OnHotCardAction?.Invoke(c, i, q, ref r));
            m_Selector.AddIsCardPresentListener((ref bool r) => OnIsCardPresent?.Invoke(ref r));
        }

        /// <summary>
        /// Runs the kernel's transaction on its own thread, as Sagem runs its own. A transaction that
        /// ends without a final state, or by an error, finishes as interrupted.
        /// </summary>
        private bool StartKernelPayment(TransactionTypes PaymentType, int Amount, string ArchiveID)
        {
            // Only this route checks m_Running before starting, so while a kernel payment runs a
            // new start returns false.
            if (m_Running)
                return false;
            m_Running = true;
            // The type, amount and reference are set before the thread starts, so they are in
            // place when StartTransaction runs.
            m_Selector.SetTransactionType(PaymentType);
            m_Selector.SetAmount(Amount);
            m_Selector.SetMerchantReference(ArchiveID);
            // The thread is a background thread, so it does not keep the process alive, and the
            // result reaches the caller only through events.
            new System.Threading.Thread(() =>
            {
                try
                {
                    m_Selector.StartTransaction();
                }
                catch (System.Exception ex)
                {
                    // The exception is logged and not rethrown, so the check below still finishes
                    // the payment.
                    ApplicationSelector.ReportFault("ERROR", "Terminal.StartPayment", ex.Message);
                }
                // If no final state reached the handler, m_Running is still true and this report
                // is sent. For example, a kernel that throws leads to OnTransactionStateChanged
                // and then OnTransactionFinished(0xF0, 1, ""). After a 0x80 report, m_Running is
                // false and nothing is added.
                if (m_Running)
                    SagemTransactionStateChanged((int)PaymentType, Amount, ArchiveID, 1, 0, string.Empty, string.Empty, (byte)TransactionState.TransactionInterrupted, string.Empty, false, 0, string.Empty);
            }) { IsBackground = true }.Start();
            // True means the thread was started, not that the payment succeeded.
            return true;
        }

        /// <summary>
        /// This is set only by the Itos constructor, so it is null over the Sagem route.
        /// </summary>
        public DataStorage DataStorage { get; private set; }

        public Translator Translator { get; } = new Translator();

        /// <summary>
        /// This is false over the kernel, where m_Sagem is null.
        /// </summary>
        public bool TerminalDeviceInSlowMode { get { return m_Sagem != null && m_Sagem.SlowSendMode; } }

        // The last transaction state byte, -1 before the first one.
        public int State { get { return m_State; } }

        /// <summary>
        /// Over the Sagem route the device's table is returned; otherwise the kernel's parameters
        /// are.
        /// </summary>
        public Hashtable FailureReasonInfo { get { return m_Sagem != null ? m_Sagem.FailureReasonInfo : m_Selector.GetParameters(); } }

        /// <summary>
        /// Over the kernel only PaymentType, Amount and ArchiveID are used, and ct and
        /// TransactionHT are left untouched. Over the Sagem route every argument goes to the
        /// device, with ReadBonus turned into TryToRead or DontRead.
        /// </summary>
        public bool StartPayment(TransactionTypes PaymentType, int Amount, string ArchiveID, int AmountOther, bool Bonus, bool ManualInput,
            bool ReadBonus, bool PrepareTransaction, bool DebitPurchaseOnly, bool ForceOnlineAuthorization,
            ref ChangeableTexts ct, ref Hashtable TransactionHT)
        {
            if (m_Selector != null)
                return StartKernelPayment(PaymentType, Amount, ArchiveID);
            // m_Running is set before the call so that a final state arriving during it still
            // raises OnTransactionFinished. It is reset on failure so that a later final state
            // raises nothing.
            m_Running = true;
            bool started = m_Sagem.StartTransaction((int)PaymentType, Amount, ArchiveID, AmountOther, Bonus, ManualInput,
                ReadBonus ? ReadBonusState.TryToRead : ReadBonusState.DontRead, PrepareTransaction, DebitPurchaseOnly,
                ForceOnlineAuthorization, ref ct, ref TransactionHT);
            if (!started) m_Running = false;
            return started;
        }

        /// <summary>
        /// Amount and AmountOther are Hashtables here. On the device route this always sends
        /// DontRead and PrepareTransaction false, and the ChangeableTexts created below is dropped
        /// after the call.
        /// </summary>
        public bool StartPaymentH(TransactionTypes PaymentType, Hashtable Amount, string ArchiveID, Hashtable AmountOther, bool Bonus,
            bool ManualInput, bool DebitPurchaseOnly, bool ForceOnlineAuthorization)
        {
            if (m_Selector != null)
                return false; // the kernel takes one amount in one currency
            ChangeableTexts ct = new ChangeableTexts();
            m_Running = true;
            bool started = m_Sagem.StartTransactionH((int)PaymentType, Amount, ArchiveID, AmountOther, Bonus, ManualInput,
                ReadBonusState.DontRead, false, DebitPurchaseOnly, ForceOnlineAuthorization, ref ct);
            if (!started) m_Running = false;
            return started;
        }

        /// <summary>
        /// The return value only passes on what the back end reports; the end of the payment still
        /// arrives as a state report.
        /// </summary>
        public bool CancelTransaction()
        {
            if (m_Selector != null)
                return m_Selector.RequestAbort();
            return m_Sagem.CancelTransaction();
        }

        /// <summary>
        /// This is called from device events and from the kernel's thread. m_State is written
        /// before OnTransactionStateChanged, so handlers that read State see the new byte.
        /// </summary>
        private void SagemTransactionStateChanged(int TransactionType, int Amount, string ArchiveID, int Result, int InputType, string TVR, string TSI, byte State, string TransactionReceiverAN, bool CheckIdentity, int IssuerCountryCode, string TransactionSyncID)
        {
            m_State = State;
            OnTransactionStateChanged?.Invoke(TransactionType, Amount, ArchiveID, Result, InputType, TVR, TSI, State, TransactionReceiverAN, CheckIdentity, IssuerCountryCode, TransactionSyncID);
            // Completed, interrupted, or a bonus that needs authorization: Sagem has sent the result.
            if (m_Running && (State == 0x80 || State == 0xF0 || State == 0xF2))
            {
                // m_Running is cleared before the event is raised, so a repeated final state
                // raises nothing and a handler can start a new kernel payment at once.
                m_Running = false;
                OnTransactionFinished?.Invoke(State, Result, TransactionReceiverAN);
            }
        }
    }
}
