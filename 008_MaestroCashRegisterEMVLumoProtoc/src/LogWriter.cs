/*
 * Buffers log messages in a static queue behind a single lazily created instance and appends them
 * to text files in a fixed folder. WriteToLog drops messages below OnlyExceptions or above
 * maxLogLevel and queues the rest under a lock. It flushes the whole queue when the queue holds
 * five entries, when five seconds have passed since the last timed flush, or when the caller asks.
 * Each entry goes to a file named from its LogDate plus the fixed file name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;


namespace Maestro.CashRegister.EMVLumoProtocol
{
    public class LogWriter
    {

        private static String logDir = "C:\\EMVPOLLER\\LOG\\";
        private static String logFile = @"MaestroLumoLog.txt";
        private static LogWriter instance;
        private static Queue<Log> logQueue;

        private static Int32 maxLogAge = Int32.Parse("5"); //in Seconds
        private static Int32 queueSize = Int32.Parse("5");

        private static DateTime LastFlushed = DateTime.Now;

        /// <summary>
        /// Defaults to 0, so only OnlyExceptions messages pass until a caller raises it.
        /// </summary>
        public int maxLogLevel;


        public enum LogLevelType
        {
            NoLogSaving = -1,
            OnlyExceptions,
            MinimumSaving,
            MediumSaving,
            ExtendedSaving
        }

        private LogWriter() { }

        public static LogWriter Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new LogWriter();
                    logQueue = new Queue<Log>();
                }

                return instance;
            }
        }

        public void WriteToLog(String message, LogLevelType logLevelType, Boolean flush = false)
        {
            if ((logLevelType >= LogLevelType.OnlyExceptions) && (logLevelType <= (LogLevelType)maxLogLevel))
            {
                lock (logQueue)
                {
                    Log log = new Log(message);
                    logQueue.Enqueue(log);
                    // DoPeriodicFlush runs only while the queue holds fewer than five entries, so
                    // a size-triggered flush leaves the timer unchanged.
                    if ((logQueue.Count >= queueSize || this.DoPeriodicFlush()) || flush)
                    {
                        this.FlushLog();
                    }
                }
            }
        }

        private Boolean DoPeriodicFlush()
        { 
            // After 6 seconds this returns true and restarts the timer; after 3 it returns false.
            TimeSpan tSpan = DateTime.Now - LogWriter.LastFlushed;

            double secsElapsed = tSpan.TotalSeconds;
            if(secsElapsed >= LogWriter.maxLogAge)
            {
                 LogWriter.LastFlushed = DateTime.Now;
                 return true;
            }

            return false;

        }

        private void FlushLog()
        {
            while (logQueue.Count > 0)
            {
                Log temp = logQueue.Peek();
                String fileName = logDir + temp.LogDate + "_" + logFile;

                if(!Directory.Exists(logDir))
                {
                    // A missing folder leaves the whole queue, this message included, queued
                    // for a later flush.
                    return;//fail silent
                }
                logQueue.Dequeue();

                // Append creates the file if needed; reopening it per entry lets entries with
                // different LogDate values land in separate files.
                using (FileStream fs = File.Open(fileName, FileMode.Append, FileAccess.Write))
                using (StreamWriter sw = new StreamWriter(fs))
                {
                    sw.WriteLine(String.Format("{0}\t{1}", temp.LogTime, temp.Message));

                }
            }
        }
    }
}
