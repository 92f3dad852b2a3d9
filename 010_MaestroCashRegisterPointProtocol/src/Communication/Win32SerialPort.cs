using System;
using System.Runtime.InteropServices;

namespace Maestro.CashRegister.PointProtocol.Communication {
    /// <summary>
    /// kernel32:n sarjaporttikutsut, joita SerialPort käyttää.
    /// </summary>
    internal static class Win32SerialPort {
        /// <summary>
        /// Access rights for CreateFile.
        /// </summary>
        public const uint GENERIC_READ = 0x80000000;
        public const uint GENERIC_WRITE = 0x40000000;
        /// <summary>
        /// A serial port is a device that already exists, so it can only be opened, never created.
        /// </summary>
        public const uint OPEN_EXISTING = 3;

        /// <summary>
        /// The fields must keep the Win32 DCB order and sizes. Flags packs the DCB bit fields into
        /// one 32-bit word. DCBlength must hold the struct size before the struct is passed in.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DCB {
            public uint DCBlength;
            public uint BaudRate;
            public uint Flags;
            public ushort wReserved;
            public ushort XonLim;
            public ushort XoffLim;
            public byte ByteSize;
            public byte Parity;
            public byte StopBits;
            public byte XonChar;
            public byte XoffChar;
            public byte ErrorChar;
            public byte EofChar;
            public byte EvtChar;
            public ushort wReserved1;
        }

        /// <summary>
        /// Values are in milliseconds. A read may last ReadTotalTimeoutMultiplier times the byte
        /// count plus ReadTotalTimeoutConstant.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct COMMTIMEOUTS {
            public uint ReadIntervalTimeout;
            public uint ReadTotalTimeoutMultiplier;
            public uint ReadTotalTimeoutConstant;
            public uint WriteTotalTimeoutMultiplier;
            public uint WriteTotalTimeoutConstant;
        }

        /// <summary>
        /// On failure this returns INVALID_HANDLE_VALUE (-1), not zero. SetLastError lets
        /// Marshal.GetLastWin32Error give the cause.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern IntPtr CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
                                               IntPtr lpSecurityAttributes, uint dwCreationDisposition,
                                               uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        /// <summary>
        /// lpDef is a mode string in the form used by the mode command, for example "baud=9600
        /// parity=N data=8 stop=1".
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern bool BuildCommDCBAndTimeouts(string lpDef, ref DCB lpDCB, ref COMMTIMEOUTS lpCommTimeouts);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetCommState(IntPtr hFile, ref DCB lpDCB);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetCommTimeouts(IntPtr hFile, ref COMMTIMEOUTS lpCommTimeouts);

        /// <summary>
        /// lpOverlapped is IntPtr.Zero for a blocking read. The COMMTIMEOUTS set on the handle
        /// decide how long it waits.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool ReadFile(IntPtr hFile, byte[] lpBuffer, uint nNumberOfBytesToRead,
                                           out uint lpNumberOfBytesRead, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool WriteFile(IntPtr hFile, byte[] lpBuffer, uint nNumberOfBytesToWrite,
                                            out uint lpNumberOfBytesWritten, IntPtr lpOverlapped);

        /// <summary>
        /// CancelIo cancels only the I/O started by the calling thread on this handle.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CancelIo(IntPtr hFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);
    }
}
