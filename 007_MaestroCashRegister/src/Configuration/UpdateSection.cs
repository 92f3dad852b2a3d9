/*
 * Maps the "UpdateSection" configuration section: six string attributes holding install and
 * download paths, a download URL and file name, an update mode and a software version. Static
 * helpers load the section from the executable's own configuration or from a named file.
 * SaveDefinedConfigSection writes four of the six attributes back and leaves DownloadUrl and
 * DownloadFile as they were. A fixed two-entry table maps update-mode labels to numeric strings;
 * the two instance helpers turn the stored label into its number or its position.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using System.ComponentModel.Design;

namespace Maestro.CashRegister.Configuration
{
	public class UpdateSection : ConfigurationSection
	{
		#region static

		private const string configurationSection = "UpdateSection";

		public static UpdateSection GetConfig()
		{
            System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);           

			return config.GetSection(configurationSection) as UpdateSection;
		}

		public static Dictionary<string, string> GetAutomaticUpdates()
		{
			return automaticUpdates;
		}

		/// <summary>
		/// Each value must parse as an int, because GetAutomaticUpdate passes it straight to
		/// int.Parse.
		/// </summary>
		private static Dictionary<string, string> automaticUpdates = new Dictionary<string, string>
		{
			{ "Automaattinen", "0" },
			{ "Manuaalinen", "1" }
		};

		public int GetAutomaticUpdate()
		{
			foreach (KeyValuePair<string, string> pair in automaticUpdates)
			{
				// Matching is case-sensitive. An empty or unrecognised AutomaticUpdate falls
				// through to the final 0, which is also the first entry's value.
				if (pair.Key.Equals(AutomaticUpdate))
				{

					return int.Parse(pair.Value);
				}
			}
			return 0;
		}

		public int GetAutomaticUpdateIndex(string AutomaticUpdateStr)
		{
			// With this table the first key gives 0, the second gives 1, and an unknown label also
			// gives 0.
			int index = 0;
			foreach (KeyValuePair<string, string> pair in automaticUpdates)
			{
				if (pair.Key.Equals(AutomaticUpdateStr))
				{

					return index;
				}
				index++;
			}
			return 0;
		}

		public static UpdateSection GetDefinedConfig(string ExeConfigFileName)
		{
			ExeConfigurationFileMap map = new ExeConfigurationFileMap();

			map.ExeConfigFilename = ExeConfigFileName; // path to your config

			System.Configuration.Configuration config = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);

			return config.GetSection(configurationSection) as UpdateSection;
		}

		public static void SaveDefinedConfigSection(string ExeConfigFileName, string downloadPath, string installPath, string automaticUpd, string softwareVersion)
		{
			ExeConfigurationFileMap map = new ExeConfigurationFileMap();

			map.ExeConfigFilename = ExeConfigFileName; // path to your config

			System.Configuration.Configuration config = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);

			UpdateSection parameters = config.GetSection(configurationSection) as UpdateSection;

			parameters.DownloadPath = downloadPath;
			parameters.InstallPath = installPath;
			// GetAutomaticUpdate matches against the table keys, so this attribute should hold a
			// key label; a numeric value stored here reads back as 0.
			parameters.AutomaticUpdate = automaticUpd;
			parameters.SoftwareVersion = softwareVersion;

			config.Save();
		}

		#endregion

		[ConfigurationProperty("InstallPath")]
		public string InstallPath
		{
			get { return (base["InstallPath"] as string ?? string.Empty); }
			set { base["InstallPath"] = value; }
		}

		[ConfigurationProperty("DownloadPath")]
		public string DownloadPath
		{
			get { return (base["DownloadPath"] as string ?? string.Empty); }
			set { base["DownloadPath"] = value; }
		}

		[ConfigurationProperty("DownloadUrl")]
		public string DownloadUrl
		{
			get { return (base["DownloadUrl"] as string ?? string.Empty); }
			set { base["DownloadUrl"] = value; }
		}

		[ConfigurationProperty("DownloadFile")]
		public string DownloadFile
		{
			get { return (base["DownloadFile"] as string ?? string.Empty); }
			set { base["DownloadFile"] = value; }
		}

		[ConfigurationProperty("AutomaticUpdate")]
		public string AutomaticUpdate
		{
			get { return (base["AutomaticUpdate"] as string ?? string.Empty); }
			set { base["AutomaticUpdate"] = value; }
		}

		[ConfigurationProperty("SoftwareVersion")]
		public string SoftwareVersion
		{
			get { return (base["SoftwareVersion"] as string ?? string.Empty); }
			set { base["SoftwareVersion"] = value; }
		}
	}
}
