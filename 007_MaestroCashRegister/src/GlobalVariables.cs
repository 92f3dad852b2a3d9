namespace Maestro.CashRegister
{
    /// <summary>
    /// Telemetry.instance is public and writable, so a client assigned there replaces the lazily
    /// created one.
    /// </summary>
    public enum ProtocolTypes
    {
        EmvLumo,
        Point
    }

    public class GlobalVariables
    { 
        /// <summary>
        /// Holds the enum's default, EmvLumo, until something assigns it.
        /// </summary>
        private static ProtocolTypes _protocolType;
        public static ProtocolTypes ProtocolType 
        { 
            get 
            { 
                return _protocolType;
            } 
            set
            { 
                _protocolType = value;
            }
        }
    }
}
