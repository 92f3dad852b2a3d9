/*
 * Declares the COM contract: a dual interface of properties and methods with fixed dispatch IDs, a
 * dispatch-only event interface that a client's sink implements, and the enums used in their
 * signatures. Read-only properties only report values to the client, while the others also take
 * input. Some event parameters are passed by reference so the client's handler can answer back.
 * Enum values cross COM as integers, so their numbers are part of the contract.
 */
using System.Runtime.InteropServices;

namespace LumoAPI {
    /// <summary>
    /// Late-bound clients reach this interface and its members through this GUID and the DispId
    /// numbers, so changing either breaks clients built against the registered type library.
    /// </summary>
    [Guid("4358EA91-28B7-4197-B88A-6E1C9F15D4A2")]
    [ComVisible(true)]
    public interface ILumoAPI {
        [DispId(1)]
        string ArchiveID {
            get;
            set;
        }

        [DispId(2)]
        int Amount {
            get;
            set;
        }

        [DispId(3)]
        int AmountOther {
            get;
            set;
        }

        [DispId(4)]
        bool DebitPurchaseOnly {
            get;
            set;
        }

        /// <summary>
        /// Read-only to COM clients: they can query this value but have no setter to assign it.
        /// </summary>
        [DispId(5)]
        int IssuerCountryCode {
            get;
        }

        [DispId(6)]
        string PAN {
            get;
        }

        [DispId(7)]
        int TransactionResult {
            get;
        }

        [DispId(8)]
        string FailureInfo {
            get;
        }

        [DispId(9)]
        TransactionTypes TransactionType {
            get;
            set;
        }

        [DispId(10)]
        TransactionTypes BonusTransactionType {
            get;
            set;
        }

        [DispId(11)]
        string TransactionReceiverAN {
            get;
        }

        [DispId(12)]
        string ReceiptMerchant {
            get;
        }

        [DispId(13)]
        string ReceiptCustomer {
            get;
        }

        [DispId(14)]
        string ReceiptTransmission {
            get;
        }

        [DispId(15)]
        string ReceiptGeneral {
            get;
        }

        [DispId(16)]
        bool OnlineAvailable {
            get;
            set;
        }

        [DispId(17)]
        CardEntryModes CardEntryMode {
            get;
            set;
        }

        [DispId(18)]
        bool MerchantInformationOnReceipt {
            get;
            set;
        }

        [DispId(19)]
        bool CheckReceiptSignature {
            get;
        }

        [DispId(20)]
        string Track2Data {
            get;
        }

        [DispId(21)]
        bool MakeTransaction(TransactionTypes TransactionType);

        [DispId(22)]
        bool StartTransaction();

        [DispId(23)]
        bool CancelTransaction();

        [DispId(24)]
        bool CancelReadBonusInformation();

        [DispId(25)]
        bool CancelReadMagStripe();

        [DispId(26)]
        bool CreateBonusTransaction(string BonusPAN, int BonusType, int BonusAmount, string BonusValidity);

        /// <summary>
        /// GetPreviousReceipts is the only method returning a string; every other method here
        /// returns a bool.
        /// </summary>
        [DispId(27)]
        string GetPreviousReceipts(string ArchiveID, bool GetReceiptInfo);

        [DispId(28)]
        bool GetTransactionReceipt();

        [DispId(29)]
        bool PrepareTransaction(bool ReadBonusInformation);

        [DispId(30)]
        bool PrintMerchantInfo();

        [DispId(31)]
        bool PrintPreviousReceipt();

        [DispId(32)]
        bool ReadBonusInformation();

        [DispId(33)]
        bool SendTransactionsBatch(TransactionBatchMethods BatchMethod);

        [DispId(34)]
        bool ReadMagStripe();

        [DispId(35)]
        bool Initialize(string Hostname, int Port, bool SocketAutoConnect);

        [DispId(36)]
        string LoggingFolder {
            get;
            set;
        }

        [DispId(37)]
        string DeviceInfo {
            get;
        }

        /// <summary>
        /// Set-only: COM clients can assign this value but cannot read it back; DisconnectTimeout
        /// below is the same.
        /// </summary>
        [DispId(38)]
        bool MessagesInTransactionDialog {
            set;
        }

        [DispId(39)]
        bool Connect();

        [DispId(40)]
        bool Disconnect();

        [DispId(41)]
        int DisconnectTimeout {
            set;
        }

        [DispId(42)]
        TerminalStates TerminalState {
            get;
        }
    }

    /// <summary>
    /// InterfaceIsIDispatch makes this a pure dispatch interface, so each event reaches the
    /// client's sink through IDispatch.Invoke with these DispIds.
    /// </summary>
    [Guid("94EAC479-E2B5-418A-8CF8-D616204C2CF0")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComVisible(true)]
    public interface ILumoAPIEvents {
        [DispId(1)]
        void OnBonusInformationReaden(string PAN, int BonusType, string SettlementInfo, string CustomerSegment, string Validity);

        /// <summary>
        /// A ref parameter is passed by reference: the sink writes its answer into it, and the
        /// caller sees the changed value after the call returns.
        /// </summary>
        [DispId(2)]
        void OnBypassPINRequest(ref bool BypassAccepted);

        [DispId(3)]
        void OnVisualIdentificationRequest(string CardName, ref bool Accepted);

        [DispId(4)]
        void OnPrintGenericReceipt(string ReceiptData);

        [DispId(5)]
        void OnRefundRequest(ref bool RefundAccepted, ref bool FullRefund);

        [DispId(6)]
        void OnPrintTransmissionReceipt(string ReceiptData);

        [DispId(7)]
        void OnManualAuthorizationRequest(string MerchantID, string PAN, string Amount, string PhoneNumber, ref string AuthorizationCode);

        [DispId(8)]
        void OnCheckSignature();

        [DispId(9)]
        void OnCheckIdentity();

        /// <summary>
        /// StatusCode is a byte, an unsigned 8-bit value, unlike the int codes used elsewhere in
        /// these events.
        /// </summary>
        [DispId(10)]
        void OnTransactionFinished(byte StatusCode, int Result, string TransactionReceiverAN);

        [DispId(11)]
        void OnPrintTransactionReceipt(int ReceiptType, string ReceiptData);

        [DispId(12)]
        void OnTransactionStateChanged(int TransactionType, int Amount, string ArchiveID, int Result, int InputType, string TVR, string TSI, byte State, string TransactionReceiverAN, bool CheckIdentity, string IssuerCountryCode, string TransactionSyncId);

        [DispId(13)]
        void OnStatusUpdateReceived(int StatusCode, string StatusInfo);

        [DispId(14)]
        void OnHotCardAction(int ActionCode, string Instructions, string Question, ref int Result);

        [DispId(15)]
        void OnIsCardPresent(ref bool Result);

        [DispId(16)]
        void OnTerminalStateChanged(int TerminalState);

        [DispId(17)]
        void OnGenericEvent(string Message);

        [DispId(18)]
        void OnMgStripeReaden(string Track2);

        /// <summary>
        /// A parameter of type object is marshalled as a VARIANT, so the sink receives whatever
        /// type the caller passes.
        /// </summary>
        [DispId(19)]
        void OnGotInput(object Result);
    }

    [ComVisible(true)]
    public enum CardEntryModes {
        CombinedReader,
        ManualEntry,
        Tap
    }

    /// <summary>
    /// Unnumbered members count up from the previous value: Purchase is 0, CancelOrRefund 1,
    /// CashWithdrawal 2 and Cashback 3. Bonus is then 6 and SendTransactions 8, so no member has 4,
    /// 5 or 7.
    /// </summary>
    [ComVisible(true)]
    public enum TransactionTypes {
        Purchase,
        CancelOrRefund,
        CashWithdrawal,
        Cashback,
        Bonus = 6,
        SendTransactions = 8
    }

    [ComVisible(true)]
    public enum TransactionBatchMethods {
        NONE,
        ToBatch
    }

    /// <summary>
    /// Every member has an explicit number, and the numbers are not in declaration order, so
    /// SagemML30 is 30 while NONE is 0. Casting an int that matches no member still yields a value,
    /// which prints as the number.
    /// </summary>
    [ComVisible(true)]
    public enum TerminalDeviceTypes {
        NONE = 0,
        MPED400 = 400,
        MPED400CE = 401,
        MPED400CESOCK = 402,
        Sagem930 = 930,
        Sagem930B = 931,
        SagemML30 = 30
    }

    /// <summary>
    /// Numbered 0 to 7 in declaration order. NotInitialized is 0, which is also the default of an
    /// unset TerminalStates field, so inserting a member shifts every later value.
    /// </summary>
    [ComVisible(true)]
    public enum TerminalStates {
        NotInitialized,
        TerminalRebooting,
        TerminalReady,
        TerminalSendingTransactions,
        TerminalInIdleState,
        TerminalSendingTransactionsDone,
        TerminalInitialized,
        ProcessingTransaction
    }
}
