/*
 * Reads and writes the "eventHandler" section of an application configuration file, whose one
 * attribute is maestroFilePath. GetConfig opens the running executable's own configuration.
 * GetDefinedConfig and SaveDefinedConfigSection instead open a file the caller names through an
 * ExeConfigurationFileMap. Saving reads the section, overwrites the path and writes the whole
 * configuration back.
 */
using System.Configuration;
using System.ComponentModel.Design;

namespace Maestro.CashRegister.Configuration
{
	public class EventHandlerSection : ConfigurationSection
	{
		#region static

		private const string configurationSection = "eventHandler";

		public static EventHandlerSection GetConfig()
		{
			System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

			// The as cast yields null when the section is absent or declared with another type, so
			// callers have to check the result.
			return config.GetSection(configurationSection) as EventHandlerSection;
		}

		public static EventHandlerSection GetDefinedConfig(string ExeConfigFileName)
		{
			ExeConfigurationFileMap map = new ExeConfigurationFileMap();

			map.ExeConfigFilename = ExeConfigFileName; // path to your config

			System.Configuration.Configuration config = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);

			return config.GetSection(configurationSection) as EventHandlerSection;
		}

        public static void SaveDefinedConfigSection(string ExeConfigFileName, string MaestroFilePath)
        {
            ExeConfigurationFileMap map = new ExeConfigurationFileMap();

            map.ExeConfigFilename = ExeConfigFileName; // path to your config

            System.Configuration.Configuration config = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);

            EventHandlerSection parameters = config.GetSection(configurationSection) as EventHandlerSection;

            parameters.MaestroFilePath = MaestroFilePath;

            config.Save();
        }

		#endregion

        [ConfigurationProperty("maestroFilePath")]
        public string MaestroFilePath
        {
            // An absent attribute reads as an empty string rather than null.
            get { return (base["maestroFilePath"] as string ?? string.Empty); }
            set { base["maestroFilePath"] = value; }
        }

	}
}
