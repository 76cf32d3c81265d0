namespace CardReaderLib
{
    /// <summary>
    /// Plain holder for the reader's driver details; every field starts as an empty string, never
    /// null.
    /// </summary>
    public class HardwareInformation
    {
        private string providerName = "";
        private string driverDesc = "";
        private string driverVersion = "";
        private string driverDate = "";
        private string deviceId = "";
        public HardwareInformation()
        { }

        /// <summary>
        /// Der Handelsnamen des Kartenlesers
        /// </summary>
        public string Provider
        {
            get { return providerName; }
            set { providerName = value; }
        }

        /// <summary>
        /// Gibt den Treibernamen des Kartenlesers an
        /// </summary>
        public string DriverName
        {
            get { return driverDesc; }
            set { driverDesc = value; }
        }

        /// <summary>
        /// Version des verwendeten Treibers
        /// </summary>
        public string DriverVersion
        {
            get { return driverVersion; }
            set { driverVersion = value; }
        }

        /// <summary>
        /// Zeitliche Ersterstellung des Treibers
        /// </summary>
        public string DriverDate
        {
            get { return driverDate; }
            set { driverDate = value; }
        }

        /// <summary>
        /// Geräte Identifizierung
        /// </summary>
        public string DeviceId
        {
            get { return deviceId; }
            set { deviceId = value; }
        }
    }
}
