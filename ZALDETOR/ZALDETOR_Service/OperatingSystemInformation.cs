/*
 * Reads the running operating system's platform and version once, at construction, and reports
 * them as strings. It gives a platform name, a major.minor.build version, and the machine-level
 * processor architecture in lower case.
 */
using Microsoft.Win32;
using System;

namespace ZALDETOR_Service
{
    public class OperatingSystemInformation
    {
        OperatingSystem OsVersion;
        Version version;
        string versionString = "";

        /// <summary>
        /// This field initializer runs before the constructor, which then closes the key.
        /// </summary>
        RegistryKey registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\\\Microsoft\\\\Windows NT\\\\CurrentVersion");

        public OperatingSystemInformation()
        {
            OsVersion = Environment.OSVersion;
            version = OsVersion.Version;
            // Nothing reads the key, so its handle is not kept.
            registryKey?.Close();
        }

        public string GetOsName()
        {
            string osName = "";
            // Only Win32NT, Unix and MacOSX get a name, and every other platform ID gives "other".
            if (OsVersion.Platform == PlatformID.Win32NT)
            {
                osName = "Windows";
            }
            else if (OsVersion.Platform == PlatformID.Unix)
            {
                osName = "Unix";
            }
            else if (OsVersion.Platform == PlatformID.MacOSX)
            {
                osName = "Mac";
            }
            else
            {
                osName = "other";
            }
            return osName;
        }

        public string GetVersion()
        {
            try
            {
                if (OsVersion.Platform == PlatformID.Win32NT)
                {
                    // The revision is left out, so version 10.0.19045.1 gives "10.0.19045". The
                    // result is also kept in the versionString field.
                    versionString = version.Major.ToString() + "." + version.Minor.ToString() + "." + version.Build.ToString();
                }
                else
                {
                    versionString = version.Major.ToString() + "." + version.Minor.ToString() + "." + version.Build.ToString();
                }
                return versionString;
            }
            catch
            {
                return "";
            }
        }

        public string GetArchitecture()
        {
            // Reads the machine-level variable and lower-cases it, so AMD64 becomes "amd64".
            return Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE", EnvironmentVariableTarget.Machine).ToLower();
        }
    }
}
