/*
 * Holds the settings for a payment terminal link as attributes of a named configuration section
 * and maps the labels stored there to device types, durations and log levels. GetConfig and
 * GetDefinedConfig read the section from either the running program's config file or a given file,
 * and SaveDefinedConfigSection writes five of the values back. The static tables pair each label
 * with its value. The Get...Index methods give a label's position in those tables, and
 * GetDeviceType, GetWaitingTime and GetLogLevel turn the stored label into its value.
 */
using System.Configuration;
using fi.zenleren.EMVLumo;
using System.Collections.Generic;

namespace Maestro.CashRegister.EMVLumoProtocol.Configuration
{
    public class EMVLumoSection : ConfigurationSection
    {
        /// <summary>
        /// Name of the section in the config file. Every read and save looks it up by this name, so
        /// the file's element must match it.
        /// </summary>
        private const string configurationSection = "EMVLumoSection";

        /// <summary>
        /// Maps each stored device label to its device type. GetDeviceType and GetDeviceIndex
        /// search this table by exact, case-sensitive key.
        /// </summary>
        private static Dictionary<string, TerminalDeviceTypes> terminalDeviceTypes = new Dictionary<string, TerminalDeviceTypes>{   {"Laite asettamatta", TerminalDeviceTypes.none}, 
                                                                                                                                                    {"Ingenico ML30", TerminalDeviceTypes.Ingenico_ML30},
                                                                                                                                                    {"Ingenico IPP350", TerminalDeviceTypes.Ingenico_IPP350}
                                                                                                                                                  };
        /// <summary>
        /// Maps waiting-time labels to durations in milliseconds, kept as strings and parsed on
        /// lookup. For example, "1 min 30 s" maps to "90000".
        /// </summary>
        private static Dictionary<string, string> waitingTimes = new Dictionary<string, string>{    {"30 s", "30000"}, 
                                                                                                    {"1 min", "60000"}, 
                                                                                                    {"1 min 30 s", "90000"}, 
                                                                                                    {"2 min", "120000"}, 
                                                                                                    {"2 min 30 s", "150000"}, 
                                                                                                    {"3 min", "180000"}
                                                                                                };
       /// <summary>
       /// Maps log-level labels to numeric levels kept as strings. GetLogLevel parses the matched
       /// value, so "Normaali loki" yields 2.
       /// </summary>
       private static Dictionary<string, string> logLevels = new Dictionary<string, string>    { 
                                                                                                    {"Ei lokiin tallennusta", "-1"}, 
                                                                                                    {"Vain virhetilanteet", "0"}, 
                                                                                                    {"Minimaalinen loki", "1"}, 
                                                                                                    {"Normaali loki", "2"}, 
                                                                                                    {"Täydellinen loki", "3"}
                                                                                                 };

       /// <summary>
       /// Reads the section from the running program's own config file. The result is null when the
       /// section is absent or is not an EMVLumoSection.
       /// </summary>
       public static EMVLumoSection GetConfig()
        {
            return ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).GetSection(configurationSection) as EMVLumoSection;
        }

        /// <summary>
        /// Reads the same section from the config file at the given path instead of the program's
        /// own file.
        /// </summary>
        public static EMVLumoSection GetDefinedConfig(string ExeConfigFileName)
        {
             return ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = ExeConfigFileName }, ConfigurationUserLevel.None).GetSection(configurationSection) as EMVLumoSection;
        }


        /// <summary>
        /// Opens the given file, overwrites five attributes of its section and saves the file.
        /// RequestFile and ResponseFile are left as they are, since they have no setters.
        /// </summary>
        public static void SaveDefinedConfigSection(string ExeConfigFileName, string EMVLumoPath, string EMVLumoDevice, string WaitingTime, string LogLevel, string ComPort)
        {
            System.Configuration.Configuration config = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = ExeConfigFileName }, ConfigurationUserLevel.None);
            EMVLumoSection currentConfigSection = config.GetSection(configurationSection) as EMVLumoSection;
            currentConfigSection.DataStoragePath = EMVLumoPath;
            currentConfigSection.EMVLumoDevice = EMVLumoDevice;
            currentConfigSection.WaitingTime = WaitingTime;
            currentConfigSection.LogLevel = LogLevel;
            currentConfigSection.ComPort = ComPort;
            // Save writes the changed section back to the mapped file that was opened above.
            config.Save();
        }

       

        [ConfigurationProperty("EMVLumoDevice")]
        public string EMVLumoDevice 
        {
            // Returns an empty string instead of null when the attribute is missing, so the
            // lookups below compare against "" and fall through to their defaults.
            get { return this["EMVLumoDevice"] as string ?? string.Empty; }
            set { this["EMVLumoDevice"] = value; }
        }

        [ConfigurationProperty("dataStoragePath")]
        public string DataStoragePath
        {
            get { return this["dataStoragePath"] as string ?? string.Empty; }
            set { this["dataStoragePath"] = value; }
        }

        /// <summary>
        /// Read-only here; it can only be set by editing the config file.
        /// </summary>
        [ConfigurationProperty("requestFile")]
        public string RequestFile 
        {
            get { return this["requestFile"] as string ?? string.Empty; }
        }

        [ConfigurationProperty("responseFile")]
        public string ResponseFile
        {
            get { return this["responseFile"] as string ?? string.Empty; }
        }

        [ConfigurationProperty("waitingTime")]
        public string WaitingTime
        {
            get { return this["waitingTime"] as string ?? string.Empty; }
            set { this["waitingTime"] = value; }
        }

        [ConfigurationProperty("logLevel")]
        public string LogLevel
        {
            get { return this["logLevel"] as string ?? string.Empty; }
            set { this["logLevel"] = value; }
        }

        [ConfigurationProperty("comPort")]
        public string ComPort
        {
            get { return this["comPort"] as string ?? string.Empty; }
            set { this["comPort"] = value; }
        }



        /// <summary>
        /// Returns the shared static instance rather than a copy, so any change a caller makes is
        /// seen by every lookup.
        /// </summary>
        public static Dictionary<string, TerminalDeviceTypes> GetDeviceTypes() 
        {
            return terminalDeviceTypes;
        }

        public static Dictionary<string, string> GetWaitingTimes()
        {
            return waitingTimes;
        }

        public static Dictionary<string, string> GetLogLevels()
        {
            return logLevels;
        }

        /// <summary>
        /// Any label not found in the table, including an empty one, gives
        /// TerminalDeviceTypes.none.
        /// </summary>
        public TerminalDeviceTypes GetDeviceType()
        {
            foreach (KeyValuePair<string, TerminalDeviceTypes> item in terminalDeviceTypes)
            {
                if(item.Key.Equals(EMVLumoDevice))
                {
                    return item.Value;
                }
            }
            return TerminalDeviceTypes.none;
        }

        /// <summary>
        /// Counts entries in the dictionary's enumeration until the name matches. An unknown name
        /// returns 0, the same result as the first entry.
        /// </summary>
        public int GetDeviceIndex(string NameOfTheDevice)
        {
            int index = 0;
            foreach (KeyValuePair<string, TerminalDeviceTypes> item in terminalDeviceTypes)
            {
                if (item.Key.Equals(NameOfTheDevice))
                {
                    return index;
                }
                index++;
            }
            return 0;
        }

        /// <summary>
        /// Falls back to 60000, the value of "1 min", when the stored label matches no entry.
        /// </summary>
        public int GetWaitingTime()
        {
            foreach (KeyValuePair<string, string> item in waitingTimes)
            {
                if (item.Key.Equals(WaitingTime))
                {
                    return int.Parse(item.Value);
                }
            }
            return 60000;
        }

        /// <summary>
        /// For example, "2 min" returns 3 if the table enumerates in the order it was written. A
        /// label that is not found also returns 0.
        /// </summary>
        public int GetWaitingTimeIndex(string WaitingTimeStr)
        {
            int index = 0;
            foreach (KeyValuePair<string, string> item in waitingTimes)
            {
                if (item.Key.Equals(WaitingTimeStr))
                {
                    return index;
                }
                index++;
            }
            return 0;
        }

        /// <summary>
        /// Falls back to 0 when the label matches no entry, which equals the level of "Vain
        /// virhetilanteet" rather than the -1 entry.
        /// </summary>
        public int GetLogLevel()
        {
            foreach (KeyValuePair<string, string> item in logLevels)
            {
                if (item.Key.Equals(LogLevel))
                {
                    return int.Parse(item.Value);
                }
            }
            return 0;
        }

        /// <summary>
        /// Works like the other index lookups: it gives the label's position, or 0 when the label
        /// is not found.
        /// </summary>
        public int GetLogLevelIndex(string LogLevelStr)
        {
            int index = 0;
            foreach (KeyValuePair<string, string> item in logLevels)
            {
                if (item.Key.Equals(LogLevelStr))
                {
                    return index;
                }
                index++;
            }
            return 0;
        }

    }
}
