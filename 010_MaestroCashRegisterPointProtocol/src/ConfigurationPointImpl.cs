using System;
using System.Threading;
using System.Windows;
using static Maestro.CashRegister.PointProtocol.Communication.SerialPort;

namespace Maestro.CashRegister.PointProtocol
{
    /// <summary>
    /// Point terminal implementation of Configurate. It holds one protocol instance, created on the
    /// first use of Protocol, whose constructor fills the settings below from PointSection. Creating
    /// it late lets the settings and the serial port be used where WPF is missing (Mono).
    /// </summary>
    public sealed class ConfigurationPointImpl : Configurate, IPointConfiguration
    {
        private Lazy<TransactionProtocol> protocol;

        public ConfigurationPointImpl()
        {
            this.protocol = new Lazy<TransactionProtocol>(CreateProtocol, false);
        }

        /// <summary>
        /// The protocol shows its dialogs through Application.Current's dispatcher and builds its
        /// window in its constructor, so it is built on that dispatcher's thread. A host that is not a
        /// WPF application gets one on an STA thread of its own.
        /// </summary>
        private TransactionProtocol CreateProtocol()
        {
            if (Application.Current == null)
            {
                var ready = new ManualResetEventSlim();
                var thread = new Thread(() => {
                    var application = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                    ready.Set();
                    application.Run();
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.IsBackground = true;
                thread.Start();
                ready.Wait();
            }
            return Application.Current.Dispatcher.Invoke(() => new TransactionProtocolPointImpl(this));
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
