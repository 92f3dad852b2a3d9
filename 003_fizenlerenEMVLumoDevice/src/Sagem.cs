/*
 * Drives a payment terminal over a serial port with framed, CRC-checked messages, and forwards the
 * terminal's HTTP requests to HTTPS hosts on its behalf. Public command methods build a
 * SagemMessage and pass its bytes through SendCommand into the outgoing queue m_SendArrays. The
 * PortSender thread writes each queued frame in 1024-byte chunks and waits for a one-byte reply
 * per chunk, which the PortListener thread reads into m_SerTxAck. PortListener also assembles
 * incoming frames in GetSagemResponse, acknowledges them through the m_SerRxState handshake with
 * the sender thread, and queues them in m_ReceivedArray for the ResponseParser thread. ParseReply
 * dispatches each frame to a parse method that updates cached state, raises the public events and,
 * for prompts, queues a reply. The two queues are shared by all three threads and guarded by
 * locking on this instance.
 */
using System;
using fi.zenleren.EMVLumoErrors;
using System.IO.Ports;
using System.Threading;
using System.Net;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.Collections;
using fi.zenleren.EMVLumoUtil;
using fi.zenleren.EMVLumoAPI;

namespace fi.zenleren.EMVLumoDevice
{
    /// <summary>
    /// Only the constructor that takes a port and a logger starts the listener, sender and parser
    /// threads. Dispose stops them, together with any framed-HTTP keep-alive thread still running.
    /// </summary>
    public class Sagem : IDisposable
    {
        #region Data and constants

        /// <summary>
        /// Outgoing frames waiting for PortSender, head at index 0 and m_SendMessages slots in use.
        /// SendDataToPort refuses a 31st frame and skips a frame byte-identical to one already
        /// waiting.
        /// </summary>
        private byte[][] m_SendArrays = new byte[30][];
        /// <summary>
        /// Assembled responses waiting for ResponseParser, head at index 0 and m_ReceivedMessages
        /// slots in use. AddReceivedMessageToArray drops a frame when all 30 slots are taken.
        /// </summary>
        private SagemResponse[] m_ReceivedArray = new SagemResponse[30];
        /// <summary>
        /// Pause between keep-alive messages while a framed HTTP request is forwarded. With the
        /// default m_HTTPTimeout of 13000 ms, at most two keep-alives go out, at 5 s and 10 s,
        /// before the request times out.
        /// </summary>
        private const int m_FramedHttpRequestKeepAliveDelay = 5000;   //ms
        /// <summary>
        /// Limit given to the receive timer after every byte read in GetSagemResponse, and to the
        /// send timer before waiting for each chunk's reply in SendActuallyDataToPort.
        /// </summary>
        private const int m_SerialRecTimeout = 2000;  //ms
        /// <summary>
        /// How long SendSerialAck waits for the sender side to write its ACK, EOT or CAN byte
        /// before it gives up and reports an error.
        /// </summary>
        private const int m_SerialAckTimeout = 2000;  //ms
        /// <summary>
        /// Frame bytes between acknowledgements in both directions. The sender writes at most this
        /// many per write. The receiver counts header, data and CRC bytes together and sends an ACK
        /// each time a full block has arrived.
        /// </summary>
        private const int m_chunkSize = 1024;   // chunk multiplier
        /// <summary>
        /// Initial model text. ParseTerminalProperties first overwrites it with "None", then with
        /// the reported model, then appends a tab and the version.
        /// </summary>
        private string m_DevModel = "ML30";
        private string m_DLFDownloadAddress = "";
        /// <summary>
        /// Filled from terminal properties and from tag 00-00-00-12 of transaction status frames.
        /// It is passed along with transaction state notifications.
        /// </summary>
        private string m_TransactionSyncID = "";
        #endregion

        #region Constructors and Destructors
        /// <summary>
        /// Starts no worker threads and assigns no port, so nothing queued through an instance
        /// built this way is written out.
        /// </summary>
        public Sagem()
        {

        }

        /// <summary>
        /// Used only to discover a port: a temporary PortConnectionHandler reports the first
        /// matching port through AutoUSBPort and is then dropped. No threads are started.
        /// </summary>
        public Sagem(out string AutoUSBPort)
        {
            m_PortConnectionHandler = new PortConnectionHandler();
            m_PortConnectionHandler.HasErrorMessage += HasErrorMessage;
            AutoUSBPort = m_PortConnectionHandler.GetFirstSagemPort();
            // Cleared so that Dispose on this instance skips the handler teardown, since this
            // handler was never started.
            m_PortConnectionHandler = null;
        }

        /// <summary>
        /// The worker threads start before the port is assigned. Both port loops test m_Port for
        /// null on every pass, so they idle until CommPort is set a few lines later.
        /// CommunicationPort must be non-null because its PortName is read below. Logger must be
        /// usable, because every frame sent or received is logged through it.
        /// </summary>
        public Sagem(ref System.IO.Ports.SerialPort CommunicationPort, ref EldLogger Logger)
        {
            #region Default initializations
                        
            m_Logger = Logger;

            // Each enable flag is set before its thread's Start, so the loop condition is already
            // true when the thread first checks it.
            m_ListenThread = new Thread(new ThreadStart(PortListener));
            m_ListenThread.Name = "SagemPortListenerThread";
            m_ListeningEnabled = true;
            m_ListenThread.Start();
            m_SenderThread = new Thread(new ThreadStart(PortSender));
            m_SenderThread.Name = "SagemPortSenderThread";
            m_SendingEnabled = true;
            m_SenderThread.Start();
            m_ResponseParserThread = new Thread(new ThreadStart(ResponseParser));
            m_ResponseParserThread.Name = "SagemResponseParserThread";
            m_ResponseParsingEnabled = true;
            m_ResponseParserThread.Start();
            #endregion

            // From here on, PortListener and PortSender see the port and begin polling it.
            CommPort = CommunicationPort;

            m_PortConnectionHandler = new PortConnectionHandler();
            // Relays the handler's errors with the handler's own class and function names. The
            // check for subscribers is made at the time of each error, not at subscription.
            m_PortConnectionHandler.HasErrorMessage += (className, functionName, errorMessage) => { if (HasErrorMessage != null) HasErrorMessage(className, functionName, errorMessage); };
            // Connect and disconnect notifications go to pch_PortStateChangeReceived.
            // RemovePortConnectionEvent and AddPortConnectionEvent detach and reattach this same
            // handler.
            m_PortConnectionHandler.PortStateChangeReceived += new PortConnectionHandler.PortStateChangedHandler(pch_PortStateChangeReceived);
            m_PortConnectionHandler.PortName = m_Port.PortName;
            m_PortConnectionHandler.Start();
        }

        /// <summary>
        /// Detaches and stops the port handler first, so no port-state change reaches this instance
        /// during teardown. Then it aborts each worker thread that is still referenced and clears
        /// its field.
        /// </summary>
        public void Dispose()
        {
            if (m_PortConnectionHandler != null)
            {
                RemovePortConnectionEvent();

                m_PortConnectionHandler.Stop();
            }
            
            if (m_ListenThread != null)
            {
                m_ListenThread.Abort();
                m_ListeningEnabled = false;
                m_ListenThread = null;
            }
            if (m_SenderThread != null)
            {
                m_SenderThread.Abort();
                m_SendingEnabled = false;
                m_SenderThread = null;
            }
            if (m_ResponseParserThread != null)
            {
                m_ResponseParserThread.Abort();
                m_ResponseParsingEnabled = false;
                m_ResponseParserThread = null;
            }
            // The keep-alive thread exists only while a framed HTTP request is being forwarded. It
            // is aborted here if Dispose runs during that window.
            if (m_FramedHttpRequestKeepAliveThread != null)
            {
                m_FramedHttpRequestKeepAliveThread.Abort();
                m_FramedHttpRequestKeepAliveThread = null;
            }
        }
        #endregion

        #region Events and Delegates
        public event ErrorMessageEventHandler HasErrorMessage;
        /// <summary>
        /// Every internal failure is reported through this method with the function name as
        /// context. With no subscriber, the message goes to Debugging.BreakHere, marked as
        /// unhandled.
        /// </summary>
        void OnErrors(string functionName, string errorMessage)
        {
            if (HasErrorMessage != null)
            {
                HasErrorMessage("Sagem", functionName, errorMessage);    //Invoke the delegate to do the rest

            }
            else
            {
                Debugging.BreakHere("Sagem", functionName, "[Event not handled] " + errorMessage); //Send this message to the dialog
            }
        }

        #region Status update event
        /// <summary>
        /// ParseReply sends a code in the hundreds per command type, with the low digits marking
        /// sub-steps. Negative codes come from receive and HTTP failures.
        /// </summary>
        public delegate void StatusUpdateEventHandler(int StatusCode, string StatusInfo);
        public event StatusUpdateEventHandler OnStatusUpdateReceived;
        #endregion

        #region Transaction state event
        /// <summary>
        /// Raised from TransactionStateChanged after local bookkeeping. ParseTransactionStatus,
        /// ParseCreateBonusTransaction and a refused manual authorization are the sources.
        /// </summary>
        public delegate void TransactionStateEventHandler(int TransactionType, int Sum, string ArchiveID, int Result, int InputType, string TVR, string TSI, byte State, string TransactionReceiverAN, bool CheckIdentity, int IssuerCountryCode, string TransactionSyncID);
        public event TransactionStateEventHandler OnTransactionStateChanged;
        #endregion

        #region Print receipts events
        public delegate void TransactionReceiptHandler(int ReceiptType, string ReceiptData);
        public event TransactionReceiptHandler OnPrintTransactionReceipt;
        public delegate void RawReceiptHandler(byte[] rcptData);
        public event RawReceiptHandler OnPrintTransmissionReceipt;
        public delegate void GenericPrintHandler(string ReceiptData);
        public event GenericPrintHandler OnPrintGenericReceipt;
        #endregion

        #region Actions required events
        /// <summary>
        /// The handler sets BypassAccepted. Without a handler it stays false, and ParseReply still
        /// sends that false reply to the terminal.
        /// </summary>
        public delegate void PINBypassRequestHandler(ref bool BypassAccepted);
        public event PINBypassRequestHandler OnBypassPINRequest;

        /// <summary>
        /// ParseReply starts with RefundAccepted false and FullRefund true, so with no handler the
        /// terminal receives a refusal with the full-refund flag set.
        /// </summary>
        public delegate void RefundRequestHandler(ref bool RefundAccepted, ref bool FullRefund);
        public event RefundRequestHandler OnRefundRequest;

        /// <summary>
        /// Raised with an empty string when the terminal asks for a stripe read, and with track
        /// data once a read arrives.
        /// </summary>
        public delegate void MgStripeReadenHandler(string Track2);
        public event MgStripeReadenHandler OnMgStripeReaden;

        public delegate void CheckIdentityHandler();
        public event CheckIdentityHandler OnCheckIdentity;
        
        public delegate void CheckSignatureHandler();
        public event CheckSignatureHandler OnCheckSignature;
        
        /// <summary>
        /// An AuthorizationCode left empty makes ParseManualAuthorization send a reply without a
        /// code and report the transaction locally with state 0xF0.
        /// </summary>
        public delegate void ManualAuthorizationHandler(string MerchantID, string PAN, string Amount, string PhoneNumber, ref string AuthorizationCode);
        public event ManualAuthorizationHandler OnManualAuthorization;

        public delegate void VisualIdentificationHandler(string CardName, ref bool Accepted);
        public event VisualIdentificationHandler OnVisualIdentification;

        /// <summary>
        /// A Result left at 0 is reported to the terminal as accepted. Any other value is reported
        /// as refused.
        /// </summary>
        public delegate void HotCardActionHandler(int ActionCode, string Instructions, string Question, ref int Result);
        public event HotCardActionHandler OnHotCardAction;

        public delegate void IsCardPresentHandler(ref bool Result);
        public event IsCardPresentHandler OnIsCardPresent;

        /// <summary>
        /// Raised when the port reconnects and when the terminal announces a restart.
        /// </summary>
        public delegate void CommClosedHandler();
        public event CommClosedHandler OnCommClosed;

        /// <summary>
        /// In this file it receives 1 on disconnect and restart, 0x03 and 0x05 at the start and end
        /// of transmission data, 4 on idle and 6 after terminal properties are parsed.
        /// </summary>
        public delegate void TerminalStateHandler(int State);
        public event TerminalStateHandler OnTerminalStateChanged;

        public delegate void BonusInformationReadenHandler(string PAN, int BonusType, string SettlementInfo, string CustomerSegment, string Validity);
        public event BonusInformationReadenHandler OnBonusInformationReaden;

        /// <summary>
        /// Carries the button code, menu choice, or typed number or amount as text. It is "-1" when
        /// the expected tag was missing.
        /// </summary>
        public delegate void GotInputHandler(string Result);
        public event GotInputHandler OnGotInput;
        #endregion

        #region API Response Events
        /// <summary>
        /// Each table carries a "ResponseType" entry naming the response kind, plus that response's
        /// own fields.
        /// </summary>
        public delegate void ResponseToAPIEventHandler(Hashtable Data); // Response Data
        public event ResponseToAPIEventHandler OnResponseToAPI;
        #endregion
        #endregion

        #region Communication protocol commands
        /// <summary>
        /// The negative values are set locally when a frame cannot be read. The positive values
        /// come from the status field of received frames.
        /// </summary>
        public enum SagemStatus : int
        {
            /// <summary>
            /// Not assigned anywhere in this file.
            /// </summary>
            UnknownError = -39321,   //Not used    

            CommDataError = -4,
            CommNoData = -3,
            CommPortNotOpen = -2,
            CommNotInitialized = -1,

            REQUEST = 1,
            RESPONSE_OK_LAST = 2,
            RESPONSE_NOK_LAST = 3,
            RESPONSE_ASYNC_OK = 4,
        }
        /// <summary>
        /// Single bytes exchanged outside frames: ACK after each full chunk, EOT after the final
        /// chunk of a good frame, CAN to reject a frame.
        /// </summary>
        private enum SerialAckChars : int
        {
            SerialACK = 6,
            SerialEOT = 4,
            SerialCAN = 24,
        }
        /// <summary>
        /// Each direction moves through NoAck, then AckPending while a reply byte is owed or
        /// awaited, then AckReady once it has been written or read, then back to NoAck.
        /// </summary>
        private enum SerialStates : int
        {
            SerialChannelNoAck = 1792,
            SerialChannelAckPending = 1793,
            SerialChannelAckReady = 1794,
            SerialChannelAckTimeout = 1795,
        }
        #endregion

        #region Threads
        private Thread m_ListenThread;
        private Boolean m_ListeningEnabled;
        private Thread m_ResponseParserThread;
        private Boolean m_ResponseParsingEnabled;
        private Thread m_SenderThread;
        private Boolean m_SendingEnabled;
        /// <summary>
        /// Count of frames still waiting in m_SendArrays. It changes only under the instance lock,
        /// though some checks read it outside the lock.
        /// </summary>
        private int m_SendMessages;
        private int m_ReceivedMessages;
        private Thread m_FramedHttpRequestKeepAliveThread;
        #endregion

        #region Communication variables
        /// <summary>
        /// Shared by all three worker threads. Reads and writes on it are not serialised by the
        /// instance lock.
        /// </summary>
        private System.IO.Ports.SerialPort m_Port;
        private string m_DevSN;
        private string m_LastError = "";
        private string m_DevVersion;
        /// <summary>
        /// Stays -1 until a transaction state 0x80 arrives.
        /// </summary>
        private int m_TransactionResult = -1;
        private string m_MerchantID;
        private string m_POSID;
        private string m_TerminalID;
        private string m_DateTime = "";
        private EldLogger m_Logger;
        /// <summary>
        /// Per-request timeout in milliseconds passed to HttpWebRequest.
        /// </summary>
        private int m_HTTPTimeout = 13000;
        /// <summary>
        /// Reset to -1 by GetTerminalState and set from the reply's tag 00-00-00-00.
        /// </summary>
        private int m_TerminalState = -1;
        private PortConnectionHandler m_PortConnectionHandler;
        /// <summary>
        /// The reply byte received for the chunk this side just sent. ReadAck writes it on the
        /// listener thread, and SendActuallyDataToPort reads it on the sender thread.
        /// </summary>
        private SerialAckChars m_SerTxAck;
        /// <summary>
        /// The reply byte this side owes for a frame being received. SendSerialAck stores it, and
        /// whichever sender loop is running writes it to the port.
        /// </summary>
        private SerialAckChars m_SerRxAck;
        /// <summary>
        /// AckPending here means a chunk has been written and its reply has not arrived yet. While
        /// it is pending, ReadAck consumes incoming bytes as replies.
        /// </summary>
        private SerialStates m_SerTxState = SerialStates.SerialChannelNoAck;
        /// <summary>
        /// AckPending here means m_SerRxAck must be written out. The sender side moves it to
        /// AckReady once written, and SendSerialAck resets it to NoAck.
        /// </summary>
        private SerialStates m_SerRxState = SerialStates.SerialChannelNoAck;
        /// <summary>
        /// Number of header bytes matched so far. It persists between GetSagemResponse calls, and
        /// ReadAck can set it to 1. GetSagemResponse also borrows it as the CRC cursor and resets
        /// it to 0 afterwards.
        /// </summary>
        private int m_rxIndex;
        /// <summary>
        /// The 7-byte header of the frame being received. Bytes 3 to 6 hold the big-endian data
        /// length.
        /// </summary>
        private byte[] m_rxMsgFrame = new byte[7];
        #endregion

        #region Properties
        public SerialPort CommPort
        {
            get { return m_Port; }
            set
            {
                m_Port = value;
            }
        }

        /// <summary>
        /// Setting false ends the PortListener loop after its current pass.
        /// </summary>
        public bool ListeningEnabled
        {
            set { m_ListeningEnabled = value; }
        }

        public string DeviceModel
        {
            get { return m_DevModel; }
            set { m_DevModel = value; }
        }
        
        public string DeviceSerialNumber
        {
            get { return m_DevSN; }
        }

        public string DeviceDate
        {
            get { return m_DateTime; }
        }

        public string DeviceVersion
        {
            get { return m_DevVersion; }
        }

        public string MerchantID
        {
            get { return m_MerchantID; }
        }

        public string POSID
        {
            get { return m_POSID; }
        }

        public string TerminalID
        {
            get { return m_TerminalID; }
        }

        /// <summary>
        /// -1 until GetTerminalState's reply has been parsed.
        /// </summary>
        public int TerminalState
        {
            get { return m_TerminalState; }
        }

        private String m_ReceiptTagsCustomer = "";
        /// <summary>
        /// Tag-value pair string, custom receipt
        /// </summary>
        public String ReceiptTagsCustomer
        {
            get { return m_ReceiptTagsCustomer; }
        }
        
        private String m_ReceiptDataCustomer = "";
        /// <summary>
        /// Formatted receipt for customer
        /// </summary>
        public String ReceiptDataCustomer
        {
            get { return m_ReceiptDataCustomer; }
        }

        private String m_ReceiptTagsMerchant = "";
        /// <summary>
        /// Tag-value pair string, merchant receipt
        /// </summary>
        public String ReceiptTagsMerchant
        {
            get { return m_ReceiptTagsMerchant; }
        }

        private String m_ReceiptDataMerchant = "";
        /// <summary>
        /// Formatted receipt for merchant
        /// </summary>
        public String ReceiptDataMerchant
        {
            get { return m_ReceiptDataMerchant; }
        }

        private String m_MagneticStripeTrack2 = "";
        /// <summary>
        /// String containing track 2 data from magnetic stripe
        /// </summary>
        public String MagneticStripeTrack2
        {
            get { return m_MagneticStripeTrack2; }
        }

        /// <summary>
        /// -1 until a transaction finishes with state 0x80, then the result reported with it.
        /// </summary>
        public int TransactionResult
        {
            get { return m_TransactionResult; }
        }

        public int HTTPRequestTimeout
        {
            get { return m_HTTPTimeout; }
            set { m_HTTPTimeout = value; }
        }

        /// <summary>
        /// Failure codes of the current transaction, keyed by insertion index 0, 1, 2 and so on.
        /// AddFailureCode keeps values unique. The table is cleared when a transaction or bonus
        /// command is queued.
        /// </summary>
        private Hashtable m_FailureCodes = new Hashtable();
        
        private bool m_HTTPProxyAuthentication = false;

        public bool HTTPProxyAuthentication
        {
            get { return m_HTTPProxyAuthentication; }
            set { m_HTTPProxyAuthentication = value; }
        }

        private bool m_MerchantInformationOnReceipt = true;

        public bool MerchantInformationOnReceipt
        {
            get { return m_MerchantInformationOnReceipt; }
            set { m_MerchantInformationOnReceipt = value; }
        }

        public Hashtable FailureReasonInfo
        {
            get { return m_FailureCodes; }
        }

        /// <summary>
        /// When false, SendHTTPRequest answers the terminal with a canned reply and makes no
        /// network call.
        /// </summary>
        private bool m_OnlineAvailable = true;
        
        public bool OnlineAvailable
        {
            get { return m_OnlineAvailable; }
            set { m_OnlineAvailable = value; }
        }

        /// <summary>
        /// Set from tag 00-00-00-13 of a transaction status frame. A merchant receipt formatted
        /// later overwrites it from tag 000E, and any other receipt type clears it.
        /// </summary>
        private string m_PAN = "";

        public string PAN
        {
            get { return m_PAN; }
        }

        /// <summary>
        /// The latest transaction state byte. The cancel logic checks it.
        /// </summary>
        private int m_TransactionState = -1;

        /// <summary>
        /// Set from tag 00-00-00-14 of a transaction status frame, or from the text after the first
        /// space of receipt tag 001F on a merchant receipt.
        /// </summary>
        private string m_LastTransactionCurrency = "";

        public string LastTransactionCurrency
        {
            get { return m_LastTransactionCurrency; }
        }

        public string DLFDownloadAddress
        {
            get { return m_DLFDownloadAddress; }
        }

        private ChangeableTexts m_ChangeableTexts;

        public ChangeableTexts CurrentChangeableTexts
        {
            get { return m_ChangeableTexts; }
            set { m_ChangeableTexts = value; }
        }

        /// <summary>
        /// Counts frames still waiting to be written, not frames already sent.
        /// </summary>
        public int AmountOfSerialMessages
        {
            get { return m_SendMessages; }
        }
        #endregion

        #region Helpers
        /// <summary>
        /// True from a successfully queued transaction or bonus command until state 0xF0 or 0x80,
        /// or until any port state change. It decides which canned HTTP reply is used.
        /// </summary>
        private bool m_RunningTransaction = false;
        /// <summary>
        /// Set by CancelTransaction and cleared when a transaction is started. While set, a refund
        /// continuation in ParseTransactionStatus is not started.
        /// </summary>
        private bool m_Cancelled = false;
        /// <summary>
        /// A cancel that still has to reach the terminal. Visual identification, PIN bypass and
        /// some transaction states retry it until SendCommand accepts it.
        /// </summary>
        private bool m_TryToCancel = false;
        /// <summary>
        /// Ensures OnCheckIdentity fires only once per transaction. Both transaction start methods
        /// reset it.
        /// </summary>
        private bool m_CheckIdentity = false;
        private bool m_SlowSendMode = false;

        public bool SlowSendMode
        {
            get { return m_SlowSendMode; }
            set { m_SlowSendMode = value; }
        }
        /// <summary>
        /// Set by ParseContinueStartup when application 1 is reported. The next IdleState frame
        /// then triggers GetTerminalProperties instead of reporting idle.
        /// </summary>
        private bool m_WaitForIdleOnStartup;
        /// <summary>
        /// AlreadyRead after bonus data with a PAN has been parsed. ParseTransactionStatus checks
        /// it before starting a refund continuation.
        /// </summary>
        private ReadBonusState m_BonusInformationState = ReadBonusState.DontRead;
        /// <summary>
        /// True only when the latest bonus read carried tag 00-00-00-07.
        /// </summary>
        private bool m_BonusReadFromChip;
        #endregion

        #region Port connection events
        /// <summary>
        /// Any port change ends the running-transaction flag. On disconnect, the terminal state
        /// goes to 1 and the port is closed. On reconnect, status 3 is reported and OnCommClosed is
        /// raised.
        /// </summary>
        void pch_PortStateChangeReceived(bool Disconnected)
        {
            m_RunningTransaction = false;
            if (Disconnected)
            {
                StatusUpdateReceived(2, "Port disconnected.");
                TerminalStateChanged(1); //1 == Disconnected
                m_Port.Close();
            }
            else
            {
                StatusUpdateReceived(3, "Port connected.");
                CommClosed();
            }
        }
        #endregion

        #region Events notification functions
        /// <summary>
        /// Each notification helper raises its event only when it has subscribers. Arguments passed
        /// by ref keep the caller's defaults when nobody handles them.
        /// </summary>
        protected virtual void GotInput(string Result)
        {
            if (OnGotInput != null)
            {
                OnGotInput(Result);
            }
        }

        protected virtual void BonusInformationReaden(string PAN, int BonusType, string SettlementInfo, string CustomerSegment, string Validity)
        {
            if (OnBonusInformationReaden != null)
            {
                OnBonusInformationReaden(PAN, BonusType, SettlementInfo, CustomerSegment, Validity);
            }
        }

        protected virtual void HotCardAction(int ActionCode, string Instructions, string Question, ref int Result)
        {
            if (OnHotCardAction != null)
            {
                OnHotCardAction(ActionCode, Instructions, Question, ref Result);
            }
        }

        protected virtual void IsCardPresent(ref bool Result)
        {
            if (OnIsCardPresent != null)
            {
                OnIsCardPresent(ref Result);
            }
        }

        /// <summary>
        /// With a cancel pending, it sends the cancel instead of asking the application, so
        /// Accepted stays false and ParseReply refuses the card. The pending flag clears only once
        /// the cancel command is queued.
        /// </summary>
        protected virtual void VisualIdentification(string CardName, ref bool Accepted)
        {
            if (m_TryToCancel)
            {
                bool CancelState = InitAndSendSagemCommand(SagemMessage.SagemCommands.CancelTransaction);
                
                if (CancelState == true)
                {
                    m_TryToCancel = false;
                }
            }
            else
            {
                if (OnVisualIdentification != null)
                {
                    OnVisualIdentification(CardName, ref Accepted);
                }
            }
        }

        protected virtual void ManualAuthorization(string MerchantID, string PAN, string Amount, string PhoneNumber, ref string AuthorizationCode)
        {
            if (OnManualAuthorization != null)
            {
                OnManualAuthorization(MerchantID, PAN, Amount, PhoneNumber, ref AuthorizationCode);
            }
        }

        protected virtual void CheckIdentity()
        {
            if (OnCheckIdentity != null)
            {
                OnCheckIdentity();
            }
        }

        protected virtual void CheckSignature()
        {
            if (OnCheckSignature != null)
            {
                OnCheckSignature();
            }
        }
        
        protected virtual void MgStripeReaden(string Track2)
        {
            if (OnMgStripeReaden != null)
            {
                OnMgStripeReaden(Track2);
            }
        }

        /// <summary>
        /// With a cancel pending, it sends the cancel instead of asking the application, so
        /// ParseReply answers the bypass request with false.
        /// </summary>
        protected virtual void BypassPINRequest(ref bool BypassAccepted)
        {
            if (m_TryToCancel)
            {
                bool CancelState = InitAndSendSagemCommand(SagemMessage.SagemCommands.CancelTransaction);

                if (CancelState == true)
                {
                    m_TryToCancel = false;
                }
            }
            else
            {
                if (OnBypassPINRequest != null)
                {
                    OnBypassPINRequest(ref BypassAccepted);
                }
            }
        }

        protected virtual void RefundRequest(ref bool RefundAccepted, ref bool FullRefund)
        {
            if (OnRefundRequest != null)
            {
                OnRefundRequest(ref RefundAccepted, ref FullRefund);
            }
        }

        /// <summary>
        /// Keeps local transaction state in step before the application is told. The state is
        /// stored first, a pending cancel is retried in the states listed below, and states 0xF0
        /// and 0x80 end the running transaction.
        /// </summary>
        protected virtual void TransactionStateChanged(int TransactionType, int Sum, string ArchiveID, int Result, int InputType, string TVR, string TSI, byte State, string TransactionReceiverAN, bool CheckIdentity, int IssuerCountryCode, string TransactionSyncID)
        {
            m_TransactionState = State;

            if (m_TryToCancel)
            {
                // Only in the listed states is the cancel retried. In any other state the pending
                // flag is kept for a later notification.
                switch (m_TransactionState)
                {
                    case 0:
                    case 32:
                    case 64:
                    case 96:
                    case 245:
                    case 241:
                    case 254:
                        {                      
                            bool CancelState = InitAndSendSagemCommand(SagemMessage.SagemCommands.CancelTransaction);

                            if (CancelState)
                            {
                                m_TryToCancel = false;
                            }                                                          
                        }
                        break;
                    default:
                        break;
                }
            }

            // For state 0xF0 the result forwarded to the application is forced to 1, whatever the
            // terminal sent.
            if (State == 0xF0)
            {
                Result = 1;
                m_RunningTransaction = false;
                m_TryToCancel = false;
            }

            // State 0x80 is the only place m_TransactionResult is updated.
            if (State == 0x80)
            {
                m_TransactionResult = Result;
                m_RunningTransaction = false;
                m_TryToCancel = false;
            }

            if (OnTransactionStateChanged != null)
            {
                OnTransactionStateChanged(TransactionType, Sum, ArchiveID, Result, InputType, TVR, TSI, State, TransactionReceiverAN, CheckIdentity, IssuerCountryCode, TransactionSyncID);
            }
        }

        protected virtual void PrintGenericReceipt(string ReceiptData)
        {
            if (OnPrintGenericReceipt != null)
            {
                OnPrintGenericReceipt(ReceiptData);
            }
        }

        protected virtual void PrintTransactionReceipt(int ReceiptType, string ReceiptData)
        {
            if (OnPrintTransactionReceipt != null)
            {
                OnPrintTransactionReceipt(ReceiptType, ReceiptData);
            }
        }

        protected virtual void PrintTransmissionReceipt(byte[] ReceiptData)
        {
            if (OnPrintTransmissionReceipt != null)
            {
                OnPrintTransmissionReceipt(ReceiptData);
            }
        }

        protected virtual void StatusUpdateReceived(int StatusCode, String StatusInfo)
        {
            if (OnStatusUpdateReceived != null)
            {
                OnStatusUpdateReceived(StatusCode, StatusInfo);
            }
        }
        protected virtual void CommClosed()
        {
            if (OnCommClosed != null)
            {
                OnCommClosed();
            }
        }

        protected virtual void TerminalStateChanged(int Status)
        {
            if (OnTerminalStateChanged != null)
            {
                OnTerminalStateChanged(Status);
            }
        }

        protected virtual void ResponseToAPI(Hashtable ht)
        {
            if (OnResponseToAPI != null)
            {
                OnResponseToAPI(ht);
            }
        }
        #endregion

        #region Communcation port functions
        /// <summary>
        /// Runs on its own thread, polling every 10 ms. Pending bytes go first to ReadAck, in case
        /// the sender thread awaits a chunk reply. Otherwise, with at least two bytes waiting, a
        /// whole frame is read and queued.
        /// </summary>
        public void PortListener()
        {
            Boolean FrameReceived = false;
            int BytesForRead = 0;

            while (m_ListeningEnabled == true)
            {
                SagemResponse ResponseData;

                try
                {
                    // A missing or closed port simply counts as no data, so the loop keeps polling
                    // until the port appears.
                    if (m_Port != null)
                    {
                        if (m_Port.IsOpen == true)
                        {
                            BytesForRead = m_Port.BytesToRead;
                        }
                        else
                        {
                            BytesForRead = 0;
                        }
                    }
                    else
                    {
                        BytesForRead = 0;
                    }
                }
                catch (Exception ex)
                {
                    OnErrors("PortListener", ex.Message);
                    BytesForRead = 0;
                }

                if (BytesForRead > 0)
                {
                    // ReadAck returns true when it consumed a reply byte for the sender, and then
                    // the frame read waits for the next pass. A single waiting byte is also left
                    // alone.
                    if (!ReadAck() && BytesForRead > 1)
                    {
                        FrameReceived = GetSagemResponse(out ResponseData);

                        if (FrameReceived == true)
                        {
                            // Responses whose status is RESPONSE_ASYNC_OK are dropped here, except
                            // those for MakeTransaction, which carry progress states.
                            if ((ResponseData.CommandStatus != SagemStatus.RESPONSE_ASYNC_OK) || (ResponseData.CommandType == SagemMessage.SagemCommands.MakeTransaction))
                            {
                                AddReceivedMessageToArray(ResponseData);
                            }
                        }
                    }
                }
                Thread.Sleep(10);
            }

            // Reached only after ListeningEnabled is set false. The thread then aborts itself.
            m_ListeningEnabled = false;
            m_ListenThread.Abort();
        }

        /// <summary>
        /// Runs on its own thread. It parses the head of the received queue outside the lock, so a
        /// slow handler does not block the listener from adding frames. Only the shift afterwards
        /// is locked.
        /// </summary>
        public void ResponseParser()
        {
            while (m_ResponseParsingEnabled == true)
            {
                if (m_ReceivedMessages > 0)
                {
                    try
                    {
                        // A handler that throws is reported, and the frame is still removed below,
                        // so one bad frame cannot stall the queue.
                        ParseReply(m_ReceivedArray[0]);
                    }
                    catch (Exception ex)
                    {
                        OnErrors("ResponseParser", ex.Message);
                    }
                    int i;
                    //Shift all possible messages in the list
                    Monitor.Enter(this);
                    // Slides each later frame down one slot. With 3 frames waiting, slots 1 and 2
                    // move to 0 and 1, and the count drops to 2.
                    try
                    {
                        for (i = 0; i < (m_ReceivedMessages - 1); i++)
                        {
                            m_ReceivedArray[i] = m_ReceivedArray[i + 1];
                        }
                        m_ReceivedMessages--;
                    }
                    finally
                    {
                        Monitor.Exit(this);
                    }
                }
                //no received frames
                else
                {
                    // Polling pause when nothing is queued. It also bounds how quickly a new frame
                    // starts being parsed.
                    Thread.Sleep(100);
                }
            }

            m_ResponseParsingEnabled = false;
            m_ResponseParserThread.Abort();
        }

        /// <summary>
        /// Runs on its own thread every 10 ms. It sends the head frame when one is queued.
        /// Otherwise it writes any ACK byte the receiving side has asked for through SendSerialAck.
        /// </summary>
        public void PortSender()
        {
            int i;
            Boolean PortOpen = false;

            while (m_SendingEnabled == true)
            {
                PortOpen = false;

                try
                {
                    if (m_Port != null)
                    {
                        if (m_Port.IsOpen == true)
                        {
                            PortOpen = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    OnErrors("PortSender", ex.Message);
                }

                if (PortOpen)
                {
                    if (m_SendMessages > 0)
                    {
                        // A frame that fails to send stays at the head, so it is tried again on
                        // the next pass, 10 ms later.
                        i = SendActuallyDataToPort(m_SendArrays[0]);
                        if (i == 0)
                        {
                            //Shift all possible messages in the list
                            Monitor.Enter(this);
                            try
                            {
                                // Same shift as in ResponseParser: the sent frame leaves slot 0
                                // and the others move down.
                                i = 0;
                                for (; i < (m_SendMessages - 1); i++)
                                {
                                    m_SendArrays[i] = m_SendArrays[i + 1];
                                }
                                m_SendMessages--;
                            }
                            finally
                            {
                                Monitor.Exit(this);
                            }
                        }
                    }
                    else if (m_SerRxState == SerialStates.SerialChannelAckPending)
                    {
                        // send a pending ACK to your counterpart
                        Byte[] txBuffer = new byte[1];
                        // This write completes the handshake SendSerialAck waits for: once the
                        // state is AckReady, the receiving side knows its ACK, EOT or CAN went
                        // out.
                        txBuffer[0] = Convert.ToByte(m_SerRxAck);
                        m_Port.Write(txBuffer, 0, 1);
                        m_SerRxState = SerialStates.SerialChannelAckReady;
                    }
                }

                Thread.Sleep(10);
            }

            m_SendingEnabled = false;
            m_SenderThread.Abort();
        }

        // mutex needed in here
        private int AddReceivedMessageToArray(SagemResponse msg)
        {
            // Called only from PortListener. The capacity test runs before the lock is taken, and
            // the frame is appended under the same lock that ResponseParser uses for its shift.
            if (m_ReceivedMessages < m_ReceivedArray.Length)
            {
                //Add the frame in the list
                Monitor.Enter(this);
                try
                {
                    m_ReceivedArray[m_ReceivedMessages] = msg;
                    m_ReceivedMessages++;
                }
                finally
                {
                    Monitor.Exit(this);
                }
            }
            else
            {
                OnErrors("AddReceivedMessageToArray", "run out of received messages space");
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Runs until aborted, by ParseReply once the HTTP reply is in or by Dispose. Each cycle
        /// sleeps 5 s and then queues a keep-alive frame for the terminal.
        /// </summary>
        private void FramedHttpRequestKeepAliveFn()
        {
            while (true)
            {
                Thread.Sleep(m_FramedHttpRequestKeepAliveDelay);
                StatusUpdateReceived(3815, "FRAMED_HTTP_REQUEST SENT KEEP-ALIVE");
                SendFramedHttpResponseKeepAlive();
            }
        }

        /// <summary>
        /// Must be called with the same handler method AddPortConnectionEvent subscribes. Delegates
        /// created from the same instance method compare equal, so the removal finds the earlier
        /// subscription.
        /// </summary>
        private void RemovePortConnectionEvent()
        {
            m_PortConnectionHandler.PortStateChangeReceived -= new PortConnectionHandler.PortStateChangedHandler(pch_PortStateChangeReceived);
        }

        private void AddPortConnectionEvent()
        {
            m_PortConnectionHandler.PortStateChangeReceived += new PortConnectionHandler.PortStateChangedHandler(pch_PortStateChangeReceived);
        }

        // mutex needed in here

        private int SendDataToPort(byte[] Data)
        {
            // Queues a frame for PortSender. It returns -1 when all 30 slots are used. A frame
            // equal byte for byte to one already waiting is reported and skipped, yet the call
            // still returns 0, so callers see that as success.
            if (m_SendMessages < m_SendArrays.Length)
            {
                //Add the frame in the list
                int i;
                bool DuplicateFound;
                Monitor.Enter(this);
                try
                {
                    DuplicateFound = false;
                    // Frames of different lengths are never compared byte by byte. For equal
                    // lengths, the inner loop stops at the first differing byte, and j reaching
                    // the full length marks a duplicate.
                    for (i = 0; i < m_SendMessages; i++)
                    {
                        if (Data.Length == m_SendArrays[i].Length)
                        {
                            int j;
                            for (j = 0; j < Data.Length; j++)
                            {
                                if (Data[j] != m_SendArrays[i][j])
                                {
                                    break;
                                }
                            }
                            if (j == Data.Length)
                            {
                                DuplicateFound = true;
                                OnErrors("SendDataToPort", "duplicate send request, skipped");
                                break;
                            }
                        }
                    }
                    if (!DuplicateFound)
                    {
                        m_SendArrays[m_SendMessages] = Data;
                        m_SendMessages++;
                    }
                }
                finally
                {
                    Monitor.Exit(this);
                }
            }
            else
            {
                OnErrors("SendDataToPort", "run out of send messages space");
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Writes one frame in chunks of up to 1024 bytes and waits for the reply byte after each
        /// chunk, which PortListener stores in m_SerTxAck. A 2500-byte frame goes out as 1024, 1024
        /// and 452 bytes; ACK moves to the next chunk, EOT is accepted only after the last one, and
        /// CAN or an unknown byte aborts. It returns 0 on success, -1 on a protocol failure or
        /// timeout, and -2 on any other exception.
        /// </summary>
        private int SendActuallyDataToPort(byte[] Data)
        {
            int OtherError = 0;
            int remaining = Data.Length;
            int part;

            TimeOuts timeOuts = new TimeOuts(4000);
            try
            {
                while (m_Port.BytesToWrite > 0)
                {
                    OnErrors("SendActuallyDataToPort", "Tried to send data even last one was ongoing");
                }
                // Limit for each blocking write. SerialPort throws TimeoutException when it
                // expires, which maps to return value -1 below.
                m_Port.WriteTimeout = 9000;
                // When byte 7 of the frame is zero, only the bytes between the 7-byte header and
                // the last two bytes are logged, with false as the logger's second argument.
                // Otherwise the whole frame is logged with true.
                if (Data[7] == 0)
                {
                    byte[] TruncatedData = new byte[Data.Length - 9];
                    Array.Copy(Data, 7, TruncatedData, 0, TruncatedData.Length);
                    m_Logger.LogSerial(true, false, TruncatedData);
                }
                else
                {
                    m_Logger.LogSerial(true, true, Data);
                }
                while (remaining > 0)
                {
                    // chop off some chunk
                    if (remaining > m_chunkSize)
                        part = m_chunkSize;
                    else
                        part = remaining;
                    // now write it
                    m_SerTxState = SerialStates.SerialChannelAckPending;
                    // The state is set to AckPending before the write so that PortListener treats
                    // the next incoming byte as this chunk's reply.
                    m_Port.Write(Data, Data.Length - remaining, part);

                    // monitor rx port and wait for ack/can to arrive
                    timeOuts.SetMilliSeconds(m_SerialRecTimeout);
                    // While waiting for the reply, this thread is the only sender. Any ACK that
                    // the receiving side asked for is therefore written from inside this loop, or
                    // SendSerialAck would time out.
                    while (m_SerTxState == SerialStates.SerialChannelAckPending)
                    {
                        Thread.Sleep(10);
                        // send pending ack if any
                        if (m_SerRxState == SerialStates.SerialChannelAckPending)
                        {
                            Byte[] txBuffer = new byte[1];
                            txBuffer[0] = Convert.ToByte(m_SerRxAck);
                            m_Port.Write(txBuffer, 0, 1);
                            m_SerRxState = SerialStates.SerialChannelAckReady;
                        }
                        // received ack?
                        if (timeOuts.HasTimedOut())
                        {
                            OnErrors("SendActuallyDataToPort", "ACK timeout");
                            m_Port.DiscardOutBuffer();
                            m_SerTxState = SerialStates.SerialChannelNoAck;
                            return -1;
                        }
                    }

                    // process ack/can
                    m_SerTxState = SerialStates.SerialChannelNoAck;
                    // After CAN, the output buffer is discarded and -1 returned, so the frame
                    // stays queued and PortSender sends it again from its first byte.
                    if (m_SerTxAck == SerialAckChars.SerialCAN)
                    {
                        OnErrors("SendActuallyDataToPort", "Received CAN");
                        m_Port.DiscardOutBuffer();
                        return -1;
                    }
                    else if (m_SerTxAck == SerialAckChars.SerialEOT)
                    {
                        // EOT closes the frame. If bytes remain after it, the send is treated as
                        // failed.
                        remaining -= part;
                        if (remaining != 0)
                        {
                            OnErrors("SendActuallyDataToPort", "data left after EOT");
                            m_Port.DiscardOutBuffer();
                            return -1;
                        }
                    }
                    else if (m_SerTxAck == SerialAckChars.SerialACK)
                    {
                        remaining -= part;
                    }
                    else
                    {
                        OnErrors("SendActuallyDataToPort", "Ack not recognized");
                        return -1;
                    }
                    // Cleared so that the next chunk's result comes only from a newly read byte.
                    m_SerTxAck = 0;
                }
            }
            catch (System.TimeoutException ex)
            {
                OnErrors("SendActuallyDataToPort(TimeoutEx)", ex.Message);
                OtherError = -1;
            }
            catch (Exception ex)
            {
                OnErrors("SendActuallyDataToPort(Exception)", ex.Message);
                OtherError = -2;
                m_LastError = ex.ToString();
            }

            return OtherError;
        }

        /// <summary>
        /// Maps the first character code of a reboot-reason tag to text. For example, a tag whose
        /// first byte is 3 maps to the restart-device text. Codes above 5 fall through to the
        /// undefined text.
        /// </summary>
        private string ConvertRebootReason(int index)
        {
            switch (index)
            {
                case 0: return "Starting up to normal mode";
                case 1: return "Starting up to batch send mode";
                case 2: return "Restarting device after X seconds";
                case 3: return "Menu command: RESTART DEVICE";
                case 4: return "Downloading of parameters failed";
                case 5: return "Do download and install";
                default: return "Reboot reason undefined";
            }
        }

        /// <summary>
        /// Dispatches one received frame by command type, reporting a status code per command, and
        /// hands the payload to the matching parse method. For prompts such as PIN bypass, refund,
        /// visual identification and card presence, it asks the application through an event and
        /// queues the answer. The return value is false only when a previous-payment or log handler
        /// reports failure.
        /// </summary>
        private Boolean ParseReply(SagemResponse responseMsg)
        {
            Boolean retval = true;
            int ErrorNumber = 0;

            switch (responseMsg.CommandType)
            {
                // The terminal asks the host to carry out an HTTP exchange. The reply bytes,
                // status line, headers and body, are queued to the port as they are, without a
                // SagemMessage wrapper, unlike the framed variant further down.
                case SagemMessage.SagemCommands.HTTP_Request:
                    {
                        StatusUpdateReceived(100, "CMD HTTP_REQUEST");
                        byte[] ReplyMessage = null;
                        string Host = "";
                        string Port = "";
                        string Body = "";

                        // Nothing is forwarded when the request carries no host tag, and no reply
                        // is sent to the terminal in that case.
                        if (ParseHTTPRequest(responseMsg.CommandData, ref Host, ref Port, ref Body))
                        {
                            StatusUpdateReceived(110, "HTTP_REQUEST SENT: " + Host);
                            ReplyMessage = SendHTTPRequest(Host, Port, Body);
                            StatusUpdateReceived(120, "HTTP_REQUEST REPLY RECEIVED (" + ReplyMessage.Length + ")");

                            ErrorNumber = SendDataToPort(ReplyMessage);

                            if (ErrorNumber != 0)
                            {
                                StatusUpdateReceived(130, "HTTP_REQUEST REPLY TO DEVICE DONE (" + ErrorNumber + ") (" + m_LastError + ")");
                            }
                            else
                            {
                                StatusUpdateReceived(130, "HTTP_REQUEST REPLY TO DEVICE DONE (" + ErrorNumber + ")");
                            }
                        }
                        break;
                    }

                case SagemMessage.SagemCommands.GenericPrintRequest:
                    {
                        StatusUpdateReceived(200, "CMD GENERIC_PRINT_REQUEST");
                        ParseGenericPrint(responseMsg.CommandData);
                        break;
                    }

                case SagemMessage.SagemCommands.PrintTransactionReceipt:
                    {
                        StatusUpdateReceived(300, "CMD PRINT_TRANSACTION_RECEIPT");
                        ParseTransactionReceipt(responseMsg.CommandData);
                        break;
                    }

                case SagemMessage.SagemCommands.PrintTransmissionReceipt:
                    {
                        StatusUpdateReceived(400, "CMD PRINT_TRANSMISSION_RECEIPT");
                        ParseTransmissionReceipt(responseMsg.CommandData);
                        break;
                    }

                // These frames reach the parser even with RESPONSE_ASYNC_OK status, because
                // PortListener keeps MakeTransaction responses of every status.
                case SagemMessage.SagemCommands.MakeTransaction:
                    {
                        StatusUpdateReceived(500, "CMD MAKE_TRANSACTION");
                        ParseTransactionStatus(responseMsg.CommandData); break;
                    }

                case SagemMessage.SagemCommands.RequestPINBypass:
                    {
                        // A RESPONSE_NOK_LAST status for this command only gets a status update.
                        // The application is not asked and no reply is sent.
                        if (responseMsg.CommandStatus != SagemStatus.RESPONSE_NOK_LAST)
                        {
                            StatusUpdateReceived(600, "CMD REQUEST_PIN_BYPASS");
                            bool PinByPassState = false;
                            BypassPINRequest(ref PinByPassState);
                            ParseAndReplyBypassResult(PinByPassState);
                        }
                        else
                        {
                            StatusUpdateReceived(601, "CMD REQUEST_PIN_BYPASS (RESPONSE_NOK_LAST)");
                        }
                        break;
                    }
                case SagemMessage.SagemCommands.RequestMagStripe:
                    {
                        // An empty payload is the terminal asking for a stripe read, and it is
                        // signalled with an empty track. A non-empty payload carries the track
                        // data that was read.
                        if (responseMsg.CommandData.Length == 0)
                        {
                            StatusUpdateReceived(700, "CMD REQUEST_READ_MAG_STRIPE");
                            MgStripeReaden("");
                        }
                        else
                        {
                            StatusUpdateReceived(701, "MAG_STRIPE_READEN");
                            ParseMgStripeData(responseMsg.CommandData);
                        }
                        break;
                    }
                case SagemMessage.SagemCommands.SendTransactions:
                    {
                        StatusUpdateReceived(800, "CMD SEND_TRANSACTIONS " + ParseSendTransactions(responseMsg.CommandData));
                        break;
                    }
                case SagemMessage.SagemCommands.ReportCurrentTime:
                    {
                        StatusUpdateReceived(900, "CMD REPORT_CURRENT_TIME");
                        ParseCurrentTimeData(responseMsg.CommandData);
                        break;
                    }
                // No status update is sent here; ParseContinueStartup reports its own code 1000,
                // including the application id it found.
                case SagemMessage.SagemCommands.ContinueStartUp:
                    {
                        ParseContinueStartup(responseMsg.CommandData);
                        break;
                    }
                case SagemMessage.SagemCommands.RestartingTerminal:
                    {
                        StatusUpdateReceived(1100, "CMD REBOOTING (" + ParseRebootReason(responseMsg.CommandData) + ")");
                        // While the handler is detached, a port-state change raised by
                        // PortConnectionHandler does not reach pch_PortStateChangeReceived. The
                        // disconnect is signalled directly to the application instead, and the
                        // handler is then reattached.
                        RemovePortConnectionEvent();
                        DateTime Started = DateTime.Now;
                        TerminalStateChanged(1);    //1 == Disconnected
                        CommClosed();
                        AddPortConnectionEvent();
                        // Measures only how long the application's handlers for the two
                        // notifications took, since this thread does nothing else in between.
                        TimeSpan Duration = DateTime.Now - Started;
                        StatusUpdateReceived(1100, "CMD REBOOTING DONE " + Duration.ToString());
                        break;
                    }
                case SagemMessage.SagemCommands.ManualAuthorization:
                    {
                        StatusUpdateReceived(1200, "CMD MANUAL_AUTH");
                        ParseManualAuthorization(responseMsg.CommandData);
                        break;
                    }
                case SagemMessage.SagemCommands.AcceptRefund:
                    {
                        StatusUpdateReceived(1300, "CMD ACCEPT_REFUND");
                        bool RefundState = false;
                        // Defaults sent when nobody handles OnRefundRequest: refund refused,
                        // full-refund flag set.
                        bool FullRefundState = true;

                        RefundRequest(ref RefundState, ref FullRefundState);
                        ParseAndReplyRefundResult(RefundState, FullRefundState);

                        break;
                    }
                case SagemMessage.SagemCommands.GetTerminalProperties:
                    {
                        ParseTerminalProperties(responseMsg.CommandData);
                        break;
                    }
                // The card name is trimmed before it is shown to the application. The answer is
                // sent back whether or not a handler changed it.
                case SagemMessage.SagemCommands.CardVisualIdentification:
                    {
                        StatusUpdateReceived(1500, "CMD CARD_VISUAL_IDENTIFICATION");
                        bool AcceptedState = false;
                        string CardName = ParseVisualCardName(responseMsg.CommandData);
                        VisualIdentification(CardName, ref AcceptedState);
                        ParseAndReplyVisualIdentificationResult(AcceptedState);
                        break;
                    }
                case SagemMessage.SagemCommands.GetTerminalState:
                    {
                        StatusUpdateReceived(1600, "CMD GET_TERMINAL_STATE");
                        ParseTerminalState(responseMsg.CommandData);
                        break;
                    }
                // Same sequence as RestartingTerminal, but without the reboot reason or the timing
                // report.
                case SagemMessage.SagemCommands.RestartTerminal:
                    {
                        RemovePortConnectionEvent();
                        TerminalStateChanged(1); //1 == Disconnected
                        CommClosed();
                        AddPortConnectionEvent();
                        StatusUpdateReceived(1700, "CMD RESTART_TERMINAL");
                        break;
                    }
                case SagemMessage.SagemCommands.CancelTransaction:
                    {
                        StatusUpdateReceived(1800, "CMD CANCEL_TRANSACTION");
                        break;
                    }
                case SagemMessage.SagemCommands.EnableDisableMenu:
                    {
                        StatusUpdateReceived(1900, "CMD ENABLE_DISABLE_MENU");
                        break;
                    }
                case SagemMessage.SagemCommands.SetDefaultLanguage:
                    {
                        // The payload's tag 00-00-00-00 is decoded as text by ParseDoPrint and
                        // included in the status message.
                        StatusUpdateReceived(1900, "CMD SET_DEFAULT_LANGUAGE (" + ParseDoPrint(responseMsg.CommandData) + ")");
                        break;
                    }
                case SagemMessage.SagemCommands.GetNumberInput:
                    {
                        ParseGetXInput(responseMsg.CommandData, "GET_NUMBER_INPUT", 2100);
                        break;
                    }
                case SagemMessage.SagemCommands.GetAmountInput:
                    {
                        ParseGetXInput(responseMsg.CommandData, "GET_AMOUNT_INPUT", 2200);
                        break;
                    }
                case SagemMessage.SagemCommands.GetButton:
                    {
                        StatusUpdateReceived(2300, "CMD GET_BUTTON " + ParseGetButton(responseMsg.CommandData));
                        break;
                    }
                case SagemMessage.SagemCommands.DoDisplay:
                    {
                        StatusUpdateReceived(2400, "CMD DO_DISPLAY " + ParseDoDisplay(responseMsg.CommandData));
                        break;
                    }
                case SagemMessage.SagemCommands.DoDisplayMenu:
                    {
                        StatusUpdateReceived(2500, "CMD DO_DISPLAY_MENU Result(" + ParseDoDisplayMenu(responseMsg.CommandData) + ")");
                        break;
                    }
                case SagemMessage.SagemCommands.DoPrint:
                    {
                        StatusUpdateReceived(3100, "CMD DO_PRINT (" + ParseDoPrint(responseMsg.CommandData) + ")");
                        break;
                    }
                case SagemMessage.SagemCommands.HotCardAction:
                    {
                        StatusUpdateReceived(2700, "CMD HOTCARD_ACTION");
                        ParseHotCardAction(responseMsg.CommandData);
                        break;
                    }
                case SagemMessage.SagemCommands.IsCardPresent:
                    {
                        StatusUpdateReceived(2800, "CMD IS_CARD_PRESENT");
                        bool CardPresent = false;
                        IsCardPresent(ref CardPresent);
                        ParseAndReplyIsCardPresentResult(CardPresent);
                        break;
                    }
                // Each transmission phase maps to its own status code. Only the first and last
                // phases, 0x00 and 0xF0, also change the terminal state. A payload without either
                // tag gives -1 and falls to the default branch.
                case SagemMessage.SagemCommands.SendingTransmissionData:
                    {
                        int TransmissionState = ParseSendindTransmissionData(responseMsg.CommandData);
                        switch (TransmissionState)
                        {
                            case 0x00: StatusUpdateReceived(2900, "CMD SENDING_TRANSMISSION_START"); TerminalStateChanged(0x03); break;
                            case 0x10: StatusUpdateReceived(2901, "CMD GENERATING_SETTLEMENT_BATCHES"); break;
                            case 0x20: StatusUpdateReceived(2902, "CMD GENERATING_TRANSMISSION_BATCHES"); break;
                            case 0x30: StatusUpdateReceived(2904, "CMD SENDING_BATCHES"); break;
                            case 0x40: StatusUpdateReceived(2905, "CMD SENDING_BATCHES_DONE"); break;
                            case 0x50: StatusUpdateReceived(2906, "CMD LOCKING_BATCHES"); break;
                            case 0x60: StatusUpdateReceived(2907, "CMD DOWNLOADING_REPORT"); break;
                            case 0x70: StatusUpdateReceived(2908, "CMD GENERATING_TRANSMISSION_REPORT"); break;
                            case 0xF0: StatusUpdateReceived(2909, "CMD SENDING_TRANSMISSION_END"); TerminalStateChanged(0x05); break;
                            default: StatusUpdateReceived(2910, "CMD SENDIND_TRANSMISSION_DATA ? " + TransmissionState); break;
                        }
                        break;
                    }
                case SagemMessage.SagemCommands.PrintPreviousReceipt:
                    {
                        StatusUpdateReceived(3100, "CMD PRINT_PREVIOUS_RECEIPT");
                        break;
                    }
                case SagemMessage.SagemCommands.PrintMerchantInfo:
                    {
                        StatusUpdateReceived(3100, "CMD PRINT_MERCHANT_INFO");
                        break;
                    }
                case SagemMessage.SagemCommands.MakeUpdateCheck:
                    {
                        StatusUpdateReceived(3200, "CMD MAKE_UPDATE_CHECK");
                        break;
                    }
                case SagemMessage.SagemCommands.ReadBonusInformation:
                    {
                        if (responseMsg.CommandData.Length == 0)
                        {
                            StatusUpdateReceived(3300, "CMD READ_BONUS_INFORMATION");
                            BonusInformationReaden("", 0, "", "", "");
                        }
                        else
                        {
                            StatusUpdateReceived(3300, "CMD READ_BONUS_INFORMATION " + ParseBonusInformation(responseMsg.CommandData));
                        }

                        break;
                    }
                case SagemMessage.SagemCommands.CreateBonusTransaction:
                    {
                        StatusUpdateReceived(3400, "CMD CREATE_BONUS_TRANSACTION " + ParseCreateBonusTransaction(responseMsg.CommandData));
                        break;
                    }
                // After startup reported application 1, the first idle frame triggers a properties
                // request instead of reporting idle, and later idle frames report state 4.
                case SagemMessage.SagemCommands.IdleState:
                    {
                        StatusUpdateReceived(3500, "CMD IDLE_STATE_WELCOME");
                        if (m_WaitForIdleOnStartup )
                        {
                            m_WaitForIdleOnStartup = false;
                            // The sleep runs on the ResponseParser thread, so every other queued
                            // response waits these 2 s as well.
                            Thread.Sleep(2000);
                            GetTerminalProperties();
                        }
                        else
                        {
                            TerminalStateChanged(4);//The device state is idle
                        }
                        break;
                    }
                case SagemMessage.SagemCommands.PrintPreviousPaymentReceipt:
                    {
                        retval = ParsePreviousPaymentReceipt(responseMsg.CommandData);
                        break;
                    }
                case SagemMessage.SagemCommands.GetPreviousPaymentParameters:
                    {
                        retval = ParsePreviousPaymentParameters(responseMsg.CommandData);
                        break;
                    }
                case SagemMessage.SagemCommands.Framed_HTTP_Request:
                    {
                        StatusUpdateReceived(3800, "CMD FRAMED_HTTP_REQUEST");
                        byte[] ReplyMessage = null;
                        string Host = "";
                        string Port = "";
                        string Body = "";

                        if (ParseHTTPRequest(responseMsg.CommandData, ref Host, ref Port, ref Body))
                        {
                            // The HTTP call below blocks this thread for up to m_HTTPTimeout.
                            // Meanwhile this separate thread queues a keep-alive frame every 5 s
                            // for the terminal.
                            m_FramedHttpRequestKeepAliveThread = new Thread(new ThreadStart(FramedHttpRequestKeepAliveFn));
                            m_FramedHttpRequestKeepAliveThread.Name = "FramedHttpRequestKeepAliveThread";
                            m_FramedHttpRequestKeepAliveThread.Start();
                            
                            StatusUpdateReceived(3810, "FRAMED_HTTP_REQUEST SENT: " + Host);
                            ReplyMessage = SendHTTPRequest(Host, Port, Body);
                            StatusUpdateReceived(3820, "FRAMED_HTTP_REQUEST REPLY RECEIVED (" + ReplyMessage.Length + ")");
                            // The keep-alive loop is stopped before the framed reply is queued.
                            m_FramedHttpRequestKeepAliveThread.Abort();
                            // The reply is wrapped in a Framed_HTTP_Request message. SendCommand's
                            // true or false becomes 0 or -1 for the status text.
                            ErrorNumber = SendFramedHttpResponse(ReplyMessage) ? 0 : -1;
            
                            if (ErrorNumber != 0)
                            {
                                StatusUpdateReceived(3830, "FRAMED_HTTP_REQUEST REPLY TO DEVICE DONE (" + ErrorNumber + ") (" + m_LastError + ")");
                            }
                            else
                            {
                                StatusUpdateReceived(3830, "FRAMED_HTTP_REQUEST REPLY TO DEVICE DONE (" + ErrorNumber + ")");
                            }
                        }
                            break;
                    }
                case SagemMessage.SagemCommands.Send_Logs:
                    {
                        // Appends the payload to a per-device log file. The result becomes
                        // ParseReply's return value.
                        retval = StoreTeliumLogs(responseMsg.CommandData);
                        break;
                    }

                default:
                    {
                        // Unhandled command types are reported with the raw header, type, command
                        // id bytes, transaction id bytes and status, concatenated without
                        // separators.
                        string comment = System.BitConverter.ToString(responseMsg.SerialFrame);
                        comment += responseMsg.CommandType.ToString();
                        comment += System.BitConverter.ToString(responseMsg.CommandID);
                        comment += System.BitConverter.ToString(responseMsg.TransactionID);
                        comment += responseMsg.CommandStatus.ToString();
                        StatusUpdateReceived(0, "CMD Other type of action: " + comment);
                        break;
                    }
            }
            return retval;
        }
        #endregion

        /// <summary>
        /// Keys are 0, 1, 2 and so on in insertion order, so FailureReasonInfo lists each code once
        /// in arrival order. A code already stored under any key is ignored.
        /// </summary>
        private void AddFailureCode(int FailureCodeToAdd)
        {
            if (!m_FailureCodes.ContainsValue(FailureCodeToAdd))
            {
                m_FailureCodes.Add(m_FailureCodes.Count, FailureCodeToAdd);
            }
        }

        #region Parsing

        #region Transaction responses
        /// <summary>
        /// Reads the application id from the last byte of tag 00-00-00-00. Id 1 arms
        /// m_WaitForIdleOnStartup, so that the next IdleState frame requests terminal properties.
        /// An empty payload is ignored without any status report.
        /// </summary>
        private void ParseContinueStartup(byte[] Data)
        {
            if (Data.Length == 0)
            {
                return;
            }

            int CurrentApp = -1;
            bool IndicateIdelState = false;

            try
            {
                Hashtable Tags = CommonFunctions.TLVTags(Data);

                foreach (DictionaryEntry de in Tags)
                {
                    switch (de.Key.ToString())
                    {
                        case "00-00-00-00":
                            Byte[] Content = (Byte[])de.Value;
                            // Only byte 3 of the 4-byte value is read, so ids above 255 are not
                            // represented.
                            CurrentApp = Convert.ToInt32(Content[3]);
                            if (CurrentApp == 1)
                            {
                                IndicateIdelState = true;
                            }
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                OnErrors("ParseContinueStartup", ex.Message);
            }

            if (CurrentApp == -1)
            {
                StatusUpdateReceived(1000, "CMD CONTINUE_STARTUP AppId (None)");
            }
            else
            {
                StatusUpdateReceived(1000, "CMD CONTINUE_STARTUP AppId (" + CurrentApp.ToString() + ")");
            }

            if (IndicateIdelState)
            {
                m_WaitForIdleOnStartup = true;
            }
        }  

        /// <summary>
        /// Both tags hold big-endian 32-bit values. Reversing them lets BitConverter read them on a
        /// little-endian host; for example, 00 00 00 07 becomes 07 00 00 00, read as 7.
        /// </summary>
        private string ParseGetButton(byte[] Data)
        {
            int Timeout = -1;
            int Result = -1;

            try
            {
                Hashtable Tags = CommonFunctions.TLVTags(Data);

                foreach (DictionaryEntry de in Tags)
                {
                    switch (de.Key.ToString())
                    {
                        case "00-00-00-00":
                            Byte[] Content = (Byte[])de.Value;
                            // Array.Reverse works in place, so the array stored in the tag table
                            // is left reversed.
                            Array.Reverse(Content);
                            Timeout = BitConverter.ToInt32(Content, 0);
                            break;
                        case "00-00-00-01":
                            Content = (Byte[])de.Value;
                            Array.Reverse(Content);
                            Result = BitConverter.ToInt32(Content, 0);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                OnErrors("ParseGetButton", ex.Message);
            }

            // The input event fires even when parsing failed, carrying "-1".
            GotInput(Convert.ToString(Result));

            return "Timeout (" + Timeout + ") Result (" + Result + ")";
        }

        /// <summary>
        /// Tags 00-00-00-00 to 00-00-00-04 are big-endian integers for the three prompt lines, the
        /// next screen and the timeout. Tag 00-00-00-05 is the entered text. Only the text reaches
        /// the application through GotInput, after a status update listing every value.
        /// </summary>
        private void ParseGetXInput(byte[] Data, string CommandType, int CommandValue)
        {
            Hashtable Tags = CommonFunctions.TLVTags(Data);

            int Line1 = -1;
            int Line2 = -1;
            int Line3 = -1;
            int Next = -1;
            int Timeout = -1;
            string Result = "";

            foreach (DictionaryEntry de in Tags)
            {
                switch (de.Key.ToString())
                {
                    case "00-00-00-00":
                        Byte[] Content = (Byte[])de.Value;
                        Array.Reverse(Content);
                        Line1 = BitConverter.ToInt32(Content, 0);
                        break;
                    case "00-00-00-01":
                        Content = (Byte[])de.Value;
                        Array.Reverse(Content);
                        Line2 = BitConverter.ToInt32(Content, 0);
                        break;
                    case "00-00-00-02":
                        Content = (Byte[])de.Value;
                        Array.Reverse(Content);
                        Line3 = BitConverter.ToInt32(Content, 0);
                        break;
                    case "00-00-00-03":
                        Content = (Byte[])de.Value;
                        Array.Reverse(Content);
                        Next = BitConverter.ToInt32(Content, 0);
                        break;
                    case "00-00-00-04":
                        Content = (Byte[])de.Value;
                        Array.Reverse(Content);
                        Timeout = BitConverter.ToInt32(Content, 0);
                        break;
                    case "00-00-00-05":
                        Content = (Byte[])de.Value;
                        for (int i = 0; i < Content.Length; i++)
                        {
                            // Convert.ToChar on a byte yields the character with the same code, so
                            // each byte becomes exactly one character, with no multi-byte
                            // decoding.
                            Result += Convert.ToChar(Content[i]);
                        }
                        break;
                }
            }

            StatusUpdateReceived(CommandValue, "CMD " + CommandType +
                                     " Line1 (" + Line1 +
                                     ") Line2 (" + Line2 +
                                     ") Line3 (" + Line3 +
                                     ") Next (" + Next +
                                     ") Timeout (" + Timeout +
                                     ") Result (" + Result + ")");

            GotInput(Result);
        }

        /// <summary>
        /// Collects the bonus transaction's fields and failure codes, then reports a transaction
        /// state of type 6 with BonusAmount as the sum. It returns a summary for the status update.
        /// </summary>
        private string ParseCreateBonusTransaction(byte[] Data)
        {
            Hashtable Tags = CommonFunctions.TLVTags(Data);
            byte[] Content;
            string PAN = "";
            int BonusType = -1;
            int BonusAmount = -1;
            string BonusValidity = "";
            string ArchiveID = "";
            int Type = -1;
            int Result = -1;

            foreach (DictionaryEntry de in Tags)
            {
                switch (de.Key.ToString())
                {
                    case "00-00-00-00":
                        Content = (Byte[])de.Value;
                        for (int i = 0; i < Content.Length; i++)
                        {
                            PAN += Convert.ToChar(Content[i]);
                        }
                        break;
                    case "00-00-00-01":
                        Content = (Byte[])de.Value;
                        // Only the last byte of the 4-byte value is used as the bonus type.
                        BonusType = Convert.ToInt32(Content[3]);
                        break;
                    case "00-00-00-02":
                        Content = (Byte[])de.Value;
                        Array.Reverse(Content);
                        BonusAmount = BitConverter.ToInt32(Content, 0);
                        break;
                    case "00-00-00-03":
                        Content = (Byte[])de.Value;
                        for (int i = 0; i < Content.Length; i++)
                        {
                            BonusValidity += Convert.ToChar(Content[i]);
                        }
                        break;
                    case "00-00-00-04":
                        Type = BitConverter.ToInt32((Byte[])de.Value, 0);
                        break;
                    case "00-00-00-05":
                        Content = (Byte[])de.Value;
                        Array.Reverse(Content);
                        // The tag holds a run of big-endian 4-byte codes. Reversing the whole
                        // array makes each group readable by BitConverter but reverses their
                        // order. For example, 00 00 04 39 00 00 00 01 becomes 01 00 00 00 39 04 00
                        // 00, read as 1 and then 1081.
                        for (int i = 0; i < Content.Length; i += 4)
                        {
                            AddFailureCode(BitConverter.ToInt32(Content, i));
                        }
                        break;
                    case "00-00-00-06":
                        ArchiveID = "";
                        Content = (Byte[])de.Value;
                        for (int i = 0; i < Content.Length; i++)
                        {
                            ArchiveID += Convert.ToChar(Content[i]);
                        }
                        break;
                    case "00-00-00-07":
                        Content = (Byte[])de.Value;
                        Array.Reverse(Content);
                        Result = BitConverter.ToInt32(Content, 0);
                        break;
                    case "00-00-00-08":
                        break;
                }
            }

            // The default state is 0x80. A result of 1 together with failure code 1081 on record
            // changes it to 0xF2.
            byte State = 0x80;

            if (Result == 1)
            {
                // The search covers every code collected since the transaction was queued, not
                // only codes from this frame.
                foreach (DictionaryEntry de in m_FailureCodes)
                {
                    // Authorization needed
                    if (de.Value.Equals(1081))
                    {
                        State = 0xF2;
                        break;
                    }
                }
            }

            TransactionStateChanged(6, BonusAmount, ArchiveID, Result, 0, "", "", State, "", false, -1, "");

            return "PAN (" + PAN + ") " +
                   "BonusType (" + BonusType + ") " +
                   "BonusAmount (" + BonusAmount + ") " +
                   "ArchiveID (" + ArchiveID + ") " +
                   "BonusValidity (" + BonusValidity + ") " +
                   "Result (" + Result + ")";
        }

        /// <summary>
        /// Collects bonus card data, marks it as read when a PAN is present and raises
        /// OnBonusInformationReaden. The chip flag is cleared first and set only if tag 00-00-00-07
        /// appears, whatever that tag's value. The cancel and manual-input values appear only in
        /// the returned summary.
        /// </summary>
        private string ParseBonusInformation(byte[] Data)
        {
            Hashtable Tags = CommonFunctions.TLVTags(Data);
            byte[] Content;
            string PAN = "";
            int BonusType = -1;
            string SettlementInfo = "";
            int Cancel = -1;
            string CustomerSegment = "";
            string Validity = "";
            int ManualInput = -1;

            m_BonusReadFromChip = false;

            foreach (DictionaryEntry de in Tags)
            {
                switch (de.Key.ToString())
                {
                    case "00-00-00-00":
                        Content = (Byte[])de.Value;
                        for (int i = 0; i < Content.Length; i++)
                        {
                            PAN += Convert.ToChar(Content[i]);
                        }
                        break;
                    case "00-00-00-01":
                        Content = (Byte[])de.Value;
                        BonusType = Convert.ToInt32(Content[3]);
                        break;
                    case "00-00-00-02":
                        Content = (Byte[])de.Value;
                        for (int i = 0; i < Content.Length; i++)
                        {
                            SettlementInfo += Convert.ToChar(Content[i]);
                        }
                        break;
                    case "00-00-00-03":
                        Content = (Byte[])de.Value;
                        Cancel = Convert.ToInt32(Content[3]);
                        break;
                    case "00-00-00-04":
                        Content = (Byte[])de.Value;
                        for (int i = 0; i < Content.Length; i++)
                        {
                            CustomerSegment += Convert.ToChar(Content[i]);
                        }
                        break;
                    case "00-00-00-05":
                        Content = (Byte[])de.Value;
                        // The validity text is rebuilt with its two halves swapped, so bytes read
                        // as "ABCD" become "CDAB". A value of any other length leaves it empty.
                        if (Content.Length == 4)
                        {
                            Validity += Convert.ToChar(Content[2]);
                            Validity += Convert.ToChar(Content[3]);
                            Validity += Convert.ToChar(Content[0]);
                            Validity += Convert.ToChar(Content[1]);
                        }
                        break;
                    case "00-00-00-06":
                        Content = (Byte[])de.Value;
                        ManualInput = Convert.ToInt32(Content[3]);
                        break;
                    case "00-00-00-07":
                        m_BonusReadFromChip = true;
                        break;
                }
            }

            // Only a non-empty PAN marks bonus data as read. An empty PAN leaves the earlier state
            // unchanged.
            if (PAN != "")
            {
                m_BonusInformationState = ReadBonusState.AlreadyRead;
            }

            BonusInformationReaden(PAN, BonusType, SettlementInfo, CustomerSegment, Validity);

            return "PAN (" + PAN + ") " +
                   "BonusType (" + BonusType + ") " +
                   "SettlementInfo (" + SettlementInfo + ") " +
                   "Cancel (" + Cancel + ") " +
                   "CustomerSegment (" + CustomerSegment + ") " +
                   "Validity (" + Validity + ") " +
                   "ManualInput (" + ManualInput + ")";
        }

        /// <summary>
        /// Decodes every tag as text and stores serial number, version, model, merchant id, POS id,
        /// terminal id, download address and sync id. Tags 00-00-00-08 and 00-00-00-09 reconfigure
        /// the text logger. The status update and terminal state 6 are sent even if parsing throws.
        /// </summary>
        private void ParseTerminalProperties(byte[] Data)
        {
            try
            {
                Hashtable Tags = CommonFunctions.TLVTags(Data);
                // A reply without a model tag leaves "None", which still gets the tab and version
                // appended below.
                m_DevModel = "None";
                foreach (DictionaryEntry de in Tags)
                {
                    string result = "";
                    byte[] Content = (Byte[])de.Value;
                    for (int i = 0; i < Content.Length; i++)
                    {
                        result += Convert.ToChar(Content[i]);
                    }
                    switch (de.Key.ToString())
                    {
                        case "00-00-00-00":
                            m_DevSN = result;
                            break;
                        case "00-00-00-01":
                            m_DevVersion = result;
                            break;
                        case "00-00-00-02":
                            m_DevModel = result;
                            break;
                        case "00-00-00-03":
                            m_MerchantID = result;
                            break;
                        case "00-00-00-04":
                            m_POSID = result;
                            break;
                        case "00-00-00-05":
                            m_TerminalID = result;
                            break;
                        case "00-00-00-06":
                            m_DLFDownloadAddress = result;
                            break;
                        case "00-00-00-07":
                            m_TransactionSyncID = result;
                            break;
                        case "00-00-00-08":

                            // Builds logger flags from bytes 1 to 3. Byte 1 equal to 0x31 adds
                            // 0x02, byte 2 equal to 0x31 adds 0x01, byte 3 at least 0x31 adds
                            // 0x08, and byte 3 at least 0x32 also adds 0x04. Byte 3 of 0x32 with
                            // the others different therefore gives 0x0C.
                            int LogSettings = 0;

                            if (Content[1] == 0x31)   //Debug-Info-Warning A
                            {
                                LogSettings |= 0x02;
                            }
                            if (Content[2] == 0x31)   //Critical B
                            {
                                LogSettings |= 0x01; 
                            }
                            if (Content[3] >= 0x31)   //Serial C
                            {
                                LogSettings |= 0x08;
                            }
                            if (Content[3] >= 0x32)   //Transaction D
                            {
                                LogSettings |= 0x04;
                            }

                            // Replaces the global logger level outright, so flags set elsewhere
                            // are dropped.
                            TxtLoggerSettings.LogLevel = (TxtLogger.LogLevel)LogSettings;
                            break;
                        case "00-00-00-09":
                            // The text must parse as a 16-bit integer. Otherwise the exception
                            // ends the loop, skipping any tags not yet handled.
                            TxtLoggerSettings.LogRollingDayCount = Convert.ToInt16(result);
                            break;
                    }
 
                }
                // The version is appended after all tags are read, so the tags' order does not
                // matter. If no version tag came, the previously stored version is used.
                m_DevModel += "\t" + m_DevVersion;
            }
            catch (Exception ex)
            {
                OnErrors("ParseTerminalProperties", ex.Message);
            }
            StatusUpdateReceived(1400, "CMD GET_TERMINAL_PROPERTIES DevModel (" + m_DevModel + ")");
            TerminalStateChanged(6);	//The device is ready after all the initializations.
        }

        /// <summary>
        /// Turns the terminal's record of the previous payment into a Hashtable for
        /// OnResponseToAPI. An empty payload gets a "No Parameters Available!" response and returns
        /// false. An exception, for example a repeated tag making Hashtable.Add throw, is reported
        /// and no response is raised.
        /// </summary>
        private bool ParsePreviousPaymentParameters(byte[] Data)
        {
            bool retval = false;

            if (Data.Length == 0) // if sagem was not able to find previous payment
            {
                Hashtable ReceiptHT = new Hashtable();
                ReceiptHT.Add("ResponseType", ResponseTypes.RESPONSE_PREVIOUS_PAYMENT_PARAMETERS.ToString());
                ReceiptHT.Add("Message", "No Parameters Available!");
                ResponseToAPI(ReceiptHT);

                return false;
            }

            try
            {
                Hashtable Tags = CommonFunctions.TLVTags(Data);
                Hashtable Parameters = new Hashtable();
                Parameters.Add("ResponseType", ResponseTypes.RESPONSE_PREVIOUS_PAYMENT_PARAMETERS.ToString());

                foreach (DictionaryEntry de in Tags)
                {
                    string Value = "";
                    switch (de.Key.ToString())
                    {
                        case "00-00-00-00":
                            Byte[] Content = (Byte[])de.Value;
                            for (int i = 0; i < Content.Length; i++)
                            {
                                Value += Convert.ToChar(Content[i]);
                            }
                            Parameters.Add("ArchiveID", Value);
                            break;
                        case "00-00-00-01":
                            Content = (Byte[])de.Value;
                            for (int i = 0; i < Content.Length; i++)
                            {
                                Value += Convert.ToChar(Content[i]);
                            }
                            Parameters.Add("TerminalSN", Value);
                            break;
                        case "00-00-00-02":
                            Content = (Byte[])de.Value;
                           for (int i = 0; i < Content.Length; i++)
                           {
                               Value += Convert.ToChar(Content[i]);
                           }
                           Parameters.Add("MaskedPAN", Value);
                            break;
                        case "00-00-00-03":
                           Content = (Byte[])de.Value;
                            // Only the last byte of the 4-byte flag is tested, and exactly 1 means
                            // true.
                            if (Convert.ToInt32(Content[3]) == 1)
                            {
                                Parameters.Add("CheckSignature", true);
                            }
                            else
                            {
                                Parameters.Add("CheckSignature", false);
                            }
                            break;
                        case "00-00-00-04":
                            Content = (Byte[])de.Value;
                            if (Convert.ToInt32(Content[3]) == 1)
                            {
                                Parameters.Add("CheckIdentity", true);
                            }
                            else
                            {
                                Parameters.Add("CheckIdentity", false);
                            }
                            break;
                        case "00-00-00-05":
                             Content = (Byte[])de.Value;
                            for (int i = 0; i < Content.Length; i++)
                            {
                                Value += Convert.ToChar(Content[i]);
                            }
                            Parameters.Add("BatchID", Value);
                            break;
                        case "00-00-00-06":
                            Content = (Byte[])de.Value;
                            for (int i = 0; i < Content.Length; i++)
                            {
                                Value += Convert.ToChar(Content[i]);
                            }
                            Parameters.Add("TransactionSyncID", Value);
                            break;
                        // Unknown tags are reported but do not stop the remaining tags from being
                        // read.
                        default:
                            OnErrors("ParsePreviousPaymentParameters", "Key: " + de.Key.ToString() + " was not recognized");
                            break;
                    }
                }

                ResponseToAPI(Parameters);
                retval = true;
            }
            catch (Exception ex)
            {
                OnErrors("ParsePreviousPaymentParameters", ex.Message);
            }

            return retval;
        }

        /// <summary>
        /// Parses a receipt for the previous payment, formats it with FormatReceiptData and stores
        /// it as the merchant or customer receipt by tag 0062, before raising OnResponseToAPI. An
        /// empty payload gets a "No Receipts Available!" response and returns false.
        /// </summary>
        private bool ParsePreviousPaymentReceipt(byte[] Data)
        {
            bool retval = false;

            if (Data.Length == 0) // if sagem was not able to find previous payment
            {
                Hashtable ReceiptHT = new Hashtable();
                ReceiptHT.Add("ResponseType", ResponseTypes.RESPONSE_PREVIOUS_PAYMENT_RECEIPT.ToString());
                ReceiptHT.Add("ReceiptData", "No Receipts Available!");
                ResponseToAPI(ReceiptHT);

                return false;
            }

            try
            {
                SortedList Tags = TLVTagsForReceipt(Data);
                Hashtable ReceiptHT = new Hashtable();
                byte ReceiptType = 0xFF; //Value for not available type

                // Tag 0062 "0" selects merchant and "1" customer. Any other value, or no tag at
                // all, keeps 0xFF, so the receipt is formatted but not stored in either property.
                if (Tags.ContainsKey("0062"))
                {
                    string TypeValue = Tags["0062"].ToString();
                    if (TypeValue == "0")
                    {
                        ReceiptType = 0x00;
                    }
                    if (TypeValue == "1")	
                    {
                        ReceiptType = 0x01;
                    }

                    ReceiptHT.Add("ReceiptType", TypeValue);
                }

                ReceiptHT.Add("ResponseType", ResponseTypes.RESPONSE_PREVIOUS_PAYMENT_RECEIPT.ToString());
                string ReceiptDataStr;
                string ReceiptTagsStr = "";
                foreach (DictionaryEntry de in Tags)
                {
                    ReceiptTagsStr += de.Key.ToString() + "\t" + de.Value.ToString() + "\n";
                }

                // FormatReceiptData also updates m_PAN, m_LastTransactionCurrency and may raise
                // OnCheckSignature, so fetching an old receipt changes these as well.
                ReceiptDataStr = FormatReceiptData(Tags, ReceiptType);

                if (ReceiptType == 0x00)
                {
                    m_ReceiptDataMerchant = ReceiptDataStr;
                    m_ReceiptTagsMerchant = ReceiptTagsStr;
                }
                else if (ReceiptType == 0x01)
                {
                    m_ReceiptDataCustomer = ReceiptDataStr;
                    m_ReceiptTagsCustomer = ReceiptTagsStr;
                }

                ReceiptHT.Add("ReceiptData", ReceiptDataStr);

                ResponseToAPI(ReceiptHT);
                retval = true;
            }
            catch (Exception ex)
            {
                OnErrors("ParsePreviousPaymentParameters", ex.Message);
            }

            return retval;
        }

        /// <summary>
        /// Stores the last byte of tag 00-00-00-00 as the terminal state. Without that tag the -1
        /// set by GetTerminalState remains.
        /// </summary>
        private void ParseTerminalState(byte[] Data)
        {
            Hashtable Tags = CommonFunctions.TLVTags(Data);
            foreach (DictionaryEntry de in Tags)
            {
                switch (de.Key.ToString())
                {
                    case "00-00-00-00":
                        Byte[] Content = (Byte[])de.Value;
                        m_TerminalState = Convert.ToInt32(Content[3]);
                        break;
                }
            }
        }

        /// <summary>
        /// Maps the last byte of tag 00-00-00-00 to text for the status update. A missing tag gives
        /// "Unknown result (-1)".
        /// </summary>
        private string ParseSendTransactions(byte[] Data)
        {
            Hashtable Tags = CommonFunctions.TLVTags(Data);

            int BatchState = -1;

            foreach (DictionaryEntry de in Tags)
            {
                switch (de.Key.ToString())
                {
                    case "00-00-00-00":
                        Byte[] Content = (Byte[])de.Value;
                        BatchState = Convert.ToInt32(Content[3]);
                        break;
                }
            }

            if (BatchState == 0) //Active transactions exists but nothing was sent now
            {
                return "No unsent transactions";
            }
            if (BatchState == 1) //Everything was successfully senden
            {
                return "Everything ok";
            }
            if (BatchState == 2) //At least one sending failed
            {
                return "Partial send failure";
            }
            if (BatchState == 3) //Sending failed
            {
                return "All sends fail";
            }

            return "Unknown result (" + BatchState + ")";
        }



        /// <summary>
        /// Returns the trimmed text of tag 00-00-00-00, or an empty string if that tag is absent.
        /// </summary>
        private string ParseVisualCardName(byte[] Data)
        {
            Hashtable Tags = CommonFunctions.TLVTags(Data);
            string CardName = "";
            foreach (DictionaryEntry de in Tags)
            {
                Byte[] Content = (Byte[])de.Value;
                string result = "";
                for (int i = 0; i < Content.Length; i++)
                {
                    result += Convert.ToChar(Content[i]);
                }
                switch (de.Key.ToString())
                {
                    case "00-00-00-00":
                        CardName = result.Trim();
                        break;
                }
            }
            return CardName;
        }

        #region Actions required
        /// <summary>
        /// Passes merchant id, PAN, amount and phone number to the application, then sends the
        /// authorization code it supplies back to the terminal. With no code, the transaction is
        /// also reported to the application as ended with state 0xF0.
        /// </summary>
        private void ParseManualAuthorization(byte[] Data)
        {
            Hashtable Tags = CommonFunctions.TLVTags(Data);
            string MerchantID = "";
            string PAN = "";
            string Amount = "";
            string PhoneNumber = "";
            string AuthorizationCode = "";

            foreach (DictionaryEntry de in Tags)
            {
                Byte[] Content = (Byte[])de.Value;
                string result = "";
                for (int i = 0; i < Content.Length; i++)
                {
                    result += Convert.ToChar(Content[i]);
                }
                switch (de.Key.ToString())
                {
                    case "00-00-00-00":
                        MerchantID = result;
                        break;
                    case "00-00-00-01":
                        PAN = result;
                        break;
                    case "00-00-00-02":
                        Amount = result;
                        break;
                    case "00-00-00-03":
                        PhoneNumber = result;
                        break;
                }
            }
            ManualAuthorization(MerchantID, PAN, Amount, PhoneNumber, ref AuthorizationCode);

            ParseAndReplyManualAuthorization(AuthorizationCode);

            // An empty code means nobody authorised. The state event that follows clears the
            // running-transaction and cancel flags through TransactionStateChanged.
            if (AuthorizationCode == "")
            {
                //Authorization not possible, cancel it
                TransactionStateChanged(0, 0, "", 1, 0, "", "", 0xF0, "", false, -1, m_TransactionSyncID);
            }
        }

        /// <summary>
        /// A null or empty code produces the message form without a code argument.
        /// </summary>
        private void ParseAndReplyManualAuthorization(string AuthorizationCode)
        {
            SagemMessage Message = new SagemMessage();
            if ((AuthorizationCode == null) || (AuthorizationCode == ""))
            {
                Message.InitMessageStructure(SagemMessage.SagemCommands.ManualAuthorization);
            }
            else
            {
                Message.InitMessageStructure(SagemMessage.SagemCommands.ManualAuthorization, AuthorizationCode);
            }
            SendCommand(Message);
        }

        /// <summary>
        /// Only the instruction and question texts are taken from the payload; ActionCode stays 0
        /// here. The application's Result is then converted into an accept or refuse reply.
        /// </summary>
        private void ParseHotCardAction(byte[] Data)
        {
            Hashtable Tags = CommonFunctions.TLVTags(Data);
            int ActionCode = 0;
            string Instructions = "";
            string Question = "";

            foreach (DictionaryEntry de in Tags)
            {
                Byte[] Content = (Byte[])de.Value;
                string result = "";
                for (int i = 0; i < Content.Length; i++)
                {
                    result += Convert.ToChar(Content[i]);
                }

                switch (de.Key.ToString())
                {
                    case "00-00-00-00":
                        break;
                    case "00-00-00-01":
                        Instructions = result;
                        break;
                    case "00-00-00-02":
                        Question = result;
                        break;
                }
            }

            int Result = 0;

            HotCardAction(ActionCode, Instructions, Question, ref Result);

            ParseAndReplyHotCardAction(Result);
        }

        /// <summary>
        /// Only a result of 0 is sent as accepted.
        /// </summary>
        private void ParseAndReplyHotCardAction(int ActionResult)
        {
            SagemMessage Message = new SagemMessage();
            bool ActionAccepted = false;

            if (ActionResult == 0)
            {
                ActionAccepted = true;
            }

            Message.InitMessageStructure(SagemMessage.SagemCommands.HotCardAction, ActionAccepted);
            SendCommand(Message);
        }

        /// <summary>
        /// The selected item number is the last byte of tag 00-00-00-03, passed to GotInput as
        /// text. It is "-1" when the tag is missing.
        /// </summary>
        private string ParseDoDisplayMenu(byte[] Data)
        {
            Hashtable Tags = CommonFunctions.TLVTags(Data);
            int Result = -1;

            foreach (DictionaryEntry de in Tags)
            {
                switch (de.Key.ToString())
                {
                    case "00-00-00-03":
                        Byte[] Content = (Byte[])de.Value;
                        Result = Content[3];
                        break;
                }
            }

            GotInput(Convert.ToString(Result));

            return Result.ToString();
        }
        #endregion
        /// <summary>
        /// The stored track is cleared first, so a frame without tag 00-00-00-00 leaves it empty.
        /// The event fires only for a non-empty track.
        /// </summary>
        private void ParseMgStripeData(byte[] Data)
        {
            m_MagneticStripeTrack2 = "";
            Hashtable Tags = CommonFunctions.TLVTags(Data);
            foreach (DictionaryEntry de in Tags)
            {
                switch (de.Key.ToString())
                {
                    case "00-00-00-00":
                        Byte[] Content = (Byte[])de.Value;
                        for (int i = 0; i < Content.Length; i++)
                        {
                            m_MagneticStripeTrack2 += Convert.ToChar(Content[i]);
                        }
                        if (m_MagneticStripeTrack2.Length > 0)
                        {
                            MgStripeReaden(m_MagneticStripeTrack2);
                        }
                        break;
                }
            }
        }
        #region Printing results
        /// <summary>
        /// Returns the last byte of whichever of tags 00-00-00-00 and 00-00-00-07 the Hashtable
        /// enumerates first, or -1 if neither is present.
        /// </summary>
        private int ParseSendindTransmissionData(byte[] Data)
        {
            Hashtable Tags = CommonFunctions.TLVTags(Data);
            
            foreach (DictionaryEntry de in Tags)
            {
                switch (de.Key.ToString())
                {
                    case "00-00-00-00":
                        Byte[] Content = (Byte[])de.Value;
                        return Content[3];
                    case "00-00-00-07":
                        Content = (Byte[])de.Value;
                        return Content[3];
                }
            }
            return -1;
        }

        /// <summary>
        /// Reads six big-endian integers and joins their decimal texts without separators or zero
        /// padding, so 3 and 14 become "314". The result's length therefore varies, and a missing
        /// tag adds nothing.
        /// </summary>
        private void ParseCurrentTimeData(byte[] Data)
        {
            Hashtable Tags = CommonFunctions.TLVTags(Data);
            m_DateTime = "";
            string[] Times = new string[6];
            foreach (DictionaryEntry de in Tags)
            {
                switch (de.Key.ToString())
                {
                    case "00-00-00-00":
                        Byte[] Content = (Byte[])de.Value;
                        Array.Reverse(Content);
                        Times[0] = BitConverter.ToInt32(Content, 0).ToString();
                        break;
                    case "00-00-00-01":
                        Content = (Byte[])de.Value;
                        Array.Reverse(Content);
                        Times[1] = BitConverter.ToInt32(Content, 0).ToString();
                        break;
                    case "00-00-00-02":
                        Content = (Byte[])de.Value;
                        Array.Reverse(Content);
                        Times[2] = BitConverter.ToInt32(Content, 0).ToString();
                        break;
                    case "00-00-00-03":
                        Content = (Byte[])de.Value;
                        Array.Reverse(Content);
                        Times[3] = BitConverter.ToInt32(Content, 0).ToString();
                        break;
                    case "00-00-00-04":
                        Content = (Byte[])de.Value;
                        Array.Reverse(Content);
                        Times[4] = BitConverter.ToInt32(Content, 0).ToString();
                        break;
                    case "00-00-00-05":
                        Content = (Byte[])de.Value;
                        Array.Reverse(Content);
                        Times[5] = BitConverter.ToInt32(Content, 0).ToString();
                        break;
                }
            }
            m_DateTime = Times[0] + Times[1] + Times[2] + Times[3] + Times[4] + Times[5];
        }

        /// <summary>
        /// These four reply builders wrap a single decision in a message of the same command type
        /// and queue it. A failed queue is reported by SendCommand and not retried.
        /// </summary>
        private void ParseAndReplyVisualIdentificationResult(Boolean CardMatchState)
        {
            SagemMessage Message = new SagemMessage();
            Message.InitMessageStructure(SagemMessage.SagemCommands.CardVisualIdentification, CardMatchState);
            SendCommand(Message);
        }

        private void ParseAndReplyIsCardPresentResult(Boolean IsCardPresent)
        {
            SagemMessage Message = new SagemMessage();
            Message.InitMessageStructure(SagemMessage.SagemCommands.IsCardPresent, IsCardPresent);
            SendCommand(Message);
        }

        private void ParseAndReplyBypassResult(Boolean BypassState)
        {
            SagemMessage Message = new SagemMessage();
            Message.InitMessageStructure(SagemMessage.SagemCommands.RequestPINBypass, BypassState);
            SendCommand(Message);
        }

        private void ParseAndReplyRefundResult(Boolean RefundAcceptedState, Boolean FullRefund)
        {
            SagemMessage Message = new SagemMessage();
            Message.InitMessageStructure(SagemMessage.SagemCommands.AcceptRefund, RefundAcceptedState, FullRefund);
            SendCommand(Message);
        }

        /// <summary>
        /// Reads the transaction status tags into locals and shared fields, raises OnCheckIdentity
        /// at most once per transaction, and records failure codes. It then either reports the
        /// state or, for a refund that finished after bonus data was read from the chip, starts the
        /// follow-up transaction. Integers arrive big-endian and are reversed in place before
        /// BitConverter reads them; for example, 00 00 03 E8 becomes E8 03 00 00, which reads as
        /// 1000.
        /// </summary>
        private int ParseTransactionStatus(byte[] Data)
        {
            Hashtable Tags = CommonFunctions.TLVTags(Data);
            int TransactionType = 0;
            int Sum = 0;
            String ArchiveID = "";
            int Result = 0;
            int InputType = 0;
            bool CheckSignatureCalled = false;
            bool CheckIdentityCalled = false;

            string TVR = "";
            string TSI = "";
            string TransactionReceiverAN = "";

            byte State = 0;

            byte[] Content = null;
            bool Zero_PIN = false;
            bool PINverified = false;

            bool MakeRefund = false;
            bool MakeBonusBeforePayment = false; 

            int CountryCode = -1;

            foreach (DictionaryEntry de in Tags)
            {
                switch (de.Key.ToString())
                {
                    case "00-00-00-00":
                        Array.Reverse((Byte[])de.Value);
                        TransactionType = BitConverter.ToInt32((Byte[])de.Value, 0);
                        break;
                    case "00-00-00-01":
                        Array.Reverse((Byte[])de.Value);
                        Sum = BitConverter.ToInt32((Byte[])de.Value, 0);
                        break;
                    case "00-00-00-02":
                        ArchiveID = "";
                        Content = (Byte[])de.Value;
                        for (int i = 0; i < Content.Length; i++)
                        {
                            ArchiveID += Convert.ToChar(Content[i]);
                        }
                        break;
                    case "00-00-00-03":
                        Array.Reverse((Byte[])de.Value);
                        Result = BitConverter.ToInt32((Byte[])de.Value, 0);
                        break;
                    case "00-00-00-04":
                        Array.Reverse((Byte[])de.Value);
                        InputType = BitConverter.ToInt32((Byte[])de.Value, 0);
                        break;
                    case "00-00-00-05":
                        TVR = "";
                        Content = (Byte[])de.Value;
                        for (int i = 0; i < Content.Length; i++)
                        {
                            TVR += Convert.ToChar(Content[i]);
                        }
                        break;
                    case "00-00-00-06":
                        TSI = "";
                        Content = (Byte[])de.Value;
                        for (int i = 0; i < Content.Length; i++)
                        {
                            TSI += Convert.ToChar(Content[i]);
                        }
                        break;
                    case "00-00-00-07":
                        Content = (Byte[])de.Value;
                        // The state is the last byte of the 4-byte value.
                        State = Content[3];
                        break;
                    case "00-00-00-08":
                        TransactionReceiverAN = "";
                        Content = (Byte[])de.Value;
                        for (int i = 0; i < Content.Length; i++)
                        {
                            TransactionReceiverAN += Convert.ToChar(Content[i]);
                        }
                        break;
                    case "00-00-00-09":
                        Content = (Byte[])de.Value;
                        // m_CheckIdentity is set even when no handler exists, and it is carried in
                        // every later state event of this transaction.
                        if (Content[3] == 1)
                        {
                            if (!m_CheckIdentity)
                                CheckIdentity();
                            m_CheckIdentity = true;
                        }
                        break;
                    case "00-00-00-0A":
                        MakeRefund = true;
                        break;
                    case "00-00-00-0B":
                        Array.Reverse((Byte[])de.Value);
                        // Read and then discarded; it is not passed on.
                        int SystemTraceCounter = BitConverter.ToInt32((Byte[])de.Value, 0);
                        break;
                    case "00-00-00-0C":
                        Content = (Byte[])de.Value;
                        if (Content[3] == 1)
                        {
                            CheckSignatureCalled = true;
                        }
                        break;
                    case "00-00-00-0D":
                        Content = (Byte[])de.Value;
                        if (Content[3] == 1)
                        {
                            Zero_PIN = true;
                        }
                        break;
                    case "00-00-00-0E":
                        Content = (Byte[])de.Value;
                        Array.Reverse(Content);
                        // Same layout and reversal as the bonus failure codes: each 4-byte group
                        // gives one code, and the groups come out in reverse order.
                        for (int i = 0; i < Content.Length; i += 4)
                        {
                            AddFailureCode(BitConverter.ToInt32(Content, i));
                        }
                        break;
                    case "00-00-00-0F":
                        PINverified = true;
                        break;
                    case "00-00-00-10":
                        MakeBonusBeforePayment = true;
                        break;
                    case "00-00-00-11":
                        Array.Reverse((Byte[])de.Value);
                        CountryCode = BitConverter.ToInt32((Byte[])de.Value, 0);
                        break;
                    case "00-00-00-12":
                        m_TransactionSyncID = "";
                        Content = (Byte[])de.Value;
                        for (int i = 0; i < Content.Length; i++)
                        {
                            m_TransactionSyncID += Convert.ToChar(Content[i]);
                        }
                        break;
                    case "00-00-00-13":
                        m_PAN = "";
                        Content = (Byte[])de.Value;
                        for (int i = 0; i < Content.Length; i++)
                        {
                            m_PAN += Convert.ToChar(Content[i]);
                        }
                        break;
                    case "00-00-00-14":
                        m_LastTransactionCurrency = "";
                        Content = (Byte[])de.Value;
                        for (int i = 0; i < Content.Length; i++)
                        {
                            m_LastTransactionCurrency += Convert.ToChar(Content[i]);
                        }
                        break;
                }
            }

            // A refund flag together with state 0xF0 leads either to a follow-up transaction or to
            // a normal state report.
            if ((MakeRefund == true) && (State == 0xF0))
            {
                // The follow-up runs only when no cancel was requested and the bonus data came
                // from the chip. Clearing both flags first makes a second 0xF0 refund frame report
                // normally instead of starting another transaction.
                if ((m_Cancelled == false) && ((m_BonusInformationState == ReadBonusState.AlreadyRead) && (m_BonusReadFromChip)))
                {
                    m_BonusInformationState = ReadBonusState.DontRead; // don't read bonus after this new transaction

                    m_BonusReadFromChip = false;

                    //For refund we set Amount to 0 to don't cause problems to Sagem
                    StartTransactionH(TransactionType, new Hashtable(), "", new Hashtable(), CheckSignatureCalled, Zero_PIN, ReadBonusState.AlreadyRead, MakeRefund, MakeBonusBeforePayment, PINverified,ref m_ChangeableTexts);
                }
                else
                {
                    TransactionStateChanged(TransactionType, Sum, ArchiveID, Result, InputType, TVR, TSI, State, TransactionReceiverAN, m_CheckIdentity,CountryCode, m_TransactionSyncID);
                }
            }
            else
            {
                TransactionStateChanged(TransactionType, Sum, ArchiveID, Result, InputType, TVR, TSI, State, TransactionReceiverAN, m_CheckIdentity, CountryCode, m_TransactionSyncID);
            }
            return 0;
        }

        private bool FindErrorCode(int ErrorCode)
        {
            bool ErrorStateFound = false;
            foreach (int code in m_FailureCodes)
            {
                if (code == ErrorCode)
                {
                    ErrorStateFound = true;
                }
            }
            return ErrorStateFound;
        }
        #endregion
        #region Print receipts
        /// <summary>
        /// The whole payload is one container. TLVTagsForGenericPrint gives a single tag, and type
        /// 4 makes FormatReceiptData emit its text as is. The result is passed to
        /// OnPrintGenericReceipt and not stored.
        /// </summary>
        private bool ParseGenericPrint(byte[] Data)
        {
            bool retval = false;

            byte ReceiptType = 4;
            String ReceiptData = "";
            String ReceiptTags = "";

            SortedList Tags = TLVTagsForGenericPrint(Data);
            foreach (DictionaryEntry de in Tags)
            {
                // This tag listing is built but not used further in this method.
                ReceiptTags += de.Key.ToString() + "\t" + de.Value.ToString() + "\r\n"; //whole receipt with unformatted receipt data -TAGS & DATA-
            }

            ReceiptData = FormatReceiptData(Tags, ReceiptType); //construction of formatted receipt
            PrintGenericReceipt(ReceiptData);   //and give result

            retval = true;

            return retval;
        }

        /// <summary>
        /// The payload starts with 4 bytes that are skipped and a 4-byte big-endian length. That
        /// many bytes from offset 8 are passed raw to OnPrintTransmissionReceipt. A length larger
        /// than the payload makes Array.Copy throw, which ParseReply's caller reports.
        /// </summary>
        private bool ParseTransmissionReceipt(byte[] Data)
        {
            bool retval = false;
            byte[] ContentByte = null;
            byte[] intBytes = new byte[4];
            int Content = 0;
            int CurrentPosition = 0;

            //Request #:
            System.Array.Copy(Data, CurrentPosition, intBytes, 0, 4);
            //Request Data:
            byte[] intBytesData = new byte[4];
            // Bytes 4 to 7 are copied in reverse so BitConverter reads them as big-endian on a
            // little-endian host; 00 00 02 00 gives a length of 512.
            intBytesData[0] = Data[CurrentPosition + 7];
            intBytesData[1] = Data[CurrentPosition + 6];
            intBytesData[2] = Data[CurrentPosition + 5];
            intBytesData[3] = Data[CurrentPosition + 4];
            Content = BitConverter.ToInt32(intBytesData, 0);

            ContentByte = new byte[Content];
            
            System.Array.Copy(Data, 8, ContentByte, 0, Content);

            PrintTransmissionReceipt(ContentByte);
            
            return retval;
        }

        /// <summary>
        /// Parses a transaction receipt, formats it and stores it, together with its raw tag
        /// listing, as the merchant or customer receipt by tag 0062. It then raises
        /// OnPrintTransactionReceipt with the type as an integer, 255 when the type is unknown.
        /// </summary>
        private bool ParseTransactionReceipt(byte[] Data)
        {
            bool retval = false;
            byte ReceiptType = 0xFF;    //Value for not available type (default value)
            String ReceiptData = "";
            String ReceiptTags = "";
            
            SortedList Tags = TLVTagsForReceipt(Data);
            if (Tags.ContainsKey("0062"))
            {
                string TypeValue = Tags["0062"].ToString();
                switch (TypeValue)
                {
                    case "0":
                        {
                            ReceiptType = 0x00;
                            break;
                        }

                    case "1":
                        {
                            ReceiptType = 0x01;
                            break;
                        }
                }
            }
            foreach (DictionaryEntry de in Tags)
            {
                ReceiptTags += de.Key.ToString() + "\t" + de.Value.ToString() + "\n"; //whole receipt with unformatted receipt data -TAGS & DATA-
            }

            // Formatting may also raise OnCheckSignature and update m_PAN and
            // m_LastTransactionCurrency.
            ReceiptData = FormatReceiptData(Tags, ReceiptType); //construction of formatted receipt
            switch (ReceiptType) //store the receipt in a variable
            {
                case 0x00: m_ReceiptDataMerchant = ReceiptData; m_ReceiptTagsMerchant = ReceiptTags; break;
                case 0x01: m_ReceiptDataCustomer = ReceiptData; m_ReceiptTagsCustomer = ReceiptTags; break;
            }

            PrintTransactionReceipt(Convert.ToInt32(ReceiptType), ReceiptData);   //and give result
            return retval;
        }

        /// <summary>
        /// Lays out a receipt 40 characters wide. Merchant header tags come first, centred. Then
        /// the body follows: raw values for a generic print, otherwise tag-driven lines followed by
        /// the signing, service, declaration, name and signature blocks. Service contact lines
        /// close the receipt, centred. For merchant receipts it also stores the PAN and currency as
        /// a side effect.
        /// </summary>
        private string FormatReceiptData(SortedList Tags, byte ReceiptType)
        {
            string ReceiptData = "";
            int LineWidth = 40;

            // Header lines appear in this listed order, not in the SortedList order used for the
            // body.
            string[] MerchantTags = { "006C", "006D", "0065", "0066", "0067", "0068", "0069", "006A", "006B" };
            foreach (string Tag in MerchantTags)
            {
                if (Tags.Contains(Tag))
                {
                    string StringCenter = "";
                    // Left padding is half the line minus half the text: a 10-character name gets
                    // 20 - 5 = 15 spaces, and is then padded right to 40.
                    StringCenter += new string(' ', LineWidth / 2 - Tags[Tag].ToString().Trim().Length / 2); // -SET CENTERING-
                    StringCenter += Tags[Tag].ToString().Trim();
                    ReceiptData += StringCenter.PadRight(LineWidth, ' '); // -PRINT MERCHANT SETTINGS TOP lines centered-
                    ReceiptData += "\r\n";
                }
            }

            // Generic print keys are dash-separated byte strings, so none of the tag codes below
            // match them.
            if (ReceiptType == 0x04) //generic print, the data lines are printed as they are
            {
                foreach (DictionaryEntry de in Tags)
                {
                    ReceiptData += de.Value.ToString().Replace("\n", "\r\n") + "\r\n";
                }
            }
            else
            {
                // SortedList enumerates in key order, so body lines follow tag numbering, not the
                // order they arrived in.
                foreach (DictionaryEntry de in Tags)
                {
                    string Key = de.Key.ToString();
                    Key = Key.Substring(Key.Length - 4, 4); //only the last 4 characters of the tag name are used

                    string Content = de.Value.ToString();   //Value

                    switch (Key)
                    {
                        #region Receipt lines generating
                        case "0000":
                        case "0001":
                        case "0002":
                        case "0003":
                        case "0004":
                            if ((Key == "0000" && Tags.Contains("0065")) ||
                                (Key == "0001" && Tags.Contains("0067")) ||
                                (Key == "0002" && Tags.Contains("0069")) ||
                                (Key == "0003" && Tags.Contains("006A")) ||
                                (Key == "0004" && Tags.Contains("006B")) ||
                                (ReceiptType != 0x00) || !m_MerchantInformationOnReceipt)
                            {
                                break;
                            }
                            // Places the trimmed text in a 40-space line at 20 minus half its
                            // length, then cuts everything past 40. A 12-character text starts at
                            // column 14, and the 12 surplus spaces are removed.
                            StringBuilder CenteredLine = new StringBuilder("".PadLeft(LineWidth, ' '), LineWidth);
                            CenteredLine.Insert(LineWidth / 2 - Content.Trim().Length / 2, Content.Trim());
                            CenteredLine.Remove(LineWidth, CenteredLine.Length - LineWidth);
                            ReceiptData += CenteredLine.ToString() + "\r\n";
                            break;
                        case "0005":
                            // Label-value lines: the label plus a colon is padded to 8 characters,
                            // so "PAN" becomes "PAN:" followed by four spaces, then the value from
                            // the following tag. Labels of 8 or more characters get no padding.
                            ReceiptData += (Content + ":").PadRight(8) + Tags["0006"].ToString() + "\r\n";
                            break;
                        case "0007":
                            ReceiptData += (Content + ":").PadRight(8) + Tags["0008"].ToString() + "\r\n";
                            break;
                        case "0009":
                            ReceiptData += (Content + ":").PadRight(8) + Tags["000A"].ToString() + "\r\n";
                            break;
                        // Unlike the neighbouring pairs, this line is emitted only when the value
                        // tag 000C exists.
                        case "000B":
                            if (Tags.ContainsKey("000C"))
                                ReceiptData += (Content + ":").PadRight(8) + Tags["000C"].ToString() + "\r\n";
                            break;
                        case "000D":
                            ReceiptData += (Content + ":").PadRight(8) + Tags["000E"].ToString() + "\r\n";
                            break;
                        case "000F":
                            ReceiptData += (Content + ":").PadRight(8) + Tags["0010"].ToString() + "\r\n";
                            break;
                        case "0011":
                            // Tags 0013 and 0014 are appended as a label-value pair when both
                            // exist, and 001B after three spaces. The line ends only after these
                            // optional parts.
                            ReceiptData += (Content + ":").PadRight(8) + Tags["0012"].ToString() + "   ";
                            if (Tags.Contains("0013") && Tags.Contains("0014"))
                                ReceiptData += Tags["0013"].ToString() + ": " + Tags["0014"].ToString();
                            if (Tags.Contains("001B"))
                                ReceiptData += "   " + Tags["001B"].ToString();
                            ReceiptData += "\r\n";
                            break;
                        case "0015":
                            ReceiptData += (Content + ":").PadRight(8) + Tags["0016"].ToString() + " ";
                            ReceiptData += Tags["0017"].ToString() + ": " + Tags["0018"].ToString() + " ";
                            ReceiptData += Tags["0019"].ToString() + ": " + Tags["001A"].ToString();
                            ReceiptData += "\r\n";
                            break;
                        case "0022":
                            ReceiptData += (Content + ":").PadRight(8) + Tags["0023"].ToString() + "\r\n";
                            break;
                        case "0024":
                            if (Tags.ContainsKey("0024") && Tags.ContainsKey("0025"))
                                ReceiptData += (Tags["0024"].ToString() + ":").PadRight(8) + Tags["0025"].ToString().ToUpper() + "\r\n";
                            break;
                        case "0075": //TX TYPE
                            if (Tags.ContainsKey("0075"))
                                ReceiptData += Tags["0075"].ToString() + "\r\n";
                            break;
                        #endregion
                        default:
                            break;   //other tags are printed below or not at all
                    }
                }

                // Fixed blocks follow the body in this order: signing field, service field,
                // customer declaration, name line, signature area, then tag 0021 paired with tag
                // 001D.
                if (Tags.ContainsKey("0071")) //SIGNING FIELD
                {
                    ReceiptData += new String('-', 38) + "\r\n" + Tags["0071"].ToString() + ": " + Tags["0072"].ToString() + "\r\n" + new String('-', 38) + "\r\n";
                }
                if (Tags.ContainsKey("001E")) //SERVICE FIELD
                {
                    ReceiptData += new String('-', 38) + "\r\n" + Tags["001E"].ToString() + ": " + Tags["001F"].ToString() + "\r\n" + new String('-', 38) + "\r\n";
                }
                if (Tags.ContainsKey("0058")) //CUSTOMER_DECLARATION
                {
                    ReceiptData += "\r\n" + new String('_', 38) + "\r\n"; //Draw line
                    ReceiptData += Tags["0058"].ToString();
                    ReceiptData += "\r\n";
                }
                if (Tags.ContainsKey("002B")) //Z_NAME_FIELD
                {
                    // Tag 002B on any non-generic receipt raises OnCheckSignature while the
                    // receipt is being formatted, before the receipt event fires.
                    CheckSignature();
                    ReceiptData += "\r\n" + new String('_', 38) + "\r\n"; //Draw line
                    ReceiptData += Tags["002B"].ToString();
                    ReceiptData += "\r\n";
                }
                if (Tags.ContainsKey("0026"))
                {
                    ReceiptData += "\r\n" + Tags["0026"].ToString();
                    // Tag 002A followed by eight underscores is right-aligned to 25 characters,
                    // making a space to write on after tag 0026's text.
                    ReceiptData += (Tags["002A"].ToString() + "________").PadLeft(25, ' ') + "\r\n";
                    ReceiptData += Tags["0027"].ToString() + " ";
                    ReceiptData += Tags["0028"].ToString() + " ";
                    ReceiptData += Tags["0029"].ToString() + " " + "\r\n\r\n";
                }
                if (Tags.ContainsKey("0021"))
                {
                    ReceiptData += Tags["0021"].ToString() + ": " + Tags["001D"].ToString() + "\r\n";
                }

                // Any receipt formatted with a type other than merchant clears m_PAN, including
                // customer receipts and receipts with an unknown type.
                if ((ReceiptType == 0x00) && Tags.ContainsKey("000E"))
                {
                    m_PAN = Tags["000E"].ToString();
                }
                else
                {
                    m_PAN = "";
                }
                if ((ReceiptType == 0x00) && Tags.ContainsKey("001F"))
                {
                    try
                    {
                        // The currency is the text after the first space of tag 001F; for "12.50
                        // EUR" it is "EUR". Without a space, the stored currency is left
                        // unchanged.
                        int Index = Tags["001F"].ToString().IndexOf(' ');
                        if (Index != -1)
                        {
                            m_LastTransactionCurrency = Tags["001F"].ToString().Substring(Index + 1);
                        }
                    }
                    catch (Exception ex)
                    {
                        OnErrors("FormatReceiptData", ex.Message);
                    }

                }
            }

            #region Signing Service
            // Service contact lines are centred like the header lines and are added for generic
            // prints too.
            string[] ServiceTags = { "006E", "006F", "0070" };
            foreach (string Tag in ServiceTags)
            {
                if (Tags.Contains(Tag))
                {
                    string StringCenter = "";
                    StringCenter += new string(' ', LineWidth / 2 - Tags[Tag].ToString().Trim().Length / 2); // -SET CENTERING-
                    StringCenter += Tags[Tag].ToString().Trim();
                    ReceiptData += StringCenter.PadRight(LineWidth, ' '); // -PRINT SERVICE CONTACT SETTINGS BOTTOM 3 lines centered-
                    ReceiptData += "\r\n";
                }
            }
            #endregion
            return ReceiptData;
        }
        #endregion

        /// <summary>
        /// Reads host text from tag 00-00-00-00, port from tag 00-00-00-01 and request text from
        /// tag 00-00-00-03. It returns true only if the host tag was present; the other values keep
        /// their defaults when missing.
        /// </summary>
        private bool ParseHTTPRequest(byte[] Data, ref string Host, ref string Port, ref string Body)
        {
            bool retval = false;
            Hashtable Tags = CommonFunctions.TLVTags(Data);
            ASCIIEncoding Ae = new ASCIIEncoding();
            foreach (DictionaryEntry de in Tags)
            {
                byte[] Content = (Byte[])de.Value;
                switch (de.Key.ToString())
                {
                    case "00-00-00-00":
                        Host = Ae.GetString(Content, 0, Content.Length);
                        retval = true;
                        break;
                    case "00-00-00-01":
                        // The port is a big-endian 32-bit value, reversed for BitConverter. It is
                        // appended to Port, so callers pass in an empty string.
                        byte[] intBytesPort = new byte[4];
                        intBytesPort[0] = Content[3];
                        intBytesPort[1] = Content[2];
                        intBytesPort[2] = Content[1];
                        intBytesPort[3] = Content[0];
                        Port += BitConverter.ToInt32(intBytesPort, 0).ToString();
                        break;
                    case "00-00-00-03":
                        Body = Ae.GetString(Content, 0, Content.Length);
                        break;
                }
            }
            return retval;
        }

        private string ParseRebootReason(byte[] Data)
        {
            string Result = "";

            Encoding Enc;
            try
            {
                Enc = Encoding.GetEncoding(28605);   //latin9
            }
            catch
            {
                Enc = Encoding.ASCII;
            }

            Hashtable Tags = CommonFunctions.TLVTags(Data);
            string TagInfo;
            byte[] Content;
            foreach (DictionaryEntry de in Tags)
            {
                TagInfo = de.Key.ToString();
                Content = (Byte[])de.Value;
                switch (TagInfo)
                {
                    case "00-00-00-00":
                        Result = Enc.GetString(Content, 0, Content.Length);
                        // The character's code is used as the index, so a first byte of 3 selects
                        // entry 3. An empty tag makes the indexing throw, and ParseReply's caller
                        // reports it.
                        Result = ConvertRebootReason(Result[0]);
                        break;
                }
            }
            return Result;
        }

        /// <summary>
        /// Returns the decoded text of tag 00-00-00-00, or an empty string. ParseReply uses it for
        /// both DoPrint and SetDefaultLanguage replies.
        /// </summary>
        private string ParseDoPrint(byte[] Data)
        {
            string Result = "";

            Encoding Enc;
            try
            {
                Enc = Encoding.GetEncoding(28605);   //latin9
            }
            catch
            {
                Enc = Encoding.ASCII;
            }

            Hashtable Tags = CommonFunctions.TLVTags(Data);
            string TagInfo;
            byte[] Content;
            foreach (DictionaryEntry de in Tags)
            {
                TagInfo = de.Key.ToString();
                Content = (Byte[])de.Value;
                switch (TagInfo)
                {
                    case "00-00-00-00":
                        Result = Enc.GetString(Content, 0, Content.Length);
                        break;
                }
            }
            return Result;
        }

        /// <summary>
        /// Builds a readable summary of a display reply for the status update. It starts as null,
        /// and the first += treats that as empty.
        /// </summary>
        private string ParseDoDisplay(byte[] Data)
        {
            string Result = null;

            Encoding Enc;
            try
            {
                Enc = Encoding.GetEncoding(28605);   //latin9
            }
            catch
            {
                Enc = Encoding.ASCII;
            }

            Hashtable Tags = CommonFunctions.TLVTags(Data);
            string TagInfo;
            byte[] Content;
            foreach (DictionaryEntry de in Tags)
            {
                TagInfo = de.Key.ToString();
                Content = (Byte[])de.Value;
                switch (TagInfo)
                {
                    case "00-00-00-00":
                        bool ClearScreen = !Convert.ToBoolean(Content[0]); // 0 is true and 1 is false
                        Result += "Clear (" + ClearScreen + ") ";

                        byte[] intBytes = new byte[4];

                        intBytes[0] = Content[4];
                        intBytes[1] = Content[3];
                        intBytes[2] = Content[2];
                        intBytes[3] = Content[1];

                        // Bytes 1 to 4 are reversed for BitConverter. The count only decides
                        // whether any row records are read; the loop itself runs until the content
                        // ends.
                        int rows = BitConverter.ToInt32(intBytes, 0);

                        int i = 5;
                        if (rows != 0)
                        {
                            // Row records start at byte 5, each as row number, bitmask, text
                            // length and text. A record with 4 text bytes moves i forward by 7.
                            do
                            {
                                byte Row = Content[i];
                                byte BitMask = Content[i + 1];
                                byte DataLen = Content[i + 2];
                                string RowText = Enc.GetString(Content, i + 3, DataLen);
                                Result += "Row " + Row + " Bitmask " + BitMask + " \"" + RowText + "\" ";
                                i += DataLen + 3;
                            } while (i < Content.Length);
                        }
                        break;

                    case "00-00-00-01":
                        bool Active = Convert.ToBoolean(Content[3]);
                        Result += "Active (" + Active + ") ";
                        break;
                }
            }
            return Result;
        }

        /// <summary>
        /// Appends the payload after its first 8 bytes to a file named after the device serial
        /// number. FileMode.Append creates the file when it is missing.
        /// </summary>
        private Boolean StoreTeliumLogs(byte[] Data)
        {
            // Path.GetFileName keeps only the last path segment, so a serial containing separators
            // cannot place the file elsewhere. A null serial gives the name ".tel".
            string LogFileName = System.IO.Path.GetFileName(DeviceSerialNumber + ".tel");
            using (System.IO.FileStream TeliumLog = new System.IO.FileStream(LogFileName, System.IO.FileMode.Append))
            {
                TeliumLog.Write(Data, 8, Data.Length - 8);
            }
            return true;
        }
        #endregion

        #region Special data handling functions
        /// <summary>
        /// Reads a container with a 4-byte key and a 4-byte big-endian binary length, then walks
        /// its content as items of a 4-character key, a 4-character hex length and a value. For
        /// example, "0062" "0001" "1" stores key 0062 with value "1" and moves on 9 bytes. Failures
        /// outside the per-item add are reported and rethrown to the caller.
        /// </summary>
        private SortedList TLVTagsForReceipt(byte[] Data)
        {
            SortedList Tags = new SortedList();
            int CurrentPosition = 0;

            try
            {
                string TagKeyByte = "";
                byte[] Content = null;
                byte[] TagKeyBytes = new byte[4];
                int TagLength = 0;

                // The outer key is read but not used for the result; only the inner items become
                // entries.
                Array.Copy(Data, CurrentPosition, TagKeyBytes, 0, 4);

                TagKeyByte = System.BitConverter.ToString(TagKeyBytes);

                byte[] intBytes = new byte[4];

                intBytes[0] = Data[CurrentPosition + 7];
                intBytes[1] = Data[CurrentPosition + 6];
                intBytes[2] = Data[CurrentPosition + 5];
                intBytes[3] = Data[CurrentPosition + 4];

                TagLength = BitConverter.ToInt32(intBytes, 0);

                Content = new byte[TagLength];
                
                // Content always starts at offset 8, which is the same as CurrentPosition + 8
                // because CurrentPosition is still 0 here.
                System.Array.Copy(Data, 8, Content, 0, TagLength);
                int j = 0;
                
                do
                {
                    string tagKey = "";
                    string tagLen = "";
                    byte[] val = null;
                    byte[] tKey = new byte[4];

                    Array.Copy(Content, CurrentPosition, tKey, 0, 4);

                    // The item key is four single characters, one per byte, so it matches the tag
                    // names used in FormatReceiptData.
                    tagKey = System.Convert.ToString(Convert.ToChar(tKey[0]));
                    tagKey += System.Convert.ToString(Convert.ToChar(tKey[1]));
                    tagKey += System.Convert.ToString(Convert.ToChar(tKey[2]));
                    tagKey += System.Convert.ToString(Convert.ToChar(tKey[3]));

                    tagLen = System.Convert.ToString(Convert.ToChar(Content[CurrentPosition + 4]));
                    tagLen += System.Convert.ToString(Convert.ToChar(Content[CurrentPosition + 5]));
                    tagLen += System.Convert.ToString(Convert.ToChar(Content[CurrentPosition + 6]));
                    tagLen += System.Convert.ToString(Convert.ToChar(Content[CurrentPosition + 7]));

                    // The length is written as four hex digits in text; "0010" means 16 value
                    // bytes.
                    TagLength = System.Convert.ToInt32(tagLen, 16);

                    val = new byte[TagLength];

                    System.Array.Copy(Content, CurrentPosition + 8, val, 0, TagLength);

                    // The position moves past the item before the add below, so an item that fails
                    // to add is skipped and the walk continues.
                    CurrentPosition = CurrentPosition + TagLength + 8;

                    try
                    {
                        string contentParam = "";
                        foreach (byte b in val)
                        {
                            contentParam += Convert.ToString(Convert.ToChar(b));    //Container reading
                        }

                        //Repeated 003E tags get a running suffix
                        if (tagKey == "003E")
                        {
                            // Each 003E item gets a two-digit running suffix, "003E-00", "003E-01"
                            // and so on, so repeats are all kept.
                            tagKey = tagKey + "-" + j.ToString("00");
                            j++;
                        }

                        // SortedList.Add throws on a key already present. A repeated tag other
                        // than 003E is reported by the inner catch and dropped.
                        Tags.Add(tagKey, contentParam);
                    }
                    catch (Exception ex)
                    {
                        OnErrors("TLVTagsForReceipt(A)", ex.Message);
                        Console.WriteLine("TLVTagsForReceipt add error: " + ex.Message);
                    }

                } while (CurrentPosition < Content.Length);
            }
            catch (Exception ex)
            {
                OnErrors("TLVTagsForReceipt(B)", ex.Message);
                throw;
            }
            return Tags;
        }

        /// <summary>
        /// Reads only the first container, with a 4-byte key and a 4-byte big-endian length. Its
        /// whole content becomes one entry keyed by the dash-separated hex of the key bytes; any
        /// further containers are ignored.
        /// </summary>
        private SortedList TLVTagsForGenericPrint(byte[] Data)
        {
            SortedList Tags = new SortedList();
            int CurrentPosition = 0;

            try
            {
                string TagKeyByte = "";
                byte[] Content = null;
                byte[] TagKeyBytes = new byte[4];
                int TagLength = 0;

                Array.Copy(Data, CurrentPosition, TagKeyBytes, 0, 4);

                TagKeyByte = System.BitConverter.ToString(TagKeyBytes);

                byte[] intBytes = new byte[4];

                intBytes[0] = Data[CurrentPosition + 7];
                intBytes[1] = Data[CurrentPosition + 6];
                intBytes[2] = Data[CurrentPosition + 5];
                intBytes[3] = Data[CurrentPosition + 4];

                TagLength = BitConverter.ToInt32(intBytes, 0);

                Content = new byte[TagLength];

                System.Array.Copy(Data, 8, Content, 0, TagLength);

                try
                {
                    string contentParam = "";

                    foreach (byte b in Content)
                    {
                        contentParam += Convert.ToString(Convert.ToChar(b));    //Container reading
                    }

                    Tags.Add(TagKeyByte, contentParam);
                }
                catch (Exception ex)
                {
                    OnErrors("TLVTagsForGenericPrint(A)", ex.Message);
                }
            }
            catch (Exception ex)
            {
                OnErrors("TLVTagsForGenericPrint(B)", ex.Message);
                throw;
            }
            return Tags;
        }

        /// <summary>
        /// Looks for a serial number in the text of a forwarded HTTP request and takes what follows
        /// "&amp;mid=" up to the next space. Only the last 20 characters are kept when it is
        /// longer.
        /// </summary>
        private void ParseSerialNbrFromHTTPRequest(String Req)
        {
            if (CommonFunctions.StringContains(Req, "time.php?devtimezone="))
            {
                // The check pos > 0 excludes a marker at position 0 as well as a missing one.
                int pos = Req.IndexOf("&mid=");
                if (pos > 0)
                {
                    m_DevSN = Req.Substring(pos + 5);
                    pos = m_DevSN.IndexOf(" ");
                    m_DevSN = m_DevSN.Substring(0, pos);
                    if (m_DevSN.Length >= 20)
                    {
                        m_DevSN = m_DevSN.Substring(m_DevSN.Length - 20, 20);
                    }
                }
            }
        }
        #endregion

        #region Communication to clouds

        #region Error responses
        /// <summary>
        /// Canned reply returned by SendHTTPRequest while a transaction is running, when online use
        /// is off or the request fails.
        /// </summary>
        private static byte[] m_HTTPErrorResponse = {
0x48, 0x54, 0x54, 0x50, 0x2F, 0x31, 0x2E, 0x31, 0x20, 0x32, 0x30, 0x30, 0x20, 0x4F, 0x4B, 0x0D, 0x0A,
0x43, 0x6F, 0x6E, 0x6E, 0x65, 0x63, 0x74, 0x69, 0x6F, 0x6E, 0x3A, 0x20, 0x63, 0x6C, 0x6F, 0x73, 0x65,
0x0D, 0x0A, 0x43, 0x6F, 0x6E, 0x74, 0x65, 0x6E, 0x74, 0x2D, 0x4C, 0x65, 0x6E, 0x67, 0x74, 0x68, 0x3A,
0x20, 0x38, 0x0D, 0x0A, 0x43, 0x6F, 0x6E, 0x74, 0x65, 0x6E, 0x74, 0x2D, 0x54, 0x79, 0x70, 0x65, 0x3A,
0x20, 0x74, 0x65, 0x78, 0x74, 0x2F, 0x68, 0x74, 0x6D, 0x6C, 0x0D, 0x0A, 0x44, 0x61, 0x74, 0x65, 0x3A,
0x20, 0x46, 0x72, 0x69, 0x2C, 0x20, 0x30, 0x31, 0x20, 0x4F, 0x63, 0x74, 0x20, 0x32, 0x30, 0x31, 0x30,
0x20, 0x30, 0x37, 0x3A, 0x35, 0x33, 0x3A, 0x30, 0x36, 0x20, 0x47, 0x4D, 0x54, 0x0D, 0x0A, 0x53, 0x65,
0x72, 0x76, 0x65, 0x72, 0x3A, 0x20, 0x0D, 0x0A, 0x0D, 0x0A, 0x31, 0x31, 0x0D, 0x0A, 0x0D, 0x0A, 0x0D, 0x0A};

        /// <summary>
        /// Canned reply for the same cases when no transaction is running.
        /// </summary>
        private static byte[] m_HTTPGenericErrorResponse = {
0x48,	0x54,	0x54,	0x50,	0x2f,	0x31,	0x2e,	0x31,	0x20,	0x32,	0x30,	0x30,	0x20,	0x4f,	0x4b,	0x0d,	0x0a,
0x43,	0x6f,	0x6e,	0x6e,	0x65,	0x63,	0x74,	0x69,	0x6f,	0x6e,	0x3a,	0x20,	0x63,	0x6c,	0x6f,	0x73,	0x65,	0x0d,	0x0a,
0x43,	0x6f,	0x6e,	0x74,	0x65,	0x6e,	0x74,	0x2d,	0x4c,	0x65,	0x6e,	0x67,	0x74,	0x68,	0x3a,	0x20,	0x30,	0x0d,	0x0a,
0x43,	0x6f,	0x6e,	0x74,	0x65,	0x6e,	0x74,	0x2d,	0x54,	0x79,	0x70,	0x65,	0x3a,	0x20,	0x74,	0x65,	0x78,	0x74,	0x2f,	0x68,	0x74,	0x6d,	0x6c,	0x3b,	0x20,	0x63,	0x68,	0x61,	0x72,	0x73,	0x65,	0x74,	0x3d,	0x49,	0x53,	0x4f,	0x2d,	0x38,	0x38,	0x35,	0x39,	0x2d,	0x31,	0x35,	0x0d,	0x0a,
0x44,	0x61,	0x74,	0x65,	0x3a,	0x20,	0x54,	0x68,	0x75,	0x2c,	0x20,	0x31,	0x38,	0x20,	0x4e,	0x6f,	0x76,	0x20,	0x32,	0x30,	0x31,	0x30,	0x20,	0x30,	0x39,	0x3a,	0x32,	0x37,	0x3a,	0x32,	0x37,	0x20,	0x47,	0x4d,	0x54,	0x0d,	0x0a,
0x53,	0x65,	0x72,	0x76,	0x65,	0x72,	0x3a,	0x20,	0x41,	0x70,	0x61,	0x63,	0x68,	0x65,	0x0d,	0x0a,	0x0d,	0x0a};

        #endregion

        /// <summary>
        /// Replays the terminal's HTTP request text as an HTTPS request to the given host and
        /// rebuilds the response as raw bytes for the terminal. For an OK response these are a
        /// status line, the headers with Content-Length and the body. Offline mode and failures
        /// return one of the canned replies, chosen by m_RunningTransaction.
        /// </summary>
        private byte[] SendHTTPRequest(string RequestURL, string RequestPort, string RequestBody)
        {
            if (!m_OnlineAvailable)
            {
                if (m_RunningTransaction)
                {
                    return m_HTTPErrorResponse;
                }
                else
                {
                    return m_HTTPGenericErrorResponse;
                }
            }

            byte[] HTTPResponseBytes = null;

            // Any request text carrying the serial-number marker updates m_DevSN before the
            // request is sent.
            ParseSerialNbrFromHTTPRequest(RequestBody);

            string MethodToUse = "POST";
            // Text starting with "GET" is sent as GET. Everything else is treated as POST.
            if (RequestBody.StartsWith("GET"))
            {
                MethodToUse = "GET";
            }

            // Removes the method, the space after it and the first slash: five characters for "GET
            // /" and six for "POST /".
            RequestBody = RequestBody.Substring(MethodToUse.Length + 2); // + 2 for '/' and ' '

            string URI = null;
            string[] Headers = new string[4];
            int contentLength = 0;
            byte[] RequestBodyBytes = null;
            HttpWebResponse wResponse = null;
            HttpWebRequest wRequest = null;

            try
            {
                if (MethodToUse == "GET")
                {
                    // For GET the rest of the first line, minus its last 13 characters, is the
                    // path and query.
                    URI = RequestBody.Substring(0, RequestBody.Length - 13);
                }
                else
                {
                    // For POST, the headers end at the first blank line and the form body follows.
                    // The body is sent as ASCII, with its character count as Content-Length.
                    int Splitter = RequestBody.IndexOf("\r\n\r\n");
                    Headers = CommonFunctions.StringSplit(RequestBody.Substring(0, Splitter), new char[] { '\r', '\n' });
                    URI = RequestBody.Substring(Splitter + 4);
                    contentLength = URI.Length;
                    ASCIIEncoding Ae = new ASCIIEncoding();
                    RequestBodyBytes = Ae.GetBytes(URI);
                    // The path comes from the first header line minus its last 9 characters, with
                    // "?" added.
                    URI = Headers[0].Substring(0, Headers[0].Length - 9) + "?";
                }

                // ServerCertificateValidationCallback is process-wide, so this callback applies to
                // every HTTPS request made in the process.
                ServicePointManager.ServerCertificateValidationCallback = ValidateCertificate;

                wRequest = (HttpWebRequest)HttpWebRequest.Create("https://" + RequestURL + "/" + URI);

                if (m_HTTPProxyAuthentication)
                {
                    // Gives the default proxy the current user's credentials when proxy
                    // authentication is enabled.
                    wRequest.Proxy.Credentials = CredentialCache.DefaultCredentials;
                }
                wRequest.Timeout = m_HTTPTimeout;
                wRequest.Method = MethodToUse;
                wRequest.KeepAlive = true;
                wRequest.ProtocolVersion = HttpVersion.Version11;

                if (MethodToUse == "POST")
                {
                    wRequest.ContentType = "application/x-www-form-urlencoded";
                    wRequest.ContentLength = contentLength;

                    using (System.IO.Stream stream = wRequest.GetRequestStream())
                    {
                        stream.Write(RequestBodyBytes, 0, RequestBodyBytes.Length);
                        stream.Close();
                    }
                }

                // GetResponse throws WebException for error statuses. The catch below turns that
                // into a canned reply after reading any error body into the message.
                wResponse = (HttpWebResponse)wRequest.GetResponse();

                string HTTPResponseHeader = "";
                // Stays a single zero byte when the status is not OK, and that byte is what the
                // terminal receives then.
                byte[] HTTPResponseData = new byte[1];

                if (wResponse.StatusCode == HttpStatusCode.OK)
                {
                    short cCode = Convert.ToInt16(wResponse.StatusCode);

                    HTTPResponseHeader = "HTTP/" + wResponse.ProtocolVersion.ToString() + " " + cCode + " " + wResponse.StatusDescription + "\r\n";
                    HTTPResponseHeader += wResponse.Headers.ToString();

                    Encoding HttpEnc;
                    try
                    {
                        HttpEnc = Encoding.GetEncoding(28605);   //latin9
                    }
                    catch
                    {
                        HttpEnc = Encoding.ASCII;
                    }

                    using (System.IO.Stream stream = wResponse.GetResponseStream())
                    {
                        using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                        {
                            int count = 0;
                            byte[] buf = new byte[8192];

                            // The body is read in 8 KB blocks until Read returns 0, so no
                            // Content-Length from the server is needed.
                            do
                            {
                                count = stream.Read(buf, 0, buf.Length);
                                ms.Write(buf, 0, count);
                            } while (count != 0);
                            HTTPResponseBytes = ms.ToArray();
                        }
                    }
                    
                    // The header block from WebHeaderCollection.ToString ends with a blank line.
                    // Its last two characters are removed so that Content-Length joins the header
                    // lines, and the blank line is then restored.
                    if (!CommonFunctions.StringContains(HTTPResponseHeader, "Content-Length:"))
                    {
                        HTTPResponseHeader = HTTPResponseHeader.Substring(0, HTTPResponseHeader.Length - 2) + "Content-Length: " + HTTPResponseBytes.Length + "\r\n\r\n";
                    }

                    byte[] ResponseHead = HttpEnc.GetBytes(HTTPResponseHeader);

                    //Copy header
                    ArrayEx.Resize<byte>(ref HTTPResponseData, HTTPResponseBytes.Length + ResponseHead.Length);
                    // The buffer is resized from 1 byte to header plus body length. The header
                    // goes first, with the body right after it.
                    Array.Copy(ResponseHead, HTTPResponseData, ResponseHead.Length);

                    //Copy body
                    Array.Copy(HTTPResponseBytes, 0, HTTPResponseData, ResponseHead.Length, HTTPResponseBytes.Length);
                }


                return HTTPResponseData;
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                // A WebException may carry the server's error response, whose text is added to the
                // reported message.
                if (ex is WebException)
                {
                    WebException wex = (WebException)ex;

                    if (wex.Response != null)
                    {
                        System.IO.StreamReader readStream = new System.IO.StreamReader(wex.Response.GetResponseStream());
                        msg += ": " + readStream.ReadToEnd();
                        readStream.Close();
                    }
                }
                OnErrors("SendHTTPRequest", msg);
                StatusUpdateReceived(-444, "SendHTTPRequest: Exception: (" + msg + ")");
                // The canned reply lets the terminal's request complete even when the host could
                // not be reached.
                if (m_RunningTransaction)
                {
                    return m_HTTPErrorResponse;
                }
                else
                {
                    return m_HTTPGenericErrorResponse;
                }
            }
            finally
            {
                // The response is closed on every path, including after the error reply was read.
                if (wResponse != null)
                {
                    wResponse.Close();
                    wResponse = null;
                }
                wRequest = null;
            }
            
        }

        /// <summary>
        /// Accepts a server certificate only when the platform reports no SSL policy errors.
        /// </summary>
        private bool ValidateCertificate(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Serialises the message and queues it under the instance lock. True means the frame was
        /// queued, or skipped as a duplicate, not that it reached the terminal. The lock is
        /// reentrant, so SendDataToPort's own lock on the same object nests inside this one.
        /// </summary>
        private bool SendCommand(SagemMessage SgmMsg)
        {
            bool retVal = false;
            int errorNumber = -3;
            byte[] Command;

            System.Threading.Monitor.Enter(this);
            try
            {
                Command = SgmMsg.RawMessage();
                errorNumber = SendDataToPort(Command);
            }
            finally
            {
                System.Threading.Monitor.Exit(this);
            }

            if (errorNumber == 0)
            {
                retVal = true;
            }
            else
            {
                OnErrors("SendCommand()", "Command (" + SgmMsg.SagemCommand + ") failed. Reply: (" + errorNumber.ToString() + ")");
            }

            return retVal;
        }

        /// <summary>
        /// Reads one frame from the port, continuing from any header bytes already matched. Header
        /// bytes are matched one at a time, then data and the 2-byte CRC are read, with an ACK
        /// after every 1024 frame bytes. The CRC is checked over header and data, then EOT or CAN
        /// is sent. It returns true only for a good frame with data, which then carries CommandData
        /// and parsed header fields.
        /// </summary>
        private bool GetSagemResponse(out SagemResponse SagemRsp)
        {
            bool AddMessage = false;
            bool FrameReceived = false;
            SagemRsp = new SagemResponse();
            int headerErrorReported = 0;
            int count = 0;

            if (m_Port == null)
            {
                return false;
            }

            if (!m_Port.IsOpen)
            {
                return false;
            }

            // The header wait starts with 4000 ms. After any byte, the limit becomes
            // m_SerialRecTimeout, so the wait is measured from the latest byte received.
            m_Port.ReadTimeout = 4000;
            TimeOuts timeOuts = new TimeOuts(4000);

            try
            {
                do
                {
                    if (m_Port.BytesToRead > 0)
                    {
                        byte[] RxByte = new byte[1];
                        count = m_Port.Read(RxByte, 0, 1);

                        if (count > 0)
                        {
                            timeOuts.SetMilliSeconds(m_SerialRecTimeout);

                            // States 0 to 2 require the two fixed header bytes and then the
                            // version byte. A mismatch restarts at state 0. States 3 to 6 take the
                            // four length bytes as they come.
                            switch (m_rxIndex)
                            {
                                case 0:
                                    if (RxByte[0] == 0x53)
                                    {
                                        m_rxIndex++;
                                    }
                                    else if (headerErrorReported == 0)
                                    {
                                        OnErrors("GetSagemResponse", "error in header 1st byte:" + RxByte[0]);
                                        headerErrorReported = 1;
                                        // On a bad first byte, the input is drained byte by byte
                                        // until the first header byte shows up, so later bytes of
                                        // a broken frame are not each reported. Only the first
                                        // header error per call is reported.
                                        while (m_Port.BytesToRead > 0)
                                        {
                                            count = m_Port.Read(RxByte, 0, 1);
                                            if (RxByte[0] == 0x53)
                                            {
                                                m_rxIndex++;
                                                break;
                                            }
                                            m_rxIndex = 0;
                                        }
                                    }
                                    break;
                                case 1:
                                    if (RxByte[0] == 0x57)
                                    {
                                        m_rxIndex++;
                                    }
                                    else
                                    {
                                        if (headerErrorReported == 0)
                                        {
                                            OnErrors("GetSagemResponse", "error in header 2nd byte:" + RxByte[0]);
                                            headerErrorReported = 1;
                                        }
                                        m_rxIndex = 0;
                                    }
                                    break;
                                case 2:
                                    if (RxByte[0] == 0x02)
                                    {
                                        m_rxIndex++;
                                    }
                                    else
                                    {
                                        if (headerErrorReported == 0)
                                        {
                                            OnErrors("GetSagemResponse", "error in version:" + RxByte[0]);
                                            headerErrorReported = 1;
                                        }
                                        m_rxIndex = 0;
                                    }
                                    break;
                                case 3:
                                    m_rxIndex++;
                                    break;
                                case 4:
                                    m_rxIndex++;
                                    break;
                                case 5:
                                    m_rxIndex++;
                                    break;
                                case 6:
                                    m_rxIndex++;
                                    FrameReceived = true;
                                    break;
                                default:
                                    OnErrors("GetSagemResponse", "error in index");
                                    m_rxIndex = 0;
                                    break;
                            }

                            // m_rxIndex already counts this byte, so it is stored one slot lower.
                            // The first header byte lands in slot 0 and the last length byte in
                            // slot 6.
                            if (m_rxIndex > 0)
                            {
                                m_rxMsgFrame[m_rxIndex - 1] = RxByte[0];
                            }

                            if (FrameReceived)
                            {
                                headerErrorReported = 0;
                                m_rxIndex = 0;  //the header is complete; whatever follows, the next frame starts at its first byte
                                // The length field is big-endian. On little-endian hosts its bytes
                                // are reversed before conversion; 00 00 05 DC gives 1500.
                                if (BitConverter.IsLittleEndian)
                                {
                                    byte[] intBytes = new byte[4];
                                    intBytes[0] = m_rxMsgFrame[6];
                                    intBytes[1] = m_rxMsgFrame[5];
                                    intBytes[2] = m_rxMsgFrame[4];
                                    intBytes[3] = m_rxMsgFrame[3];

                                    SagemRsp.DataLength = BitConverter.ToInt32(intBytes, 0);
                                }
                                else
                                {
                                    SagemRsp.DataLength = BitConverter.ToInt32(m_rxMsgFrame, 3);
                                }

                                SagemRsp.SerialFrame = m_rxMsgFrame;
                                break;
                            }
                        }
                    }
                    else
                    {
                        Thread.Sleep(20);
                    }
                } while (!timeOuts.HasTimedOut());

                if (!FrameReceived)
                {
                    OnErrors("GetSagemResponse", "Reading timeout in HEADER");
                    return false;
                }

                byte[] sagemData = new byte[SagemRsp.DataLength];
                int iteration = SagemRsp.DataLength;
                int chunk = m_chunkSize - 7;    //the 7 header bytes belong to the first chunk
                // Reads data in pieces of at most the remaining bytes or the rest of the current
                // 1024-byte block. With 1500 data bytes, the first ACK goes out after 1017 data
                // bytes, making 1024 with the header. The remaining 483 bytes and the CRC do not
                // fill another block, so no further ACK is sent before the EOT.
                while(FrameReceived)
                {
                    int count2;
                    if (iteration < chunk)
                    {
                        count2 = iteration;
                    }
                    else
                    {
                        count2 = chunk;
                    }

                    if (m_Port.BytesToRead > 0)
                    {
                        // While an ACK of this side is still owed, the loop calls ReadAck instead
                        // of reading data. ReadAck consumes a byte only when this side's own sent
                        // chunk is awaiting a reply.
                        if (m_SerRxState == SerialStates.SerialChannelAckPending)
                        {
                            ReadAck();
                        }
                        else
                        {
                            count = m_Port.Read(sagemData, SagemRsp.DataLength - iteration, count2);

                            if (count > 0)
                            {
                                timeOuts.SetMilliSeconds(m_SerialRecTimeout);
                                iteration -= count;
                                chunk -= count;

                                if (chunk == 0)
                                {
                                    // SendSerialAck blocks until the sender thread has written the
                                    // byte or its 2000 ms limit passes. A failure discards pending
                                    // input and drops the frame.
                                    if (!SendSerialAck(SerialAckChars.SerialACK))
                                    {
                                        OnErrors("GetSagemResponse", "Couldn't send ACK in DATA");
                                        m_Port.DiscardInBuffer();
                                        return false;
                                    }
                                    chunk = m_chunkSize;
                                }
                                if (iteration == 0)
                                {
                                    FrameReceived = false;
                                }
                            }
                        }
                    }
                    else
                    {
                        Thread.Sleep(20);
                    }

                    if (timeOuts.HasTimedOut())
                    {
                        OnErrors("GetSagemResponse", "Reading timeout in DATA");
                        m_Port.DiscardInBuffer();
                        return false;
                    }
                }

                byte[] Crc = new byte[2];
                FrameReceived = true;
                // The CRC bytes continue the same block count as the data, so a block that fills
                // up exactly on the CRC still gets its ACK.
                iteration = 2;
                while (FrameReceived)
                {
                    int count2;
                    if (iteration < chunk)
                    {
                        count2 = iteration;
                    }
                    else
                    {
                        count2 = chunk;
                    }

                    if (m_Port.BytesToRead > 0)
                    {
                        if (m_SerRxState == SerialStates.SerialChannelAckPending)
                        {
                            ReadAck();
                        }
                        else
                        {
                            count = m_Port.Read(Crc, 2 - iteration, count2);

                            if (count > 0)
                            {
                                timeOuts.SetMilliSeconds(m_SerialRecTimeout);

                                iteration -= count;
                                chunk -= count;

                                if (chunk == 0)
                                {
                                    if (!SendSerialAck(SerialAckChars.SerialACK))
                                    {
                                        OnErrors("GetSagemResponse", "Couldn't send ACK in DATA");
                                        m_Port.DiscardInBuffer();
                                        return false;
                                    }
                                    chunk = m_chunkSize;
                                }
                                if (iteration == 0)
                                {
                                    FrameReceived = false;
                                    SagemRsp.SerialCrc = Crc;
                                }
                            }
                        }
                    }
                    else
                    {
                        Thread.Sleep(50);
                    }
                    if (timeOuts.HasTimedOut())
                    {
                        OnErrors("GetSagemResponse", "Reading timeout in CRC");
                        m_Port.DiscardInBuffer();
                        return false;
                    }
                }

                if (sagemData.Length > 0)
                {
                    // Rebuilds header, data and CRC in one array, because the checksum covers the
                    // 7 header bytes and the data but not the two CRC bytes.
                    byte[] dataAndSerialCrc = new byte[sagemData.Length + 9];
                    Array.Copy(m_rxMsgFrame, 0, dataAndSerialCrc, 0, 7);
                    Array.Copy(sagemData, 0, dataAndSerialCrc, 7, sagemData.Length);
                    Array.Copy(Crc, 0, dataAndSerialCrc, dataAndSerialCrc.Length - 2, 2);

                    // m_rxIndex is borrowed as the byte cursor here. It is set back to 0 below so
                    // that the next frame's header starts fresh.
                    m_rxIndex = 0;
                    UInt16 computedCrc, crcMask;
                    int i;
                    computedCrc = 0xFFFF;

                    // MSB-first CRC-16: starting from 0xFFFF, each byte is XORed into the high
                    // half, then eight shift steps each apply polynomial 0x1021 when the top bit
                    // was set.
                    while (m_rxIndex < (dataAndSerialCrc.Length - 2))
                    {
                        crcMask = System.BitConverter.ToUInt16(dataAndSerialCrc, m_rxIndex++);
                        crcMask &= 0x00FF;
                        crcMask <<= 8;
                        computedCrc ^= crcMask;

                        for (i = 0; i < 8; i++)
                        {
                            if ((computedCrc & 0x8000) == 0x8000)
                            {
                                computedCrc <<= 1;
                                computedCrc ^= 0x1021;
                            }
                            else
                            {
                                computedCrc <<= 1;
                            }
                        }
                    }

                    m_rxIndex = 0;
                    UInt16 rxCrc;

                    // The received CRC is big-endian, high byte first, and is swapped for
                    // BitConverter on little-endian hosts.
                    if (BitConverter.IsLittleEndian)
                    {
                        byte[] intBytes = new byte[2];

                        intBytes[0] = Crc[1];
                        intBytes[1] = Crc[0];

                        rxCrc = BitConverter.ToUInt16(intBytes, 0);
                    }
                    else
                    {
                        rxCrc = System.BitConverter.ToUInt16(Crc, 0);
                    }

                    if (computedCrc != rxCrc)
                    {
                        OnErrors("GetSagemResponse(F)", "bad CRC");
                        StatusUpdateReceived(-456, "Rx BAD CRC ");
                        // A CRC mismatch is answered with CAN, the rest of the input is discarded,
                        // and the frame is dropped.
                        if (false == SendSerialAck(SerialAckChars.SerialCAN))
                        {
                            OnErrors("GetSagemResponse", "Couldn't send CAN ack");
                        }
                        m_Port.DiscardInBuffer();
                        return false;
                    }

                    m_Logger.LogSerial(false, false, sagemData);

                    // EOT confirms the whole frame. The frame is still returned even if the EOT
                    // could not be sent.
                    if (false == SendSerialAck(SerialAckChars.SerialEOT))
                    {
                        OnErrors("GetSagemResponse(F)", "Couldn't send EOT ack");
                    }

                    SagemRsp.Data = sagemData;
                    // CommandData is the data after its first 11 bytes. Data keeps the full
                    // section for SagemResponse.ParseMessage. Data shorter than 11 bytes makes
                    // this allocation throw, and the frame ends in the general catch.
                    byte[] commandData = new byte[sagemData.Length - 11];
                    Array.Copy(sagemData, 11, commandData, 0, sagemData.Length - 11);
                    SagemRsp.CommandData = commandData;
                    SagemRsp.ParseMessage();
                    AddMessage = true;
                }
                else
                {
                    AddMessage = false;
                    SagemRsp.CommandStatus = SagemStatus.CommDataError;
                    OnErrors("GetSagemResponse(G)", "No data in sagem response");
                    StatusUpdateReceived(-444, "GetSagemResponse: sagemData.Length <= 2");
                }
            }
            catch (System.TimeoutException ex)
            {
                OnErrors("GetSagemResponse(TimeoutEx)", ex.Message);
                StatusUpdateReceived(-3, "GetSagemResponse: TimeoutException" );
                SagemRsp.CommandStatus = SagemStatus.CommNoData;
                AddMessage = false;
            }
            catch (Exception ex)
            {
                OnErrors("GetSagemResponse(Exception)", ex.Message);
                StatusUpdateReceived(-4, "GetSagemResponse: Exception: " + ex.ToString());
                AddMessage = false;
            }

            return AddMessage;
        }


        /// <summary>
        /// Asks the sender side to write one reply byte and waits for it to be written. If no other
        /// reply is pending, the byte and AckPending are stored. PortSender, or
        /// SendActuallyDataToPort during a send, writes it and sets AckReady, and this method then
        /// resets the state and returns true. It returns false after m_SerialAckTimeout.
        /// </summary>
        private bool SendSerialAck(SerialAckChars ack)
        {
            TimeOuts timeOuts = new TimeOuts(m_SerialAckTimeout);
            do
            {
                if (m_SerRxState == SerialStates.SerialChannelNoAck)
                {
                    m_SerRxAck = ack;
                    m_SerRxState = SerialStates.SerialChannelAckPending;
                }

                else if (m_SerRxState == SerialStates.SerialChannelAckPending)
                {
                    Thread.Sleep(10);
                }

                else if (m_SerRxState == SerialStates.SerialChannelAckReady)
                {
                    m_SerRxState = SerialStates.SerialChannelNoAck;
                    return true;
                }
            } while (!timeOuts.HasTimedOut());

            OnErrors("SendSerialAck", "Ack sending timeout");
            return false;
        }

        /// <summary>
        /// Runs on the listener thread. When this side is waiting for a reply to a chunk it sent,
        /// it consumes one byte as that reply and returns true. It returns false when no reply is
        /// awaited, or when the byte is the first header byte of a new frame.
        /// </summary>
        private bool ReadAck()
        {
            if (m_SerTxState == SerialStates.SerialChannelAckPending)
            {
                byte[] ack = new byte[1];

                if (m_Port.Read(ack, 0, 1) == 1)
                {
                    if ((ack[0] == 0x53) && (m_rxIndex == 0)) // detection of a Sagem command
                    {
                        // The byte is kept as the first header byte, so GetSagemResponse continues
                        // the frame from state 1 and the chunk reply is still awaited.
                        m_rxIndex = 1;
                        m_rxMsgFrame[0] = ack[0];
                        return false;
                    }
                    // Any other byte is stored as the reply, including values that are not ACK,
                    // EOT or CAN. SendActuallyDataToPort then reports those as not recognised.
                    m_SerTxAck = (SerialAckChars)ack[0];
                    m_SerTxState = SerialStates.SerialChannelAckReady;
                }
                else
                {
                    // A failed read still ends the wait, with reply value 0, which the sender
                    // treats as an unrecognised reply.
                    OnErrors("GetAck", "reading ack failed");
                    m_SerTxAck = (SerialAckChars)0;
                    m_SerTxState = SerialStates.SerialChannelAckReady;
                }
                return true;
            }
            return false;
        }
        #endregion

        #region EMV Transaction commands
        /// <summary>
        /// Clears stored receipts and queues a bonus transaction. Only when it is queued are the
        /// transaction marked running and old failure codes cleared, so a refused queue leaves the
        /// previous codes in place.
        /// </summary>
        public Boolean CreateBonusTransaction(int TransactionType, int ManualEntry, String ArchiveCode, String PAN, int BonusType, int BonusAmount, String BonusValidity)
        {
            bool retVal = false;

            m_ReceiptDataCustomer = ""; m_ReceiptTagsCustomer = "";
            m_ReceiptDataMerchant = ""; m_ReceiptTagsMerchant = "";

            SagemMessage Message = new SagemMessage();
            Message.InitMessageStructure(SagemMessage.SagemCommands.CreateBonusTransaction, TransactionType, ManualEntry, ArchiveCode, PAN, BonusType, BonusAmount, BonusValidity);
            retVal = SendCommand(Message);
            if (retVal)
            {
                m_RunningTransaction = true;
                m_FailureCodes.Clear();
            }
            return retVal;
        }

        /// <summary>
        /// Same flow as the other overload, with the amount given as a Hashtable and no transaction
        /// type, manual entry flag or archive code.
        /// </summary>
        public Boolean CreateBonusTransaction(int TransactionType, String PAN, int BonusType, Hashtable BonusAmount, String BonusValidity)
        {
            bool retVal = false;

            m_ReceiptDataCustomer = ""; m_ReceiptTagsCustomer = "";
            m_ReceiptDataMerchant = ""; m_ReceiptTagsMerchant = "";

            SagemMessage Message = new SagemMessage();
            Message.InitMessageStructure(SagemMessage.SagemCommands.CreateBonusTransaction, PAN, BonusType, BonusAmount, BonusValidity);
            retVal = SendCommand(Message);
            if (retVal)
            {
                m_RunningTransaction = true;
                m_FailureCodes.Clear();
            }
            return retVal;
        }

        /// <summary>
        /// Resets the cancel, receipt and identity state of the previous transaction, records the
        /// bonus mode for ParseTransactionStatus and queues MakeTransaction. Running state and
        /// failure codes change only once the command is queued. Progress then arrives as
        /// MakeTransaction frames through ParseTransactionStatus.
        /// </summary>
        public bool StartTransaction(int Action,
                                     int Amount,
                                     string ArchiveID,
                                     int AmountOther,
                                     bool Bonus,
                                     bool ManualInput,
                                     ReadBonusState ReadBonus,
                                     bool PrepareTransaction,
                                     bool DebitOnlyPurchase,
                                     bool ForceOnlineAuthorization,
                                     ref ChangeableTexts ct,
                                     ref Hashtable TransactionHT)
        {
            bool retVal = false;

            // A cancel requested for an earlier transaction does not carry over to this one.
            m_Cancelled = false;

            m_TryToCancel = false;

            m_ReceiptDataCustomer = ""; m_ReceiptTagsCustomer = "";
            m_ReceiptDataMerchant = ""; m_ReceiptTagsMerchant = "";

            m_CheckIdentity = false;

            // ParseTransactionStatus checks this value, after bonus data has been parsed, to
            // decide on a refund continuation.
            m_BonusInformationState = ReadBonus;

            SagemMessage Message = new SagemMessage();
            Message.InitMessageStructure(SagemMessage.SagemCommands.MakeTransaction,
                                         Action,
                                         Amount,
                                         AmountOther,
                                         ArchiveID,
                                         Bonus,
                                         ManualInput,
                                         ReadBonus,
                                         PrepareTransaction,
                                         DebitOnlyPurchase,
                                         ForceOnlineAuthorization,
                                         ref ct,
                                         ref TransactionHT);
            retVal = SendCommand(Message);
            if (retVal)
            {
                m_RunningTransaction = true;
                m_FailureCodes.Clear();
            }
            return retVal;
        }

        /// <summary>
        /// Same flow as StartTransaction with amounts given as Hashtables and no transaction table.
        /// Unlike StartTransaction, it leaves m_BonusInformationState unchanged.
        /// ParseTransactionStatus calls it for the refund continuation.
        /// </summary>
        public Boolean StartTransactionH(int Action,
                                     Hashtable Amount,
                                     string ArchiveID,
                                     Hashtable AmountOther,
                                     bool Bonus,
                                     bool ManualInput,
                                     ReadBonusState ReadBonus,
                                     bool PrepareTransaction,
                                     bool DebitOnlyPurchase,
                                     bool ForceOnlineAuthorization,
                                     ref ChangeableTexts ct)
        {
            bool retVal = false;

            m_Cancelled = false;

            m_TryToCancel = false;

            m_ReceiptDataCustomer = ""; m_ReceiptTagsCustomer = "";
            m_ReceiptDataMerchant = ""; m_ReceiptTagsMerchant = "";

            m_CheckIdentity = false;

            SagemMessage Message = new SagemMessage();
            Message.InitMessageStructure(SagemMessage.SagemCommands.MakeTransaction,
                                         Action,
                                         Amount,
                                         AmountOther,
                                         ArchiveID,
                                         Bonus,
                                         ManualInput,
                                         ReadBonus,
                                         PrepareTransaction,
                                         DebitOnlyPurchase,
                                         ForceOnlineAuthorization,
                                         ref ct);
            retVal = SendCommand(Message);
            if (retVal)
            {
                m_RunningTransaction = true;
                m_FailureCodes.Clear();
            }
            return retVal;
        }

        /// <summary>
        /// Single-command requests; each result arrives later as its own frame through ParseReply.
        /// </summary>
        public Boolean MakeUpdateCheck()
        {
            return InitAndSendSagemCommand(SagemMessage.SagemCommands.MakeUpdateCheck);
        }

        public Boolean PrintPreviousReceipt()
        {
            return InitAndSendSagemCommand(SagemMessage.SagemCommands.PrintPreviousReceipt);
        }

        public Boolean PrintMerchantInfo()
        {
            return InitAndSendSagemCommand(SagemMessage.SagemCommands.PrintMerchantInfo);
        }

        public bool GetTransactionParameters()
        {
            return InitAndSendSagemCommand(SagemMessage.SagemCommands.GetPreviousPaymentParameters);
        }

        public bool GetTransactionReceipt()
        {
            return InitAndSendSagemCommand(SagemMessage.SagemCommands.PrintPreviousPaymentReceipt);
        }

        /// <summary>
        /// The outcome arrives as a SendTransactions frame, summarised by ParseSendTransactions.
        /// </summary>
        public Boolean SendTransactions(int BatchMethod)
        {
            bool retVal = false;

            SagemMessage Message = new SagemMessage();
            Message.InitMessageStructure(SagemMessage.SagemCommands.SendTransactions, BatchMethod);
            retVal = SendCommand(Message);

            return retVal;
        }

        /// <summary>
        /// The data read arrives through ParseBonusInformation and OnBonusInformationReaden.
        /// </summary>
        public Boolean ReadBonusInformation(bool Cancel, bool ManualInput, ref ChangeableTexts ct)
        {
            bool retVal = false;

            SagemMessage Message = new SagemMessage();
            Message.InitMessageStructure(SagemMessage.SagemCommands.ReadBonusInformation, Cancel, ManualInput, ref ct);
            retVal = SendCommand(Message);

            return retVal;
        }

        /// <summary>
        /// The track arrives through ParseMgStripeData. An empty RequestMagStripe frame instead
        /// asks for a read.
        /// </summary>
        public Boolean ReadMagneticStripe(bool Cancel, bool ManualInput, ref ChangeableTexts ct)
        {
            bool retVal = false;

            SagemMessage Message = new SagemMessage();
            Message.InitMessageStructure(SagemMessage.SagemCommands.RequestMagStripe, Cancel, ManualInput, ref ct);
            retVal = SendCommand(Message);

            return retVal;
        }
        #endregion

        #region Terminal logic
        /// <summary>
        /// The reply is handled by ParseContinueStartup, which may arm the properties request on
        /// the next idle frame.
        /// </summary>
        public bool ContinueStartUp()
        {
            return InitAndSendSagemCommand(SagemMessage.SagemCommands.ContinueStartUp);
        }

        public Boolean GetDeviceDate()
        {
            // DeviceDate stays empty until ParseCurrentTimeData processes the reply.
            m_DateTime = "";
            return InitAndSendSagemCommand(SagemMessage.SagemCommands.ReportCurrentTime);
        }

        public Boolean GetTerminalProperties()
        {
            return InitAndSendSagemCommand(SagemMessage.SagemCommands.GetTerminalProperties);
        }

        /// <summary>
        /// TerminalState reads -1 until the reply has been parsed.
        /// </summary>
        public Boolean GetTerminalState()
        {
            m_TerminalState = -1; //Unknown state
            return InitAndSendSagemCommand(SagemMessage.SagemCommands.GetTerminalState);
        }

        /// <summary>
        /// Marks the cancel as pending before sending it. If the command cannot be queued, the flag
        /// stays set, and the next visual identification, PIN bypass or matching transaction state
        /// sends the cancel again.
        /// </summary>
        public Boolean CancelTransaction()
        {
            bool retVal = false;
            m_Cancelled = true;
            m_TryToCancel = true;

            retVal = InitAndSendSagemCommand(SagemMessage.SagemCommands.CancelTransaction);

            if (retVal)
            {
                m_TryToCancel = false;
            }   

            return retVal;
        }

        public Boolean EnableDisableMenu(bool value)
        {
            bool retval = false;

            SagemMessage Message = new SagemMessage();
            Message.InitMessageStructure(SagemMessage.SagemCommands.EnableDisableMenu, value);
            retval = SendCommand(Message);

            return retval;
        }

        /// <summary>
        /// Sends the clear flag, active flag and rows of the DoDisplay object. The terminal's reply
        /// is summarised by ParseDoDisplay.
        /// </summary>
        public bool DoDisplay(ref DoDisplay dp)
        {
            bool retVal = false;

            SagemMessage Message = new SagemMessage();
            Message.InitMessageStructure(SagemMessage.SagemCommands.DoDisplay, dp.ClearScreen, dp.Active, dp.GetRows());
            retVal = SendCommand(Message);

            return retVal;
        }

        public Boolean RestartTerminal()
        {
            return InitAndSendSagemCommand(SagemMessage.SagemCommands.RestartTerminal);
        }

        /// <summary>
        /// Shared by number and amount input. The entered value comes back through ParseGetXInput
        /// and OnGotInput.
        /// </summary>
        private bool GetXInput(SagemMessage.SagemCommands cmd, int Line1, int Line2, int Line3, int NextScreen, int InputTimeout, bool Active)
        {
            bool retVal = false;

            SagemMessage Message = new SagemMessage();
            Message.InitMessageStructure(cmd, Line1, Line2, Line3, NextScreen, InputTimeout, Active);
            retVal = SendCommand(Message);

            return retVal;
        }

        public bool GetNumberInput(int Line1, int Line2, int Line3, int NextScreen, int InputTimeout, bool Active)
        {
            return GetXInput(SagemMessage.SagemCommands.GetNumberInput, Line1, Line2, Line3, NextScreen, InputTimeout, Active);
        }

        public bool GetAmountInput(int Line1, int Line2, int Line3, int NextScreen, int InputTimeout)
        {
            // Amount input is always sent with the Active flag false.
            return GetXInput(SagemMessage.SagemCommands.GetAmountInput, Line1, Line2, Line3, NextScreen, InputTimeout, false);
        }

        public Boolean DoPrint(string Text)
        {
            bool retVal = false;

            SagemMessage Message = new SagemMessage();
            Message.InitMessageStructure(SagemMessage.SagemCommands.DoPrint, Text);
            retVal = SendCommand(Message);

            return retVal;
        }

        /// <summary>
        /// The chosen item comes back through ParseDoDisplayMenu and OnGotInput.
        /// </summary>
        public Boolean DoDisplayMenu(string Title, int Timeout, string ItemList)
        {
            bool retVal = false;

            SagemMessage Message = new SagemMessage();
            Message.InitMessageStructure(SagemMessage.SagemCommands.DoDisplayMenu, Title, Timeout, ItemList);
            retVal = SendCommand(Message);

            return retVal;
        }

        /// <summary>
        /// The pressed button comes back through ParseGetButton and OnGotInput.
        /// </summary>
        public Boolean GetButton(int Timeout)
        {
            bool retVal = false;

            SagemMessage Message = new SagemMessage();
            Message.InitMessageStructure(SagemMessage.SagemCommands.GetButton, Timeout);
            retVal = SendCommand(Message);

            return retVal;
        }

        public Boolean SetDefaultLanguage(string Language)
        {
            bool retVal = false;

            SagemMessage Message = new SagemMessage();
            Message.InitMessageStructure(SagemMessage.SagemCommands.SetDefaultLanguage, Language);
            retVal = SendCommand(Message);

            return retVal;
        }
        #endregion

        #region General sagem actions
        /// <summary>
        /// Queues a command that needs no arguments. The result says whether it was queued, not
        /// whether the terminal received it.
        /// </summary>
        private bool InitAndSendSagemCommand(SagemMessage.SagemCommands Cmd)
        {
            bool retVal = false;
            
            SagemMessage Message = new SagemMessage();
            Message.InitMessageStructure(Cmd);
            retVal = SendCommand(Message);

            return retVal;
        }

        /// <summary>
        /// Wraps the host's HTTP reply in a Framed_HTTP_Request message. ParseReply calls it once
        /// the forwarded request has finished.
        /// </summary>
        public Boolean SendFramedHttpResponse(byte[] httpResponse)
        {
            bool retVal = false;

            SagemMessage Message = new SagemMessage();
            Message.InitMessageStructure(SagemMessage.SagemCommands.Framed_HTTP_Request, httpResponse);
            retVal = SendCommand(Message);

            return retVal;
        }

        /// <summary>
        /// Uses the same command type with a true argument for the keep-alive form.
        /// FramedHttpRequestKeepAliveFn queues it every 5 s; a keep-alive identical to one still
        /// waiting is skipped as a duplicate.
        /// </summary>
        public Boolean SendFramedHttpResponseKeepAlive()
        {
            bool retVal = false;

            SagemMessage Message = new SagemMessage();
            Message.InitMessageStructure(SagemMessage.SagemCommands.Framed_HTTP_Request, true);
            retVal = SendCommand(Message);

            return retVal;
        }
        #endregion

        /// <summary>
        /// Clears only the PAN and currency. Receipts and failure codes stay until the next
        /// transaction is started.
        /// </summary>
        public void ClearTransactionData()
        {
            m_PAN = "";
            m_LastTransactionCurrency = "";
        }
        #endregion
    }
}
