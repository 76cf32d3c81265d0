using PelbeLia;
using ZALDETOR_Themes;
using System.Xml.Serialization;

namespace ZALDETOR
{
    /// <summary>
    /// The desk's settings. The user's own part is kept in the registry (RegistrySetter); the
    /// service sends its settings as the same &lt;Settings&gt; XML and reads the ones the desk sends.
    /// </summary>
    public class Settings
    {
        private string cardReaderCheckIn = "";
        private string cardReaderCheckOut = "";
        private bool seperateReaders = false;
        private int timeoutWindow = 10;
        private SoundThemeKey soundTheme = SoundThemeKey.Classic;
        private ThemeTypes displayTheme = ThemeTypes.Default;
        private int windowLeft = 0;
        private int windowTop = 0;

        private bool useProxy = false;
        private string proxyUrl = "";
        private string proxyPort = "";
        private string proxyUserName = "";
        private string proxyPassword = "";

        private string conType = "Live";
        private int selectedConfig = 0;
        private Configuration[] configurations;

        private bool adminMode = false;
        private bool reclaim = false;
        private bool reclaimMode = false;
        private bool multipleReaderAllowed = false;
        private bool cardActivationAllowed = false;
        private bool imageUploadAllowed = false;

        public string CardReaderCheckIn
        {
            get { return cardReaderCheckIn; }
            set { cardReaderCheckIn = value; }
        }

        public string CardReaderCheckOut
        {
            get { return cardReaderCheckOut; }
            set { cardReaderCheckOut = value; }
        }

        public bool SeperateReaders
        {
            get { return seperateReaders; }
            set { seperateReaders = value; }
        }

        /// <summary>
        /// Seconds the card window stays open.
        /// </summary>
        public int TimeoutWindow
        {
            get { return timeoutWindow; }
            set { timeoutWindow = value; }
        }

        public SoundThemeKey SoundTheme
        {
            get { return soundTheme; }
            set { soundTheme = value; }
        }

        public ThemeTypes DisplayTheme
        {
            get { return displayTheme; }
            set { displayTheme = value; }
        }

        public int WindowLeft
        {
            get { return windowLeft; }
            set { windowLeft = value; }
        }

        public int WindowTop
        {
            get { return windowTop; }
            set { windowTop = value; }
        }

        public bool UseProxy
        {
            get { return useProxy; }
            set { useProxy = value; }
        }

        public string ProxyUrl
        {
            get { return proxyUrl; }
            set { proxyUrl = value; }
        }

        public string ProxyPort
        {
            get { return proxyPort; }
            set { proxyPort = value; }
        }

        public string ProxyUserName
        {
            get { return proxyUserName; }
            set { proxyUserName = value; }
        }

        public string ProxyPassword
        {
            get { return proxyPassword; }
            set { proxyPassword = value; }
        }

        /// <summary>
        /// The connector in use: Live, Dev or Beta.
        /// </summary>
        public string ConType
        {
            get { return conType; }
            set { conType = value; }
        }

        /// <summary>
        /// Index of the chosen configuration in Configurations.
        /// </summary>
        public int SelectedConfig
        {
            get { return selectedConfig; }
            set { selectedConfig = value; }
        }

        public Configuration[] Configurations
        {
            get { return configurations; }
            set { configurations = value; }
        }

        public bool AdminMode
        {
            get { return adminMode; }
            set { adminMode = value; }
        }

        /// <summary>
        /// Whether this desk may reclaim cards.
        /// </summary>
        public bool Reclaim
        {
            get { return reclaim; }
            set { reclaim = value; }
        }

        /// <summary>
        /// Whether the service reclaims the cards presented now: set while the reclaim window is
        /// open.
        /// </summary>
        public bool ReclaimMode
        {
            get { return reclaimMode; }
            set { reclaimMode = value; }
        }

        public bool MultipleReaderAllowed
        {
            get { return multipleReaderAllowed; }
            set { multipleReaderAllowed = value; }
        }

        public bool CardActivationAllowed
        {
            get { return cardActivationAllowed; }
            set { cardActivationAllowed = value; }
        }

        public bool ImageUploadAllowed
        {
            get { return imageUploadAllowed; }
            set { imageUploadAllowed = value; }
        }

        /// <summary>
        /// The service names "no sound" Keine, so Off travels under that name.
        /// </summary>
        public enum SoundThemeKey
        {
            [XmlEnum("Keine")]
            Off,
            Classic
        }
    }
}
