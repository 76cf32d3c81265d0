/*
 * Holds one USB device description. The full constructor copies the given fields and derives Vid
 * and Pid from the device instance path. Identity fields are read-only afterwards, while names,
 * driver data and vendor stay settable, so that a lookup can add Vendor and SCardFriendlyName
 * later.
 */
namespace CardReaderLib
{
    /// <summary>
    /// In dieser Klasse wird die Geräteinformationen hinterlegt.
    /// </summary>
    public class USBDeviceInfo
    {
        /// <summary>
        /// Constructors.
        /// </summary>
        public USBDeviceInfo() { }

        /// <summary>
        /// deviceID needs a backslash followed by a segment with at least two '&amp;'-separated
        /// parts, or the Split indexing throws; "USB\VID_1234&amp;PID_5678\X" gives Vid "1234" and
        /// Pid "5678".
        /// </summary>
        public USBDeviceInfo(int id, string vendor, string configuredName, string deviceID, string name, string hardwareid, string serialnumber, string manufacturer, string driverversion, string driverprovidername, string displayedIdentifier)
        {
            Id = id;
            DeviceID = deviceID;
            Vendor = vendor;
            // Only the exact prefix is removed, so "VID_DA12" becomes "DA12".
            Vid = deviceID.Split('\\')[1].Split('&')[0].Replace("VID_", "");
            Pid = deviceID.Split('\\')[1].Split('&')[1].Replace("PID_", "");
            Manufacturer = manufacturer;
            FriendlyName = name;
            HardwareID = hardwareid;
            SerialNumber = serialnumber;
            DriverVersion = driverversion;
            DriverProviderName = driverprovidername;
            ConfiguredName = configuredName;
            DisplayedIdentifier = displayedIdentifier;
        }

        /// <summary>
        /// Orders entries that share a serial when the reader's device lookup ranks them.
        /// </summary>
        public virtual int Id { get; private set; }

        public virtual string DeviceID { get; private set; }

        public virtual string Vid { get; private set; }

        public virtual string Pid { get; private set; }

        public virtual string FriendlyName { get; private set; }

        public virtual string HardwareID { get; private set; }

        public virtual string SerialNumber { get; private set; }

        public virtual string Manufacturer { get; private set; }

        public virtual string ConfiguredName { get; set; }

        public virtual string DriverProviderName { get; set; }

        public virtual string DriverVersion { get; set; }

        public virtual string Vendor { get; set; }

        public virtual string SCardFriendlyName { get; set; }

        public virtual string DisplayedIdentifier { get; set; }

    }
}
