/*
 * Keeps the terminal's parameter files and the settings parsed from them, fetching each file from
 * a download server or falling back to the copy already in the data storage. InitConfiguration
 * drives the full cycle: CheckParameterDates marks which files need refreshing, LoadParameter
 * requests each file and leaves its bytes in the matching ParameterEntry of configTHash, and
 * ParseConfigFile turns the terminal configuration into the configData tag list plus the agreement
 * and server lists. The AID, BIN, public key, hotcard and translation loaders then consume those
 * bytes into tables or storage scripts. Tag-backed properties read configData, so they return real
 * values only after a successful parse. Failure codes collect in m_FailureCodes, and other errors
 * go to the data storage.
 */
using System;
using System.Collections;
using System.Text;
using fi.zenleren.EMVLumoDevice;
using fi.zenleren.EMVLumoUtil;
using fi.zenleren.EMVLumoErrors;
using fi.zenleren.EMVLumoUtil.Storage;
using System.Data;

namespace fi.zenleren.EMVLumoCore
{
    /// <summary>
    /// Two constructors give two different shapes: the storage-only one prepares the seven main
    /// parameter entries and default EMV values for a later InitConfiguration call, while the
    /// three-argument one builds a single entry and fetches that file at once.
    /// </summary>
    public class Configuration
    {
        #region ERRORHANDLING

        /// <summary>
        /// Reports an error under a fixed message taken from StringResolver, passing the given
        /// texts through as stack trace and display message.
        /// </summary>
        private void ReceiveError(String stacktrace, String dispmessage)
        {
            ReceiveError(StringResolver.Get(1586959483), stacktrace, dispmessage);
        }

        private void ReceiveError(String message, String stacktrace, String dispmessage)
        {
            // Without a storage the error cannot be logged, so it goes to the debugging helper
            // with the display message folded into its text.
            if (m_DataStorage != null)
            {
                m_DataStorage.ReceiveError(message, stacktrace, dispmessage);
            }
            else
            {
                Debugging.BreakHere(message, stacktrace, "No storage available. Trigger message: " + dispmessage);
            }
        }

        #endregion
        #region EVENT PUBLISHER

        #region STATUSUPDATEEVENT
        /// <summary>
        /// Raised only through OnStatusUpdateReceived; every call in this class passes status code
        /// 0 with a short text.
        /// </summary>
        public event StatusUpdateEventHandler StatusUpdateReceived;
        public delegate void StatusUpdateEventHandler(Int32 StatusCode, String StatusInfo);
        #endregion

        #endregion

        #region "PRIVATE VARIABLES"

        /// <summary>
        /// Target of every settings, parameter-store and error call; most members use it without a
        /// null check, so it must be set before InitConfiguration runs.
        /// </summary>
        DataStorage m_DataStorage;
        String m_Path = String.Empty;
	    /// <summary>
	    /// Keyed by EMVLumoParameterType, each value a ParameterEntry that carries one file's name,
	    /// status and the bytes last loaded for it.
	    /// </summary>
	    Hashtable configTHash;                                              //Contains configuration parameters
        SortedList m_AIDItems;                                              //Contains the AIDs
        SortedList m_PublicKeyItems;                                        //Contains the public keys
        SortedList m_BINItems;                                              //Contains the BINs
        DataTable m_BINTable = new DataTable("CARD_TABLE");                 //Contains the BINTable
        /// <summary>
        /// Keys are 0, 1, 2 and so on in the order ReceiveError(FailureCodes) records them; cleared
        /// at the start of each InitConfiguration.
        /// </summary>
        public  Hashtable m_FailureCodes = new Hashtable();                 //Contains the list of failure codes
        /// <summary>
        /// This and the server lists below are rebuilt by GetServerInfoItems during
        /// ParseConfigFile, keyed 0, 1, 2 in the order their tags appear in the configuration.
        /// </summary>
        SortedList serverInfoItemsAuthorization;
        SortedList serverInfoItemsBatch;
        SortedList serverInfoItemsDLF;
        SortedList serverInfoItemsDeviceConfig;
        SortedList agreementInfoItems;
        SortedList serverInfoItemsGetReport;
        SortedList serverInfoItemsLockBatches;
        SortedList serverInfoItemsCheckTransaction;
        /// <summary>
        /// Null until ParseConfigFile succeeds; afterwards maps tag names such as X904 to their
        /// text values.
        /// </summary>
        SortedList configData;                                              //Contains the parsed configuration tags

        /// <summary>
        /// Changed only by the final result check in InitConfiguration or through the Initialized
        /// property.
        /// </summary>
        Boolean m_Initialized = false;
        /// <summary>
        /// Loaded from storage by InitConfiguration when empty and saved there otherwise; it also
        /// forms the tail of GetConfigFilename, so changing it changes where parameter files and
        /// dates are stored.
        /// </summary>
        string m_DeviceSerialNumber;
        /// <summary>
        /// Filled together with m_CapkDate from the AQ01 header value by LoadInternalAIDTable.
        /// </summary>
        string m_AIDChecksum;
        string m_CapkDate;
        /// <summary>
        /// Characters 6 to 11 of the BIN file header line, set by LoadInternalBINTable.
        /// </summary>
        string m_CardAddProductCode;
        /// <summary>
        /// These EMV byte values are set only by CreateDefaultConfig, so they stay null after the
        /// three-argument constructor.
        /// </summary>
        Byte[] m_TerminalCapabilities = null;
        Byte[] m_AddTerminalCapabilities = null;
        Byte[] m_Default_TAC_Default;
        Byte[] m_Default_TAC_Denial;
        Byte[] m_Default_TAC_Online;
        Byte[] m_Default_DDOL = null;
        Byte[] m_Default_TDOL = null;
        /// <summary>
        /// Starts at 60 and is not reassigned anywhere in this class.
        /// </summary>
        int m_PINEntryTimeout = 60;
        /// <summary>
        /// When false, LoadParameter makes no network request at all and falls back to the stored
        /// copies.
        /// </summary>
        private Boolean m_OnlineAvailable = true;

        #endregion

        #region "PUBLIC ENUMERATIONS"
        /// <summary>
        /// Selected by the numeric value of configuration tag X951 through the BatchSendingMethod
        /// property.
        /// </summary>
        public enum BatchSendingMethods
        {
            Normal                  = 0,
            AfterEachTransaction    = 1,
            AfterEachAuth           = 2,
            SendingInterval         = 3
        }
        /// <summary>
        /// Used as the keys of configTHash; each value stands for one downloadable parameter file
        /// type.
        /// </summary>
        public enum EMVLumoParameterType
        {
            /// <summary>
            /// Konfigurointitiedosto
            /// </summary>
            TerminalConfiguration = 0,
            /// <summary>
            /// Applikaatiotunnisteet
            /// </summary>
            AID = 1,
            /// <summary>
            /// Korttialueosuuksien määrittelyt
            /// </summary>
            BIN = 2,
            /// <summary>
            /// Julkiset avaimet
            /// </summary>
            PublicKeys = 3,
            /// <summary>
            /// Varastettujen korttien lokin nollaustiedosto.
            /// </summary>
            HotcardList = 4,
            /// <summary>
            /// Kielitiedosto
            /// </summary>
            Translation = 5,
            /// <summary>
            /// Lumon oma kielitiedosto
            /// </summary>
            LumoTranslation = 6,
            /// <summary>
            /// Itoksen uuden firmwaren sisältävä tiedosto
            /// </summary>
            ItosFirmware = 7,
        }
        #endregion

        #region "CONSTRUCTORS & DESTRUCTOR"
        #region "RELEASE CONSTRUCTORS"
		/// <summary>
		/// Builds a one-file loader: only PT gets a ParameterEntry and the file is fetched
		/// immediately, so the tables and the tag-backed properties of this instance stay empty.
		/// </summary>
		public Configuration( ref DataStorage storage, EMVLumoParameterType PT, string DLFAddress )
		{
            m_DataStorage = storage;
            // The DLF list is created before LoadParameter runs because LoadParameter reads
            // ServerInfoItemsDLF for every file type other than the terminal configuration.
            configTHash = new Hashtable();
            serverInfoItemsDLF = new SortedList();

            // An empty address leaves the list empty, and LoadParameter then sends its request to
            // the address default.
            if( DLFAddress != string.Empty )
            {
                ServerInfo p = new ServerInfo();
                p.SetServer( DLFAddress );
                // Stored under key 0 because LoadParameter always takes the entry at index 0 as
                // its server.
                serverInfoItemsDLF.Add( 0, p );
            }
            AddConfigurationFileParameter( PT );

			// Read back from configTHash so the entry just added can be given its file name before
			// the fetch.
			ParameterEntry p1 = ( ParameterEntry ) configTHash[PT];
            if (PT == EMVLumoParameterType.LumoTranslation)
            {
                // Only the LumoTranslation entry is named here; any other type keeps whatever name
                // a new ParameterEntry starts with.
                p1.SetParameter(StringResolver.Get(1586959722));
            }

			//Load file from server
            LoadParameter(PT);

            // Runs even when the fetch failed; with no data Translation catches the resulting
            // exception, reports it and returns false.
            if( PT == EMVLumoParameterType.LumoTranslation )
                   Translation( PT );
		}

		/// <summary>
		/// Prepares all entries except LumoTranslation plus the default EMV values; nothing is
		/// fetched until InitConfiguration is called.
		/// </summary>
		public Configuration( ref DataStorage Storage )
		{
            m_DataStorage = Storage;
            CreateDefaultConfig();
		}

      
        #endregion

        #region "RAW DESTRUCTOR"
      
        /// <summary>
        /// Drops the references held by this instance and disposes the BIN DataTable.
        /// </summary>
        ~Configuration()
        {
            configData = null;
            configTHash = null;
            m_DataStorage = null;
            m_AIDItems = null;
            m_PublicKeyItems = null;
            m_BINItems = null;
            if (m_BINTable != null) { m_BINTable.Dispose(); } ;
            m_BINTable = null;
            serverInfoItemsAuthorization = null;
            serverInfoItemsBatch = null;
            serverInfoItemsDLF = null;
            serverInfoItemsDeviceConfig = null;
            agreementInfoItems = null;
        }
        #endregion

        #endregion

        #region PROPERTIES

        /// <summary>
        /// Sets the Configuration's data storage reference
        /// </summary>
        public DataStorage Storage
        {
            // Replaces the storage used by every later load, save and error report of this
            // instance.
            set { m_DataStorage = value; }
        }

        /// <summary>
        /// Gets and sets the data storage path.
        /// </summary>
        public string DataStoragePath
        {
            get { return m_Path; }
            set { m_Path = value; }
        }

        /// <summary>
        /// Gets AIDItems
        /// </summary>
        public SortedList AIDItems 
        {
            // Null until LoadInternalAIDTable runs; keys are the AID class values, so each class
            // appears at most once.
            get { return m_AIDItems; }
        }
        /// <summary>
        /// Gets the BIN items
        /// </summary>
        public SortedList BINItems
        {
            // Keyed by the zero-based position of each data line after the header; a line that
            // fails to parse leaves a gap in the keys.
            get { return m_BINItems; }
        }
        /// <summary>
        /// Gets the BINTable
        /// </summary>
        public DataTable BINTable
        {
            // LoadInternalBINTable replaces the table object each time, so a reference taken
            // before a reload still points at the old table.
            get { return m_BINTable; }
        }
        /// <summary>
        /// Gets the Public Key items
        /// </summary>
        public SortedList PublicKeyItems
        {
            // Keyed as KeyName-KeyIndex and rebuilt from scratch by each LoadPublicKeys call.
            get { return m_PublicKeyItems; }
        }
        /// <summary>
        /// Gets the Agreement info items
        /// </summary>
        public SortedList AgreementInfoItems
        {
            // Built from tags X780, X781 and onward during ParseConfigFile, and used by
            // LoadInternalAIDTable to filter AIDs.
            get { return agreementInfoItems; }
        }
        /// <summary>
        /// Gets the terminal fail reason list
        /// </summary>
        public Hashtable FailureReasonInfo
        {
            // Returns the live table, so codes recorded later also appear in a reference the
            // caller already holds.
            get { return m_FailureCodes; }
        }
        /// <summary>
        /// Gets the report server info items
        /// </summary>
        public SortedList ServerInfoItemsGetReport
        {
            // Built from configuration tags XC20, XC21 and onward.
            get { return serverInfoItemsGetReport; }
        }
        /// <summary>
        /// Gets the batch locking server info items
        /// </summary>
        public SortedList ServerInfoItemsLockBatches
        {
            // Built from configuration tags XC30, XC31 and onward.
            get { return serverInfoItemsLockBatches; }
        }
        /// <summary>
        /// Gets the transaction check server info items
        /// </summary>
        public SortedList ServerInfoItemsCheckTransaction
        {
            // Built from configuration tags XC10, XC11 and onward.
            get { return serverInfoItemsCheckTransaction; }
        }
        /// <summary>
        /// Gets the Authorisation NetPak DLF server info items
        /// </summary>
        public SortedList ServerInfoItemsAuthorization
        {
            // Built from configuration tags X700, X701 and onward.
            get { return serverInfoItemsAuthorization; }
        }
        /// <summary>
        /// Gets the Batch NetPak DLF server info items
        /// </summary>
        public SortedList ServerInfoItemsBatch
        {
            // Built from configuration tags X710, X711 and onward.
            get { return serverInfoItemsBatch; }
        }
        /// <summary>
        /// Gets the DLF server info items
        /// </summary>
        public SortedList ServerInfoItemsDLF
        {
            // Holds the constructor's address at key 0 until GetServerInfoItems replaces the list
            // with servers from tags X7130 onward.
            get { return serverInfoItemsDLF; }
        }
        public SortedList ServerInfoItemsDeviceConfig
        {
            // Built from configuration tags XC00, XC01 and onward.
            get { return serverInfoItemsDeviceConfig; }
        }
        /// <summary>
        /// Gets the BatchSendingMethod setting
        /// </summary>
        public BatchSendingMethods BatchSendingMethod
        {
            get
            {
            	try
            	{
            		// X951 is converted to Int16 and cast with no range check, so 1 gives
            		// AfterEachTransaction while a value such as 7 gives an undefined enum value;
            		// empty text, non-numeric text or an absent tag throws and falls back to
            		// Normal.
            		return ( BatchSendingMethods ) (Convert.ToInt16( GetConfigurationTagValue( "X951" ) ));
            	}
            	catch( Exception )
            	{
            		return BatchSendingMethods.Normal;
            	}
            }
        }

        /// <summary>
        /// Gets the value of the force online acceptance setting
        /// </summary>
        public Boolean AllowForcedAcceptance
        {
            get
            {
                try
                {
                    // Only the exact text 0 disables this; an empty value from an unparsed
                    // configuration reads as allowed, and an absent tag throws and is also treated
                    // as allowed.
                    String olvalue = GetConfigurationTagValue("Z203");

                    if (olvalue.Equals("0"))
                        return false;
                    else
                        return true;
                }
                catch (Exception)
                {
                    //"1" is yes. "0" is no.
                    return true;
                }
            }
        }
        /// <summary>
        /// Gets the value of this terminals support for Voice Referral
        /// when online approval is unavailable
        /// </summary>
        public Boolean AllowVoiceReferralOnChipWhenNetworkError
        {
            get
            {
                try
                {
                    // Only 0 gives false here, and an absent tag throws and gives false too;
                    // before the configuration is parsed the value is empty and therefore reads as
                    // true.
                    String olvalue = GetConfigurationTagValue("Z201");

                    if (olvalue.Equals("0"))
                        return false;
                    else
                        return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// Gets the value of this terminal being the master device
        /// </summary>
        public Boolean MasterTerminal
        {
            get
            {
                try
                {
                    // Same rule as the voice referral setting: 0 or an absent tag gives false, any
                    // other text including the empty value before parsing gives true.
                    String mastervalue = GetConfigurationTagValue("Z000");

                    if (mastervalue.Equals("0"))
                        return false;
                    else
                        return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// Returns whether the Configuration instance has completed initialization
        /// </summary>
        public Boolean Initialized
        {
            get { return m_Initialized; }
            set { m_Initialized = value; }
        }
        /// <summary>
        /// Gets and sets the value of m_DeviceSerialNumber
        /// </summary>
        public String DeviceSerialNumber
        {
            // Setting this before InitConfiguration makes that call save the value to storage
            // instead of loading it.
            get { return m_DeviceSerialNumber; }
            set { m_DeviceSerialNumber = value; }
        }
        /// <summary>
        /// Gets the terminals capabilities (TAG 9F33)
        /// </summary>
        public Byte[] TerminalCapabilities
        {
            // The capability and default arrays below hand out the arrays themselves, so a caller
            // that writes into them changes this instance's values.
            get { return m_TerminalCapabilities; }
        }
        /// <summary>
        /// Gets the additional terminal capabilities (TAG 9F40)
        /// </summary>
        public Byte[] AddTerminalCapabilities
        {
            get { return m_AddTerminalCapabilities; }
        }
        /// <summary>
        /// Gets the Default TAC
        /// </summary>
        public Byte[] Default_TAC_Default
        {
            get { return m_Default_TAC_Default; }
        }
        /// <summary>
        /// Gets the Default TAC Denial
        /// </summary>
        public Byte[] Default_TAC_Denial
        {
            get { return m_Default_TAC_Denial; }
        }
        /// <summary>
        /// Gets the Default TAC online
        /// </summary>
        public Byte[] Default_TAC_Online
        {
            get { return m_Default_TAC_Online; }
        }
        /// <summary>
        /// Gets the Default DDOL
        /// </summary>
        public Byte[] Default_DDOL
        {
            get { return m_Default_DDOL; }
        }
        /// <summary>
        /// Gets the Default TDOL
        /// </summary>
        public Byte[] Default_TDOL
        {
            get { return m_Default_TDOL; }
        }
        /// <summary>
        /// Gets the EMV Terminal ID for EMV processing
        /// </summary>
        public String EMVTerminalID
        {
            // Joins EMVLUMO, the last two characters of MerchantID and the last three of POS_ID;
            // merchant 123456 with POS 7 gives EMVLUMO56007. A MerchantID shorter than two
            // characters makes Substring throw.
            get { return "EMVLUMO" + MerchantID.Substring(MerchantID.Length - 2) + POS_ID.Substring(POS_ID.Length - 3, 3); }
        }
        /// <summary>
        /// Gets the POS_ID
        /// </summary>
        public String POS_ID
        {
            // Left-pads with zeros to three characters, so 7 becomes 007 while longer values pass
            // through unchanged.
            get { return (GetConfigurationTagValue("X907")).PadLeft(3, '0'); }
        }
        /// <summary>
        /// Gets the MerchantID
        /// </summary>
        public String MerchantID
        {
            // Like every tag-backed property, returns an empty string before parsing and throws
            // NullReferenceException when the tag is absent afterwards.
            get { return GetConfigurationTagValue("X904"); }
        }
        /// <summary>
        /// Gets the MerchantName
        /// </summary>
        public String MerchantName
        {
            get
            {
                return GetConfigurationTagValue("B101");
            }
        }
        /// <summary>
        /// Gets the MerchantAddress
        /// </summary>
        public String MerchantAddress
        {
            get
            {
                return GetConfigurationTagValue("B102");
            }
        }
        /// <summary>
        /// Gets the MerchantCity
        /// </summary>
        public String MerchantCity
        {
            get
            {
                return GetConfigurationTagValue("B103");
            }
        }
        /// <summary>
        /// Gets the MerchantPhone
        /// </summary>
        public String MerchantPhone
        {
            get
            {
                return GetConfigurationTagValue("B104");
            }
        }
        /// <summary>
        /// Gets the MerchantBankID
        /// </summary>
        public String MerchantBankID
        {
            get
            {
                // The tag name is produced by StringResolver rather than written as a literal.
                return GetConfigurationTagValue(StringResolver.Get(1586959564));
            }
        }
        /// <summary>
        /// Gets the MerchantPostalCode
        /// </summary>
        public String MerchantPostalCode
        {
            get
            {
                return GetConfigurationTagValue(StringResolver.Get(1586959553));
            }
        }
        /// <summary>
        /// Gets the MerchantCategoryCode
        /// </summary>
        public String MerchantCategoryCode
        {
            get
            {
                return GetConfigurationTagValue(StringResolver.Get(1586959542));
            }
        }
        /// <summary>
        /// Gets the Default Language
        /// </summary>
        public String DefaultLanguage
        {
            get { return GetConfigurationTagValue("Z615"); }
        }
        /// <summary>
        /// Gets the Supported languages
        /// </summary>
        public String SupportedLanguages
        {
            // Expected as consecutive two-character codes, which SupportedLanguagesList splits
            // apart.
            get { return GetConfigurationTagValue("Z616"); }
        }
        /// <summary>
        /// Gets the Supported languages
        /// </summary>
        public SortedList SupportedLanguagesList
        {
            // A new list is built on every read.
            get { return GetSupportedLanguagesList(); }
        }
        /// <summary>
        /// Gets the PIN entry timeout
        /// </summary>
        public Int32 PINEntryTimeout
        {
            get { return m_PINEntryTimeout; }
        }
        /// <summary>
        /// Gets the send interval
        /// </summary>
        public Int32 SendIntervalMinutes
        {
            // Fixed at 30 minutes regardless of the configuration.
            get { return 30; }
        }
        /// <summary>
        /// Gets and stes the OnlineAvailable-parameter
        /// </summary>
        public Boolean OnlineAvailable
        {
            get { return m_OnlineAvailable; }
            set { m_OnlineAvailable = value;}
        }
        #endregion

        #region FUNCTIONS
        /// <summary>
        /// Loads the serial number from data storage
        /// </summary>
        private void LoadDeviceSerialNumber()
        {
            // A missing setting records SERIAL_NBR_ERROR; the field then keeps whatever
            // GetSettingString left in it.
            if (m_DataStorage.GetSettingString("GENERALSECTION_DEVICESERIALNUMBER", ref m_DeviceSerialNumber) == false)
                ReceiveError(Terminal.FailureCodes.SERIAL_NBR_ERROR);
        }
        /// <summary>
        /// Saves the serial number to data storage
        /// </summary>
        private void SaveDeviceSerialNumber()
        {
            // Persists a serial set through DeviceSerialNumber so that a later run with an empty
            // field can load it back.
            m_DataStorage.SaveSettingString("GENERALSECTION_DEVICESERIALNUMBER", m_DeviceSerialNumber);
        }

        protected virtual void OnStatusUpdateReceived(Int32 StatusCode, string StatusInfo)
        {
            // Null when there are no subscribers; the check keeps the raise from throwing.
            if (StatusUpdateReceived != null)
            {
                StatusUpdateReceived(StatusCode, StatusInfo);
            }
        }

        /// <summary>
        /// Updates and loads the configuration, AID, BIN, public key, hotcard,
        /// translation and firmware parameter files.
        /// </summary>
        /// <returns>Sum of the codes of the successfully processed files</returns>
        public Int32 InitConfiguration(Boolean ForcedUpdate)
        {
            // Score built from separate values: 2 configuration parsed, 4 AID, 8 BIN, 16 public
            // keys, 32 hotcards, 64 translation; the firmware file adds nothing here.
            Int32 retCode = 0;
            // Counts files that LoadParameter reports as available; each call adds at most 1, so 7
            // means the configuration and all six dependent files.
            Int32 result = 0;

            OnStatusUpdateReceived(0, "Updating configuration parameters.");

            // Cleared first so the failure list describes only this run.
            m_FailureCodes.Clear();

            // A forced update skips the date check, so each entry keeps its previous status, and
            // LoadParameter still treats OK or FILE_OK entries as current without a request.
            if (!ForcedUpdate)
            {
                CheckParameterDates();
            }

            // An empty serial is loaded from storage; a serial set beforehand is saved instead, so
            // GetConfigFilename below uses the right name either way.
            if (m_DeviceSerialNumber == null || m_DeviceSerialNumber == string.Empty)
            {
                LoadDeviceSerialNumber();
            }
            else
            {
                SaveDeviceSerialNumber();
            }

            // The configuration has to come first: its parse supplies the file names and the DLF
            // server used by every other load.
            result = LoadParameter(EMVLumoParameterType.TerminalConfiguration);

            // The other files are fetched only when the configuration is available and parses;
            // otherwise result stays at most 1 and none of the tables are built.
            if (result > 0 && ParseConfigFile())
            {
                retCode += 2;
                // Names the dependent entries from the freshly parsed configuration before they
                // are fetched.
                SetItosConfigParameters();

                //load the files from storage.
                result += LoadParameter(EMVLumoParameterType.AID);
            
                result += LoadParameter(EMVLumoParameterType.BIN);
                result += LoadParameter(EMVLumoParameterType.PublicKeys);
                result += LoadParameter(EMVLumoParameterType.HotcardList);
                result += LoadParameter(EMVLumoParameterType.Translation);
                result += LoadParameter(EMVLumoParameterType.ItosFirmware);
            }
            // All seven loads must report success before any file is parsed. LoadInternalAIDTable
            // and LoadInternalBINTable rethrow their exceptions, so a malformed AID or BIN file
            // escapes this method.
            if (result == 7)
            {
                if (LoadInternalAIDTable())
                {
                    retCode += 4;
                }
                if (LoadInternalBINTable())
                {
                    retCode += 8;
                }
                if (LoadPublicKeys())
                {
                    retCode += 16;
                }
                if (LoadHotcards())
                {
                    retCode += 32;
                }
                if (Translation(EMVLumoParameterType.Translation))
                {
                    retCode += 64;
                }
                //Lumotranslation is processed in constructor..
            }
            // Configuration, AID, BIN and public keys are required while hotcards and translation
            // are optional, so 30, 62, 94 and 126 all count as initialized; a failed hotcard load
            // with everything else fine gives 2+4+8+16+64 = 94.
            switch (retCode)
            {
                //config, aid, bin, pubkeys = 30
                case (2 + 4 + 8 + 16):
                //config, aid, bin, pubkeys, hotcards = 62
                case (2 + 4 + 8 + 16 + 32):
                //config, aid, bin, pubkeys, translation = 94
                case (2 + 4 + 8 + 16 + 64):
                //config, aid, bin, pubkeys, hotcards, translation = 126
                case (2 + 4 + 8 + 16 + 32 + 64):
                    m_Initialized = true;
                    break;
                default:
                    m_Initialized = false;
                    break;
            }
            // Returned even when initialization failed, so a caller can see which stages passed.
            return retCode;
        }

        #region "STORAGE and FILENAME-FUNCTIONS"
        /// <summary>
        /// This function checks the last update date of each parameter file and
        /// sets its parameter status: "DOTHIS" if never updated, "INVALID" if older
        /// than two days, "DUMMY" if not updated today and otherwise "OK".
        /// </summary>
        private void CheckParameterDates()
        {
            // Covers every entry present, so after the three-argument constructor it checks only
            // that one file.
            foreach (DictionaryEntry de in configTHash)
            {
                ParameterEntry debs = (ParameterEntry) de.Value;
                string parName = debs.MasterFileName;
                // The stored name leaves out a lowercase .ldt extension; LoadParameter and both
                // SetParameterUpdate methods trim the same way, so the names always match.
                if (debs.MasterFileName.EndsWith(".ldt"))
                {
                    parName = debs.MasterFileName.Substring(0, debs.MasterFileName.Length - 4);
                }

                // Dates are kept per configuration file name, which embeds the device serial
                // number.
                DateTime updateDate = m_DataStorage.GetParameterStoreParamDate(GetConfigFilename(), parName);
                TimeSpan datedif = DateTime.Now - updateDate;
                
                // MinValue means no date was stored, so the file has never been fetched and must
                // be requested.
                if (updateDate == DateTime.MinValue)
                {
                    debs.SetParameterStatus(ParameterEntry.ParameterStatus.DOTHIS);
                }
                else if (datedif.Days > 2)
                {
                    // Days counts whole days, so an update 2 days and 23 hours ago is not yet
                    // INVALID while one 3 days ago is.
                    debs.SetParameterStatus(ParameterEntry.ParameterStatus.INVALID);
                }
                else if (updateDate.Date != DateTime.Now.Date)
                {
                    // An update on an earlier calendar day inside that range, such as yesterday
                    // evening, is DUMMY; LoadParameter requests a new copy for DUMMY, INVALID and
                    // DOTHIS alike.
                    debs.SetParameterStatus(ParameterEntry.ParameterStatus.DUMMY);
                }
                else
                {
                    // Only a file updated today skips the download in LoadParameter.
                    debs.SetParameterStatus(ParameterEntry.ParameterStatus.OK);
                }
            }
        }
        #endregion

        private SortedList GetSupportedLanguagesList()
        {
            SortedList returnList = new SortedList();

            // Splits Z616 into two-character codes keyed 0, 1, 2; FISVEN gives FI, SV and EN, and
            // an odd trailing character is dropped. The property is re-read on each pass.
            for (int i = 0; i < (SupportedLanguages.Length / 2); i++)
            {
                returnList.Add(i, SupportedLanguages.Substring(i * 2, 2));
            }

            return returnList;
        }

        #region TERMINAL CONFIGURATION

        /// <summary>
        /// Gets terminal configuration value by tag
        /// </summary>
        public String GetConfigurationTagValue(String Tag)
        {
            String returnValue = string.Empty;

            // Before parsing the result is empty; after parsing an absent tag makes the SortedList
            // indexer return null, and ToString throws NullReferenceException, which the agreement
            // and server loops use as their stop signal.
            if (configData != null)
                returnValue = configData[Tag].ToString();

            return returnValue;
        }
        #endregion

        #region CONFIGURATION FILE HANDLING

        /// <summary>
        /// Parses the contents of the configuration file into the
        /// configuration data collection.
        /// </summary>
        /// <returns>False if not successful</returns>
        private Boolean ParseConfigFile()
        {
            Boolean _returnState = false;
            try
            {
                // Reads whatever LoadParameter left in the configuration entry, either a fresh
                // download or the stored copy.
                ParameterEntry debs = (ParameterEntry)configTHash[EMVLumoParameterType.TerminalConfiguration];
                Int32 contetnSize = debs.ParamData.Length;
                // Decoded as UTF-7, the same encoding Translation uses.
                string _configData = Encoding.UTF7.GetString(debs.ParamData, 0, contetnSize);

                // Replaces any earlier tag list; the agreement and server list builders below read
                // from it, so they must run after this.
                configData = CommonFunctions.TLVTags(_configData, string.Empty, 2, 4);

                //Get agreement and server information from configuration
                GetAgreementInfoItems();
                GetServerInfoItems();

                _returnState = true;
            }
            catch (Exception ex)
            {
                // Any failure, including absent data, reports the exception text and records
                // CONFIG_INVALID_OR_NOT_FOUND before returning false.
                ReceiveError(StringResolver.Get(1586959648), ex.Message);
                ReceiveError(Terminal.FailureCodes.CONFIG_INVALID_OR_NOT_FOUND);
            }
            return _returnState;
        }

        private void GetAgreementInfoItems() 
        {
            // Reads X780, X781 and onward in order and stops at the first tag that is absent or
            // fails to parse, so a gap ends the list; keys run 0, 1, 2.
            agreementInfoItems = new SortedList();
            int idIndex = 0;
            while (true)
            {
                AgreementInfo agreementInfo = new AgreementInfo();
                try
                {
                    // The index is appended as text, so index 10 reads tag X7810.
                    Boolean parseTrue = agreementInfo.ParseAgreementString(GetConfigurationTagValue("X78" + idIndex));
                    if (parseTrue)
                    {
                        agreementInfoItems.Add(idIndex, agreementInfo);
                        idIndex++;
                    }
                    else
                        break;
                    agreementInfo = null;
                }
                catch (NullReferenceException)
                {
                    break;
                }
            }
        }

        private void GetServerInfoItems() 
        {
            // Each block below follows the same pattern as GetAgreementInfoItems with its own tag
            // prefix: X70 authorization, X71 batch, X713 DLF, XC0 device configuration, XC1
            // transaction check, XC2 reports and XC3 batch locking.
            serverInfoItemsAuthorization = new SortedList();
            int idIndex = 0;
            while (true)
            {
                ServerInfo netPakDLFParams = new ServerInfo();
                try
                {
                    Boolean parseTrue = netPakDLFParams.ParseServerString(GetConfigurationTagValue("X70" + idIndex));
                    if (parseTrue)
                    {
                        serverInfoItemsAuthorization.Add(idIndex, netPakDLFParams);
                        idIndex++;
                    }
                    else
                        break;
                    netPakDLFParams = null;
                }
                catch (NullReferenceException)
                {
                    break;
                }
            }

            // Batch tags are X710, X711 and onward; index 3 reads X713, which is a different tag
            // from the X7130 used by the DLF list.
            serverInfoItemsBatch = new SortedList();
             idIndex = 0;
            while (true)
            {
                ServerInfo netPakDLFParams = new ServerInfo();
                try
                {
                    Boolean parseTrue = netPakDLFParams.ParseServerString(GetConfigurationTagValue("X71" + idIndex));
                    if (parseTrue)
                    {
                        serverInfoItemsBatch.Add(idIndex, netPakDLFParams);
                        idIndex++;
                    }
                    else
                        break;
                    netPakDLFParams = null;
                }
                catch (NullReferenceException)
                {
                    break;
                }
            }

            // Replacing this list drops any address given to the three-argument constructor; later
            // downloads in LoadParameter go to the server from tag X7130.
            serverInfoItemsDLF = new SortedList();
            idIndex = 0;
            while (true)
            {
                ServerInfo netPakDLFParams = new ServerInfo();
                try
                {
                    Boolean parseTrue = netPakDLFParams.ParseServerString(GetConfigurationTagValue("X713" + idIndex));
                    if (parseTrue)
                    {
                        serverInfoItemsDLF.Add(idIndex, netPakDLFParams);
                        idIndex++;
                    }
                    else
                        break;
                    netPakDLFParams = null;
                }
                catch (NullReferenceException)
                {
                    break;
                }
            }

            // Device configuration servers come from XC00 onward.
            serverInfoItemsDeviceConfig = new SortedList();
            idIndex = 0;
            while (true)
            {
                ServerInfo netPakDLFParams = new ServerInfo();
                try
                {
                    Boolean parseTrue = netPakDLFParams.ParseServerString(GetConfigurationTagValue("XC0" + idIndex));
                    if (parseTrue)
                    {
                        serverInfoItemsDeviceConfig.Add(idIndex, netPakDLFParams);
                        idIndex++;
                    }
                    else
                        break;
                    netPakDLFParams = null;
                }
                catch (NullReferenceException)
                {
                    break;
                }
            }

            // Transaction check servers come from XC10 onward.
            serverInfoItemsCheckTransaction = new SortedList();
            idIndex = 0;
            while (true)
            {
                ServerInfo netPakDLFParams = new ServerInfo();
                try
                {
                    Boolean parseTrue = netPakDLFParams.ParseServerString(GetConfigurationTagValue("XC1" + idIndex));
                    if (parseTrue)
                    {
                        serverInfoItemsCheckTransaction.Add(idIndex, netPakDLFParams);
                        idIndex++;
                    }
                    else
                        break;
                    netPakDLFParams = null;
                }
                catch (NullReferenceException)
                {
                    break;
                }
            }

            // Report servers come from XC20 onward.
            serverInfoItemsGetReport = new SortedList();
            idIndex = 0;
            while (true)
            {
                ServerInfo netPakDLFParams = new ServerInfo();
                try
                {
                    Boolean parseTrue = netPakDLFParams.ParseServerString(GetConfigurationTagValue("XC2" + idIndex));
                    if (parseTrue)
                    {
                        serverInfoItemsGetReport.Add(idIndex, netPakDLFParams);
                        idIndex++;
                    }
                    else
                        break;
                    netPakDLFParams = null;
                }
                catch (NullReferenceException)
                {
                    break;
                }
            }

            // Batch locking servers come from XC30 onward.
            serverInfoItemsLockBatches = new SortedList();
            idIndex = 0;
            while (true)
            {
                ServerInfo netPakDLFParams = new ServerInfo();
                try
                {
                    Boolean parseTrue = netPakDLFParams.ParseServerString(GetConfigurationTagValue("XC3" + idIndex));
                    if (parseTrue)
                    {
                        serverInfoItemsLockBatches.Add(idIndex, netPakDLFParams);
                        idIndex++;
                    }
                    else
                        break;
                    netPakDLFParams = null;
                }
                catch (NullReferenceException)
                {
                    break;
                }
            }
        }
        #endregion

        /// <summary>
        /// Reads the hotcard list
        /// </summary>
        /// <returns>True if reading was succesful</returns>
        private Boolean LoadHotcards()
        {
            Boolean _returnState = false;
            try
            {
                string hotcardContent;
                // Consumes the hotcard bytes: ParamData is cleared after decoding, so a second
                // call fails until LoadParameter refills it.
                ParameterEntry debs = (ParameterEntry)configTHash[EMVLumoParameterType.HotcardList];

                Int32 contetnSize = debs.ParamData.Length;
                hotcardContent = System.Text.Encoding.Default.GetString(debs.ParamData, 0, contetnSize);
                debs.ParamData = null;

                    // Carriage returns are removed first so that a plain LF split handles both
                    // CRLF and LF files.
                    if (CommonFunctions.StringContains(hotcardContent, "\x0D"))
                    {
                        hotcardContent = hotcardContent.Replace("\x0D", String.Empty);
                    }

                    // A file ending in a newline gives an empty last element, which is passed to
                    // storage with the rest.
                    string[] lines = hotcardContent.Split(((char)10));
                    hotcardContent = null;

                    //Stores the hotcards into the data storage.
                    m_DataStorage.SaveHotcardRows(lines);
                    lines = null;

                    _returnState = true;
            }
            catch (Exception)
            {
                // Any failure, including absent data, only yields false; no failure code is
                // recorded here.
                _returnState = false;
            }
            return _returnState;
        }

        private Boolean LoadPublicKeys()
        {
            Boolean _returnState = false;
            try
            {
                // Recreated first, so a failure part way through leaves only the keys read up to
                // that point.
                m_PublicKeyItems = new SortedList();

                System.Text.ASCIIEncoding e1 = new System.Text.ASCIIEncoding();
                ParameterEntry debs = (ParameterEntry)configTHash[EMVLumoParameterType.PublicKeys];

                Int32 contetnSize = debs.ParamData.Length;
                string _pkeyData = e1.GetString(debs.ParamData, 0, contetnSize);
                // Like the hotcard loader, this clears the entry's bytes, so a repeat call needs a
                // new LoadParameter.
                debs.ParamData = null;

                    // Each line becomes a tag-to-value list; keys are stored only from PX30
                    // fields.
                    string[] stringParts = CommonFunctions.StringSplit(_pkeyData, '\n', '\r');
                    string tempVar15 = string.Empty;
                
                    Int32 lineCount = 0;

                    foreach (string line in stringParts)
                    {
                        lineCount++;

                        SortedList tagData = CommonFunctions.PresentFieldValues(line);
                        foreach (DictionaryEntry tlvData in tagData)
                        {
                            switch (tlvData.Key.ToString())
                            {
                                case "PX01":
                                    //Version ID; currently not necessary
                                    tlvData.Value.ToString();
                                    break;
                                case "PX02":
                                    //EntryCount; currently not needed for anything
                                    tlvData.Value.ToString();
                                    break;
                                case "PX10":
                                    //PXChecksum
                                    tempVar15 = tlvData.Value.ToString();

                                    // The value extracted under tag 80 must be at least 46
                                    // characters long, 34 for the checksum and 12 for the
                                    // timestamp; a shorter value makes Substring throw and fails
                                    // the whole load.
                                    string finalChecksumValue = CommonFunctions.BerTLVTag("80", tempVar15);
                                    string finalLeft = finalChecksumValue.Substring(0, 34); //Checksum
                                    CommonFunctions.HexCharToString(finalLeft);
                                    finalLeft = finalChecksumValue.Substring(34, 12); //Timestamp
                                    CommonFunctions.HexCharToString(finalLeft);
                                    break;
                                case "PX15":
                                    if (Convert.ToInt32(tlvData.Value) == lineCount - 2)
                                        continue;
                                    break;
                                case "PX30":
                                    PublicKeyInfo newPublicKey = new PublicKeyInfo();

                                    newPublicKey.SetKeyString(tlvData.Value.ToString());
                                    // Keys that fail to parse are skipped; a repeated
                                    // KeyName-KeyIndex pair makes Add throw and the load return
                                    // false.
                                    if (newPublicKey.ParseKeyString())
                                    {
                                        m_PublicKeyItems.Add(newPublicKey.KeyName + "-" + newPublicKey.KeyIndex, newPublicKey);
                                    }
                                    break;
                            }
                        }
                    }
                    _returnState = true;
            }
            catch (Exception)
            {
                _returnState = false;
            }
            return _returnState;
        }

        private Boolean LoadInternalBINTable()
        {
            Boolean _returnState = false;
            // Runs outside the try, so the table is emptied even when the load then fails.
            NewDataTable(); //Reinitializes the table
            try
            {
                m_BINItems = new SortedList();

                ParameterEntry debs = (ParameterEntry)configTHash[EMVLumoParameterType.BIN];
                
                // ParamData is left in place here, unlike the AID, public key, hotcard and
                // translation loaders.
                Int32 contetnSize = debs.ParamData.Length;
                string _binData = System.Text.Encoding.Default.GetString(debs.ParamData, 0, contetnSize);
                
                string[] stringParts = CommonFunctions.StringSplit(_binData, '\n', '\r');
                Int32 count = 0;
                // Header line: characters 0 to 5 hold the entry count and 6 to 11 the card product
                // code.
                string stringHelper = stringParts[0]; // Contains BIN header

                Int32 binCount = Convert.ToInt32(stringHelper.Substring(0, 6));
                m_CardAddProductCode = stringHelper.Substring(6, 6);

                // Rows are built only when the header count equals the number of lines after the
                // header, for example 000003 with four lines in total; otherwise the table stays
                // empty and the method still returns true.
                if (binCount == stringParts.Length - 1)
                {
                    foreach (string line in stringParts)
                    {
                        count += 1;
                        // count is 1 on the header line, so data lines get index count - 2,
                        // starting at 0.
                        if (line != string.Empty && count != 1)
                        {
                            Agreement newBINItem = new Agreement();
                            newBINItem.SetBINDataString(line);
                            if (newBINItem.ParseBINDataString())
                            {
                                m_BINItems.Add((count - 2), newBINItem);
                                //Put stuff to bintable
                                DataRow NewRow = m_BINTable.NewRow();

                                NewRow["Index"] = (count - 2);
                                NewRow["CARD_NAME"] = newBINItem.GetCardName();
                                NewRow["CARD_BRAND"] = newBINItem.GetCardBrand();
                                NewRow["CARD_TYPE"] = newBINItem.GetCardType();
                                NewRow["CARD_LEVEL"] = newBINItem.GetCardLevel();
                                NewRow["CARD_ISSUER"] = newBINItem.GetCardIssuer();
                                NewRow["EMPTY_36_39"] = newBINItem.GetEmpty36_39();
                                NewRow["EMPTY_34_35"] = newBINItem.GetEmpty34_35();
                                NewRow["CPS_CARD"] = newBINItem.GetCPSCard();
                                NewRow["BOTH_BILLING_RATES"] = newBINItem.GetBothBillingRates();
                                NewRow["RETRACT"] = newBINItem.GetRetract();
                                NewRow["FOREX"] = newBINItem.GetForex();
                                NewRow["FLEET_CARD"] = newBINItem.GetFleetCard();
                                NewRow["FLUFF"] = newBINItem.GetFluff();
                                NewRow["MONEY_TRANSFERRABLE"] = newBINItem.IsMoneyTransferrable();

                                m_BINTable.Rows.Add(NewRow);
                            }
                        }
                    }
                    // Marks the new rows as unchanged, so the table starts with no pending edits.
                    m_BINTable.AcceptChanges();
                }
                _returnState = true;
            }
            catch (Exception)
            {
                _returnState = false;
                // Rethrows after setting the flag, so the caller gets the exception rather than a
                // false result.
                throw;
            }
            return _returnState;
        }

        private void NewDataTable()
        {
            // Column names must match those LoadInternalBINTable writes; Index holds Int32 and
            // every other column holds strings.
            m_BINTable = null;
            m_BINTable = new DataTable("CARD_TABLE");
            m_BINTable.Columns.Add("Index", System.Type.GetType("System.Int32"));
            m_BINTable.Columns.Add("CARD_NAME", System.Type.GetType("System.String"));
            m_BINTable.Columns.Add("CARD_BRAND", System.Type.GetType("System.String"));
            m_BINTable.Columns.Add("CARD_TYPE", System.Type.GetType("System.String"));
            m_BINTable.Columns.Add("CARD_LEVEL", System.Type.GetType("System.String"));
            m_BINTable.Columns.Add("CARD_ISSUER", System.Type.GetType("System.String"));
            m_BINTable.Columns.Add("EMPTY_36_39", System.Type.GetType("System.String"));
            m_BINTable.Columns.Add("EMPTY_34_35", System.Type.GetType("System.String"));
            m_BINTable.Columns.Add("CPS_CARD", System.Type.GetType("System.String"));
            m_BINTable.Columns.Add("BOTH_BILLING_RATES", System.Type.GetType("System.String"));
            m_BINTable.Columns.Add("RETRACT", System.Type.GetType("System.String"));
            m_BINTable.Columns.Add("FOREX", System.Type.GetType("System.String"));
            m_BINTable.Columns.Add("FLEET_CARD", System.Type.GetType("System.String"));
            m_BINTable.Columns.Add("FLUFF", System.Type.GetType("System.String"));
            m_BINTable.Columns.Add("MONEY_TRANSFERRABLE", System.Type.GetType("System.String"));
        }

        /// <summary>
        /// Runs a translation file as a storage script: the bytes are decoded as UTF-7, split into
        /// lines and passed to RunScript, and the entry's data is cleared. Serves both the
        /// Translation and the LumoTranslation entries.
        /// </summary>
        private Boolean Translation(EMVLumoParameterType tag)
        {
            Boolean state = false;

            try
            {
                UTF7Encoding e1 = new System.Text.UTF7Encoding();
                ParameterEntry debs = (ParameterEntry)configTHash[tag];

                Int32 contetnSize = debs.ParamData.Length;
                string contents = e1.GetString(debs.ParamData, 0, contetnSize);
                debs.ParamData = null;

                string[] parts = CommonFunctions.StringSplit(contents, '\n', '\r');
                m_DataStorage.RunScript(parts);

                state = true;
            }
            catch (Exception error)
            {
                // A missing file or a failing script is reported through storage with a
                // StringResolver message and gives false.
                ReceiveError(StringResolver.Get(1586960349), error.Message);
                state = false;
            }
            return state;
        }

        private Boolean LoadInternalAIDTable()
        {
            Boolean _returnState = false;
            try
            {
                m_AIDItems = new SortedList();

                System.Text.ASCIIEncoding e1 = new System.Text.ASCIIEncoding();
                ParameterEntry debs = (ParameterEntry)configTHash[EMVLumoParameterType.AID];

                Int32 contetnSize = debs.ParamData.Length;
                string _aidData = e1.GetString(debs.ParamData, 0, contetnSize);
                // The AID bytes are cleared here too, so a repeat call needs a new LoadParameter.
                debs.ParamData = null;

                    // The first line is the header carrying AQ03, AQ02 and AQ01; AQ03 must be
                    // valid hex and AQ02 a decimal number, or Convert throws and the exception
                    // propagates.
                    string[] stringParts = CommonFunctions.StringSplit(_aidData, '\n', '\r');
                    string linePart = stringParts[0];
                    string stringHelper = CommonFunctions.BerTLVTag("AQ03", linePart);
                    Int32 variableHelper = Convert.ToInt32(stringHelper, 16);
                    stringHelper = CommonFunctions.BerTLVTag("AQ02", linePart);
                    variableHelper = Convert.ToInt32(stringHelper);
                    stringHelper = CommonFunctions.BerTLVTag("AQ01", linePart);

                    // AQ01 must hold at least 46 characters: the first 34 give the checksum and
                    // the next 12 the timestamp, each decoded by HexCharToString.
                    string tempString = stringHelper.Substring(0, 34); //Checksum

                    m_AIDChecksum = CommonFunctions.HexCharToString(tempString);
                    tempString = stringHelper.Substring(34, 12); //Timestamp
                    m_CapkDate = CommonFunctions.HexCharToString(tempString);

                foreach (string line in stringParts)
                {
                    // Skips empty lines and the header, which is recognised by its leading AQ03.
                    if (line.Length > 0 && !line.StartsWith("AQ03"))
                    {
                        AidEntry newAIDItem = new AidEntry();

                        newAIDItem.SetAIDDataString(line);
                        if (newAIDItem.ParseAIDDataString())
                        {
                            Boolean _aidOk = false;

                            // An AID is kept only when some configured agreement lists its class,
                            // so ParseConfigFile must have filled agreementInfoItems first; with
                            // no agreements every AID is dropped.
                            foreach (DictionaryEntry dic in agreementInfoItems)
                            {
                                if (((AgreementInfo)dic.Value).GetAIDNumbers().Contains(newAIDItem.GetClass()) == true)
                                {
                                    _aidOk = true;
                                    break;
                                }
                            }
                            // A second AID with the same class makes Add throw, which ends the
                            // load by rethrowing.
                            if(_aidOk == true)
                                m_AIDItems.Add(newAIDItem.GetClass() , newAIDItem);
                        }
                    }
                }

                _returnState = true;
            }
            catch (Exception)
            {
                _returnState = false;
                throw;
            }
            return _returnState;
        }

        private void SetItosConfigParameters()
        {
            //load the files from storage.
            ParameterEntry debs = (ParameterEntry)configTHash[EMVLumoParameterType.AID];
            // AID, BIN, hotcard and public key names come from configuration tags T802 to T805; an
            // absent tag makes ToString throw out through InitConfiguration.
            debs.SetParameter(GetMasterFileName(EMVLumoParameterType.AID));

            debs = (ParameterEntry)configTHash[EMVLumoParameterType.BIN];
            debs.SetParameter(GetMasterFileName(EMVLumoParameterType.BIN));

            debs = (ParameterEntry)configTHash[EMVLumoParameterType.PublicKeys];
            debs.SetParameter(GetMasterFileName(EMVLumoParameterType.PublicKeys));

            debs = (ParameterEntry)configTHash[EMVLumoParameterType.HotcardList];
            debs.SetParameter(GetMasterFileName(EMVLumoParameterType.HotcardList));

            debs = (ParameterEntry)configTHash[EMVLumoParameterType.Translation];
            // Translation and firmware use fixed names instead of configuration tags.
            debs.SetParameter("EMVLumo_Local_Translation.LDT");

            debs = (ParameterEntry)configTHash[EMVLumoParameterType.ItosFirmware];
            debs.SetParameter("ip30_install.exe");
        }

        /// <summary>
        /// Handles the preparations of tables inbetween state detection. Requests
        /// the file from the server and processes the response.
        /// </summary>
        /// <param name="PT">Parameter file type</param>
        private Int32 LoadParameter(EMVLumoParameterType PT)
        {
            // Returns 1 when the file is available and 0 otherwise: a new download, a server reply
            // that the stored copy is current, or, offline or with no reply, a non-empty stored
            // copy of a file that has been fetched before.
            String caseString = String.Empty;
            Int32 returnValue = 0;

            NetPakHTTP netPakHTTP = new NetPakHTTP();
            // Errors raised by the HTTP client are routed into this class's error reporting.
            netPakHTTP.HasErrorMessage += new ErrorMessageEventHandler(ReceiveError);

            NetPakHTTP.NetPakGetDLFResponse resp;

            //Request file from server
            ParameterEntry debs = (ParameterEntry)configTHash[PT];
            String dlfString = debs.MasterFileName;
            
            //Strip away the file tail if it still remains.
            if (debs.MasterFileName.EndsWith(".ldt"))
            {
                dlfString = debs.MasterFileName.Substring(0, debs.MasterFileName.Length - 4);
            }

            // The stored copy is read first: its MD5 hash tells the server what the terminal
            // holds, and it is the fallback when nothing new arrives.
            Byte[] currentParam = m_DataStorage.GetParameterStoreParamData(GetConfigFilename(), dlfString);

            // Only DUMMY, INVALID and DOTHIS lead to a request; any other status is treated as up
            // to date without contacting the server.
            if (debs.ParamStatus == ParameterEntry.ParameterStatus.DUMMY || debs.ParamStatus == ParameterEntry.ParameterStatus.INVALID || debs.ParamStatus == ParameterEntry.ParameterStatus.DOTHIS)
            {
                try
                {
                    // With no stored copy the hash sent is 0, and a hashing failure leaves the
                    // text empty, which is also turned into 0 below.
                    if (currentParam == null)
                        caseString = "0";
                    else
                        caseString = CryptoSecure.GetMD5Hash(currentParam);
                }
                catch (Exception ex)
                {
                    ReceiveError(StringResolver.Get(1586958451), ex.Message);
                }

                caseString = caseString.ToUpper();

                if (caseString == string.Empty)
                    caseString = "0"; //Default behaviour without MD5 hash

                String reqaddr = "default";
                Boolean binAddCmd;

                // The configuration is requested from the default address by its serial-based name
                // plus 000000.XML; serial 12345 gives twenty zeros, 12345 and 000000.XML.
                if (PT == EMVLumoParameterType.TerminalConfiguration)
                {
                    if (m_OnlineAvailable)
                    {
                        resp = netPakHTTP.NetPakGetDLFData(reqaddr,
                                                                GetConfigFilename() + "000000.XML",
                                                                caseString,
                                                                false);
                    }
                    else
                    {
                        // Offline the client gets a one-byte buffer and the result is NoResponse,
                        // which later falls back to the stored copy.
                        netPakHTTP.NetPakDLFData = new Byte[1];
                        resp = NetPakHTTP.NetPakGetDLFResponse.NoResponse;
                    }
                }
                else if (PT == EMVLumoParameterType.AID || PT == EMVLumoParameterType.BIN
                    || PT == EMVLumoParameterType.HotcardList || PT == EMVLumoParameterType.PublicKeys
                    || PT == EMVLumoParameterType.Translation || PT == EMVLumoParameterType.LumoTranslation
                    || PT == EMVLumoParameterType.ItosFirmware)
                {
                    // Other files go to the first DLF server when one is known, otherwise to the
                    // default address, with the entry's request file name.
                    if (ServerInfoItemsDLF.Count > 0)
                    {
                        reqaddr = ((ServerInfo)ServerInfoItemsDLF[0]).GetServer();
                    }
                    binAddCmd = true;
                    if (m_OnlineAvailable)
                    {
                        resp = netPakHTTP.NetPakGetDLFData(reqaddr,
                                                                debs.RequestFileName,
                                                                caseString,
                                                                binAddCmd);
                    }
                    else
                    {
                        netPakHTTP.NetPakDLFData = new Byte[1];
                        resp = NetPakHTTP.NetPakGetDLFResponse.NoResponse;
                    }
                }
                else if (m_OnlineAvailable)
                {
                    resp = netPakHTTP.NetPakGetDLFData(reqaddr,
                                                       DLFValue(PT),
                                                       caseString);
                }
                else
                {
                    netPakHTTP.NetPakDLFData = new Byte[1];
                    resp = NetPakHTTP.NetPakGetDLFResponse.NoResponse;
                }
            }
            else
            {
                resp = NetPakHTTP.NetPakGetDLFResponse.OkUpToDate;
            }

            if (resp == NetPakHTTP.NetPakGetDLFResponse.OK)
            {
                // The new bytes replace the entry data and are written to the parameter store
                // before the status becomes FILE_OK.
                debs.ParamData = netPakHTTP.NetPakDLFData;

                SetParameterUpdateFile(PT);
                debs.SetParameterStatus(ParameterEntry.ParameterStatus.FILE_OK);
                returnValue++;
            }
            else if (resp == NetPakHTTP.NetPakGetDLFResponse.OkUpToDate)
            {
                // Stamps today's date unless the entry was already OK, so CheckParameterDates will
                // see the file as current on the next run.
                if (debs.ParamStatus != ParameterEntry.ParameterStatus.OK)
                {
                    SetParameterUpdateDate(PT);
                }
                
                debs.SetParameterStatus(ParameterEntry.ParameterStatus.OK);
                returnValue++;
            }
            else
            {
                //No file received. Trigger a status message.
                OnStatusUpdateReceived(0, PT + " not found.");
            }
            
            //If no new file was received, revert the data back to the
            //stored data, eventhough it would contain any data or not.

            if (resp != NetPakHTTP.NetPakGetDLFResponse.OK
                && debs.ParamStatus != ParameterEntry.ParameterStatus.DOTHIS)
            {
                // Whenever no new file arrived, the entry gets the stored copy back, which may be
                // null; an entry still marked DOTHIS is left untouched.
                debs.ParamData = currentParam;

                if (resp == NetPakHTTP.NetPakGetDLFResponse.NoResponse
                    && debs.ParamData != null && debs.ParamData.Length > 0)
                {
                    // An offline or unanswered request still counts as success when a non-empty
                    // stored copy exists.
                    returnValue++;
                }
            }

            // INVALID survives only when neither a new file nor an up-to-date reply came back, so
            // these codes mean the stored copy is more than two days old and could not be
            // refreshed; firmware and LumoTranslation have no such code.
            if (debs.ParamStatus == ParameterEntry.ParameterStatus.INVALID)
            {
                if (PT == EMVLumoParameterType.AID)
                    ReceiveError(Terminal.FailureCodes.AID_OUTDATED);
                else if (PT == EMVLumoParameterType.BIN)
                    ReceiveError(Terminal.FailureCodes.BIN_OUTDATED);
                else if (PT == EMVLumoParameterType.HotcardList)
                    ReceiveError(Terminal.FailureCodes.HOTCARD_OUTDATED);
                else if (PT == EMVLumoParameterType.PublicKeys)
                    ReceiveError(Terminal.FailureCodes.PUBLIC_KEYS_OUTDATED);
                else if (PT == EMVLumoParameterType.TerminalConfiguration)
                    ReceiveError(Terminal.FailureCodes.CONFIG_OUTDATED);
                else if (PT == EMVLumoParameterType.Translation)
                    ReceiveError(Terminal.FailureCodes.TRANSLATION_OUTDATED);
            }
            return returnValue;
        }

        /// <summary>
        /// Decides on the server setting to be used in case the file is
        /// for not the configuration
        /// </summary>
        /// <param name="Tag"></param>
        /// <returns></returns>
        private NetPakHTTP.NetPakDataFile DLFValue(EMVLumoParameterType Tag)
        {
            // Any type not listed, including the translations and the firmware, maps to
            // BatchTranslation.
            switch (Tag)
            {
                case EMVLumoParameterType.AID:
                    return NetPakHTTP.NetPakDataFile.BatchAID;
                case EMVLumoParameterType.BIN:
                    return NetPakHTTP.NetPakDataFile.BatchBIN;
                case EMVLumoParameterType.PublicKeys:
                    return NetPakHTTP.NetPakDataFile.BatchPublicKeys;
                case EMVLumoParameterType.HotcardList:
                    return NetPakHTTP.NetPakDataFile.BatchHotcardList;
                default:
                    return NetPakHTTP.NetPakDataFile.BatchTranslation;
            }
        }

        /// <summary>
        /// Returns the filename from the configuration data collection
        /// </summary>
        /// <param name="Tag"></param>
        /// <returns></returns>
        private String GetMasterFileName(EMVLumoParameterType Tag)
        {
            // Only the four table types have configuration tags; any other type gets an empty
            // name, and an absent tag throws NullReferenceException.
            switch (Tag)
            {
                case EMVLumoParameterType.BIN:
                    return this.configData["T803"].ToString();
                case EMVLumoParameterType.AID:
                    return this.configData["T802"].ToString();
                case EMVLumoParameterType.HotcardList:
                    return this.configData["T804"].ToString();
                case EMVLumoParameterType.PublicKeys:
                    return this.configData["T805"].ToString();
                default:
                    return string.Empty;
            }
        }

        public Byte[] GetFirmwareFile()
        {
            try
            {
                // Returns the bytes LoadParameter left in the firmware entry; when the entry is
                // absent the exception is swallowed and null returned.
                return ((ParameterEntry)configTHash[EMVLumoParameterType.ItosFirmware]).ParamData;
            }
            catch (Exception)
            {
            }
            return null;
        }

        public String GetConfigFilename()
        {
            String returnValue = string.Empty;
            // A null serial is replaced by an empty string in the field itself.
            m_DeviceSerialNumber = m_DeviceSerialNumber ?? string.Empty;
            Int32 deviceSerialLength = m_DeviceSerialNumber.Length;
            // The target width is at most 20, so PadRight never lengthens the 20-zero string and
            // the name is always twenty zeros followed by the serial, for example 25 characters
            // for serial 12345; a serial over 20 characters makes the width negative and PadRight
            // throws.
            returnValue = "00000000000000000000".PadRight((20 - deviceSerialLength), '0');
            returnValue += m_DeviceSerialNumber;
            return returnValue;
        }

        #region DEFAULT BEHAVIOUR

        private void CreateDefaultConfig()
        {
            // Registers every parameter type except LumoTranslation, which only the three-argument
            // constructor handles.
            configTHash = new Hashtable();

            AddConfigurationFileParameter(EMVLumoParameterType.TerminalConfiguration);
            AddConfigurationFileParameter(EMVLumoParameterType.AID);
            AddConfigurationFileParameter(EMVLumoParameterType.BIN);
            AddConfigurationFileParameter(EMVLumoParameterType.PublicKeys);
            AddConfigurationFileParameter(EMVLumoParameterType.HotcardList);
            AddConfigurationFileParameter(EMVLumoParameterType.Translation);
            AddConfigurationFileParameter(EMVLumoParameterType.ItosFirmware);

            // Fixed EMV byte values that the matching properties return as they are.
            m_TerminalCapabilities = new Byte[3] { 0xE0, 0xB8, 0xC8 };
            m_AddTerminalCapabilities = new Byte[5] { 0x70, 0x00, 0xB0, 0xB0, 0x01 };
            m_Default_TAC_Default = new Byte[5];
            m_Default_TAC_Denial = new Byte[5];
            m_Default_TAC_Online = new Byte[5];
            m_Default_DDOL = new Byte[11] { 0x9F, 0x37, 0x04, 0x9F, 0x47, 0x01, 0x8F, 0x01, 0x9F, 0x32, 0x01 };
            m_Default_TDOL = new Byte[3] { 0x9F, 0x08, 0x02 };
        }
        #endregion

        private void AddConfigurationFileParameter(EMVLumoParameterType pt)
        {
            ParameterEntry debs = new ParameterEntry(pt);
            // Hashtable.Add throws on a repeated type, so each type can be registered only once
            // per table.
            configTHash.Add(pt, debs);
        }

        /// <summary>
        /// Sets the parameter date in data storage to reflect the
        /// latest update of the parameter file.
        /// </summary>
        /// <param name="tag">Parameter datafile</param>
        /// <returns></returns>
        private Boolean SetParameterUpdateDate(EMVLumoParameterType tag)
        {
            Boolean retState = false;
            try
            {
                string parName = string.Empty;
                parName = ((ParameterEntry)configTHash[tag]).MasterFileName;
                if (parName.EndsWith(".ldt"))
                {
                    parName = parName.Substring(0, parName.Length - 4);
                }
                // Uses the same trimmed name and serial-based file name that CheckParameterDates
                // reads back, so a stamp here marks the file as current there.
                m_DataStorage.SetParameterStoreParamDate(DateTime.Now, GetConfigFilename(), parName);
                retState = true;
            }
            catch (Exception)
            {
                // Any storage failure only turns into a false return.
                retState = false;
            }
            return retState;
        }

        /// <summary>
        /// Saves the received parameter file into the parameter store
        /// </summary>
        /// <param name="tag"></param>
        /// <returns></returns>
        private Boolean SetParameterUpdateFile(EMVLumoParameterType tag)
        {
            Boolean retState = false;
            try
            {
                string parName = string.Empty;
                parName = ((ParameterEntry)configTHash[tag]).MasterFileName;
                if (parName.EndsWith(".ldt"))
                {
                    parName = parName.Substring(0, parName.Length - 4);
                }
                // Saves the entry's current bytes under the trimmed name in the serial-based
                // store; failures only turn into a false return.
                m_DataStorage.UpdateParameterStore(GetConfigFilename(), parName, ((ParameterEntry)configTHash[tag]).ParamData);
                retState = true;
            }
            catch (Exception)
            {
                retState = false;
            }
            return retState;
        }

        #endregion

        #region FAILURE CODES
        /// <summary>
        /// Records a terminal failure code under the next free integer key, so the same code can
        /// appear several times within one InitConfiguration run.
        /// </summary>
        private void ReceiveError(Terminal.FailureCodes ErrorCode)
        {
            //Collects the failure codes of the terminal.
            m_FailureCodes.Add(m_FailureCodes.Count, ErrorCode);

        }
        #endregion
    }
}
