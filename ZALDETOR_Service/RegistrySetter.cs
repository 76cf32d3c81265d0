using System;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using Microsoft.Win32;

namespace ZALDETOR_Service
{
    /// <summary>
    ///     this class provides the functionality to write and read from the windows registry.
    /// </summary>
    public class RegistrySetter
    {
        /// <summary>
        ///     holds the registry node (Key) NOT THE ROOT!
        /// </summary>
        private RegistryKey settingsKey;

        /// <summary>
        ///     holds all child nodes of the branch which is defined in the private variable settingsKey
        ///     (Registry.CURRENT_USER + ROOT)
        /// </summary>
        private string[] keyNames;

        private Settings settings = new Settings();

        private string root = "";

        public RegistrySetter()
        {
            root = settings.RegistryRoot;
            if (settingsKey != null)
                keyNames = settingsKey.GetValueNames();
        }


        public void SetRoot(string root)
        {
            this.root = root;
        }

        public virtual string GetStringValueFromRegistry(string name)
        {
            if (!KeyAvailable(name))
                return "";
            return settingsKey.GetValue(name).ToString();
        }

        public virtual bool GetBoolValueFromRegistry(string name)
        {
            if (!KeyAvailable(name))
                return false;
            return Convert.ToBoolean(settingsKey.GetValue(name));
        }

        public bool IsKeyEmpty(string registryRoot)
        {
            settingsKey = Registry.LocalMachine.OpenSubKey(registryRoot, true);
            if (settingsKey != null && settingsKey.ValueCount > 0) return false;
            return true;
        }

        public bool SetDefaultVersionToRegistryIfNotExists()
        {
            try
            {
                settingsKey = Registry.LocalMachine.OpenSubKey(root, true) ??
                              Registry.LocalMachine.CreateSubKey(root);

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

        public bool SetDefaultValuesToRegistry()
        {
            try
            {
                settingsKey = Registry.LocalMachine.OpenSubKey(root, true) ??
                              Registry.LocalMachine.CreateSubKey(root);

                SetNewKeyToRegistry("startCode", "");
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
                var path = AppDomain.CurrentDomain.BaseDirectory;
                SetNewKeyToRegistry("CSPath", path);
                SetNewKeyToRegistry("studio", "", "Studio");
                SetNewKeyToRegistry("studioPackages", "", "StudioPackages");
                SetNewKeyToRegistry("networkCheckHost", "google.com", "NetworkCheckHost");
                settingsKey?.Close();

                return true;
            }
            catch (Exception e)
            {
                EventLog.WriteEntry("Belleto Check-In Service", "Registry: " + e.Message, EventLogEntryType.Warning);
                return false;
            }
        }


        /// <summary>
        ///     Reading up of registry setting and write back in Settings
        /// </summary>
        public virtual Settings GetValuesFromRegistry()
        {
            settingsKey = Registry.LocalMachine.OpenSubKey(root, true);
            settings = new Settings();

            if (settingsKey != null)
            {
                if (KeyAvailable("cardReaderIn"))
                    GetKeyFromRegistry("CardReaderCheckIn", "cardReaderIn", typeof(string));

                if (KeyAvailable("cardReaderOut"))
                    GetKeyFromRegistry("CardReaderCheckOut", "cardReaderOut", typeof(string));

                if (KeyAvailable("firstUse"))
                    GetKeyFromRegistry("FirstUse", "firstUse", typeof(string));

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

                if (KeyAvailable("networkCheckHost"))
                    GetKeyFromRegistry("NetworkCheckHost", "networkCheckHost", typeof(string));
            }

            settingsKey?.Close();
            return settings;
        }

        /// <summary>
        ///     Writing to registry
        /// </summary>
        /// <param name="key">var to find in registry</param>
        /// <param name="value">value to set as reg var</param>
        public void SetValueToRegistry(string key, string value)
        {
            try
            {
                if (key == "prxpw") value = CryptString(value);

                settingsKey = Registry.LocalMachine.OpenSubKey(root, true) ??
                              Registry.LocalMachine.CreateSubKey(root, true);
                settingsKey.SetValue(key, value);
            }
            catch (Exception e)
            {
                EventLog.WriteEntry("Belleto Check-In Service", "Registry: " + e.Message, EventLogEntryType.Warning);
            }
        }

        public virtual void SetValueToRegistry(string key, bool value)
        {
            try
            {
                settingsKey = Registry.LocalMachine.OpenSubKey(root, true) ??
                              Registry.LocalMachine.CreateSubKey(root, true);
                settingsKey.SetValue(key, value);
            }
            catch (Exception e)
            {
                EventLog.WriteEntry("Belleto Check-In Service", "Registry: " + e.Message + "; " + e.StackTrace,
                    EventLogEntryType.Warning);
            }
        }

        private void SetNewKeyToRegistry(string regKey, string regValue = "", string property = "")
        {
            settingsKey = Registry.LocalMachine.OpenSubKey(root, true);
            if (!KeyAvailable(regKey))
                settingsKey?.SetValue(regKey, regValue);
        }

        private void GetKeyFromRegistry(string property, string key, Type type)
        {
            settingsKey = Registry.LocalMachine.OpenSubKey(root, true);
            var propInfo = typeof(Settings).GetProperty(property);
            if (type == typeof(string))
            {
                var value = settingsKey?.GetValue(key).ToString();

                if (key == "prxpw") value = CryptString(value);

                if (propInfo != null) propInfo.SetValue(settings, value);
            }
            else if (type == typeof(bool))
            {
                var value = Convert.ToBoolean(settingsKey?.GetValue(key));
                if (propInfo != null) propInfo.SetValue(settings, value);
            }
        }


        /// <summary>
        ///     Checks if a var is available in Registry too.
        /// </summary>
        /// <returns>True if variable is available</returns>
        private bool KeyAvailable(string key)
        {
            try
            {
                settingsKey?.Close();
                settingsKey = Registry.LocalMachine.OpenSubKey(root, true);
                if (settingsKey == null)
                    return false;

                keyNames = settingsKey.GetValueNames();
                if (keyNames != null)
                    foreach (var name in keyNames)
                        if (name == key)
                            try
                            {
                                settingsKey.GetValue(name).ToString();
                                return true;
                            }
                            catch (Exception e)
                            {
                                EventLog.WriteEntry("Belleto Check-In Service",
                                    "Registry: " + e.Message + "; " + e.StackTrace, EventLogEntryType.Warning);
                                return false;
                            }
            }
            catch (Exception e)
            {
                EventLog.WriteEntry("Belleto Check-In Service", "Registry: " + e.Message + "; " + e.StackTrace,
                    EventLogEntryType.Warning);
            }

            return false;
        }

        private byte[] GetByteArrayFromString(string text)
        {
            var transformByteArray = new byte[text.Length];
            var chars = text.ToCharArray();
            var i = 0;
            foreach (var c in chars)
                try
                {
                    transformByteArray[i] = Convert.ToByte(c);
                    i++;
                }
                catch (OverflowException)
                {
                    return null;
                }

            return transformByteArray;
        }

        /// <summary>
        ///     Encrypt the registry. Only for Proxy Password
        /// </summary>
        /// <param name="text"></param>
        /// <returns>encrypted text</returns>
        public string CryptString(string text)
        {
            try
            {
                var tempErg = Encoding.UTF8.GetBytes(text);
                var decriptionBytes = GetDecriptionBytes();
                var erg = new byte[text.Length];
                var pos = 0;
                for (var i = 0; i < text.Length; i++)
                {
                    if (pos >= decriptionBytes.Length) pos = 0;
                    erg[i] = (byte)(decriptionBytes[pos] ^ tempErg[i]);
                    pos++;
                }

                var returnString = "";
                var ch = Encoding.UTF8.GetString(erg).ToCharArray();
                for (var i = 0; i < erg.Length; i++) returnString += ch[i];
                return returnString;
            }
            catch (Exception e)
            {
                e.ToString();
                return null;
            }
        }


        /// <summary>
        ///     Returns a byte array based on the startcode. Could return null in some cases
        /// </summary>
        /// <returns>byte[]</returns>
        private byte[] GetDecriptionBytes()
        {
            var secretCryptKey = "<crypt-key>";
            var byteArray = GetByteArrayFromString(secretCryptKey);

            if (byteArray == null) return null;

            var startCode = GetStringValueFromRegistry("startCode");
            var cryptByteArray = GetByteArrayFromString(startCode);

            if (cryptByteArray == null) return null;

            var erg = new byte[cryptByteArray.Length];
            var pos = 0;
            for (var i = 0; i < cryptByteArray.Length; i++)
            {
                if (i >= byteArray.Length) pos = 0;
                erg[i] = (byte)(byteArray[pos] ^ cryptByteArray[i]);
                pos++;
            }

            return erg;
        }
    }
}
