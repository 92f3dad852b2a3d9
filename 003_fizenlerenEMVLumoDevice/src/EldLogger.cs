using System;
using fi.zenleren.EMVLumoUtil;

namespace fi.zenleren.EMVLumoDevice
{
    /// <summary>
    /// Logs the serial traffic with the terminal when the Serial log level is on. Raw data is a whole
    /// frame as written; otherwise the message body without the frame header and CRC.
    /// </summary>
    public class EldLogger
    {
        public void LogSerial(bool outgoing, bool raw, byte[] data)
        {
            TxtLogger.Instance.Log(TxtLogger.LogLevel.Serial, TxtLogger.LogType.Serial,
                (outgoing ? "TX " : "RX ") + (raw ? "raw " : "") + BitConverter.ToString(data));
        }
    }
}
