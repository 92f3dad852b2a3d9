/*
 * Appends timestamped messages to a per-day UTF-8 text file in a configurable folder, through one
 * shared instance. Nothing is written until LoggingFolder is set, and setting it logs a first
 * line. A lock serializes writes, and any write failure is swallowed, so logging errors never
 * reach callers.
 */
using System;
using System.IO;
using System.Text;

namespace LumoAPI
{
    // Singleton Lumo Logger class
    public class Logger
    {
        private static readonly Logger myLogger = new Logger();
        private readonly object myLoggerLockObject = new object();
        private string myLoggingFolder;

        private Logger()
        {
        }

        public string LoggingFolder 
        {
            get { return myLoggingFolder; }
            set
            {
                myLoggingFolder = value;
                // Runs after the assignment so the line goes to the new folder; a null or empty
                // value makes it write nothing.
                WriteLog("Logging folder set.");
            }
        }

        public static Logger Instance
        {
            get { return myLogger; }
        }

        public void WriteLog(string paMessage)
        {
            if (!string.IsNullOrEmpty(myLoggingFolder))
            {
                lock (myLoggerLockObject)
                {
                    try
                    {
                        // Opens in append mode, so later messages on the same day add to one file
                        // instead of replacing it.
                        using (var streamWriter = new StreamWriter(myLoggingFolder +
                                                                   "\\" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt",
                                                                   true, Encoding.UTF8))
                        {
                            // The 23-character timestamp is padded to 24, so each message starts
                            // in the same column.
                            streamWriter.WriteLine(DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff").PadRight(24) +
                                                   paMessage);
                        }
                    }
                    catch (Exception)
                    {
                        // Logging not available, no worries.
                    }
                }
            }
        }
    }
}
