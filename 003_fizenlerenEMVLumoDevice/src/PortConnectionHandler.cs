using System;
using System.IO;
using System.Threading;
using fi.zenleren.EMVLumoErrors;

namespace fi.zenleren.EMVLumoDevice
{
    /// <summary>
    /// Finds the terminal's USB serial port and watches whether the port is there: it reports
    /// Disconnected when the device node goes away and not Disconnected when it comes back.
    /// </summary>
    internal class PortConnectionHandler
    {
        public delegate void PortStateChangedHandler(bool Disconnected);
        public event PortStateChangedHandler PortStateChangeReceived;
        public event ErrorMessageEventHandler HasErrorMessage;

        private const string m_SerialById = "/dev/serial/by-id";
        private Timer m_Timer;
        private bool m_Present;

        public string PortName { get; set; }

        /// <summary>The first port whose USB id names a Sagem or Ingenico device, or "".</summary>
        public string GetFirstSagemPort()
        {
            try
            {
                if (Directory.Exists(m_SerialById))
                    foreach (string port in Directory.GetFiles(m_SerialById))
                        if (port.IndexOf("Sagem", StringComparison.OrdinalIgnoreCase) >= 0 || port.IndexOf("Ingenico", StringComparison.OrdinalIgnoreCase) >= 0)
                            return port;
            }
            catch (Exception ex)
            {
                if (HasErrorMessage != null)
                    HasErrorMessage("PortConnectionHandler", "GetFirstSagemPort", ex.Message);
            }
            return "";
        }

        public void Start()
        {
            m_Present = File.Exists(PortName);
            m_Timer = new Timer(CheckPort, null, 1000, 1000);
        }

        public void Stop()
        {
            if (m_Timer != null)
                m_Timer.Dispose();
            m_Timer = null;
        }

        private void CheckPort(object state)
        {
            bool present = File.Exists(PortName);
            if (present != m_Present)
            {
                m_Present = present;
                if (PortStateChangeReceived != null)
                    PortStateChangeReceived(!present);
            }
        }
    }
}
