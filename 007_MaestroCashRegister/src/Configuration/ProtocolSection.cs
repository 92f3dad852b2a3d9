/*
 * Maps the "protocol" configuration section, which names the current payment terminal protocol in
 * its current attribute and carries a protocols collection. Static helpers load the section from
 * the executable's own configuration or from a named file, and can save a new current value back.
 * A fixed table lists the known protocol names. GetProtocolName resolves Current against that
 * table and falls back to EMVLumo. GetProtocolNameIndex gives a name's position in the table.
 */
using System;
using System.Configuration;

namespace Maestro.CashRegister.Configuration
{
    public sealed class ProtocolSection : ConfigurationSection
    {
        #region static

        private const string configurationSection = "protocol";

        public static ProtocolSection GetConfig()
        {
            System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

            return config.GetSection(configurationSection) as ProtocolSection;
        }

        public static ProtocolSection GetDefinedConfig(string ExeConfigFileName)
        {
            ExeConfigurationFileMap map = new ExeConfigurationFileMap();

            map.ExeConfigFilename = ExeConfigFileName; // path to your config

            System.Configuration.Configuration config = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);

            return config.GetSection(configurationSection) as ProtocolSection;
        }

        public static void SaveDefinedConfigSection(string ExeConfigFileName, string ProtocolName)
        {
            ExeConfigurationFileMap map = new ExeConfigurationFileMap();

            map.ExeConfigFilename = ExeConfigFileName; // path to your config

            System.Configuration.Configuration config = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);

            ProtocolSection parameters = config.GetSection(configurationSection) as ProtocolSection;

            parameters.Current = ProtocolName;

            config.Save();
        }

        public static System.Collections.Generic.Dictionary<string, string> GetProtocolNames()
        {
            return protocolNames;
        }

        /// <summary>
        /// Keys and values are identical, so a lookup only confirms that a name is known. The index
        /// helper counts positions in the order the dictionary enumerates.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, string> protocolNames = new System.Collections.Generic.Dictionary<string, string>
        {
            { "EMVLumo", "EMVLumo" },
            { "Point", "Point" }
           
        };

        public string GetProtocolName()
        {
            foreach (System.Collections.Generic.KeyValuePair<string, string> pair in protocolNames)
            {
                // string.Equals is ordinal and case-sensitive, so a differently cased name does
                // not match and falls through to the default.
                if (pair.Key.Equals(Current))
                {

                    return pair.Value;
                }
            }
            // An empty or unknown Current value resolves to EMVLumo.
            return "EMVLumo";
        }

        public int GetProtocolNameIndex(string ProtocolNameStr)
        {
            int index = 0;

            foreach (System.Collections.Generic.KeyValuePair<string, string> pair in protocolNames)
            {
                if (pair.Key.Equals(ProtocolNameStr))
                {

                    return index;
                }
                index++;
            }
            // An unknown name returns 0, the same index a match on the first entry gives, so a
            // miss looks like a match to the caller.
            return 0;
        }

        #endregion

        [ConfigurationProperty("current")]
        public string Current
        {
            get { return (base["current"] as string ?? string.Empty); }
            set { base["current"] = value; }
        }

        [ConfigurationProperty("protocols")]
        public ProtocolCollection Protocols
        {
            // The cast runs before the fallback. A missing value therefore yields a new empty
            // collection, and that collection is not stored in the section.
            get { return (ProtocolCollection)base["protocols"] ?? new ProtocolCollection(); }
        }
    }
}
