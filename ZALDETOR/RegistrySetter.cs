/*
 * Keeps the application's Settings in step with values under a per-user registry key, whose path
 * comes from the application settings. SetRegistryValues first writes a default for each missing
 * value and then reads all of them into the Settings object. SaveSettingsInRegistry writes the
 * Settings values back. Enums and bools are stored as text and parsed on load, while numbers are
 * stored as numbers.
 */
using ZALDETOR_Themes;
using PelbeLia;
using Microsoft.Win32;
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Xml.Serialization;

namespace ZALDETOR
{
    public class RegistrySetter
    {
        private Settings settings = new Settings();
        /// <summary>
        /// Path of the subkey under HKEY_CURRENT_USER, read once for each instance.
        /// </summary>
        private string registryRoot = Properties.Settings.Default.RegistryRoot;

        public RegistrySetter()
        {
        }

        public Settings Settings
        {
            get { return settings; }
            set { settings = value; }
        }

        /// <summary>
        /// The order matters: CheckRegistry makes sure every value exists, so the reads in
        /// InitRegistryToSettings find them. Errors are caught inside both steps, so this returns
        /// true.
        /// </summary>
        public bool SetRegistryValues()
        {
            CheckRegistry();
            InitRegistryToSettings();
            return true;
        }


        public bool SaveKeyIntoReg(string name, string value)
        {
            // CreateSubKey opens the key if it exists and creates it if it does not, in both cases
            // with write access.
            RegistryKey rk = Registry.CurrentUser.CreateSubKey(registryRoot);
            if (rk != null)
            {
                rk.SetValue(name, value);
                rk.Close();
                return true;
            }

            return false;
        }

        public bool SaveSettingsInRegistry()
        {
            RegistryKey rk = Registry.CurrentUser.CreateSubKey(registryRoot);
            // Enums and bools are written as their text, for example "True". On load, Enum.Parse
            // accepts both names and the numeric defaults such as "1".
            rk.SetValue("cardReaderIn", settings.CardReaderCheckIn);
            rk.SetValue("cardReaderOut", settings.CardReaderCheckOut);
            rk.SetValue("seperateReaders", settings.SeperateReaders);
            rk.SetValue("soundTheme", settings.SoundTheme);
            rk.SetValue("displayTheme", settings.DisplayTheme);
            // Ints such as the timeout and the window position are stored as registry numbers. On
            // load they are read back through ToString and Convert.ToInt32.
            rk.SetValue("timeout", settings.TimeoutWindow);
            rk.SetValue("dlgx", settings.WindowLeft);
            rk.SetValue("dlgy", settings.WindowTop);

            rk.Close();

            return true;
        }

        private void InitRegistryToSettings()
        {
            RegistryKey read = null;
            try
            {
                read = Registry.CurrentUser.OpenSubKey(registryRoot, true);
                if (read != null)
                {
                    // A missing value makes GetValue return null and ToString throw. The outer
                    // catch then stops the load, so settings read before it keep their new values
                    // and the rest keep their old ones.
                    string theme = read.GetValue("soundTheme").ToString();
                    settings.SoundTheme = (Settings.SoundThemeKey)Enum.Parse(typeof(Settings.SoundThemeKey), theme);
                    string displayTheme = read.GetValue("displayTheme").ToString();
                    settings.DisplayTheme = (ThemeTypes)Enum.Parse(typeof(ThemeTypes), displayTheme);
                    settings.TimeoutWindow = Convert.ToInt32(read.GetValue("timeout").ToString());
                    settings.CardReaderCheckIn = read.GetValue("cardReaderIn").ToString();
                    settings.CardReaderCheckOut = read.GetValue("cardReaderOut").ToString();
                    settings.SeperateReaders = Convert.ToBoolean(read.GetValue("seperateReaders").ToString());

                    var top = read.GetValue("dlgy").ToString();
                    var left = read.GetValue("dlgx").ToString();

                    // dlgx and dlgy default to "", so a position that was never saved leaves
                    // WindowTop and WindowLeft unchanged. Text that is not a number sets them to
                    // 0.
                    if (!String.IsNullOrEmpty(top))
                    {
                        try
                        {
                            settings.WindowTop = Convert.ToInt32(top);
                        }
                        catch
                        {
                            settings.WindowTop = 0;
                        }
                    }

                    if (!String.IsNullOrEmpty(left))
                    {
                        try
                        {
                            settings.WindowLeft = Convert.ToInt32(left);
                        }
                        catch
                        {
                            settings.WindowLeft = 0;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Runs on every path. OpenSubKey returns null when the key is missing, hence the
                // null check.
                read?.Close();
            }
        }


        /// <summary>
        /// Each default is written only when no value of that name exists yet. The timeout is
        /// stored as the number 10, and the other defaults as text.
        /// </summary>
        private void CheckRegistry()
        {
            CreateKeyIfNotExits("cardReaderIn", "");
            CreateKeyIfNotExits("cardReaderOut", "");
            CreateKeyIfNotExits("seperateReaders", "false");
            CreateKeyIfNotExits("soundTheme", "1");
            CreateKeyIfNotExits("displayTheme", "0");
            CreateKeyIfNotExits("timeout", 10);
            CreateKeyIfNotExits("dlgx", "");
            CreateKeyIfNotExits("dlgy", "");
        }


        /// <summary>
        /// Reopens the key for each value. If the key is missing or holds no values, it is opened
        /// again through CreateSubKey. The value is written only when none of the existing value
        /// names equals keyname. Errors are ignored, and the key is closed in finally.
        /// </summary>
        private void CreateKeyIfNotExits(string keyname, object value)
        {
            RegistryKey rk = null;
            try
            {
                rk = Registry.CurrentUser.OpenSubKey(registryRoot, true);
                if (rk == null || rk.ValueCount==0)
                {
                    rk?.Close();
                    rk = Registry.CurrentUser.CreateSubKey(registryRoot);
                }

                string[] valueNames = rk.GetValueNames();

                bool exits = false;

                for (int index = 0; index < valueNames.Length; index++)
                {
                    if (valueNames[index] == keyname)
                    {
                        exits = true;
                        break;
                    }
                }
                if (!exits)
                {
                    rk.SetValue(keyname, value);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                rk?.Close();
            }
        }
    }
}
