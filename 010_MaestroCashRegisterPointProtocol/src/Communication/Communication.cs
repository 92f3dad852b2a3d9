/*
 * Drives a Windows serial port directly through Win32 handle calls, logging each open and close
 * step. A non-zero handle field marks the port as open. Line settings and timeouts can only be
 * changed while the port is closed, because Open reads them once: it creates the handle, builds a
 * device control block from a mode string, and applies it together with the timeouts. After that,
 * Read and Write use the handle, SetComTimeouts can change the read timeout in place, and Dispose
 * or the finalizer cancels pending I/O and closes the handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Maestro.CashRegister.PointProtocol.Communication {
    /// <summary>
    /// Thrown for failed Win32 port calls; the messages built in this class carry the code from
    /// Marshal.GetLastWin32Error.
    /// </summary>
    public sealed class SerialPortException : Exception {
        public SerialPortException() { }

        public SerialPortException(string message) : base(message) { }

        public SerialPortException(string message, Exception innerException)
            : base(message, innerException) { }
    }

    public sealed class SerialPort : IDisposable {
        /// <summary>
        /// Maps each Parity value to the letter used for the parity field of the mode string built
        /// in Open.
        /// </summary>
        private static readonly Dictionary<Parity, string> parityMapper = new Dictionary<Parity, string> {
            { Parity.None, "n"},
            { Parity.Odd, "o"},
            { Parity.Even, "e"},
            { Parity.Mark, "m"},
            { Parity.Space, "s"},
        };
        /// <summary>
        /// Maps stop bits to their mode-string values. StopBit.None has no entry, so the StopBits
        /// setter rejects it and Open never looks it up.
        /// </summary>
        private static readonly Dictionary<StopBit, string> stopBitMapper = new Dictionary<StopBit, string> {
            { StopBit.One, "1"},
            { StopBit.OnePointFive, "1.5"},
            { StopBit.Two, "2"},
        };
        /// <summary>
        /// The only values the DataBits setter accepts.
        /// </summary>
        private static readonly List<int> supportedDataBits = new List<int> { 5, 6, 7, 8 };
        private bool disposed;
        private int dataBits = 8;
        private int baudRate;
        private Parity parityBits;
        private int readTimeout;
        private StopBit stopBits = StopBit.One;
        /// <summary>
        /// IntPtr.Zero means closed; ThrowExceptionIfOpen and ThrowExceptionIfNotOpen both test
        /// this value.
        /// </summary>
        private IntPtr serialPortHandle = IntPtr.Zero;
        private int writeTimeout;

        public enum Parity {
            None,
            Odd,
            Even,
            Mark,
            Space
        }
        public enum StopBit {
            None,
            One,
            Two,
            OnePointFive
        }

        public SerialPort(string portName) {
            PortName = portName;
        }

        /// <summary>
        /// Runs only if Dispose was not called, so the handle is still released.
        /// </summary>
        ~SerialPort() {
            Dispose(false);
        }

        /// <summary>
        /// Exposes the accepted data-bit values so callers can check a value before setting
        /// DataBits.
        /// </summary>
        public static IEnumerable<int> SupportedDataBits { get { return supportedDataBits; } }
        
        /// <summary>
        /// Like the other settings, this throws InvalidOperationException once the port is open,
        /// because its value is applied only inside Open.
        /// </summary>
        public int BaudRate
        {
            get { return baudRate; }
            set {
                ThrowExceptionIfOpen();
                baudRate = value;
            }
        }

        public int DataBits
        {
            get { return dataBits; }
            set {
                ThrowExceptionIfOpen();
                // Any value other than 5, 6, 7 or 8 throws and leaves the previous value in place.
                if (supportedDataBits.Contains(value))
                    dataBits = value;
                else
                    throw new ArgumentOutOfRangeException();
            }
        }

        public Parity ParityBits
        {
            get { return parityBits; }
            set {
                ThrowExceptionIfOpen();
                parityBits = value;
            }
        }

        public string PortName { get; private set; }

        public StopBit StopBits
        {
            get { return stopBits; }
            set {
                ThrowExceptionIfOpen();
                string temp;
                // TryGetValue serves only as a membership test; the mapped string is read later in
                // Open.
                if (stopBitMapper.TryGetValue(value, out temp)) {
                    stopBits = value;
                }
                else
                    throw new ArgumentOutOfRangeException();
            }
        }

        public int WriteTimeout
        {
            get { return writeTimeout; }
            set {
                ThrowExceptionIfOpen();
                writeTimeout = value;
            }
        }

        public int ReadTimeout
        {
            get { return readTimeout; }
            set {
                ThrowExceptionIfOpen();
                readTimeout = value;
            }
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void Open() {
            LogWriter.Instance.WriteToLog("Yritetään avata sarjaporttia");
            ThrowExceptionIfOpen();
            // The \\.\ device-namespace prefix turns a name like COM12 into \\.\COM12, which Win32
            // needs for port numbers above 9. Share mode 0 asks for exclusive access to the port.
            IntPtr handle = Win32SerialPort.CreateFile("\\\\.\\" + PortName,
                                                       Win32SerialPort.GENERIC_READ |
                                                       Win32SerialPort.GENERIC_WRITE, 0, IntPtr.Zero,
                                                       Win32SerialPort.OPEN_EXISTING, 0, IntPtr.Zero);
            // CreateFile signals failure with INVALID_HANDLE_VALUE (-1), not with a zero handle.
            // That value is not kept, so the port stays closed.
            if (handle == new IntPtr(-1))
                throw new SerialPortException(String.Format("Can't open serial port Error:{0}",
                                                            Marshal.GetLastWin32Error()));
            serialPortHandle = handle;

            var dcb = new Win32SerialPort.DCB();
            // With BaudRate 9600, Parity.None, 8 data bits and StopBit.One, this yields "baud=9600
            // parity=n data=8 stop=1".
            string dcbInitStr = string.Format("baud={0} parity={1} data={2} stop={3}", BaudRate,
                                              parityMapper[ParityBits], DataBits, stopBitMapper[StopBits]);
            var tout = new Win32SerialPort.COMMTIMEOUTS();
            // The mode string is parsed into the DCB. The timeouts it fills are overwritten below
            // before use.
            if (!Win32SerialPort.BuildCommDCBAndTimeouts(dcbInitStr, ref dcb, ref tout))
                throw new SerialPortException(String.Format("Build Comm DCB and timeouts Error:{0}",
                                                            Marshal.GetLastWin32Error()));

            if (!Win32SerialPort.SetCommState(serialPortHandle, ref dcb))
                throw new SerialPortException(String.Format("Set Comm state Error:{0}",
                                                            Marshal.GetLastWin32Error()));
            // Once the first byte arrives, a read also ends when the gap between bytes exceeds 100
            // ms. The total read and write limits come from the properties. The multipliers are
            // zero, so the requested byte count does not lengthen those limits.
            tout.ReadIntervalTimeout = 100;
            tout.ReadTotalTimeoutConstant = (uint)ReadTimeout;
            tout.ReadTotalTimeoutMultiplier = 0;
            tout.WriteTotalTimeoutConstant = (uint)WriteTimeout;
            tout.WriteTotalTimeoutMultiplier = 0;
            if (!Win32SerialPort.SetCommTimeouts(serialPortHandle, ref tout))
                throw new SerialPortException(String.Format("Set Comm timeouts Error:{0}",
                                                            Marshal.GetLastWin32Error()));
            LogWriter.Instance.WriteToLog("Sarjaportti avattu");
        }

        /// <summary>
        /// Settaa sarjayhteyden timeout arvon portin lukemiseen.
        /// </summary>
        public void SetComTimeouts(uint readTimeout) {
            // Rebuilds the whole timeout set. It keeps the write limit from WriteTimeout and the
            // 100 ms byte gap, but replaces the total read limit. The ReadTimeout property keeps
            // its old value.
            var tout = new Win32SerialPort.COMMTIMEOUTS();
            tout.ReadIntervalTimeout = 100;
            tout.ReadTotalTimeoutConstant = readTimeout;
            tout.ReadTotalTimeoutMultiplier = 0;
            tout.WriteTotalTimeoutConstant = (uint)WriteTimeout;
            tout.WriteTotalTimeoutMultiplier = 0;
            if (!Win32SerialPort.SetCommTimeouts(serialPortHandle, ref tout))
                throw new SerialPortException(String.Format("Set Comm timeouts Error:{0}",
                                                            Marshal.GetLastWin32Error()));
            LogWriter.Instance.WriteToLog("Säädetty sarjaportin timeout arvoja");
        }

        /// <summary>
        /// Lukee datan sarjaportista.
        /// </summary>
        /// <param name="buffer">Lukupuskuri</param>
        /// <param name="count">Lukijan määrä</param>
        /// <exception cref="SerialPortException">Datan luku ei onnistunut jonkin syyn takia.</exception>
        /// <returns>Luettujen tavujen määrä</returns>
        public int Read(byte[] buffer, int count, bool wait = true) {
            ThrowExceptionIfNotOpen();
            uint bytesRead = 0;
            int tryCount = 0;
            // jos wait true, odotetaan kunnes jotain dataa saadaan. Muuten luetaan datipuskurin verran, vaikka paljon tyhjääkin tulisi.
            while (bytesRead==0 && tryCount<3 && (wait || tryCount==0))
            {
                // A timeout is not a Win32 failure: ReadFile succeeds and reports fewer bytes,
                // possibly zero, in bytesRead.
                bool readFile = Win32SerialPort.ReadFile(serialPortHandle, buffer, (uint)count, out bytesRead, IntPtr.Zero);
                if (!readFile)
                    throw new SerialPortException(String.Format("Reading Error:{0}",
                                                                Marshal.GetLastWin32Error()));
                // Sleeps only in waiting mode; without wait, the loop condition already stops
                // after the first pass.
                if (bytesRead == 0 && wait)
                {
                    Thread.Sleep(10);
                }
                tryCount++;
            }
            return (int)bytesRead;
        }

        /// <summary>
        /// Kirjoitetaan bufferista halutun määrän tavuja sarjaporttiin.
        /// </summary>
        /// <param name="buffer">Kirjoituspuskuri</param>
        /// <param name="count">Kirjoituksen määrä</param>
        public void Write(byte[] buffer, int count) {
            ThrowExceptionIfNotOpen();
            uint bytesWrote = 0;
            // Blocks until all bytes are written or the write timeout set in Open or
            // SetComTimeouts expires.
            if (!Win32SerialPort.WriteFile(serialPortHandle, buffer, (uint)count, out bytesWrote, IntPtr.Zero))
                throw new SerialPortException(String.Format("Writing Error:{0}", Marshal.GetLastWin32Error()));
            // A write timeout is no Win32 error: WriteFile succeeds with fewer bytes written.
            if (bytesWrote != count)
                throw new SerialPortException(String.Format("Writing timeout: {0} of {1} bytes written", bytesWrote, count));
        }

        /// <summary>
        /// Guards I/O: throws ObjectDisposedException after disposal and InvalidOperationException
        /// before Open.
        /// </summary>
        private void ThrowExceptionIfNotOpen() {
            if (disposed)
                throw new ObjectDisposedException(GetType().Name);
            if (IntPtr.Zero == serialPortHandle)
                throw new InvalidOperationException();
        }
        /// <summary>
        /// Guards settings and Open: they are only allowed while the handle is still zero and the
        /// object is not disposed.
        /// </summary>
        private void ThrowExceptionIfOpen() {
            if (disposed)
                throw new ObjectDisposedException(GetType().Name);
            if (IntPtr.Zero != serialPortHandle)
                throw new InvalidOperationException();
        }

        private void Dispose(bool disposing) {
            // Logs on every call, including repeated calls after the port is already disposed.
            LogWriter.Instance.WriteToLog("Yritetään sulkea sarjaporttia");
            if (!disposed) {
                if (serialPortHandle != IntPtr.Zero) {
                    try {
                        // Aborts any pending read or write on the handle before it is closed.
                        Win32SerialPort.CancelIo(serialPortHandle);
                        Win32SerialPort.CloseHandle(serialPortHandle);
                        LogWriter.Instance.WriteToLog("Sarjaportti suljettu");
                    }
                    catch {
                    }
                    finally {
                        // Zeroing the handle in finally makes every later state check see the port
                        // as closed, even if closing failed.
                        serialPortHandle = IntPtr.Zero;
                    }
                }
                // Set even when the port was never opened, so a second call only logs.
                disposed = true;
            }
        }
    }
}
