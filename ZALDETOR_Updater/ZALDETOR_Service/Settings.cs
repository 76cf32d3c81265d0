/*
 * Holds configuration as get/set properties over fields whose initial values are the defaults used
 * when the registry has no value. RegistrySetter copies RegistryRoot as its default key and fills
 * a new instance through reflection, looking properties up by the exact names it passes, so
 * renaming a property silently stops it from loading. Every property except RegistryRoot is
 * virtual and read-write, with no validation.
 */
using Microsoft.Win32;

namespace ZALDETOR_Service
{
    /// <summary>
    /// There is no constructor logic; each instance starts from the field initialisers below.
    /// </summary>
    public class Settings
    {
        private bool seperateReaders = false;
        private bool useproxy = false;
        private bool reclaimMode = false;
        private bool multipleReaderAllowed = false;
        private bool cardActivation = false ;
        private bool imageUpload = false ;

        /// <summary>
        /// Default subkey under HKEY_LOCAL_MACHINE; it is exposed read-only through RegistryRoot.
        /// </summary>
        private string registryRoot = @"SOFTWARE\EVBETOR GmbH\ZALDETOR\Settings";
        private string connectorDev = "https://zaldetor-dev.example/connector/xml/";
        private string connectorBeta = "https://zaldetor-beta.example/connector/xml/";
        /// <summary>
        /// Default for ConnectorUrl; GetValuesFromRegistry does not replace it even though a
        /// connectorUrl value is seeded.
        /// </summary>
        private string connector = "https://zaldetor.example/connector/xml/";
        private string backend = "https://zaldetor.example";
        private string cardReaderCheckIn = "";
        private string cardReaderCheckOut = "";
        /// <summary>
        /// A number of seconds, exposed as TimeoutWindow.
        /// </summary>
        private int timoutSeconds = 10;
        private bool playSound = true;
        private SoundThemeKey soundTheme = SoundThemeKey.Classic;
        private string proxyUrl = "";
        private string proxyPort = "";
        private string proxyUserName = "";
        private string proxyPassword = "";
        /// <summary>
        /// Kept as a string, so a registry value such as "true" is stored as text rather than
        /// parsed.
        /// </summary>
        private string firstUse = "";
        /// <summary>
        /// Backs ClientHash; RegistrySetter looks up the property name, not this field's name.
        /// </summary>
        private string configKey = "";
        /// <summary>
        /// Matches the conType default that SetDefaultValuesToRegistry seeds.
        /// </summary>
        private string conType = "Live";
        private string cardActivationUrl = "";
        private string imageUploadUrl = "";
        private string studio = "";
        private string studioPackages = "";

        public virtual string ConnectorUrl
        {
            get { return connector; }
            set { connector = value; }
        }

        public virtual string CardActivationUrl
        {
            get { return cardActivationUrl; }
            set { cardActivationUrl = value; }
        }

        public virtual bool CardActivation
        {
            get { return cardActivation; }
            set { cardActivation = value; }
        }

        public virtual string ImageUploadUrl
        {
            get { return imageUploadUrl; }
            set { imageUploadUrl = value; }
        }

        public virtual bool ImageUpload
        {
            get { return imageUpload; }
            set { imageUpload = value; }
        }

        public virtual string Backend
        {
            get { return backend; }
            set { backend = value; }
        }

        /// <summary>
        /// Get-only; RegistrySetter copies it in its constructor, and SetRoot is the way to use
        /// another key.
        /// </summary>
        public virtual string RegistryRoot { get { return registryRoot; } }

        public virtual string CardReaderCheckIn
        {
            get { return cardReaderCheckIn; }
            set { cardReaderCheckIn = value; }
        }

        public virtual string CardReaderCheckOut
        {
            get { return cardReaderCheckOut; }
            set { cardReaderCheckOut = value; }
        }

        public virtual int TimeoutWindow
        {
            get { return timoutSeconds;}
            set { timoutSeconds = value; }
        }

        public virtual bool SeperateReaders
        {
            get { return seperateReaders; }
            set { seperateReaders = value; }
        }

        public virtual bool PlaySound
        {
            get { return playSound; }
            set { playSound = value; }
        }

        /// <summary>
        /// Starts as Classic from the field initialiser.
        /// </summary>
        public virtual SoundThemeKey SoundTheme
        {
            get { return soundTheme; }
            set { soundTheme = value; }
        }

        /// <summary>
        /// Keine is the first member, so default(SoundThemeKey) is Keine, not the field's Classic.
        /// </summary>
        public enum SoundThemeKey
        {
            Keine, Classic
        }

        public virtual string ProxyUrl
        {
            get { return proxyUrl; }
            set { proxyUrl = value; }
        }

        public virtual string ProxyPort
        {
            get { return proxyPort; }
            set { proxyPort = value; }
        }

        public virtual string ProxyUserName
        {
            get { return proxyUserName; }
            set { proxyUserName = value; }
        }

        /// <summary>
        /// Receives the decrypted prxpw text from GetKeyFromRegistry, or null when decryption
        /// fails.
        /// </summary>
        public virtual string ProxyPassword
        {
            get { return proxyPassword; }
            set { proxyPassword = value; }
        }

        public virtual string FirstUse
        {
            get { return firstUse; }
            set { firstUse = value; }
        }

        /// <summary>
        /// Filled from the clientHash registry value.
        /// </summary>
        public virtual string ClientHash
        {
            get { return configKey; }
            set { configKey = value; }
        }

        /// <summary>
        /// Not loaded by GetValuesFromRegistry, so it keeps its false default there.
        /// </summary>
        public virtual bool ReclaimMode
        {
            get { return reclaimMode; }
            set { reclaimMode = value; }
        }

        public virtual bool MultipleReaderAllowed
        {
            get { return multipleReaderAllowed; }
            set { multipleReaderAllowed = value; }
        }

        /// <summary>
        /// Loaded from useproxy through Convert.ToBoolean, so a stored "True" gives true.
        /// </summary>
        public virtual bool UseProxy
        {
            get { return useproxy; }
            set { useproxy = value; }
        }

        public virtual string ConType
        {
            get { return conType; }
            set { conType = value; }
        }

        public virtual string Studio
        {
            get { return studio; }
            set { studio = value; }
        }

        public virtual string StudioPackages
        {
            get { return studioPackages; }
            set { studioPackages = value; }
        }
    }
}
