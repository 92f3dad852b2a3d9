/*
 * Buffers log messages in memory and appends them to one text file per day, named with the entry's
 * date as a prefix. WriteToLog filters by level against maxLogLevel and queues the entry. It
 * flushes when five entries wait, when five seconds have passed since the last periodic flush, or
 * on request. The instance and the shared queue are created together on the first access to
 * Instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
namespace Maestro.CashRegister
{
    public class LogWriter
    {
        private static LogWriter instance;
        private static string logDir = @"C:\EMVPOLLER\LOG\";
        private static string logFile = "MaestroLumoLog.txt";

        private static int maxLogAge = int.Parse("5");
        private static int queueSize = int.Parse("5");

        private static Queue<Log> logQueue;

        private static DateTime LastFlushed = DateTime.Now;
        /// <summary>
        /// The default of 0 lets only OnlyExceptions messages through until a caller raises it; -1
        /// blocks every message.
        /// </summary>
        public int maxLogLevel;

        public enum LogLevelType : int { NoLogSaving = -1, OnlyExceptions = 0, MinimumSaving = 1, MediumSaving = 2, ExtendedSaving = 3 }

        public static LogWriter Instance
        {
            get
            {
                if (null == instance)
                {
                    instance = new LogWriter();
                    logQueue = new Queue<Log>();
                }

                return instance;
            }
        }
        private LogWriter()
        {
            
        }
        public void WriteToLog(string message, LogLevelType logLevelType = LogLevelType.ExtendedSaving, bool flush = false)
        {
            // Example: with maxLogLevel 2, a MediumSaving (2) message is queued but one at the
            // default ExtendedSaving (3) is dropped. A message given the NoLogSaving level is
            // never written.
            if (logLevelType >= LogLevelType.OnlyExceptions && logLevelType <= (LogLevelType)maxLogLevel)
            {
                lock (logQueue)
                {
                    Log log = new Log(message);
                    logQueue.Enqueue(log);
                    // Because of short-circuiting, DoPeriodicFlush runs, and resets its timer,
                    // only when fewer than five entries are waiting.
                    if (logQueue.Count >= queueSize || DoPeriodicFlush() || flush)
                    {
                        FlushLog();
                    }
                }
            }
        }

        private bool DoPeriodicFlush()
        {
            TimeSpan logAge = DateTime.Now - LastFlushed;
            if (logAge.TotalSeconds >= maxLogAge)
            {
                LastFlushed = DateTime.Now;
                return true;
            }
            else
            {
                return false;
            }
        }
        private void FlushLog()
        {
            while (logQueue.Count > 0)
            {
                Log log = logQueue.Peek();

                // Each entry goes to the file for its own creation date, so entries queued before
                // midnight still land in that day's file.
                string logFilePath = logDir + log.LogDate + "_" + logFile;
                // If the directory does not exist, the loop stops and the queue, this entry
                // included, stays queued until a later flush.
                if (!System.IO.Directory.Exists(logDir))
                {                    
                    return;
                }
                logQueue.Dequeue();
                // FileMode.Append creates a missing file; the file is opened and closed once per
                // entry.
                using (FileStream fs = File.Open(logFilePath, FileMode.Append, FileAccess.Write))
                using (StreamWriter sw = new StreamWriter(fs))
                    sw.WriteLine(string.Format("{0}\t{1}", log.LogTime, log.Message));
            }
        }

    }
    public class Log
    {
        public string Message { get; set; }
        public string LogTime { get; set; }
        public string LogDate { get; set; }

        public Log(string message)
        {
            this.Message = message;
            this.LogDate = DateTime.Now.ToString("yyyy-MM-dd");
            this.LogTime = DateTime.Now.ToString("HH:mm:ss.fff");
            
        }
    }


}
