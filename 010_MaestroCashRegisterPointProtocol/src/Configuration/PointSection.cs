using System.Collections.Generic;
using System.Configuration;

//Custom configuration section to App.Config

namespace Maestro.CashRegister.PointProtocol.Configuration
{
    /// <summary>
    /// PointSection configuration section
    /// </summary>
    public class PointSection : ConfigurationSection
    {        
        /// <summary>
        /// Key for PointSection configuration element
        /// </summary>
        private const string configurationSection = "PointSection";

        /// <summary>
        /// Create static Dictionary for SerialPortStopBits
        /// </summary>
        private static Dictionary<string, Communication.SerialPort.StopBit> serialPortStopBitses = new Dictionary<string, Communication.SerialPort.StopBit>()
        {
            {"None", Communication.SerialPort.StopBit.None},
            {"1", Communication.SerialPort.StopBit.One},
            {"1.5", Communication.SerialPort.StopBit.OnePointFive},
            {"2", Communication.SerialPort.StopBit.Two}
        };
        /// <summary>
        /// Create static Dictionary for SerialPortParities
        /// </summary>
        private static Dictionary<string, Communication.SerialPort.Parity> serialPortParities =
            new Dictionary<string, Communication.SerialPort.Parity>()
        {
            {"None", Communication.SerialPort.Parity.None},
            {"Even", Communication.SerialPort.Parity.Even},
            {"Odd", Communication.SerialPort.Parity.Odd},
            {"Mark", Communication.SerialPort.Parity.Mark},
            {"Space", Communication.SerialPort.Parity.Space}
        };
        /// <summary>
        /// Create static Dictionary for SerialPortBaudRates
        /// </summary>
        private static Dictionary<string, string> serialPortBaudRates = new Dictionary<string, string>()
        {
            {"110", "110"},
            {"300", "300"},
            {"1 200", "1200"},
            {"2 400", "2400"},
            {"4 800", "4800"},
            {"9 600", "9600"},
            {"19 200", "19200"},
            {"38 400", "38400"},
            {"57 600", "57600"},
            {"115 200", "115200"},
            {"230 400", "230400"},
            {"460 800", "460800"},
            {"921 600", "921600"}
        };
        /// <summary>
        /// Create static Dictionary for SerialPortDataBitses
        /// </summary>
        private static Dictionary<string, string> serialPortDataBitses = new Dictionary<string, string>()
        {
            {"5", "5"},
            {"6", "6"},
            {"7", "7"},
            {"8", "8"}
        };
        /// <summary>
        /// Create static Dictionary for WaitingTimes
        /// </summary>
        private static Dictionary<string, string> waitingTimes = new Dictionary<string, string>()
        {
            {"30 s", "30000"},
            {"1 min", "60000"},
            {"1 min 30 s", "90000"},
            {"2 min", "120000"},
            {"2 min 30 s", "150000"},
            {"3 min", "180000"}
        };
        /// <summary>
        /// Create static Dictionary for LogLevels
        /// </summary>
        private static Dictionary<string, string> logLevels = new Dictionary<string, string>()
        {
            {"Ei lokiin tallennusta", "-1"},
            {"Vain virhetilanteet", "0"},
            {"Minimaalinen loki", "1"},
            {"Normaali loki", "2"},
            {"Täydellinen loki", "3"}
        };

        /// <summary>
        /// Get reference to PointsSection from ConfigurationSection
        /// </summary>
        /// <returns>PointsSection</returns>
        public static PointSection GetConfig()
        {
            // Reads the executable's configuration from disk on every call. The as-cast gives null
            // when the file has no section named PointSection or it is of another type, so callers
            // must check for null.
            return
                ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).GetSection(configurationSection) as
                    PointSection;
        }
        /// <summary>
        /// Get reference to PointsSection from ConfigurationSection
        /// </summary>
        /// <param name="ExeConfigFileName">ConfigurationFile path</param>
        /// <returns>PointsSection</returns>
        public static PointSection GetDefinedConfig(string ExeConfigFileName)
        {
            // Same lookup as GetConfig, but on the file at the given path instead of the running
            // executable's own configuration.
            ExeConfigurationFileMap configMap = new ExeConfigurationFileMap { ExeConfigFilename = ExeConfigFileName };
            return
                ConfigurationManager.OpenMappedExeConfiguration(configMap, ConfigurationUserLevel.None).GetSection(
                    configurationSection) as
                    PointSection;
        }

        /// <summary>
        /// Save given values to configuration file
        /// </summary>
        /// <param name="ExeConfigFileName">path to config file</param>
        /// <param name="PointPath">Data storage path</param>
        /// <param name="CashNumber">CashRegisterNumber</param>
        /// <param name="MerchantNumber">MerchantIdNumber</param>
        /// <param name="ComPort">SerialPortName</param>
        /// <param name="BaudRate">SerialPortBaudRate</param>
        /// <param name="DataBits">SerialPortDataBits</param>
        /// <param name="SerialParity">SerialPortPatiry</param>
        /// <param name="SerialStopBits">SerialPortStopBits</param>
        /// <param name="ReadTimeout">SerialPortReadTimeout</param>
        /// <param name="WriteTimeout">SerialPortWriteTimeout</param>
        /// <param name="WaitingTime">WaitingTime</param>
        /// <param name="LogLevel">LogLevel</param>
        public static void SaveDefinedConfigSection(string ExeConfigFileName, string PointPath, 
            string CashNumber, string MerchantNumber,         
            string ComPort, string BaudRate, string DataBits, string SerialParity, string SerialStopBits, string ReadTimeout, string WriteTimeout,
            string WaitingTime, string LogLevel)
        {
            ExeConfigurationFileMap configMap = new ExeConfigurationFileMap { ExeConfigFilename = ExeConfigFileName };
            System.Configuration.Configuration configuration =
                ConfigurationManager.OpenMappedExeConfiguration(configMap, ConfigurationUserLevel.None);
            // If the file has no PointSection this is null, and the next assignment throws
            // NullReferenceException before anything is saved.
            PointSection configurationSection =
                configuration.GetSection("PointSection") as
                    PointSection;
            //Set access values
            configurationSection.DataStoragePath = PointPath;
            // Values are stored exactly as passed, with no check against the dictionaries. The
            // Get... lookups below match on the dictionary keys, which are the display text. For
            // example, the baud rate must be saved as "19 200", not "19200", or it reads back as
            // the default.
            configurationSection.CashRegisterNumber = CashNumber;
            configurationSection.MerchantIdNumber = MerchantNumber;
            configurationSection.SerialPortBaudRate = BaudRate;
            configurationSection.SerialPortDataBits = DataBits;
            configurationSection.SerialPortName = ComPort;
            configurationSection.SerialPortParity = SerialParity;
            configurationSection.SerialPortStopBits = SerialStopBits;
            configurationSection.SerialPortReadTimeout = ReadTimeout;
            configurationSection.SerialPortWriteTimeout = WriteTimeout;
            configurationSection.WaitingTime = WaitingTime;
            configurationSection.LogLevel = LogLevel;
            //Save
            configuration.Save();
        }
        /// <summary>
        /// Get dictionary containing possible StopBit values
        /// </summary>
        /// <returns>dictionary containing possible StopBit values</returns>
        public static Dictionary<string, Communication.SerialPort.StopBit> GetSerialPortStopBitses()
        {
            // Returns the shared static instance, not a copy, and the other Get...s methods below
            // do the same. Adding or removing entries changes the lookups and index numbers for
            // every PointSection.
            return serialPortStopBitses;
        }
        /// <summary>
        /// Get dictionary containing possible DataBit values
        /// </summary>
        /// <returns>dictionary containing possible DataBit values</returns>
        public static Dictionary<string, string> GetSerialPortDataBitses()
        {
            return serialPortDataBitses;
        }
        /// <summary>
        /// Get dictionary containing possible BaudRate values
        /// </summary>
        /// <returns>dictionary containing possible BaudRate values</returns>
        public static Dictionary<string, string> GetSerialPortBaudRates()
        {
            return serialPortBaudRates;
        }
        /// <summary>
        /// Get dictionary containing possible Parity values
        /// </summary>
        /// <returns>dictionary containing possible Parity values</returns>
        public static Dictionary<string, Communication.SerialPort.Parity> GetSerialPortParities()
        {
            return serialPortParities;
        }
        /// <summary>
        /// Get dictionary containing possible WaitingTimes values
        /// </summary>
        /// <returns>dictionary containing possible WaitingTimes values</returns>
        public static Dictionary<string, string> GetWaitingTimes()
        {
            return waitingTimes;
        }
        /// <summary>
        /// Get dictionary containing possible LogLevels values
        /// </summary>
        /// <returns>dictionary containing possible LogLevels values</returns>
        public static Dictionary<string, string> GetLogLevels()
        {
            return logLevels;
        }
        /// <summary>
        /// Get StopBit
        /// </summary>
        /// <returns>StopBit</returns>
        public Communication.SerialPort.StopBit GetSerialPortStopBits()
        {
            // Keys are compared with ordinal, case-sensitive string Equals, so text like "1.0"
            // does not match "1". An unmatched or empty setting gives StopBit.None, the same as
            // the "None" entry.
            foreach (KeyValuePair<string, Communication.SerialPort.StopBit> pair in serialPortStopBitses)
            {
                if (pair.Key.Equals(SerialPortStopBits))
                    return pair.Value;
            }
            return Communication.SerialPort.StopBit.None;
        }
        /// <summary>
        /// Get StopBit index number
        /// </summary>
        /// <param name="stopBit">current StopBit</param>
        /// <returns>index number of StopBit</returns>
        public int GetSerialPortStopBitsIndex(string stopBit)
        {
            // The index is the key's position when the dictionary is enumerated, so a list filled
            // by enumerating the same dictionary gets matching positions. An unknown key returns
            // 0, which cannot be told apart from the first entry. The other ...Index methods work
            // the same way.
            int index = 0;
            foreach (KeyValuePair<string, Communication.SerialPort.StopBit> pair in serialPortStopBitses)
            {
                if (pair.Key.Equals(stopBit))
                    return index;
                index ++;
            }
            return 0;
        }
        /// <summary>
        /// Get DataBits
        /// </summary>
        /// <returns>DataBits</returns>
        public string GetSerialPortDataBits()
        {
            foreach (KeyValuePair<string, string> pair in serialPortDataBitses)
            {
                if (pair.Key.Equals(SerialPortDataBits))
                    return pair.Value;
            }
            // Unmatched text falls back to 8 data bits.
            return "8";
        }
        /// <summary>
        /// Get DataBit index number
        /// </summary>
        /// <param name="dataBit">current DataBit</param>
        /// <returns>index number of DataBit</returns>
        public int GetSerialPortDataBitsIndex(string dataBit)
        {
            int index = 0;
            foreach (KeyValuePair<string, string> pair in serialPortDataBitses)
            {
                if (pair.Key.Equals(dataBit))
                    return index;
                index ++;
            }
            return 0;
        }
        /// <summary>
        /// Get BaudRate
        /// </summary>
        /// <returns>BaudRate</returns>
        public string GetSerialPortBaudRate()
        {
            foreach (KeyValuePair<string, string> pair in serialPortBaudRates)
            {
                if (pair.Key.Equals(SerialPortBaudRate))
                    return pair.Value;
            }
            // This default is used whenever the stored text matches no key, including a plain
            // "19200" written without the space.
            return "19200";
        }
        /// <summary>
        /// Get BaudRate index number
        /// </summary>
        /// <param name="baudRate">BaudRate</param>
        /// <returns>Index number of BaudRate</returns>
        public int GetSerialPortBaudRateIndex(string baudRate)
        {
            int index = 0;
            foreach (KeyValuePair<string, string> pair in serialPortBaudRates)
            {
                if (pair.Key.Equals(baudRate))
                    return index;
                index ++;
            }
            return 0;
        }
        /// <summary>
        /// Get Parity
        /// </summary>
        /// <returns>Parity</returns>
        public Communication.SerialPort.Parity GetSerialPortParity()
        {
            foreach (KeyValuePair<string, Communication.SerialPort.Parity> pair in serialPortParities)
            {
                if (pair.Key.Equals(SerialPortParity))
                    return pair.Value;
            }
            // Unmatched text, including a different letter case such as "even", gives Parity.None.
            return Communication.SerialPort.Parity.None;
        }
        /// <summary>
        /// Get Parity index number
        /// </summary>
        /// <param name="parityStr">Parity</param>
        /// <returns>Index number of Parity</returns>
        public int GetSerialPortParityIndex(string parityStr)
        {
            int index = 0;
            foreach (KeyValuePair<string, Communication.SerialPort.Parity> pair in serialPortParities)
            {
                if (pair.Key.Equals(parityStr))
                    return index;
                index ++;
            }
            return 0;
        }
        /// <summary>
        /// Get WaitingTime
        /// </summary>
        /// <returns>WaitingTime</returns>
        public int GetWaitingTime()
        {
            foreach (KeyValuePair<string, string> pair in waitingTimes)
            {
                // The result is in milliseconds, so "1 min 30 s" gives 90000. Every value in
                // waitingTimes is a digit string, so int.Parse cannot throw here.
                if (pair.Key.Equals(WaitingTime))
                    return int.Parse(pair.Value);
            }
            // Unmatched text falls back to 60000 ms, the same as the "1 min" entry.
            return 60000;
        }
        /// <summary>
        /// Get WaitingTime index number
        /// </summary>
        /// <param name="WaitingTimeStr">WaitingTime</param>
        /// <returns>Index number of WaitingTime</returns>
        public int GetWaitingTimeIndex(string WaitingTimeStr)
        {
            int index = 0;
            foreach (KeyValuePair<string, string> pair in waitingTimes)
            {
                if (pair.Key.Equals(WaitingTimeStr))
                    return index;
                index ++;
            }
            return 0;
        }
        /// <summary>
        /// Get LogLevel
        /// </summary>
        /// <returns>LogLevel</returns>
        public int GetLogLevel()
        {
            foreach (KeyValuePair<string, string> pair in logLevels)
            {
                if (pair.Key.Equals(LogLevel))
                    return int.Parse(pair.Value);
            }
            // Unmatched text gives 0, the same level as the entry whose value is "0".
            return 0;
        }
        /// <summary>
        /// Get LogLevel index number
        /// </summary>
        /// <param name="LogLevelStr">LogLevel</param>
        /// <returns>Index number of LogLevel</returns>
        public int GetLogLevelIndex(string LogLevelStr)
        {
            int index = 0;
            foreach (KeyValuePair<string, string> pair in logLevels)
            {
                if (pair.Key.Equals(LogLevelStr))
                    return index;
                index ++;
            }
            return 0;
        }
        #region Properties
        /// <summary>
        /// Gets or sets full path to directory used to load configuration data and store state data.
        /// </summary>
        [ConfigurationProperty("dataStoragePath")]
        public string DataStoragePath
        {
            // Each property returns an empty string instead of null when its attribute is absent,
            // so the lookups above never compare against null.
            get { return (this["dataStoragePath"] as string) ?? ""; }
            set { this["dataStoragePath"] = value; }
        }
        /// <summary>
        /// Gets the filename for main request file.
        /// </summary>
        [ConfigurationProperty("requestFile")]
        public string RequestFile
        {
            // Read-only here, and SaveDefinedConfigSection never writes the request or response
            // file names.
            get { return (this["requestFile"] as string) ?? ""; }
        }
        /// <summary>
        /// Gets the filename for main response file.
        /// </summary>
        [ConfigurationProperty("responseFile")]
        public string ResponseFile
        {
            get { return (this["responseFile"] as string) ?? ""; }
        }
        /// <summary>
        /// Gets or sets the Point terminal waiting time.
        /// </summary>
        [ConfigurationProperty("waitingTime")]
        public string WaitingTime
        {
            get { return (this["waitingTime"] as string) ?? ""; }
            set { this["waitingTime"] = value; }
        }
        /// <summary>
        /// Gets or sets the log level as a string.
        /// </summary>
        [ConfigurationProperty("logLevel")]
        public string LogLevel
        {
            get { return (this["logLevel"] as string) ?? ""; }
            set { this["logLevel"] = value; }
        }
        /// <summary>
        /// Gets or sets - The serial communication port through which the Maestro.CashRegister.PointProtocol.PointProtocol component communicates with the external payment terminal point.
        /// </summary>
        [ConfigurationProperty("serialPortName")]
        public string SerialPortName
        {
            get { return (this["serialPortName"] as string) ?? ""; }
            set { this["serialPortName"] = value; }
        }
        /// <summary>
        /// Gets or sets - Serial Port baud rate.
        /// </summary>
        [ConfigurationProperty("serialPortBaudRate")]
        public string SerialPortBaudRate
        {
            get { return (this["serialPortBaudRate"] as string) ?? ""; }
            set { this["serialPortBaudRate"] = value; }
        }
        /// <summary>
        /// Gets or sets - Serial port parity.
        /// </summary>
        [ConfigurationProperty("serialPortParity")]
        public string SerialPortParity
        {
            get { return (this["serialPortParity"] as string) ?? ""; }
            set { this["serialPortParity"] = value; }
        }
        /// <summary>
        /// Gets or sets - Serial port data bits.
        /// </summary>
        [ConfigurationProperty("serialPortDataBits")]
        public string SerialPortDataBits
        {
            get { return (this["serialPortDataBits"] as string) ?? ""; }
            set { this["serialPortDataBits"] = value; }
        }
        /// <summary>
        /// Gets or sets - Serial port stop bit.
        /// </summary>
        [ConfigurationProperty("serialPortStopBits")]
        public string SerialPortStopBits
        {
            get { return (this["serialPortStopBits"] as string) ?? ""; }
            set { this["serialPortStopBits"] = value; }
        }
        /// <summary>
        /// Gets or sets - Serial port read timeout.
        /// </summary>
        [ConfigurationProperty("serialPortReadTimeout")]
        public string SerialPortReadTimeout
        {
            get { return (this["serialPortReadTimeout"] as string) ?? ""; }
            set { this["serialPortReadTimeout"] = value; }
        }
        /// <summary>
        /// Gets or sets - Serial port write timeout.
        /// </summary>
        [ConfigurationProperty("serialPortWriteTimeout")]
        public string SerialPortWriteTimeout
        {
            get { return (this["serialPortWriteTimeout"] as string) ?? ""; }
            set { this["serialPortWriteTimeout"] = value; }
        }
        /// <summary>
        /// Gets or sets CashRegisterNumber.
        /// </summary>
        [ConfigurationProperty("cashRegisterNumber")]
        public string CashRegisterNumber
        {
            get { return (this["cashRegisterNumber"] as string) ?? ""; }
            set { this["cashRegisterNumber"] = value; }
        }
        /// <summary>
        /// Gets or sets MerchantIdNumber.
        /// </summary>
        [ConfigurationProperty("merchantIdNumber")]
        public string MerchantIdNumber
        {
            get { return (this["merchantIdNumber"] as string) ?? ""; }
            set { this["merchantIdNumber"] = value; }
        }
        #endregion // Properties
    }
}
