using System;
using System.IO;
using Microsoft.Win32;
using NuGet.Versioning;

namespace TorroRia.Sdk.Shared.Utils
{
    /// <summary>
    /// Culture and registry helpers shared by the updater and the installer
    /// </summary>
    public static class CommonUtils
    {
        /// <summary>
        /// The language part of a culture name: "en" for "en-US"
        /// </summary>
        public static string GetLanguagePrefix(string cultureName)
        {
            return cultureName.Split('-')[0];
        }

        /// <summary>
        /// The path under HKEY_LOCAL_MACHINE that holds the install entries
        /// </summary>
        public static string GetInstallerRegistryPath()
        {
            return "SOFTWARE\\TorroRia\\";
        }

        /// <summary>
        /// Writes the install entry that the updater reads back to find the installed version
        /// </summary>
        public static void WriteInstallRegistryInfo(string version, string executablePath, string cultureName, string product, string id)
        {
            using var key = CreateInstallKey(version, cultureName, product);
            key.SetValue("Version", version);
            key.SetValue("InstallDir", Path.GetDirectoryName(executablePath));
            key.SetValue("ExecutablePath", executablePath);
            key.SetValue("Id", id);
        }

        /// <summary>
        /// Writes the distributor flag into the install entry
        /// </summary>
        public static void WriteDistributorFlag(string version, string cultureName, string product, string id, string flag)
        {
            using var key = CreateInstallKey(version, cultureName, product);
            key.SetValue("Id", id);
            key.SetValue("From", flag);
        }

        private static RegistryKey CreateInstallKey(string version, string cultureName, string product)
        {
            var nugetVersion = NuGetVersion.Parse(version);
            var path = GetInstallerRegistryPath() + $"Installer\\{product}\\{GetLanguagePrefix(cultureName)}\\{nugetVersion.Major}.{nugetVersion.Minor}";
            var view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            return baseKey.CreateSubKey(path, true);
        }
    }
}
