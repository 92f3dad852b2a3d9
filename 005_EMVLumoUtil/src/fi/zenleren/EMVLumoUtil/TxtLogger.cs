using System;
using System.IO;

namespace fi.zenleren.EMVLumoUtil
{
    /// <summary>
    /// Log settings. The terminal's properties set them: LogLevel is a set of flags and a day's log
    /// file is kept LogRollingDayCount days.
    /// </summary>
    public static class TxtLoggerSettings
    {
        public static TxtLogger.LogLevel LogLevel = TxtLogger.LogLevel.Error;
        public static int LogRollingDayCount = 7;
    }

    /// <summary>
    /// Writes the lines whose level is in TxtLoggerSettings.LogLevel into a text file of the day,
    /// EMVLumo_yyyyMMdd.log in the program's folder.
    /// </summary>
    public class TxtLogger
    {
        [Flags]
        public enum LogLevel { Error = 0x01, Info = 0x02, Transaction = 0x04, Serial = 0x08 }
        public enum LogType { T21, Serial, Exception, FILE, LOG_EMV, app_log }

        public static readonly TxtLogger Instance = new TxtLogger();
        private string m_FileName;

        public void Log(LogLevel level, LogType type, string text)
        {
            if ((TxtLoggerSettings.LogLevel & level) == 0)
                return;
            lock (this)
            {
                string folder = AppDomain.CurrentDomain.BaseDirectory;
                string fileName = Path.Combine(folder, "EMVLumo_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
                if (fileName != m_FileName)
                {
                    m_FileName = fileName;
                    foreach (string old in Directory.GetFiles(folder, "EMVLumo_*.log"))
                        if (File.GetLastWriteTime(old) < DateTime.Now.AddDays(-TxtLoggerSettings.LogRollingDayCount))
                            File.Delete(old);
                }
                File.AppendAllText(fileName, DateTime.Now.ToString("HH:mm:ss.fff") + " " + level + " " + type + " " + text + Environment.NewLine);
            }
        }
    }
}
