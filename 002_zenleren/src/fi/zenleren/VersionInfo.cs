using System;

namespace fi.zenleren
{
	public static class VersionInfo
	{
		/// <summary>
		/// Build date YYYY-MM-DD, kept as text like the other fields.
		/// </summary>
		public static String BuildDate = "2020-04-15";

		// Build time HH:MM:SS
		public static String BuildTime = "15:12:50";

		// Build label
		public static String BuildLabel = "1.1.5-SNAPSHOT";
	}
}
