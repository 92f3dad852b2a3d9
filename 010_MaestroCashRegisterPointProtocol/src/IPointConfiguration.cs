using static Maestro.CashRegister.PointProtocol.Communication.SerialPort;

namespace Maestro.CashRegister.PointProtocol
{
    /// <summary>
    /// This interface defines the set of configuration properties of Point protocol layer.
    /// </summary>
    internal interface IPointConfiguration
    {
        /// <summary>
        /// Gets or sets - The serial communication port through which the Maestro.CashRegister.PointProtocol.PointProtocol component communicates with the external payment terminal point.
        /// </summary>
        string SerialPortName { get; set; }
        /// <summary>
        /// Gets or sets - Serial Port baud rate.
        /// </summary>
        int SerialPortBaudRate { get; set; }
        /// <summary>
        /// Gets or sets - Serial port parity.
        /// </summary>
        Parity SerialPortParity { get; set; }
        /// <summary>
        /// Gets or sets - Serial port data bits.
        /// </summary>
        int SerialPortDataBits { get; set; }
        /// <summary>
        /// Gets or sets - Serial port stop bit.
        /// </summary>
        StopBit SerialPortStopBits { get; set; }
        /// <summary>
        /// Gets or sets - Serial port read timeout.
        /// </summary>
        int SerialPortReadTimeout { get; set; }
        /// <summary>
        /// Gets or sets - Serial port write timeout.
        /// </summary>
        int SerialPortWriteTimeout { get; set; }
        /// <summary>
        /// Gets or sets - Cash register number.
        /// </summary>
        uint CashRegisterNumber { get; set; }
        /// <summary>
        /// Gets or sets - Merchant id.
        /// </summary>
        string MerchantIdNumber { get; set; }
    }
}
