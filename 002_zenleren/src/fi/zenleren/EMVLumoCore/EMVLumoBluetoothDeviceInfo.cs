/*
 * Holds a snapshot of one Bluetooth device's state: three flags, an address, a name and two
 * timestamps. Values come in only through the internal constructor, and public properties expose
 * them read-only.
 */
namespace fi.zenleren.EMVLumoCore
{
    public class EMVLumoBluetoothDeviceInfo
    {
        /// <summary>
        /// Leaves every value at its default: the three flags are false, the address and name are
        /// null, and both timestamps are DateTime.MinValue.
        /// </summary>
        public EMVLumoBluetoothDeviceInfo()
        {
            // NOP
        }

        /// <summary>
        /// Only code in the same assembly can call this. Each argument goes unchanged through its
        /// private setter, with no checks, so null or empty strings are stored as given.
        /// </summary>
        internal EMVLumoBluetoothDeviceInfo(bool authenticated, bool connected, bool remembered, string deviceAddress, string deviceName, System.DateTime lastSeen, System.DateTime lastUsed)
        {
            SetAuthenticated(authenticated);
            SetConnected(connected);
            SetRemembered(remembered);
            SetDeviceAddress(deviceAddress);
            SetDeviceName(deviceName);
            SetLastSeen(lastSeen);
            SetLastUsed(lastUsed);
        }

        private bool deviceAuthenticated;
        public bool Authenticated { get { return deviceAuthenticated; } }
        /// <summary>
        /// The setters are private, so once an object is built, only code inside this class can
        /// change its values.
        /// </summary>
        private void SetAuthenticated(bool value) { deviceAuthenticated = value; }

        private bool deviceConnected;
        public bool Connected { get { return deviceConnected; } }
        private void SetConnected(bool value) { deviceConnected = value; }

        private bool deviceRemembered;
        public bool Remembered { get { return deviceRemembered; } }
        private void SetRemembered(bool value) { deviceRemembered = value; }

        private string deviceAddress;
        public string DeviceAddress { get { return deviceAddress; } }
        private void SetDeviceAddress(string value) { deviceAddress = value; }

        private string deviceName;
        public string DeviceName { get { return deviceName; } }
        private void SetDeviceName(string value) { deviceName = value; }

        private System.DateTime deviceLastSeen;
        public System.DateTime LastSeen { get { return deviceLastSeen; } }
        private void SetLastSeen(System.DateTime value) { deviceLastSeen = value; }

        private System.DateTime deviceLastUsed;
        public System.DateTime LastUsed { get { return deviceLastUsed; } }
        private void SetLastUsed(System.DateTime value) { deviceLastUsed = value; }
    }
}
