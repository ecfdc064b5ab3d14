/*
 * Static helpers for the application's identity, device-specific links and icons, server base
 * addresses and its uninstall entry in the registry. The assembly title serves both as the
 * shortcut file name and as the DisplayName matched in the registry. The scoreboard address joins
 * the server base address with the current language's mc_name from Localization.
 */
using System;
using System.Reflection;
using System.IO;
using System.Windows;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace GUI
{
    class Utils
    {
        public static string GetAssemblyTitle()
        {
            Assembly thisAssembly = Assembly.GetExecutingAssembly();
            // Index zero throws when the assembly has no AssemblyTitleAttribute.
            AssemblyTitleAttribute titleAttribute = (AssemblyTitleAttribute)thisAssembly.GetCustomAttributes(typeof(AssemblyTitleAttribute), true)[0];

            return titleAttribute.Title;
        }

        public static string GetAssemblyLocation()
        {
            Assembly thisAssembly = Assembly.GetExecutingAssembly();

            return thisAssembly.Location;
        }

        public static string GetShortcutPath()
        {
            // The current user's Start menu Programs folder, one subfolder down; .appref-ms is the
            // ClickOnce shortcut extension.
            var welviviaFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Welvivia");
            return Path.Combine(welviviaFolder, String.Format("{0}.appref-ms", GetAssemblyTitle()));
        }

        public static string GetReleaseNotesUrl(string deviceName)
        {
            var urlHead = "http://releasenotes.example/release_notes/";
            // Names must match exactly, case included; any other device, such as the GPS pod, gets
            // null.
            switch (deviceName)
            {
                case "Welvivia Ambit":
                    return String.Format("{0}WelviviaAmbit_ReleaseNotes.html", urlHead);
                case "Moveslink2":
                    return String.Format("{0}Moveslink2_ReleaseNotes.html", urlHead);
                case "Welvivia Ambit2":
                    return String.Format("{0}WelviviaAmbit2_ReleaseNotes.html", urlHead);
                case "Welvivia Ambit2 S":
                    return String.Format("{0}WelviviaAmbit2S_ReleaseNotes.html", urlHead);
                default:
                    return null;
            }
        }

        /// <summary>
        /// The prefix test sends every "Welvivia Ambit" variant, such as "Welvivia Ambit2 S", to the
        /// same icon; a null name throws.
        /// </summary>
        public static string GetDeviceImage(string deviceName)
        {
            if (deviceName.StartsWith("Welvivia Ambit"))
            {
                return "IconAmbit";
            }
            else if (deviceName == "Welvivia GPS Track POD")
            {
                return "IconGpsPod";
            }
            // A name that matches neither test gets no icon.
            return null;
        }

        public static string GetMovescountUrl(SettingsData.ServerEnum server)
        {
            string baseUrl;
            // Any value without its own case falls through to the public default address.
            switch (server)
            {
                case SettingsData.ServerEnum.Nightly:
                    baseUrl = "http://Nightly-ui.movescount.com";
                    break;
                case SettingsData.ServerEnum.Partner:
                    baseUrl = "http://Partner-ui.movescount.com";
                    break;
                case SettingsData.ServerEnum.Testing:
                    baseUrl = "http://Test-ui.movescount.com";
                    break;
                case SettingsData.ServerEnum.Preprod:
                    baseUrl = "http://preprod.movescount.com";
                    break;
                case SettingsData.ServerEnum.Localhost:
                    baseUrl = "http://localhost";
                    break;
                case SettingsData.ServerEnum.ExternalTest:
                    baseUrl = "http://Exttest-ui.movescount.com";
                    break;
                case SettingsData.ServerEnum.Development:
                    baseUrl = "http://Dev-ui.movescount.com";
                    break;
                default:
                    baseUrl = "http://www.movescount.com";
                    break;
            }
            return baseUrl;
        }

        public static string GetScoreboardUrl(SettingsData.ServerEnum server)
        {
            // Example: Localhost with no mc_name for the current language gives the local base,
            // then the scoreboard query with an empty c value; the name is not URL-escaped.
            return GetMovescountUrl(server) + String.Format("/go?u=scoreboard&c={0}", Localization.CurrentLanguageMovescountName);
        }

        // Registry fix to make sure that app's icon is in Control Panel's
        // Program & Features Uninstall list
        public static void SetUninstallIconToRegistry()
        {
            // Only per-user uninstall entries are searched; the parent opens read-only while each
            // subkey opens writable so DisplayIcon can be set, and a missing parent or no match
            // leaves the registry unchanged.
            using (RegistryKey parent = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall"))
            if (parent != null)
            {
                string[] keyNames = parent.GetSubKeyNames();
                foreach (string keyName in keyNames)
                {
                    using (RegistryKey key = parent.OpenSubKey(keyName, true))
                    if (key != null)
                    {
                        var displayNameKeyValue = key.GetValue("DisplayName");
                        // The title is read again for each subkey; the first entry whose
                        // DisplayName equals it gets the executable path as its icon, and the
                        // search stops there.
                        if (displayNameKeyValue != null && (string)displayNameKeyValue == GetAssemblyTitle())
                        {
                            key.SetValue("DisplayIcon", GetAssemblyLocation());
                            return;
                        }
                    }
                }
            }
        }
    }
}
