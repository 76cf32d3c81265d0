using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32;

namespace ZALDETOR_Service
{
    public class OperatingSystemInformation
    {
        private OperatingSystem OsVersion;
        private Version version;
        private string versionString = "";

        private readonly RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion");

        public OperatingSystemInformation()
        {
            OsVersion = Environment.OSVersion;
            version = OsVersion.Version;
            // Nothing reads the key, so its handle is not kept.
            registryKey?.Close();
        }

        public string GetOsName()
        {
            var os = "";
            if (OsVersion.Platform == PlatformID.Win32NT)
                os = "Windows";
            else if (OsVersion.Platform == PlatformID.Unix)
                os = "Unix";
            else if (OsVersion.Platform == PlatformID.MacOSX)
                os = "Mac";
            else
                os = "other";

            return os;
        }

        public string GetVersion()
        {
            try
            {
                if (OsVersion.Platform == PlatformID.Win32NT)
                    versionString = version.Major + "." + version.Minor + "." + version.Build;
                else
                    versionString = version.Major + "." + version.Minor + "." + version.Build;

                return versionString;
            }
            catch
            {
                return "";
            }
        }

        public string GetArchitecture()
        {
            return Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE",
                EnvironmentVariableTarget.Machine)?.ToLower() ?? "";
        }
    }
}
