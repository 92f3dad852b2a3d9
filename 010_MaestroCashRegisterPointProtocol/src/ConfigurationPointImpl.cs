using System;
using static Maestro.CashRegister.PointProtocol.Communication.SerialPort;

namespace Maestro.CashRegister.PointProtocol
{
    /// <summary>
    /// Point terminal implementation of Configurate. It holds one protocol instance, created on the
    /// first use of Protocol, whose constructor fills the settings below from PointSection.
    /// </summary>
    public sealed class ConfigurationPointImpl : Configurate, IPointConfiguration
    {
        private Lazy<TransactionProtocol> protocol;

        public ConfigurationPointImpl()
        {
            this.protocol = new Lazy<TransactionProtocol>(() => new TransactionProtocolPointImpl(this), false);
        }

        public override TransactionProtocol Protocol
        {
            get { return this.protocol.Value; }
        }

        /// <summary>
        /// This protocol has no settings screen.
        /// </summary>
        public override object ConfigurationControl
        {
            get { return null; }
        }

        public string SerialPortName { get; set; }
        public int SerialPortBaudRate { get; set; }
        public Parity SerialPortParity { get; set; }
        public int SerialPortDataBits { get; set; }
        public StopBit SerialPortStopBits { get; set; }
        public int SerialPortReadTimeout { get; set; }
        public int SerialPortWriteTimeout { get; set; }
        public uint CashRegisterNumber { get; set; }
        public string MerchantIdNumber { get; set; }
    }
}
