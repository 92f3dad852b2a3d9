/*
 * Exposes a COM-visible client for a payment terminal service reached over a socket connection. It
 * turns property reads, property writes and method calls into XML messages, and raises events for
 * the requests the peer sends back. Reads and calls go through GetProperty and CallMethod, which
 * send a message and block on a shared AutoResetEvent. _connection_MessageReceived parses the
 * matching reply, stores it in a private field and signals, and the public member then returns
 * that field. Property writes are sent without waiting, and six incoming request events answer the
 * peer from their subscribers' ref values. Initialize must succeed first; in manual connect mode
 * Connect must also be called.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace LumoAPI
{
    /// <summary>
    /// The class is exposed to COM with no generated class interface, so COM clients reach it only
    /// through ILumoAPI. They subscribe to the events below through the ILumoAPIEvents source
    /// interface, whose methods the runtime binds to these events by name. The fixed Guid keeps the
    /// COM class identity the same across builds.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [ComSourceInterfaces(typeof(ILumoAPIEvents))]
    [Guid("C2D10EE1-A63D-3A3F-87DE-9EC93FBFF0C6")]
    public class LumoAPI : ILumoAPI
    {
        /// <summary>
        /// Assigned only in Initialize. It is null until Initialize has run, and it is reset to
        /// null when that connect fails. While it is null, every property read, property write and
        /// method call throws instead of sending.
        /// </summary>
        private LumoConnection _connection;
        /// <summary>
        /// True while GetProperty or CallMethod is waiting for a reply. The connection-closed
        /// handler reads it to choose between reconnecting and signalling _connectionClosed. Being
        /// volatile keeps that read from using a stale value.
        /// </summary>
        private volatile bool _waitingForMessage;
        /// <summary>
        /// Released by the message handler after each reply it stores. One event serves every
        /// request, so any reply releases whichever call is waiting, and replies are matched to
        /// requests only by arrival. As an AutoResetEvent, a Set with nobody waiting stays
        /// signalled, and the next WaitOne then returns at once.
        /// </summary>
        private AutoResetEvent _messageReceived = new AutoResetEvent(false);
        /// <summary>
        /// Signalled by the connection-closed handler when no reply is awaited. Disconnect blocks
        /// on it until the close is reported.
        /// </summary>
        private AutoResetEvent _connectionClosed = new AutoResetEvent(false);

        /// <summary>
        /// Last values the peer reported for each property. A getter refreshes its field through
        /// GetProperty before returning it. Setters never write here, so a value set locally shows
        /// up only after the next read comes back from the peer.
        /// </summary>
        private int _amount;
        private int _amountOther;
        private string _archiveID;
        private CardEntryModes _cardEntryMode;
        private string _transactionReceiverAN;
        private string _receiptMerchant;
        private string _receiptTransmission;
        private string _receiptCustomer;
        private TransactionTypes _transactionType;
        private TransactionTypes _bonusTransactionType;
        private string _track2Data;
        private bool _checkReceiptSignature;
        private bool _debitPurchaseOnly;
        private string _failureInfo;
        private bool _merchantInformationOnReceipt;
        private bool _onlineAvailable;
        private string _PAN;
        private string _receiptGeneral;
        private int _issuerCountryCode;
        private int _transactionResult;
        private bool _checkIdentity;
        private string _deviceInfo;
        private TerminalStates _terminalState;

        /// <summary>
        /// Result of the most recent reply to each method. The message handler writes it, and the
        /// public method that sent the request returns it.
        /// </summary>
        private bool _cancelReadBonusInformationResult;
        private bool _cancelReadMagStripeResult;
        private bool _cancelTransactionResult;
        private bool _sendTransactionsBatchResult;
        private bool _readMagStripeResult;
        private bool _readBonusInformationResult;
        private bool _printPreviousReceiptResult;
        private bool _printMerchantInfoResult;
        private bool _prepareTransactionResult;
        private string _getPreviousReceiptsResult;
        private bool _getTransactionReceiptResult;
        private bool _startTransactionResult;
        private bool _makeTransactionResult;
        private bool _createBonusTransactionResult;

        /// <summary>
        /// Copied from Initialize. When true, every property read, property write and method call
        /// first calls _connection.Connect. When false, they send on whatever connection is already
        /// open.
        /// </summary>
        private bool _socketAutoConnect;

        #region Events

        /// <summary>
        /// Raised from the message handler while it walks an incoming message. Handlers with ref
        /// parameters fill in the answer that is sent back to the peer. An event with no
        /// subscribers leaves those answers at their defaults.
        /// </summary>
        public event BonusInformationReadenHandler OnBonusInformationReaden;
        public event BypassPINRequestHandler OnBypassPINRequest;
        public event CheckIdentityHandler OnCheckIdentity;
        public event CheckSignatureHandler OnCheckSignature;
        public event GenericEventHandler OnGenericEvent;
        public event GotInputHandler OnGotInput;
        public event HotCardActionHandler OnHotCardAction;
        public event IsCardPresentHandler OnIsCardPresent;
        public event ManualAuthorizationRequestHandler OnManualAuthorizationRequest;
        public event MgStripeReadenHandler OnMgStripeReaden;
        public event PrintGenericReceiptHandler OnPrintGenericReceipt;
        public event PrintTransactionReceiptHandler OnPrintTransactionReceipt;
        public event PrintTransmissionReceiptHandler OnPrintTransmissionReceipt;
        public event RefundRequestHandler OnRefundRequest;
        public event StatusUpdateReceivedHandler OnStatusUpdateReceived;
        public event TerminalStateChangedHandler OnTerminalStateChanged;
        public event TransactionFinishedHandler OnTransactionFinished;
        public event TransactionStateChangedHandler OnTransactionStateChanged;
        public event VisualIdentificationRequestHandler OnVisualIdentificationRequest;

        #endregion

        #region Properties

        /// <summary>
        /// Each getter sends a Get request and blocks until the matching Get reply has been stored,
        /// then returns the cached field. Each setter sends a Set message and returns without
        /// waiting for any reply. Both throw when Initialize has not created a connection or the
        /// message cannot be sent.
        /// </summary>
        public int Amount
        {
            get
            {
                // GetProperty throws before the return when sending fails. So a getter never hands
                // back an older cached value without first completing a round trip.
                GetProperty(LumoProperty.Amount);

                return _amount;
            }
            set
            {
                // The value is passed to the message formatter as an object. Nothing here checks
                // it, and nothing updates _amount.
                SetProperty(LumoProperty.Amount, value);
            }
        }

        public int AmountOther
        {
            get
            {
                GetProperty(LumoProperty.AmountOther);

                return _amountOther;
            }
            set
            {
                SetProperty(LumoProperty.AmountOther, value);
            }
        }

        public string ArchiveID
        {
            get
            {
                GetProperty(LumoProperty.ArchiveID);
                
                return _archiveID;
            }
            set
            {
                SetProperty(LumoProperty.ArchiveID, value);
            }
        }

        public TransactionTypes BonusTransactionType
        {
            get
            {
                GetProperty(LumoProperty.BonusTransactionType);

                return _bonusTransactionType;
            }
            set
            {
                // Enum values are sent as their integer values. The getter parses the reply as an
                // integer and casts it back, so a number with no named member still comes back as
                // that number.
                SetProperty(LumoProperty.BonusTransactionType, (int)value);
            }
        }

        public CardEntryModes CardEntryMode
        {
            get
            {
                GetProperty(LumoProperty.CardEntryMode);

                return _cardEntryMode;
            }
            set
            {
                SetProperty(LumoProperty.CardEntryMode, (int)value);
            }
        }

        /// <summary>
        /// Read-only: the value comes only from the peer, and no Set message is defined for it
        /// here.
        /// </summary>
        public bool CheckReceiptSignature
        {
            get
            {
                GetProperty(LumoProperty.CheckReceiptSignature);
                
                return _checkReceiptSignature;
            }
        }

        public bool CheckIdentity
        {
            get
            {
                GetProperty(LumoProperty.CheckIdentity);
                
                return _checkIdentity;
            }
        }

        public bool DebitPurchaseOnly
        {
            get
            {
                GetProperty(LumoProperty.DebitPurchaseOnly);
                
                return _debitPurchaseOnly;
            }
            set
            {
                SetProperty(LumoProperty.DebitPurchaseOnly, value);
            }
        }

        /// <summary>
        /// The reply is parsed with Int32.Parse here. The transaction state event, by contrast,
        /// hands the same parameter to subscribers as text.
        /// </summary>
        public int IssuerCountryCode
        {
            get
            {
                GetProperty(LumoProperty.IssuerCountryCode);
                
                return _issuerCountryCode;
            }
        }

        public bool MerchantInformationOnReceipt
        {
            get
            {
                GetProperty(LumoProperty.MerchantInformationOnReceipt);

                return _merchantInformationOnReceipt;
            }
            set
            {
                SetProperty(LumoProperty.MerchantInformationOnReceipt, value);
            }
        }

        public bool OnlineAvailable
        {
            get
            {
                GetProperty(LumoProperty.OnlineAvailable);

                return _onlineAvailable;
            }
            set
            {
                SetProperty(LumoProperty.OnlineAvailable, value);
            }
        }

        /// <summary>
        /// Returned in full. Only the log output masks PAN values.
        /// </summary>
        public string PAN
        {
            get
            {
                GetProperty(LumoProperty.PAN);

                return _PAN;
            }
        }

        public string ReceiptCustomer
        {
            get
            {
                GetProperty(LumoProperty.ReceiptCustomer);
                
                return _receiptCustomer;
            }
        }

        public string ReceiptGeneral
        {
            get
            {
                GetProperty(LumoProperty.ReceiptGeneral);

                return _receiptGeneral;
            }
        }

        public string ReceiptMerchant
        {
            get 
            {
                GetProperty(LumoProperty.ReceiptMerchant);

                return _receiptMerchant;
            }
        }

        public string ReceiptTransmission
        {
            get
            {
                GetProperty(LumoProperty.ReceiptTransmission);

                return _receiptTransmission;
            }
        }

        public string Track2Data
        {
            get
            {
                GetProperty(LumoProperty.Track2Data);
                
                return _track2Data;
            }
        }

        public string TransactionReceiverAN
        {
            get
            {
                GetProperty(LumoProperty.TransactionReceiverAN);
                
                return _transactionReceiverAN;
            }
        }

        public int TransactionResult
        {
            get
            {
                GetProperty(LumoProperty.TransactionResult);
                
                return _transactionResult;
            }
        }

        public TransactionTypes TransactionType
        {
            get
            {
                GetProperty(LumoProperty.TransactionType);
                
                return _transactionType;
            }
            set
            {
                SetProperty(LumoProperty.TransactionType, (int)value);
            }
        }

        public string FailureInfo
        {
            get
            {
                GetProperty(LumoProperty.FailureInfo);
                
                return _failureInfo;
            }
        }

        /// <summary>
        /// Handled by the logger alone. Reading or writing it sends nothing to the peer and works
        /// before Initialize.
        /// </summary>
        public string LoggingFolder
        {
            get
            {
                return Logger.Instance.LoggingFolder;
            }
            set
            {
                Logger.Instance.LoggingFolder = value;
            }
        }

        public string DeviceInfo
        {
            get
            {
                GetProperty(LumoProperty.DeviceInfo);
                
                return _deviceInfo;
            }
        }

        /// <summary>
        /// Write-only: sent to the peer, with no reply handler for reading it back.
        /// </summary>
        public bool MessagesInTransactionDialog
        {
            set
            {
                SetProperty(LumoProperty.MessagesInTransactionDialog, value);
            }
        }

        /// <summary>
        /// Also write-only. The integer is handed to the Set message unchanged.
        /// </summary>
        public int DisconnectTimeout
        {
            set
            {
                SetProperty(LumoProperty.DisconnectTimeout, value);
            }
        }

        /// <summary>
        /// The reply integer is cast to TerminalStates without a range check. The
        /// TerminalStateChanged event reports the same state as a plain int.
        /// </summary>
        public TerminalStates TerminalState
        {
            get
            {
                GetProperty(LumoProperty.TerminalState);
                
                return _terminalState;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Creates the connection every other member uses, after tearing down any earlier one.
        /// Returns true only when the socket connects and the TCPDisconnect message is sent. On a
        /// failed connect the new connection is discarded, so later calls find no connection.
        /// </summary>
        public bool Initialize(string Hostname, int Port, bool SocketAutoConnect)
        {
            Logger.Instance.WriteLog("Initializing. Hostname: " + Hostname + ", Port: " + Port.ToString() + ", SocketAutoConnect: " + SocketAutoConnect.ToString());

            // Stored before connecting because the SetProperty call below already reads it. In
            // auto-connect mode that call runs Connect again before sending.
            _socketAutoConnect = SocketAutoConnect;

            bool result = false;

            // A repeat Initialize first disconnects the old connection, which waits for its close
            // callback, then disposes it.
            if (_connection != null)
            {
                Disconnect();

                _connection.Dispose();
                // Removing a newly created delegate works because delegate equality compares
                // target and method. This drops the handler attached when that connection was
                // created.
                _connection.MessageReceived -= new LumoConnection.MessageReceivedEventHandler(_connection_MessageReceived);
                _connection.ConnectionClosed -= new LumoConnection.ConnectionClosedEventHandler(_connection_ConnectionClosed);
            }

            // Handlers are attached before Connect, so they are in place for anything the
            // connection reports once it is open.
            _connection = new LumoConnection(Hostname, Port);
            _connection.MessageReceived += new LumoConnection.MessageReceivedEventHandler(_connection_MessageReceived);
            _connection.ConnectionClosed += new LumoConnection.ConnectionClosedEventHandler(_connection_ConnectionClosed);

            if (_connection.Connect())
            {
                try
                {
                    // Sends the auto-connect flag to the peer as the TCPDisconnect property. If
                    // this throws, the exception is only logged, result stays false and the
                    // connection is kept.
                    SetProperty(LumoProperty.TCPDisconnect, _socketAutoConnect);
                    result = true;
                    // In manual mode the socket is closed straight after initialization. The
                    // caller must call Connect before using properties or methods, because they
                    // then skip connecting.
                    if (!_socketAutoConnect)
                    {
                        Disconnect();
                    }
                    Logger.Instance.WriteLog("Initialized successfully.");
                }
                catch (Exception e)
                {
                    Logger.Instance.WriteLog("Exception in initialization: " + e.Message);
                }
            }
            else
            {
                // The connect failed, so the connection is disposed, unhooked and dropped. With
                // _connection null, Connect and Disconnect just log and return false, while
                // properties and methods throw.
                _connection.Dispose();
                _connection.MessageReceived -= new LumoConnection.MessageReceivedEventHandler(_connection_MessageReceived);
                _connection.ConnectionClosed -= new LumoConnection.ConnectionClosedEventHandler(_connection_ConnectionClosed);

                _connection = null;
            }

            return result;
        }
        
        /// <summary>
        /// Reopens the socket of the connection made by Initialize. Returns false without throwing
        /// when no connection exists or the connect fails.
        /// </summary>
        public bool Connect()
        {
            Logger.Instance.WriteLog("Connecting.");

            bool result = false;

            if (_connection != null)
            {
                // The result is passed through as is. Calling this in auto-connect mode is allowed
                // but not needed, since each call connects on its own.
                result = _connection.Connect();

                if (result)
                {
                    Logger.Instance.WriteLog("Connected to Lumo successfully.");
                }
                else
                {
                    Logger.Instance.WriteLog("Connection to Lumo failed!");
                }
            }
            else
            {
                Logger.Instance.WriteLog("LumoAPI not initialized!");
            }

            return result;
        }

        /// <summary>
        /// Sends Disconnect and waits, with no timeout, until the connection-closed handler
        /// signals. If a call is still waiting for a reply when the close arrives, that handler
        /// reconnects instead, and this wait does not end. Returns true once the close is reported.
        /// </summary>
        public bool Disconnect()
        {
            Logger.Instance.WriteLog("Disconnecting.");

            bool result = false;

            if (_connection != null)
            {
                // A close left signalled by an earlier failed connect must not end this wait.
                _connectionClosed.Reset();
                // The Disconnect request is sent without setting _waitingForMessage. So the close
                // that follows signals _connectionClosed instead of causing a reconnect.
                if (_connection.SendMessage(XmlFormatter.GetMethodMessage(LumoMethod.Disconnect, null)))
                {
                    _connectionClosed.WaitOne();
                    result = true;

                    Logger.Instance.WriteLog("Disconnected from Lumo.");

                    return result;
                }
                else
                {
                    // A failed send returns false straight away, without waiting for a close.
                    Logger.Instance.WriteLog("Not connected to Lumo!");

                    return result;
                }
            }
            else
            {
                Logger.Instance.WriteLog("LumoAPI not initialized!");

                return result;
            }
        }

        /// <summary>
        /// Each method here sends its request through CallMethod, which blocks until the reply with
        /// the same element name has been parsed, then returns the result field that reply set. An
        /// exception from CallMethod propagates, so no stale value is returned in that case.
        /// </summary>
        public bool CancelReadBonusInformation()
        {
            CallMethod(LumoMethod.CancelReadBonusInformation);

            return _cancelReadBonusInformationResult;
        }

        public bool CancelReadMagStripe()
        {
            CallMethod(LumoMethod.CancelReadMagStripe);

            return _cancelReadMagStripeResult;
        }
        
        public bool CancelTransaction()
        {
            CallMethod(LumoMethod.CancelTransaction);

            return _cancelTransactionResult;
        }

        /// <summary>
        /// Parameters travel as strings: the two integers through ToString, the two strings as
        /// given. BonusPAN is masked in the log output but sent unmasked to the peer.
        /// </summary>
        public bool CreateBonusTransaction(string BonusPAN, int BonusType, int BonusAmount, string BonusValidity)
        {
            Dictionary<LumoParameter, string> parameters = new Dictionary<LumoParameter, string>();
            parameters.Add(LumoParameter.BonusPAN, BonusPAN);
            parameters.Add(LumoParameter.BonusType, BonusType.ToString());
            parameters.Add(LumoParameter.BonusAmount, BonusAmount.ToString());
            parameters.Add(LumoParameter.BonusValidity, BonusValidity);

            CallMethod(LumoMethod.CreateBonusTransaction, parameters);

            return _createBonusTransactionResult;
        }
        
        /// <summary>
        /// Returns the reply text itself rather than a flag. When the reply has no Result child,
        /// the stored value is an empty string.
        /// </summary>
        public string GetPreviousReceipts(string ArchiveID, bool GetReceiptInfo)
        {
            Dictionary<LumoParameter, string> parameters = new Dictionary<LumoParameter, string>();
            parameters.Add(LumoParameter.ArchiveID, ArchiveID);
            // bool.ToString yields "True" or "False", and that text is what the peer receives.
            parameters.Add(LumoParameter.GetReceiptInfo, GetReceiptInfo.ToString());

            CallMethod(LumoMethod.GetPreviousReceipts, parameters);

            return _getPreviousReceiptsResult;
        }
        
        public bool GetTransactionReceipt()
        {
            CallMethod(LumoMethod.GetTransactionReceipt);

            return _getTransactionReceiptResult;
        }

        /// <summary>
        /// Sends the numeric value of the enum, so a member with value 2 goes out as "2".
        /// </summary>
        public bool MakeTransaction(TransactionTypes TransactionType)
        {
            Dictionary<LumoParameter, string> parameters = new Dictionary<LumoParameter, string>();
            parameters.Add(LumoParameter.TransactionType, ((int)TransactionType).ToString());

            CallMethod(LumoMethod.MakeTransaction, parameters);

            return _makeTransactionResult;
        }

        /// <summary>
        /// The flag is sent as "True" or "False". The reply's Result must parse with bool.Parse, or
        /// the caller is not released by that reply.
        /// </summary>
        public bool PrepareTransaction(bool ReadBonusInformation)
        {
            Dictionary<LumoParameter, string> parameters = new Dictionary<LumoParameter, string>();
            parameters.Add(LumoParameter.ReadBonusInformation, ReadBonusInformation.ToString());

            CallMethod(LumoMethod.PrepareTransaction, parameters);

            return _prepareTransactionResult;
        }
        
        public bool PrintMerchantInfo()
        {
            CallMethod(LumoMethod.PrintMerchantInfo);

            return _printMerchantInfoResult;
        }
        
        public bool PrintPreviousReceipt()
        {
            CallMethod(LumoMethod.PrintPreviousReceipt);

            return _printPreviousReceiptResult;
        }
        
        public bool ReadBonusInformation()
        {
            CallMethod(LumoMethod.ReadBonusInformation);

            return _readBonusInformationResult;
        }

        public bool ReadMagStripe()
        {
            CallMethod(LumoMethod.ReadMagStripe);

            return _readMagStripeResult;
        }

        /// <summary>
        /// The batch method is sent as its integer value. The returned flag comes from bool.Parse
        /// of the reply's Result.
        /// </summary>
        public bool SendTransactionsBatch(TransactionBatchMethods BatchMethod)
        {
            Dictionary<LumoParameter, string> parameters = new Dictionary<LumoParameter, string>();
            parameters.Add(LumoParameter.BatchMethod, ((int)BatchMethod).ToString());

            CallMethod(LumoMethod.SendTransactionsBatch, parameters);

            return _sendTransactionsBatchResult;
        }
        
        /// <summary>
        /// Takes no parameters. It returns the flag from the StartTransaction reply once that reply
        /// has been parsed.
        /// </summary>
        public bool StartTransaction()
        {
            CallMethod(LumoMethod.StartTransaction);

            return _startTransactionResult;
        }

        #endregion

        #region Connection

        /// <summary>
        /// Entry point for every message from the connection. It loads the text as XML and walks
        /// the children of each root element in the protocol namespace, dispatching each child by
        /// element name. Event names go to a Handle method; "Get" plus a property name stores a
        /// property reply; a bare method name stores a method result. Both kinds of reply then
        /// release the waiting caller. Unknown names and whitespace text nodes are skipped. Any
        /// exception ends processing of the rest of the message and is swallowed by the catch.
        /// </summary>
        private void _connection_MessageReceived(string message)
        {
            //=====================================
            // parse incoming xml events and methods
            //=====================================
            try
            {
                // Logged through MaskMessage, so the contents of PAN, Track2 and BonusPAN elements
                // and of PAN and Track2Data replies appear masked.
                Logger.Instance.WriteLog("Message received: " + MaskMessage(message));
                
                XmlDocument xml = new XmlDocument();

                xml.LoadXml(message);
                // Root elements are matched by local name and namespace URI. Their children are
                // compared by Name, which includes any prefix, so several roots or several
                // children are handled in document order.
                XmlNodeList rootNodes = xml.GetElementsByTagName(Constant.RootElement, Constant.NameSpace);

                foreach (XmlNode rootNode in rootNodes)
                {
                    // For six request events (BypassPINRequest, VisualIdentification,
                    // IsCardPresent, HotCardAction, ManualAuthorizationRequest and RefundRequest),
                    // the handler returns an answer message. That answer is sent back at once on
                    // the same connection, after the subscribers have run.
                    foreach (XmlNode node in rootNode.ChildNodes)
                    {
                        //===================================
                        // handle incoming event messages
                        //===================================                                                                 
                        if (node.Name == LumoEvent.StatusUpdate.ToString())
                        {
                            //==================
                            // StatusUpdate
                            //==================                                                        
                            HandleStatusUpdate(node);
                        }
                        else if (node.Name == LumoEvent.BonusInformationReaden.ToString())
                        {
                            //==========================
                            // BonusInformationReaden
                            //==========================                                                        
                            HandleBonusInformationReaden(node);
                        }
                        else if (node.Name == LumoEvent.MgStripeRead.ToString())
                        {
                            //==================
                            // MgStripeRead
                            //==================
                            HandleMgStripeRead(node);
                        }
                        else if (node.Name == LumoEvent.TransactionStateChanged.ToString())
                        {
                            //==========================
                            // TransactionStateChanged
                            //==========================
                            HandleTransactionStateChanged(node);
                        }
                        else if (node.Name == LumoEvent.BypassPINRequest.ToString())
                        {
                            //==========================
                            // BypassPINRequest
                            //==========================
                            _connection.SendMessage(HandleBypassPINRequest(node));
                        }
                        else if (node.Name == LumoEvent.TransactionFinished.ToString())
                        {
                            //==========================
                            // TransactionFinished
                            //==========================
                            HandleTransactionFinished(node);
                        }
                        else if (node.Name == LumoEvent.PrintTransactionReceipt.ToString())
                        {
                            //==========================
                            // PrintTransactionReceipt
                            //==========================
                            HandlePrintTransactionReceipt(node);
                        }
                        else if (node.Name == LumoEvent.CheckIdentity.ToString())
                        {
                            //==========================
                            // CheckIdentity
                            //==========================
                            HandleCheckIdentity(node);
                        }
                        else if (node.Name == LumoEvent.VisualIdentification.ToString())
                        {
                            //==========================
                            // VisualIdentification
                            //==========================
                            _connection.SendMessage(HandleVisualIdentification(node));
                        }
                        else if (node.Name == LumoEvent.CheckSignature.ToString())
                        {
                            //==========================
                            // CheckSignature
                            //==========================
                            HandleCheckSignature(node);
                        }
                        else if (node.Name == LumoEvent.IsCardPresent.ToString())
                        {
                            //==========================
                            // IsCardPresent
                            //==========================
                            _connection.SendMessage(HandleIsCardPresent(node));
                        }
                        else if (node.Name == LumoEvent.HotCardAction.ToString())
                        {
                            //==========================
                            // HotCardAction
                            //==========================
                            _connection.SendMessage(HandleHotCardAction(node));
                        }
                        else if (node.Name == LumoEvent.ManualAuthorizationRequest.ToString())
                        {
                            //==========================
                            // ManualAuthorizationRequest
                            //==========================
                            _connection.SendMessage(HandleManualAuthorizationRequest(node));
                        }
                        else if (node.Name == LumoEvent.PrintTransmissionReceipt.ToString())
                        {
                            //==========================
                            // PrintTransmissionReceipt
                            //==========================
                            HandlePrintTransmissionReceipt(node);
                        }
                        else if (node.Name == LumoEvent.RefundRequest.ToString())
                        {
                            //==========================
                            // RefundRequest
                            //==========================
                            _connection.SendMessage(HandleRefundRequest(node));
                        }
                        else if (node.Name == LumoEvent.GotInput.ToString())
                        {
                            //==========================
                            // GotInput
                            //==========================
                            HandleGotInput(node);
                        }
                        else if (node.Name == LumoEvent.PrintGenericReceipt.ToString())
                        {
                            //==========================
                            // PrintGenericReceipt
                            //==========================
                            HandlePrintGenericReceipt(node);
                        }
                        else if (node.Name == LumoEvent.TerminalStateChanged.ToString())
                        {
                            //==========================
                            // TerminalStateChanged
                            //==========================
                            HandleTerminalStateChanged(node);
                        }
                        else if (node.Name == LumoEvent.GenericEvent.ToString())
                        {
                            //==========================
                            // GenericEvent
                            //==========================
                            HandleGenericEvent(node);
                        }
                        //=====================================
                        // handle incoming method responses
                        //=====================================
                        else if (node.Name == "Get" + LumoProperty.Amount.ToString())
                        {
                            // Property replies parse the Result child into the cached field, then
                            // Set releases the getter blocked in GetProperty. Int32.Parse and
                            // bool.Parse throw on an empty or malformed Result. The catch then
                            // ends this message before Set runs, and later nodes in the same
                            // message are skipped.
                            _amount = Int32.Parse(GetParameterValue(LumoParameter.Result, node));
                            
                            _messageReceived.Set();
                        }
                        else if (node.Name == "Get" + LumoProperty.AmountOther.ToString())
                        {
                            _amountOther = Int32.Parse(GetParameterValue(LumoParameter.Result, node));
                           
                            _messageReceived.Set();
                        }
                        else if (node.Name == "Get" + LumoProperty.ArchiveID.ToString())
                        {
                            _archiveID = GetParameterValue(LumoParameter.Result, node);
                      
                            _messageReceived.Set();
                        }
                        else if (node.Name == "Get" + LumoProperty.CardEntryMode.ToString())
                        {
                            // The integer is cast straight to the enum without a range check.
                            _cardEntryMode = (CardEntryModes)Int32.Parse(GetParameterValue(LumoParameter.Result, node));
                     
                            _messageReceived.Set();
                        }
                        else if (node.Name == "Get" + LumoProperty.FailureInfo.ToString())
                        {
                            _failureInfo = GetParameterValue(LumoParameter.Result, node);
                           
                            _messageReceived.Set();
                        }
                        else if (node.Name == "Get" + LumoProperty.MerchantInformationOnReceipt.ToString())
                        {
                            _merchantInformationOnReceipt = bool.Parse(GetParameterValue(LumoParameter.Result, node));
                          
                            _messageReceived.Set();
                        }
                        else if (node.Name == "Get" + LumoProperty.OnlineAvailable.ToString())
                        {
                            _onlineAvailable = bool.Parse(GetParameterValue(LumoParameter.Result, node));
                          
                            _messageReceived.Set();
                        }
                        else if (node.Name == "Get" + LumoProperty.ReceiptCustomer.ToString())
                        {
                            _receiptCustomer = GetParameterValue(LumoParameter.Result, node);
                                                       
                            _messageReceived.Set();
                        }
                        else if (node.Name == "Get" + LumoProperty.ReceiptGeneral.ToString())
                        {
                            _receiptGeneral = GetParameterValue(LumoParameter.Result, node);
        
                            _messageReceived.Set();
                        }
                        else if (node.Name == "Get" + LumoProperty.ReceiptMerchant.ToString())
                        {
                            _receiptMerchant = GetParameterValue(LumoParameter.Result, node);
                           
                            _messageReceived.Set();
                        }
                        else if (node.Name == "Get" + LumoProperty.ReceiptTransmission.ToString())
                        {
                            _receiptTransmission = GetParameterValue(LumoParameter.Result, node);
                         
                            _messageReceived.Set();
                        }
                        else if (node.Name == "Get" + LumoProperty.TransactionReceiverAN.ToString())
                        {
                            _transactionReceiverAN = GetParameterValue(LumoParameter.Result, node);
                      
                            _messageReceived.Set();
                        }
                        else if (node.Name == "Get" + LumoProperty.TransactionResult.ToString())
                        {
                            _transactionResult = Int32.Parse(GetParameterValue(LumoParameter.Result, node));
                           
                            _messageReceived.Set();
                        }
                        else if (node.Name == "Get" + LumoProperty.TransactionType.ToString())
                        {
                            _transactionType = (TransactionTypes)Int32.Parse(GetParameterValue(LumoParameter.Result, node));
                            
                            _messageReceived.Set();
                        }
                        else if (node.Name == "Get" + LumoProperty.BonusTransactionType.ToString())
                        {
                            _bonusTransactionType = (TransactionTypes)Int32.Parse(GetParameterValue(LumoParameter.Result, node));
                            
                            _messageReceived.Set();
                        }
                        else if (node.Name == "Get" + LumoProperty.CheckIdentity.ToString())
                        {
                            _checkIdentity = bool.Parse(GetParameterValue(LumoParameter.Result, node));
                           
                            _messageReceived.Set();
                        }
                        else if (node.Name == "Get" + LumoProperty.CheckReceiptSignature.ToString())
                        {
                            _checkReceiptSignature = bool.Parse(GetParameterValue(LumoParameter.Result, node));
                          
                            _messageReceived.Set();
                        }
                        else if (node.Name == "Get" + LumoProperty.PAN.ToString())
                        {
                            _PAN = GetParameterValue(LumoParameter.Result, node);
                            
                            _messageReceived.Set();
                        }
                        else if (node.Name == "Get" + LumoProperty.Track2Data.ToString())
                        {
                            _track2Data = GetParameterValue(LumoParameter.Result, node);
                          
                            _messageReceived.Set();
                        }
                        else if (node.Name == "Get" + LumoProperty.DebitPurchaseOnly.ToString())
                        {
                            _debitPurchaseOnly = bool.Parse(GetParameterValue(LumoParameter.Result, node));

                            _messageReceived.Set();
                        }
                        else if (node.Name == "Get" + LumoProperty.IssuerCountryCode.ToString())
                        {
                            _issuerCountryCode = Int32.Parse(GetParameterValue(LumoParameter.Result, node));
                        
                            _messageReceived.Set();
                        }
                        else if (node.Name == "Get" + LumoProperty.DeviceInfo.ToString())
                        {
                            _deviceInfo = GetParameterValue(LumoParameter.Result, node);
                         
                            _messageReceived.Set();
                        }
                        else if (node.Name == "Get" + LumoProperty.TerminalState.ToString())
                        {
                            _terminalState = (TerminalStates)Int32.Parse(GetParameterValue(LumoParameter.Result, node));
                        
                            _messageReceived.Set();
                        }
                        else if (node.Name == LumoMethod.ReadBonusInformation.ToString())
                        {
                            // Method replies use the bare method name. Each stores its Result and
                            // releases the caller blocked in CallMethod.
                            _readBonusInformationResult = bool.Parse(GetParameterValue(LumoParameter.Result, node));
                                                       
                            _messageReceived.Set();
                        }
                        else if (node.Name == LumoMethod.CancelReadBonusInformation.ToString())
                        {
                            _cancelReadBonusInformationResult = bool.Parse(GetParameterValue(LumoParameter.Result, node));
                           
                            _messageReceived.Set();
                        }
                        else if (node.Name == LumoMethod.ReadMagStripe.ToString())
                        {
                            _readMagStripeResult = bool.Parse(GetParameterValue(LumoParameter.Result, node));
                       
                            _messageReceived.Set();
                        }
                        else if (node.Name == LumoMethod.CancelReadMagStripe.ToString())
                        {
                            _cancelReadMagStripeResult = bool.Parse(GetParameterValue(LumoParameter.Result, node));
                           
                            _messageReceived.Set();
                        }
                        else if (node.Name == LumoMethod.MakeTransaction.ToString())
                        {
                            _makeTransactionResult = bool.Parse(GetParameterValue(LumoParameter.Result, node));
                          
                            _messageReceived.Set();
                        }
                        else if (node.Name == LumoMethod.CancelTransaction.ToString())
                        {
                            _cancelTransactionResult = bool.Parse(GetParameterValue(LumoParameter.Result, node));
                          
                            _messageReceived.Set();
                        }
                        else if (node.Name == LumoMethod.CreateBonusTransaction.ToString())
                        {
                            _createBonusTransactionResult = bool.Parse(GetParameterValue(LumoParameter.Result, node));
                           
                            _messageReceived.Set();
                        }
                        else if (node.Name == LumoMethod.PrepareTransaction.ToString())
                        {
                            _prepareTransactionResult = bool.Parse(GetParameterValue(LumoParameter.Result, node));
                           
                            _messageReceived.Set();
                        }
                        else if (node.Name == LumoMethod.SendTransactionsBatch.ToString())
                        {
                            _sendTransactionsBatchResult = bool.Parse(GetParameterValue(LumoParameter.Result, node));
                           
                            _messageReceived.Set();
                        }
                        else if (node.Name == LumoMethod.PrintMerchantInfo.ToString())
                        {
                            _printMerchantInfoResult = bool.Parse(GetParameterValue(LumoParameter.Result, node));

                            _messageReceived.Set();
                        }
                        else if (node.Name == LumoMethod.PrintPreviousReceipt.ToString())
                        {
                            _printPreviousReceiptResult = bool.Parse(GetParameterValue(LumoParameter.Result, node));

                            _messageReceived.Set();
                        }
                        else if (node.Name == LumoMethod.GetPreviousReceipts.ToString())
                        {
                            // Stored as text, unlike every other method result, which goes through
                            // bool.Parse.
                            _getPreviousReceiptsResult = GetParameterValue(LumoParameter.Result, node);

                            _messageReceived.Set();
                        }
                        else if (node.Name == LumoMethod.GetTransactionReceipt.ToString())
                        {
                            _getTransactionReceiptResult = bool.Parse(GetParameterValue(LumoParameter.Result, node));

                            _messageReceived.Set();
                        }
                        else if (node.Name == LumoMethod.StartTransaction.ToString())
                        {
                            _startTransactionResult = bool.Parse(GetParameterValue(LumoParameter.Result, node));

                            _messageReceived.Set();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Subscribed to the connection's close notification in Initialize.
        /// </summary>
        private void _connection_ConnectionClosed()
        {
            Logger.Instance.WriteLog("Connection closed.");

            // If a response is still awaited, the other side may have closed the TCP
            // connection because both sides sent requests at the same time.
            // In this case the connection is re-opened automatically.
            if (_waitingForMessage)
            {
                // The reconnect result is not checked. The waiting caller stays blocked until a
                // reply arrives on the reopened connection.
                _connection.Connect();
            }
            else
            {
                // Releases Disconnect. As an AutoResetEvent it stays signalled when nobody is
                // waiting, which is why Disconnect resets it before sending.
                _connectionClosed.Set();
            }
        }

        #region Private Methods

        /// <summary>
        /// The event handlers below share one shape: scan the element's children, keep the text of
        /// each known parameter, log, and raise the event only when it has subscribers. The loops
        /// do not break, so a repeated parameter keeps its last occurrence. A missing one keeps its
        /// default, such as an empty message here.
        /// </summary>
        private void HandleGenericEvent(XmlNode node)
        {
            if (node != null)
            {
                string message = String.Empty;

                foreach (XmlNode child in node.ChildNodes)
                {
                    if (child.Name == LumoParameter.Message.ToString())
                    {
                        message = child.InnerText;
                    }
                }

                if (OnGenericEvent != null)
                {
                    Logger.Instance.WriteLog("Firing OnGenericEvent. Message: " + message);
                    
                    // Subscribers run synchronously inside the message handler. An exception
                    // thrown by one ends processing of the rest of this message in the
                    // dispatcher's catch.
                    OnGenericEvent(message);

                    Logger.Instance.WriteLog("OnGenericEvent handled.");
                }
                else
                {
                    Logger.Instance.WriteLog("No registered listeners for OnGenericEvent.");
                }
            }
        }

        private void HandleTerminalStateChanged(XmlNode node)
        {
            if (node != null)
            {
                int terminalState = 0;

                foreach (XmlNode child in node.ChildNodes)
                {
                    if (child.Name == LumoParameter.TerminalState.ToString())
                    {
                        // A non-numeric value makes Int32.Parse throw. The message is then
                        // abandoned in the dispatcher and the event is not raised.
                        terminalState = Int32.Parse(child.InnerText);
                    }
                }

                if (OnTerminalStateChanged != null)
                {
                    Logger.Instance.WriteLog("Firing OnTerminalStateChanged. Terminal state: " + terminalState);
                    
                    OnTerminalStateChanged(terminalState);

                    Logger.Instance.WriteLog("OnTerminalStateChanged handled.");
                }
                else
                {
                    Logger.Instance.WriteLog("No registered listeners for OnTerminalStateChanged.");
                }
            }
        }

        private void HandlePrintGenericReceipt(XmlNode node)
        {
            if (node != null)
            {
                // Receipt text is logged in full and passed on unchanged. An element without
                // ReceiptData still raises the event with an empty string.
                string receiptData = String.Empty;

                foreach (XmlNode child in node.ChildNodes)
                {
                    if (child.Name == LumoParameter.ReceiptData.ToString())
                    {
                        receiptData = child.InnerText;
                    }
                }

                if (OnPrintGenericReceipt != null)
                {
                    Logger.Instance.WriteLog("Firing OnPrintGenericReceipt. Receipt data: " + receiptData);
                    
                    OnPrintGenericReceipt(receiptData);

                    Logger.Instance.WriteLog("OnPrintGenericReceipt handled.");
                }
                else
                {
                    Logger.Instance.WriteLog("No registered listeners for OnPrintGenericReceipt.");
                }
            }
        }

        private void HandleGotInput(XmlNode node)
        {
            if (node != null)
            {
                // Reads the Result child of the GotInput element. This event is matched by its own
                // element name before any reply branch is checked.
                string result = String.Empty;

                foreach (XmlNode child in node.ChildNodes)
                {
                    if (child.Name == LumoParameter.Result.ToString())
                    {
                        result = child.InnerText;
                    }
                }

                if (OnGotInput != null)
                {
                    Logger.Instance.WriteLog("Firing OnGotInput. Result: " + result);
                    
                    OnGotInput(result);

                    Logger.Instance.WriteLog("OnGotInput handled.");
                }
                else
                {
                    Logger.Instance.WriteLog("No registered listeners for OnGotInput.");
                }
            }
        }

        private void HandleMgStripeRead(XmlNode node)
        {
            if (node != null)
            {
                // If the element has no Track2 child, the event still fires, with an empty string.
                string Track2 = String.Empty;
                
                foreach (XmlNode child in node.ChildNodes)
                {
                    if (child.Name == LumoParameter.Track2.ToString())
                    {
                        Track2 = child.InnerText;
                    }
                }

                if (OnMgStripeReaden != null)
                {
                    // Only the log output is masked. Subscribers receive the full track data.
                    Logger.Instance.WriteLog("Firing OnMgStripeReaden. Track 2: " + MaskCardData(Track2));
                    
                    OnMgStripeReaden(Track2);

                    Logger.Instance.WriteLog("OnMgStripeReaden handled.");
                }
                else
                {
                    Logger.Instance.WriteLog("No registered listeners for OnMgStripeReaden.");
                }
            }
        }
        
        /// <summary>
        /// Answers the peer even when nobody subscribes, and then both flags go back as False. The
        /// element's own content is never read.
        /// </summary>
        private string HandleRefundRequest(XmlNode node)
        {          
            bool RefundAccepted = false;
            bool FullRefund = false;

            if (OnRefundRequest != null)
            {
                Logger.Instance.WriteLog("Firing OnRefundRequest.");
                
                // Subscribers set the answer through the ref parameters. With several subscribers,
                // each sees the values the previous one left, and the last write is the one sent.
                OnRefundRequest(ref RefundAccepted, ref FullRefund);

                Logger.Instance.WriteLog("OnRefundRequest handled. Refund accepted: " + RefundAccepted.ToString() + ", Full refund: " + FullRefund.ToString());
            }
            else
            {
                Logger.Instance.WriteLog("No registered listeners for OnRefundRequest.");
            }

            Dictionary<LumoParameter, string> parameters = new Dictionary<LumoParameter, string>();
            parameters.Add(LumoParameter.RefundAccepted, RefundAccepted.ToString());
            parameters.Add(LumoParameter.FullRefund, FullRefund.ToString());

            // Wrapped as an event message with the same event name. The dispatcher writes the
            // returned string to the connection.
            return XmlFormatter.GetEventMessage(LumoEvent.RefundRequest, parameters);
        }

        private void HandlePrintTransmissionReceipt(XmlNode node)
        {
            if (node != null)
            {
                string receiptData = String.Empty;

                foreach (XmlNode child in node.ChildNodes)
                {
                    if (child.Name == LumoParameter.ReceiptData.ToString())
                    {
                        receiptData = child.InnerText;
                    }
                }

                if (OnPrintTransmissionReceipt != null)
                {
                    Logger.Instance.WriteLog("Firing OnPrintTransmissionReceipt. Receipt data: " + receiptData);
                    
                    OnPrintTransmissionReceipt(receiptData);

                    Logger.Instance.WriteLog("OnPrintTransmissionReceipt handled.");
                }
                else
                {
                    Logger.Instance.WriteLog("No registered listeners for OnPrintTransmissionReceipt.");
                }
            }
        }

        private string HandleManualAuthorizationRequest(XmlNode node)
        {
            // Empty only when node is null. The dispatcher always passes a child node, so an
            // answer is normally built.
            string result = String.Empty;

            if (node != null)
            {
                string MerchantID = String.Empty;
                string PAN = String.Empty;
                string Amount = String.Empty;
                string PhoneNumber = String.Empty;
                string AuthorizationCode = String.Empty;
                
                // AuthorizationCode is never read from the incoming element. It starts empty and
                // only a subscriber can fill it.
                foreach (XmlNode child in node.ChildNodes)
                {
                    if (child.Name == LumoParameter.MerchantID.ToString())
                    {
                        MerchantID = child.InnerText;
                    }
                    else if (child.Name == LumoParameter.PAN.ToString())
                    {
                        PAN = child.InnerText;
                    }
                    else if (child.Name == LumoParameter.Amount.ToString())
                    {
                        Amount = child.InnerText;
                    }
                    else if (child.Name == LumoParameter.PhoneNumber.ToString())
                    {
                        PhoneNumber = child.InnerText;
                    }
                }

                if (OnManualAuthorizationRequest != null)
                {
                    // PAN is masked only in the log output; the subscriber gets it in full.
                    // Merchant ID, amount and phone number are logged as received.
                    Logger.Instance.WriteLog("Firing OnManualAuthorizationRequest. Merchand ID: " + MerchantID + ", PAN: " + MaskCardData(PAN) + ", Amount: " + Amount + ", Phone number: " + PhoneNumber);
                    
                    OnManualAuthorizationRequest(MerchantID, PAN, Amount, PhoneNumber, ref AuthorizationCode);

                    Logger.Instance.WriteLog("OnManualAuthorizationRequest handled. Authorization code: " + AuthorizationCode);
                }
                else
                {
                    Logger.Instance.WriteLog("No registered listeners for OnManualAuthorizationRequest.");
                }

                // Sent back even when no subscriber answered, in which case it carries an empty
                // authorization code.
                Dictionary<LumoParameter, string> parameters = new Dictionary<LumoParameter, string>();
                parameters.Add(LumoParameter.AuthorizationCode, AuthorizationCode);

                result = XmlFormatter.GetEventMessage(LumoEvent.ManualAuthorizationRequest, parameters);
            }

            return result;
        }

        private string HandleHotCardAction(XmlNode node)
        {
            string result = String.Empty;

            if (node != null)
            {
                Int32 actionCode = 0;
                string Instructions = String.Empty;
                string Question = String.Empty;
                Int32 Result = 0;

                foreach (XmlNode child in node.ChildNodes)
                {
                    if (child.Name == LumoParameter.ActionCode.ToString())
                    {
                        // ActionCode must parse as an integer, while Instructions and Question
                        // pass through as text. A parse failure abandons the message, so no answer
                        // is sent.
                        actionCode = Int32.Parse(child.InnerText);
                    }
                    else if (child.Name == LumoParameter.Instructions.ToString())
                    {
                        Instructions = child.InnerText;
                    }
                    else if (child.Name == LumoParameter.Question.ToString())
                    {
                        Question = child.InnerText;
                    }
                }

                if (OnHotCardAction != null)
                {
                    Logger.Instance.WriteLog("Firing OnHotCardAction. Action code: " + actionCode + ", Instructions: " + Instructions + ", Question: " + Question);

                    // Result goes back as 0 when no subscriber sets it.
                    OnHotCardAction(actionCode, Instructions, Question, ref Result);

                    Logger.Instance.WriteLog("OnHotCardAction handled. Result: " + Result);
                }
                else
                {
                    Logger.Instance.WriteLog("No registered listeners for OnHotCardAction.");
                }

                Dictionary<LumoParameter, string> parameters = new Dictionary<LumoParameter, string>();
                parameters.Add(LumoParameter.Result, Result.ToString());

                result = XmlFormatter.GetEventMessage(LumoEvent.HotCardAction, parameters);
            }

            return result;
        }

        private string HandleIsCardPresent(XmlNode node)
        {
            string result = String.Empty;

            if (node != null)
            {
                // Defaults to False, so without a subscriber the reply carries a Result of False.
                bool Result = false;

                if (OnIsCardPresent != null)
                {
                    Logger.Instance.WriteLog("Firing OnIsCardPresent.");
                    
                    OnIsCardPresent(ref Result);

                    Logger.Instance.WriteLog("OnIsCardPresent handled. Result: " + Result.ToString());
                }
                else
                {
                    Logger.Instance.WriteLog("No registered listeners for OnIsCardPresent.");
                }

                Dictionary<LumoParameter, string> parameters = new Dictionary<LumoParameter, string>();
                parameters.Add(LumoParameter.Result, Result.ToString());

                result = XmlFormatter.GetEventMessage(LumoEvent.IsCardPresent, parameters);
            }

            return result;
        }

        /// <summary>
        /// No parameters are read or passed, and no answer is sent back. CheckIdentity below
        /// behaves the same way.
        /// </summary>
        private void HandleCheckSignature(XmlNode node)
        {
            if (node != null)
            {
                if (OnCheckSignature != null)
                {
                    Logger.Instance.WriteLog("Firing OnCheckSignature.");
                    
                    OnCheckSignature();

                    Logger.Instance.WriteLog("OnCheckSignature handled.");
                }
                else
                {
                    Logger.Instance.WriteLog("No registered listeners for OnCheckSignature.");
                }
            }
        }

        /// <summary>
        /// Only CardName is read. Accepted stays False unless a subscriber sets it, and that value
        /// is what the peer gets back.
        /// </summary>
        private string HandleVisualIdentification(XmlNode node)
        {
            string result = String.Empty;

            if (node != null)
            {
                string CardName = String.Empty;
                bool Accepted = false;
                
                foreach (XmlNode child in node.ChildNodes)
                {
                    if (child.Name == LumoParameter.CardName.ToString())
                    {
                        CardName = child.InnerText;
                    }
                }

                if (OnVisualIdentificationRequest != null)
                {
                    Logger.Instance.WriteLog("Firing OnVisualIdentificationRequest. Card name: " + CardName);
                    
                    OnVisualIdentificationRequest(CardName, ref Accepted);

                    Logger.Instance.WriteLog("OnVisualIdentificationRequest handled. Accepted: " + Accepted.ToString());
                }
                else
                {
                    Logger.Instance.WriteLog("No registered listeners for OnVisualIdentificationRequest.");
                }

                Dictionary<LumoParameter, string> parameters = new Dictionary<LumoParameter, string>();
                parameters.Add(LumoParameter.Accepted, Accepted.ToString());

                result = XmlFormatter.GetEventMessage(LumoEvent.VisualIdentification, parameters);
            }

            return result;
        }

        private void HandleCheckIdentity(XmlNode node)
        {
            if (node != null)
            {
                if (OnCheckIdentity != null)
                {
                    Logger.Instance.WriteLog("Firing OnCheckIdentity.");
                    
                    OnCheckIdentity();

                    Logger.Instance.WriteLog("OnCheckIdentity handled.");
                }
                else
                {
                    Logger.Instance.WriteLog("No registered listeners for OnCheckIdentity.");
                }
            }
        }

        private void HandlePrintTransactionReceipt(XmlNode node)
        {
            if (node != null)
            {
                Int32 ReceiptType = 0;
                string ReceiptData = String.Empty;
                
                foreach (XmlNode child in node.ChildNodes)
                {
                    if (child.Name == LumoParameter.ReceiptType.ToString())
                    {
                        // ReceiptType must parse as an integer. Receipt text is passed on and
                        // logged as received.
                        ReceiptType = Int32.Parse(child.InnerText);
                    }
                    else if (child.Name == LumoParameter.ReceiptData.ToString())
                    {
                        ReceiptData = child.InnerText;
                    }
                }

                if (OnPrintTransactionReceipt != null)
                {
                    Logger.Instance.WriteLog("Firing OnPrintTransactionReceipt. Receipt type: " + ReceiptType + ", Receipt data: " + ReceiptData);
                    
                    OnPrintTransactionReceipt(ReceiptType, ReceiptData);

                    Logger.Instance.WriteLog("OnPrintTransactionReceipt handled.");
                }
                else
                {
                    Logger.Instance.WriteLog("No registered listeners for OnPrintTransactionReceipt.");
                }
            }
        }

        /// <summary>
        /// StatusCode is parsed as a byte, so a value outside 0 to 255 throws OverflowException and
        /// the event is not raised for this message.
        /// </summary>
        private void HandleTransactionFinished(XmlNode node)
        {
            if (node != null)
            {
                byte StatusCode = 0;
                Int32 Result = 0;
                string TransactionReceiverAN = String.Empty;

                foreach (XmlNode child in node.ChildNodes)
                {
                    if (child.Name == LumoParameter.StatusCode.ToString())
                    {
                        StatusCode = Byte.Parse(child.InnerText);
                    }
                    else if (child.Name == LumoParameter.Result.ToString())
                    {
                        Result = Int32.Parse(child.InnerText);
                    }
                    else if (child.Name == LumoParameter.TransactionReceiverAN.ToString())
                    {
                        TransactionReceiverAN = child.InnerText;
                    }
                }

                if (OnTransactionFinished != null)
                {
                    Logger.Instance.WriteLog("Firing OnTransactionFinished. Status code: " + StatusCode + ", Result: " + Result + ", Transaction receiver AN: " + TransactionReceiverAN);
                    
                    OnTransactionFinished(StatusCode, Result, TransactionReceiverAN);

                    Logger.Instance.WriteLog("OnTransactionFinished handled.");
                }
                else
                {
                    Logger.Instance.WriteLog("No registered listeners for OnTransactionFinished.");
                }
            }
        }

        /// <summary>
        /// Like the refund request, it answers without checking the node. With no subscriber,
        /// BypassAccepted goes back as False.
        /// </summary>
        private string HandleBypassPINRequest(XmlNode node)
        {           
            bool BypassAccepted = false;

            if (OnBypassPINRequest != null)
            {
                Logger.Instance.WriteLog("Firing OnBypassPINRequest.");
                
                OnBypassPINRequest(ref BypassAccepted);

                Logger.Instance.WriteLog("OnBypassPINRequest handled. Bypass accepted: " + BypassAccepted.ToString());
            }
            else
            {
                Logger.Instance.WriteLog("No registered listeners for OnBypassPINRequest.");
            }

            Dictionary<LumoParameter, string> parameters = new Dictionary<LumoParameter, string>();
            parameters.Add(LumoParameter.BypassAccepted, BypassAccepted.ToString());

            return XmlFormatter.GetEventMessage(LumoEvent.BypassPINRequest, parameters);
        }

        /// <summary>
        /// Collects twelve parameters. TransactionType, Amount, Result and InputType are parsed as
        /// integers, State as a byte and CheckIdentity with bool.Parse. IssuerCountryCode and the
        /// other text values are passed on as strings. Any parse failure skips the event for this
        /// message.
        /// </summary>
        private void HandleTransactionStateChanged(XmlNode node)
        {
            if (node != null)
            {
                Int32 TransactionType = 0;
                Int32 Amount = 0;
                string ArchiveID = String.Empty;
                Int32 Result = 0;
                Int32 InputType = 0;
                string TVR = String.Empty;
                string TSI = String.Empty;
                byte State = 0;
                string TransactionReceiverAN = String.Empty;
                bool CheckIdentity = false;
                string IssuerCountryCode = String.Empty;
                string TransactionSyncID = String.Empty;

                foreach (XmlNode child in node.ChildNodes)
                {
                    if (child.Name == LumoParameter.TransactionType.ToString())
                    {
                        TransactionType = Int32.Parse(child.InnerText);
                    }
                    else if (child.Name == LumoParameter.Amount.ToString())
                    {
                        Amount = Int32.Parse(child.InnerText);
                    }
                    else if (child.Name == LumoParameter.ArchiveID.ToString())
                    {
                        ArchiveID = child.InnerText;
                    }
                    else if (child.Name == LumoParameter.Result.ToString())
                    {
                        Result = Int32.Parse(child.InnerText);
                    }
                    else if (child.Name == LumoParameter.InputType.ToString())
                    {
                        InputType = Int32.Parse(child.InnerText);
                    }
                    else if (child.Name == LumoParameter.TVR.ToString())
                    {
                        TVR = child.InnerText;
                    }
                    else if (child.Name == LumoParameter.TSI.ToString())
                    {
                        TSI = child.InnerText;
                    }
                    else if (child.Name == LumoParameter.State.ToString())
                    {
                        State = Byte.Parse(child.InnerText);
                    }
                    else if (child.Name == LumoParameter.TransactionReceiverAN.ToString())
                    {
                        TransactionReceiverAN = child.InnerText;
                    }
                    else if (child.Name == LumoParameter.CheckIdentity.ToString())
                    {
                        CheckIdentity = bool.Parse(child.InnerText);
                    }
                    else if (child.Name == LumoParameter.IssuerCountryCode.ToString())
                    {
                        IssuerCountryCode = child.InnerText;
                    }
                    else if (child.Name == LumoParameter.TransactionSyncID.ToString())
                    {
                        TransactionSyncID = child.InnerText;
                    }
                }

                if (OnTransactionStateChanged != null)
                {
                    Logger.Instance.WriteLog("Firing OnTransactionStateChanged. Transaction type: " + TransactionType + ", Amount: " + Amount + ", ArchiveID: " + ArchiveID + ", Result: " + Result + ", Input type: " + InputType + ", TVR: " + TVR + ", TSI: " + TSI + ", State: " + State + ", Transaction receiver AN: " + TransactionReceiverAN + ", Check identity: " + CheckIdentity.ToString() + ", Issuer country code: " + IssuerCountryCode + ", Transaction sync ID: " + TransactionSyncID);
                    
                    OnTransactionStateChanged(TransactionType, Amount, ArchiveID, Result, InputType, TVR, TSI, State, TransactionReceiverAN, CheckIdentity, IssuerCountryCode, TransactionSyncID);

                    Logger.Instance.WriteLog("OnTransactionStateChanged handled.");
                }
                else
                {
                    Logger.Instance.WriteLog("No registered listeners for OnTransactionStateChanged.");
                }
            }
        }

        /// <summary>
        /// Subscribers get PAN unmasked; only the log shows it masked. BonusType is the only value
        /// parsed, and a non-numeric one abandons the message.
        /// </summary>
        private void HandleBonusInformationReaden(XmlNode node)
        {
            if (node != null)
            {
                string PAN = String.Empty;
                Int32 BonusType = 0;
                string SettlementInfo = String.Empty;
                string CustomerSegment = String.Empty;
                string Validity = String.Empty;

                foreach (XmlNode child in node.ChildNodes)
                {
                    if (child.Name == LumoParameter.PAN.ToString())
                    {
                        PAN = child.InnerText;
                    }
                    else if (child.Name == LumoParameter.BonusType.ToString())
                    {
                        BonusType = Int32.Parse(child.InnerText);
                    }
                    else if (child.Name == LumoParameter.SettlementInfo.ToString())
                    {
                        SettlementInfo = child.InnerText;
                    }
                    else if (child.Name == LumoParameter.CustomerSegment.ToString())
                    {
                        CustomerSegment = child.InnerText;
                    }
                    else if (child.Name == LumoParameter.Validity.ToString())
                    {
                        Validity = child.InnerText;
                    }
                }

                if (OnBonusInformationReaden != null)
                {
                    Logger.Instance.WriteLog("Firing OnBonusInformationReaden. PAN: " + MaskCardData(PAN) + ", Bonus type: " + BonusType + ", Settlement info: " + SettlementInfo + ", Customer segment: " + CustomerSegment + ", Validity: " + Validity);
                    
                    OnBonusInformationReaden(PAN, BonusType, SettlementInfo, CustomerSegment, Validity);

                    Logger.Instance.WriteLog("OnBonusInformationReaden handled.");
                }
                else
                {
                    Logger.Instance.WriteLog("No registered listeners for OnBonusInformationReaden.");
                }
            }
        }

        /// <summary>
        /// StatusCode is an Int32 here, unlike the byte in the transaction finished event.
        /// </summary>
        private void HandleStatusUpdate(XmlNode node)
        {
            if (node != null)
            {
                Int32 StatusCode = 0;
                string StatusInfo = String.Empty;

                foreach (XmlNode child in node.ChildNodes)
                {
                    if (child.Name == LumoParameter.StatusCode.ToString())
                    {
                        StatusCode = Int32.Parse(child.InnerText);
                    }
                    else if (child.Name == LumoParameter.StatusInfo.ToString())
                    {
                        StatusInfo = child.InnerText;
                    }
                }

                if (OnStatusUpdateReceived != null)
                {
                    Logger.Instance.WriteLog("Firing OnStatusUpdateReceived. Status code: " + StatusCode + ", Status info: " + StatusInfo);
                    
                    OnStatusUpdateReceived(StatusCode, StatusInfo);

                    Logger.Instance.WriteLog("OnStatusUpdateReceived handled.");
                }
                else
                {
                    Logger.Instance.WriteLog("No registered listeners for OnStatusUpdateReceived.");
                }
            }
        }

        /// <summary>
        /// Returns the text of the first child with the given name. It returns an empty string when
        /// there is no such child or node is null, and that empty value makes the numeric and
        /// boolean parses in the dispatcher throw.
        /// </summary>
        private string GetParameterValue(LumoParameter parameter, XmlNode node)
        {
            string result = String.Empty;

            if (node != null)
            {
                foreach (XmlNode child in node.ChildNodes)
                {
                    if (child.Name == parameter.ToString())
                    {
                        result = child.InnerText;
                        // The break makes the first duplicate win here, whereas the event handler
                        // loops keep the last one.
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Masks card data for logging while keeping its length. An all-digit value keeps its last
        /// min(4, length/2) characters: "12345678" becomes "****5678" and "123" becomes "**3". Any
        /// other character, such as a Track2 separator, masks every character. Null or empty input
        /// comes back unchanged.
        /// </summary>
        private static string MaskCardData(string value)
        {
            if (String.IsNullOrEmpty(value))
            {
                return value;
            }

            int visible = 4;
            foreach (char c in value)
            {
                if (!Char.IsDigit(c))
                {
                    visible = 0;
                    break;
                }
            }

            // Halving the length keeps short values mostly hidden. A 6-digit value shows 3 digits,
            // and a 1-digit value shows none.
            visible = Math.Min(visible, value.Length / 2);

            // Builds length minus visible stars followed by the kept tail. With visible 0,
            // Substring returns an empty string and the whole value becomes stars.
            return new string('*', value.Length - visible) + value.Substring(value.Length - visible);
        }

        /// <summary>
        /// Masks card data inside raw XML before logging by rewriting the text that follows
        /// matching opening tags.
        /// </summary>
        private static string MaskMessage(string message)
        {
            if (String.IsNullOrEmpty(message))
            {
                return message;
            }

            // Group 1 is the opening tag: either a PAN, Track2 or BonusPAN element, or a reply
            // named "Get" plus the PAN or Track2Data property name followed by whitespace and its
            // Result tag. Group 2 is the text up to the next "<". Attributes may follow only after
            // whitespace, so a name such as PANX does not match.
            string pattern = "(<(?:" + LumoParameter.PAN + "|" + LumoParameter.Track2 + "|" + LumoParameter.BonusPAN + ")(?:\\s[^>]*)?>"
                + "|<Get(?:" + LumoProperty.PAN + "|" + LumoProperty.Track2Data + ")(?:\\s[^>]*)?>\\s*<" + LumoParameter.Result + "(?:\\s[^>]*)?>)([^<]*)";

            // The tag is kept as is and only the captured text is masked. For example,
            // "<PAN>12345678</PAN>" is logged as "<PAN>****5678</PAN>".
            return Regex.Replace(message, pattern, delegate(Match m) { return m.Groups[1].Value + MaskCardData(m.Groups[2].Value); });
        }
        
        /// <summary>
        /// Sends a Get request and blocks, with no timeout, until the message handler has stored
        /// the reply and released _messageReceived. Throws when no connection exists, when the
        /// auto-connect fails or when the send fails, clearing _waitingForMessage first so the
        /// close handler stops reconnecting.
        /// </summary>
        private void GetProperty(LumoProperty property)
        {
            Logger.Instance.WriteLog("Getting property: " + property);

            if (_connection != null)
            {
                string query = XmlFormatter.GetGetPropertyMessage(property);

                // Set before connecting and sending, so a close that arrives while the reply is
                // awaited leads to a reconnect instead of signalling _connectionClosed.
                _waitingForMessage = true;

                // In manual mode no connect is tried here; the send goes out on the current
                // connection as it stands.
                if (!_socketAutoConnect || _connection.Connect())
                {
                    if (_connection.SendMessage(query))
                    {
                        Logger.Instance.WriteLog("Message send: " + query);
                        // Waits on the event shared with method calls. A signal left over from an
                        // earlier reply ends this wait at once.
                        _messageReceived.WaitOne();

                        _waitingForMessage = false;
                    }
                    else
                    {
                        _waitingForMessage = false;

                        Logger.Instance.WriteLog("Not connected to Lumo!");

                        throw new Exception("Not connected to Lumo!");
                    }
                }
                else
                {
                    _waitingForMessage = false;

                    Logger.Instance.WriteLog("Not connected to Lumo!");

                    throw new Exception("Not connected to Lumo!");
                }
            }
            else
            {
                Logger.Instance.WriteLog("LumoAPI not initialized!");

                throw new Exception("LumoAPI not initialized!");
            }
        }

        /// <summary>
        /// Sends a Set message and returns as soon as it is sent. There is no wait for a reply, so
        /// the cached field is not updated. Throws under the same conditions as GetProperty.
        /// </summary>
        private void SetProperty(LumoProperty property, object value)
        {
            Logger.Instance.WriteLog("Setting property: " + property + " = " + value);

            if (_connection != null)
            {
                string cmd = XmlFormatter.GetSetPropertyMessage(property, value);

                if (!_socketAutoConnect || _connection.Connect())
                {
                    if (_connection.SendMessage(cmd))
                    {
                        Logger.Instance.WriteLog("Message send: " + cmd);
                    }
                    else
                    {
                        Logger.Instance.WriteLog("Not connected to Lumo!");

                        throw new Exception("Not connected to Lumo!");
                    }
                }
                else
                {
                    Logger.Instance.WriteLog("Not connected to Lumo!");

                    throw new Exception("Not connected to Lumo!");
                }
            }
            else
            {
                Logger.Instance.WriteLog("LumoAPI not initialized!");

                throw new Exception("LumoAPI not initialized!");
            }
        }

        /// <summary>
        /// A call with no parameters passes null. The formatter then gets no parameters and the
        /// logged parameter list stays empty.
        /// </summary>
        private void CallMethod(LumoMethod method)
        {
            CallMethod(method, null);
        }

        /// <summary>
        /// Uses the same send-and-wait steps as GetProperty. The difference is that the reply is
        /// matched by the method's own element name and stored in that method's result field.
        /// </summary>
        private void CallMethod(LumoMethod method, Dictionary<LumoParameter, string> parameters)
        {
            string parameterString = String.Empty;

            if (parameters != null)
            {
                // Builds log text such as "ArchiveID = A1, GetReceiptInfo = True", putting a comma
                // before every item except the first.
                foreach (KeyValuePair<LumoParameter, string> item in parameters)
                {
                    if (!String.IsNullOrEmpty(parameterString))
                    {
                        parameterString += ", ";
                    }

                    // BonusPAN is the only parameter masked here. The query logged after sending
                    // goes through MaskMessage instead.
                    parameterString += (item.Key + " = " + (item.Key == LumoParameter.BonusPAN ? MaskCardData(item.Value) : item.Value));
                }
            }

            Logger.Instance.WriteLog("Calling method: " + method + ". Parameters: " + parameterString);

            if (_connection != null)
            {
                string query = XmlFormatter.GetMethodMessage(method, parameters);

                // Set before the send for the same reason as in GetProperty, and cleared on every
                // exit path below.
                _waitingForMessage = true;

                if (!_socketAutoConnect || _connection.Connect())
                {
                    if (_connection.SendMessage(query))
                    {
                        Logger.Instance.WriteLog("Message send: " + MaskMessage(query));
                        // No timeout: the call returns only once some reply releases the shared
                        // event.
                        _messageReceived.WaitOne();

                        _waitingForMessage = false;
                    }
                    else
                    {
                        _waitingForMessage = false;

                        Logger.Instance.WriteLog("Not connected to Lumo!");

                        throw new Exception("Not connected to Lumo!");
                    }
                }
                else
                {
                    _waitingForMessage = false;

                    Logger.Instance.WriteLog("Not connected to Lumo!");

                    throw new Exception("Not connected to Lumo!");
                }
            }
            else
            {
                Logger.Instance.WriteLog("Connection to Lumo not initialized!");

                throw new Exception("LumoAPI not initialized!");
            }
        }

        #endregion

        #endregion

        #region Delegates

        /// <summary>
        /// Delegate types for the events above. Their parameters mirror the values parsed from each
        /// incoming element.
        /// </summary>
        public delegate void BonusInformationReadenHandler(string PAN, int BonusType, string SettlementInfo, string CustomerSegment, string Validity);
        /// <summary>
        /// The ref parameter carries the subscriber's answer, which the handler sends back to the
        /// peer.
        /// </summary>
        public delegate void BypassPINRequestHandler(ref bool BypassAccepted);
        public delegate void CheckIdentityHandler();
        public delegate void CheckSignatureHandler();
        public delegate void GenericEventHandler(string Message);
        /// <summary>
        /// Declared with an object parameter, but HandleGotInput always passes the Result text as a
        /// string.
        /// </summary>
        public delegate void GotInputHandler(object Result);
        public delegate void HotCardActionHandler(int ActionCode, string Instructions, string Question, ref int Result);
        public delegate void IsCardPresentHandler(ref bool Result);
        /// <summary>
        /// Only AuthorizationCode is an answer. The other four values arrive as text exactly as
        /// read from the element.
        /// </summary>
        public delegate void ManualAuthorizationRequestHandler(string MerchantID, string PAN, string Amount, string PhoneNumber, ref string AuthorizationCode);
        public delegate void MgStripeReadenHandler(string Track2);
        public delegate void PrintGenericReceiptHandler(string ReceiptData);
        public delegate void PrintTransactionReceiptHandler(int ReceiptType, string ReceiptData);
        public delegate void PrintTransmissionReceiptHandler(string ReceiptData);
        public delegate void RefundRequestHandler(ref bool RefundAccepted, ref bool FullRefund);
        public delegate void StatusUpdateReceivedHandler(int StatusCode, string StatusInfo);
        public delegate void TerminalStateChangedHandler(int TerminalState);
        public delegate void TransactionFinishedHandler(byte StatusCode, int Result, string TransactionReceiverAN);
        /// <summary>
        /// The parameter order matches the call in HandleTransactionStateChanged. IssuerCountryCode
        /// is a string here, although the property of the same name is an int.
        /// </summary>
        public delegate void TransactionStateChangedHandler(int TransactionType, int Amount, string ArchiveID, int Result, int InputType, string TVR, string TSI, byte State, string TransactionReceiverAN, bool CheckIdentity, string IssuerCountryCode, string TransactionSyncId);
        public delegate void VisualIdentificationRequestHandler(string CardName, ref bool Accepted);

        #endregion
    }
}
