/*
 * Holds one process-wide protocol type selection in a static field; the property reads and writes
 * it directly, with no change notification.
 */
namespace Maestro.CashRegister
{
    public enum ProtocolTypes
    {
        EmvLumo,
        Point
    }

    public class GlobalVariables
    { 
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
