/*
 * Lists the names of the operations, events, properties and parameters sent as XML messages.
 * XmlFormatter turns each member into an element name with ToString, so a member's exact spelling,
 * including its case, is what appears in the XML. The numeric values of these enums are not used
 * there.
 */
namespace LumoAPI
{
    /// <summary>
    /// Contains known Lumo methods and their names.
    /// </summary>
    enum LumoMethod
    {
        /// <summary>
        /// Each name becomes the element directly under the root in a method message, and that
        /// element holds the method's parameters.
        /// </summary>
        MakeTransaction,
        StartTransaction,
        PrepareTransaction,
        ReadBonusInformation,
        CancelTransaction,
        SendTransactionsBatch,
        ReadMagStripe,
        CreateBonusTransaction,
        CancelReadBonusInformation,
        CancelReadMagStripe,
        PrintPreviousReceipt,
        PrintMerchantInfo,
        GetPreviousReceipts,
        GetTransactionReceipt,
        Disconnect
    }

    /// <summary>
    /// Lumo events and their names.
    /// </summary>
    enum LumoEvent
    {
        /// <summary>
        /// GetEventMessage writes these names as the element under the root, the same way methods
        /// are written.
        /// </summary>
        StatusUpdate,
        BonusInformationReaden,
        TransactionStateChanged,
        BypassPINRequest,
        TransactionFinished,
        PrintTransactionReceipt,
        CheckIdentity,
        VisualIdentification,
        CheckSignature,
        IsCardPresent,
        HotCardAction,
        ManualAuthorizationRequest,
        PrintTransmissionReceipt,
        RefundRequest,
        MgStripeRead,
        GotInput,
        PrintGenericReceipt,
        TerminalStateChanged,
        GenericEvent
    }

    /// <summary>
    /// Never written alone: XmlFormatter prefixes Set or Get, so Amount becomes SetAmount or
    /// GetAmount.
    /// </summary>
    enum LumoProperty
    {
        Amount,
        ArchiveID,
        ReceiptCustomer,
        ReceiptMerchant,
        CardEntryMode,
        TransactionType,
        BonusTransactionType,
        AmountOther,
        ReceiptTransmission,
        TransactionReceiverAN,
        TransactionResult,
        PAN,
        Track2Data,
        DebitPurchaseOnly,
        CheckIdentity,
        CheckReceiptSignature,
        ReceiptGeneral,
        OnlineAvailable,
        MerchantInformationOnReceipt,
        FailureInfo,
        IssuerCountryCode,
        TCPDisconnect,
        DeviceInfo,
        MessagesInTransactionDialog,
        DisconnectTimeout,
        TerminalState
    }

    /// <summary>
    /// These become child elements of a method or event element, each holding one string value.
    /// TransactionSyncID is spelled with a capital ID, and XML element names are case-sensitive.
    /// </summary>
    enum LumoParameter
    {
        TransactionType,
        ReadBonusInformation,
        StatusCode,
        StatusInfo,
        Result,
        PAN,        
        BonusType,
        SettlementInfo,
        CustomerSegment,
        Validity,
        Sum,
        ArchiveID,
        InputType,
        TVR,
        TSI,
        State,
        TransactionReceiverAN,
        CheckIdentity,
        BypassAccepted,
        ReceiptType,
        ReceiptData,
        CardName,
        Accepted,
        Track2,
        RefundAccepted,
        FullRefund,
        MerchantID,
        Amount,
        PhoneNumber,
        AuthorizationCode,
        ActionCode,
        Instructions,
        Question,
        IssuerCountryCode,
        TransactionSyncID,
        BonusPAN,
        BonusAmount,
        BonusValidity,
        GetReceiptInfo,
        Message,
        TerminalState,
        BatchMethod
    }
}
