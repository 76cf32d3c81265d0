/*
 * Reads and writes string and bool values under one HKEY_LOCAL_MACHINE key, taken from
 * Settings.RegistryRoot or replaced with SetRoot, and copies chosen values into a Settings object
 * through reflection. Each operation reopens the key into the shared settingsKey field, so calls
 * replace each other's handle and one instance should not be used by several threads at once.
 * KeyAvailable gates most reads by checking that the named value exists and converts to a string;
 * missing values give empty defaults instead of exceptions. The proxy password value passes
 * through CryptString, an XOR against a byte stream derived from an embedded constant and the
 * stored startCode value, both on writing and on reading.
 */
using System;
using Microsoft.Win32;
using System.Reflection;
using ZALDETOR_Service;
using System.Security;


namespace ZALDETOR_Service
{
    public class RegistrySetter
    {
        /// <summary>
        /// Handle from the most recent open; almost every method reopens it before use.
        /// </summary>
        private RegistryKey settingsKey;
        private string[] keyNames;
        /// <summary>
        /// Provides the default root, and GetValuesFromRegistry replaces it with a new instance on
        /// each call.
        /// </summary>
        private Settings settings = new Settings();
        private string root = "";

        /// <summary>
        /// settingsKey is still null here, so only the root is taken; keyNames stays null until
        /// KeyAvailable runs.
        /// </summary>
        public RegistrySetter()
        {
            root = settings.RegistryRoot;
            if (settingsKey != null)
                keyNames = settingsKey.GetValueNames();
        }

        /// <summary>
        /// Affects only later calls, each of which reopens the key under the new path.
        /// </summary>
        public void SetRoot(string root)
        {
            this.root = root;
        }

        /// <summary>
        /// Returns "" when the value is missing or unreadable; otherwise it returns the value's
        /// ToString, so a DWORD 1 becomes "1".
        /// </summary>
        public virtual string GetStringValueFromRegistry(string name)
        {
            if (!KeyAvailable(name))
                return "";

            return settingsKey.GetValue(name).ToString();
        }

        /// <summary>
        /// Convert.ToBoolean accepts "True"/"false" strings and numbers (nonzero means true). Other
        /// strings, such as "yes", throw FormatException, which is not caught here.
        /// </summary>
        public virtual bool GetBoolValueFromRegistry(string name)
        {
            if (!KeyAvailable(name))
                return false;

            return Convert.ToBoolean(settingsKey.GetValue(name));
        }

        /// <summary>
        /// Opens the given path rather than root and leaves settingsKey on it. Returns true when
        /// the key is missing or has no values, including a key that has only subkeys.
        /// </summary>
        public bool IsKeyEmpty(string registryRoot)
        {
            settingsKey = Registry.LocalMachine.OpenSubKey(registryRoot, true);

            if (settingsKey != null && settingsKey.ValueCount > 0)
                return false;


            return true;
        }



        /// <summary>
        /// Default Values for the update registry keys
        /// </summary>
        /// <returns></returns>
        public bool SetDefaultVersionToRegistryIfNotExists()
        {

            // Creates the root key if needed and writes each module version only when that value
            // is absent, so existing versions are never overwritten.
            try
            {
                //Settings
                settingsKey = Registry.LocalMachine.OpenSubKey(root,true);


                // SetNewKeyToRegistry reopens root itself, so this handle matters only for
                // creating the key.
                if (settingsKey == null)
                    settingsKey = Registry.LocalMachine.CreateSubKey(root);

                SetNewKeyToRegistry("CardReaderLib", "2.0.1.0");
                SetNewKeyToRegistry("ZALDETOR", "2.0.1.0");
                SetNewKeyToRegistry("ZALDETOR Service", "2.0.1.0");
                SetNewKeyToRegistry("ZALDETOR Themes", "2.0.1.0");
                SetNewKeyToRegistry("ZALDETOR XML Interface", "2.0.1.0");
                SetNewKeyToRegistry("IPC_Pipe", "2.0.1.0");
                SetNewKeyToRegistry("ZALDETOR Updater", "2.0.1.0");

                settingsKey?.Close();
                return true;

            }
            catch (Exception)
            {
                return false;
            }

        }

        /// <summary>
        /// Default Values for the registry keys
        /// </summary>
        /// <returns></returns>
         public bool SetDefaultValuesToRegistry()
        {
            
            // Seeds defaults without overwriting values already present; the third argument of
            // each call names the matching Settings property.
            try
            {
                //Settings
                settingsKey = Registry.LocalMachine.OpenSubKey(root, true);


                if (settingsKey == null)
                    settingsKey = Registry.LocalMachine.CreateSubKey(root);

                // An existing startCode is kept, since GetDecriptionBytes derives the password key
                // stream from it.
                SetNewKeyToRegistry("startCode");
                SetNewKeyToRegistry("cardReaderIn", "", "CardReaderCheckIn");
                SetNewKeyToRegistry("cardReaderOut", "", "CardReaderCheckOut");
                SetNewKeyToRegistry("firstUse", "true", "FirstUse");
                SetNewKeyToRegistry("useproxy", "false", "UseProxy");
                SetNewKeyToRegistry("prxurl", "", "ProxyUrl");
                SetNewKeyToRegistry("prxport", "", "ProxyPort");
                SetNewKeyToRegistry("prxuser", "", "ProxyUserName");
                SetNewKeyToRegistry("prxpw", "", "ProxyPassword");
                SetNewKeyToRegistry("clientHash", "", "ClientHash");
                SetNewKeyToRegistry("seperateReaders", "false", "SeperateReaders");
                SetNewKeyToRegistry("multipleReaderAllowed", "false", "MultipleReaderAllowed");
                SetNewKeyToRegistry("connectorUrl", "", "ConnectorUrl");
                SetNewKeyToRegistry("backendUrl", "", "BackEndNewCard");
                SetNewKeyToRegistry("conType", "Live", "ConType");
                // BaseDirectory is the calling process's folder and ends with a backslash, which
                // lets CUpdater append the update folder name directly.
                string csPath = AppDomain.CurrentDomain.BaseDirectory;
                SetNewKeyToRegistry("CSPath", csPath);
                SetNewKeyToRegistry("studio", "", "Studio");
                SetNewKeyToRegistry("studioPackages", "", "StudioPackages");
                settingsKey?.Close();
                return true;

            }
            catch (Exception e)
            {
                System.Diagnostics.EventLog.WriteEntry("Belleto Check-In Service", "Registry: " + e.Message, System.Diagnostics.EventLogEntryType.Warning);
                return false;
            }

        }

        /// <summary>
        /// Builds a new Settings from its defaults and overwrites each listed property whose
        /// registry value is available; missing values keep their defaults. connectorUrl,
        /// backendUrl and CSPath are not read here, so their Settings properties keep the class
        /// defaults. firstUse is read as a string, so "true" stays the text "true".
        /// </summary>
        public virtual Settings GetValuesFromRegistry()
        {

            settingsKey = Registry.LocalMachine.OpenSubKey(root, true);

            // Replacing the field means a Settings object returned by an earlier call is left
            // unchanged.
            settings = new Settings();

            if (settingsKey != null)
            {
                if (KeyAvailable("cardReaderIn"))
                    GetKeyFromRegistry("CardReaderCheckIn", "cardReaderIn", typeof(string));

                if (KeyAvailable("cardReaderOut"))
                    GetKeyFromRegistry("CardReaderCheckOut", "cardReaderOut", typeof(string));

                if (KeyAvailable("firstUse"))
                    GetKeyFromRegistry("FirstUse", "firstUse", typeof(string));

                // Bool values are stored as the text "True"/"False" and are converted back in
                // GetKeyFromRegistry.
                if (KeyAvailable("useproxy"))
                    GetKeyFromRegistry("UseProxy", "useproxy", typeof(bool));

                if (KeyAvailable("prxurl"))
                    GetKeyFromRegistry("ProxyUrl", "prxurl", typeof(string));

                if (KeyAvailable("prxport"))
                    GetKeyFromRegistry("ProxyPort", "prxport", typeof(string));

                if (KeyAvailable("prxuser"))
                    GetKeyFromRegistry("ProxyUserName", "prxuser", typeof(string));

                if (KeyAvailable("prxpw"))
                    GetKeyFromRegistry("ProxyPassword", "prxpw", typeof(string));

                if (KeyAvailable("clientHash"))
                    GetKeyFromRegistry("ClientHash", "clientHash", typeof(string));

                if (KeyAvailable("multipleReaderAllowed"))
                    GetKeyFromRegistry("MultipleReaderAllowed", "multipleReaderAllowed", typeof(bool));

                if (KeyAvailable("seperateReaders"))
                    GetKeyFromRegistry("SeperateReaders", "seperateReaders", typeof(bool));

                if (KeyAvailable("conType"))
                    GetKeyFromRegistry("ConType", "conType", typeof(string));

                if (KeyAvailable("studio"))
                    GetKeyFromRegistry("Studio", "studio", typeof(string));

                if (KeyAvailable("studioPackages"))
                    GetKeyFromRegistry("StudioPackages", "studioPackages", typeof(string));
            }
            settingsKey?.Close();

            return settings;
        }

        /// <summary>
        /// Only prxpw is encrypted before being written. If CryptString returns null, SetValue
        /// throws ArgumentNullException, which goes to the event log, and nothing is written.
        /// </summary>
        public void SetValueToRegistry(string key, string value)
        {
            try {

                if (key == "prxpw") {

                    value = this.CryptString(value);
                }

                settingsKey = Registry.LocalMachine.OpenSubKey(root, true);

                if (settingsKey == null)
                    settingsKey = Registry.LocalMachine.CreateSubKey(root,true);
                settingsKey.SetValue(key, value);
            }
            catch (Exception e)
            {
                System.Diagnostics.EventLog.WriteEntry("Belleto Check-In Service", "Registry: " + e.Message, System.Diagnostics.EventLogEntryType.Warning);
            }

        }

        /// <summary>
        /// RegistryKey stores a bool as the string "True" or "False", which Convert.ToBoolean reads
        /// back.
        /// </summary>
        public virtual void SetValueToRegistry(string key, bool value)
        {
            try
            {

                settingsKey = Registry.LocalMachine.OpenSubKey(root, true);

                if (settingsKey == null)
                    settingsKey = Registry.LocalMachine.CreateSubKey(root, true);
                settingsKey.SetValue(key, value);
            }
            catch (Exception e)
            {
                System.Diagnostics.EventLog.WriteEntry("Belleto Check-In Service", "Registry: " + e.Message + "; " + e.StackTrace, System.Diagnostics.EventLogEntryType.Warning);
            }

        }

        /// <summary>
        /// Writes regValue only when the value is absent. If root does not exist, KeyAvailable
        /// leaves settingsKey null and nothing is written.
        /// </summary>
        private void SetNewKeyToRegistry(string regKey, string regValue = "", string property = "")
        {
            settingsKey = Registry.LocalMachine.OpenSubKey(root,true);

            if (!KeyAvailable(regKey))
                settingsKey?.SetValue(regKey, regValue);
        }

        /// <summary>
        /// Sets the Settings property named by property. An unknown name gives a null PropertyInfo
        /// and the value is dropped, and a type mismatch between property and value makes SetValue
        /// throw.
        /// </summary>
        private void GetKeyFromRegistry(string property, string key, Type type)
        {
            settingsKey = Registry.LocalMachine.OpenSubKey(root, true);

            var propertyInfo = typeof(Settings).GetProperty(property);

            if (type == typeof(string))
            {
                string value = settingsKey?.GetValue(key).ToString();

                // The same CryptString decrypts, because XOR with the same key stream reverses
                // itself; for ASCII text, 0x41 ^ 0x2A = 0x6B and 0x6B ^ 0x2A = 0x41.
                if (key == "prxpw") {

                    value = this.CryptString(value);
                }


                propertyInfo?.SetValue(settings, value);
            }
            else if (type == typeof(bool))
            {
                // A null value converts to false.
                bool value = Convert.ToBoolean(settingsKey?.GetValue(key));
                propertyInfo?.SetValue(settings, value);
            }
        }

        /// <summary>
        /// Returns true only when a value with exactly this name exists and its data converts to a
        /// string. Any registry error is written to the event log and reported as false. The name
        /// comparison is case-sensitive, although registry value names are not.
        /// </summary>
        private bool KeyAvailable(string key)
        {
            try
            {
                settingsKey = Registry.LocalMachine.OpenSubKey(root, true);

                if (settingsKey == null)
                    return false;

                keyNames = settingsKey.GetValueNames();

                if (keyNames == null)
                    return false;

                foreach (string name in keyNames)
                {
                    if (name == key)
                    {
                        try
                        {
                            // A null value throws here and is reported as unavailable.
                            settingsKey.GetValue(name).ToString();
                            
                            return true;
                        }
                        catch (Exception e)
                        {
                            System.Diagnostics.EventLog.WriteEntry("Belleto Check-In Service", "Registry: " + e.Message + "; " + e.StackTrace, System.Diagnostics.EventLogEntryType.Warning);
                            return false;
                        }

                    }
                }

            }
            catch (Exception e)
            {
                System.Diagnostics.EventLog.WriteEntry("Belleto Check-In Service", "Registry: " + e.Message + "; " + e.StackTrace, System.Diagnostics.EventLogEntryType.Warning);
            }

            return false;

        }

        /// <summary>
        /// Maps each char to one byte and returns null if any char exceeds 255; for example, 'é'
        /// (233) fits, while '€' (8364) makes Convert.ToByte throw OverflowException.
        /// </summary>
        private byte[] GetByteArrayFromString(string text)
        {
            var bytes = new byte[text.Length];
            char[] chars = text.ToCharArray();
            int i = 0;

            foreach (char c in chars)
            {
                try
                {
                    bytes[i] = Convert.ToByte(c);
                    i++;
                }
                catch (OverflowException) { return null; }
            }

            return bytes;


        }


        /// <summary>
        /// XORs the UTF-8 bytes of text, position by position, with the repeating key stream and
        /// decodes the result as UTF-8. The output length follows text.Length, so each character
        /// maps to one byte only for ASCII input. Any exception, including a null key stream,
        /// yields null.
        /// </summary>
        public string CryptString(string text)
        {

            try
            {
                byte[] encBytes = System.Text.Encoding.UTF8.GetBytes(text);
                var decBytes = GetDecriptionBytes();

                var newBytes = new byte[text.Length];

                int j = 0;
                for (int i = 0; i < text.Length; i++)
                {

                    // Wraps the key stream; with a 3-byte stream, positions 0, 1, 2 and 3 use key
                    // bytes 0, 1, 2 and 0.
                    if (j >= decBytes.Length)
                        j = 0;


                    newBytes[i] = (byte)(decBytes[j] ^ encBytes[i]);

                    j++;

                }

                string returnString = "";

                char[] chars = System.Text.Encoding.UTF8.GetString(newBytes).ToCharArray();

                for (int i = 0; i < newBytes.Length; i++)
                    returnString += chars[i];

                return returnString;
            }
            catch (Exception e)
            {
                e.ToString();
                return null;
            }

        }


        /// <summary>
        /// XORs the embedded constant with the stored startCode and yields one byte per startCode
        /// character. Returns null if either string contains a char above 255.
        /// </summary>
        private byte[] GetDecriptionBytes()
        {

            string secretCryptKey = "KEY_PLACEHOLDER";
            var keyBytes = GetByteArrayFromString(secretCryptKey);

            

            if (keyBytes == null)
                return null;

            // Read through the current root, so after SetRoot the startCode comes from that key.
            string startCode = GetStringValueFromRegistry("startCode");
            var startCodeBytes = GetByteArrayFromString(startCode);

            if (startCodeBytes == null)
                return null;


            var returnBytes = new byte[startCodeBytes.Length];


            int j = 0;
            for (int i = 0; i < startCodeBytes.Length; i++)
            {

                if (i >= keyBytes.Length)
                    j = 0;


                returnBytes[i] = (byte)(keyBytes[j] ^ startCodeBytes[i]);

                j++;
            }

            return returnBytes;
        }
    }
}
