/*
 * Reads and writes per-user settings under one HKEY_CURRENT_USER key, plus the Windows Run entry
 * that controls start at login. Registry.GetValue returns null when the key itself is missing and
 * the given default when only the value is missing. Boolean flags are stored as 1 when true,
 * deleted when false, and read as true only for a value that converts to 1. The same path is kept
 * in two forms because GetValue and SetValue take a full name with the hive, while DeleteValue
 * opens a subkey of Registry.CurrentUser.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace TakeCareConnector
{
    public class RegistrySettings
    {

        private const string ApplicationKey = @"HKEY_CURRENT_USER\SOFTWARE\Welnolin\TakeCareConnector";
        private const string ApplicationSubkey = @"SOFTWARE\Welnolin\TakeCareConnector";
        private const string LegacyStartupKey = @"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        public static string SystemId
        {
            // The as string cast turns a non-string value, such as a DWORD, into null; a missing
            // value gives "".
            get { return Registry.GetValue(ApplicationKey, "SystemId", "") as string; }
            set { Registry.SetValue(ApplicationKey, "SystemId", value); }
        }

        public static string Username
        {
            get { return Registry.GetValue(ApplicationKey, "username", "") as string; }
            set { Registry.SetValue(ApplicationKey, "username", value); }
        }

        public static bool AllowRemoteWebRequests
        {
            get
            {
                // A missing key gives null and a missing value gives 0, both read as false; a
                // value such as "abc" makes Convert.ToInt32 throw and is also false, as is 2.
                var data = Registry.GetValue(ApplicationKey, "AllowRemoteWebRequests", 0);
                if (data == null)
                    return false;
                try
                {
                    return Convert.ToInt32(data) == 1;
                }
                catch (Exception)
                {
                }
                return false;
            }
            set
            {
                // False deletes the value instead of writing 0; both read back as false.
                if (value)
                    Registry.SetValue(ApplicationKey, "AllowRemoteWebRequests", 1);
                else
                    DeleteValue(ApplicationSubkey, "AllowRemoteWebRequests");
            }
        }

        public static DirectoryInfo ApplicationPath
        {
            get
            {
                var path = Registry.GetValue(ApplicationKey, "appPath", "") as string;
                // An empty or missing appPath gives null, which Executor reports as no directory
                // selected.
                return string.IsNullOrEmpty(path) ? null : new DirectoryInfo(path);
            }
            set
            {
                var path = value?.FullName;
                Registry.SetValue(ApplicationKey, "appPath", path);
            }
        }

        public static bool NotifyOnRequestReceived
        {
            get
            {
                var data = Registry.GetValue(ApplicationKey, "NotifyOnRequestReceived", 0);
                if (data == null)
                    return false;
                try
                {
                    return Convert.ToInt32(data) == 1;
                }
                catch (Exception)
                {
                }
                return false;
            }
            set
            {
                if (value)
                    Registry.SetValue(ApplicationKey, "NotifyOnRequestReceived", 1);
                else
                    DeleteValue(ApplicationSubkey, "NotifyOnRequestReceived");
            }
        }

        /// <summary>
        /// Read-only; when it is 1, Executor reports success without starting any process.
        /// </summary>
        public static bool TestMode
        {
            get
            {
                var data = Registry.GetValue(ApplicationKey, "TestMode", 0);
                if (data == null)
                    return false;
                try
                {
                    return Convert.ToInt32(data) == 1;
                }
                catch (Exception)
                {
                }
                return false;
            }
        }

        public static bool IsConfigured
        {
            get { return ApplicationPath != null && !string.IsNullOrWhiteSpace(Username) && !string.IsNullOrWhiteSpace(SystemId); }
        }

        public static string AutoUpdateUrl
        {
            get
            {
                return Registry.GetValue(ApplicationKey, "auto-update-url", "") as string;
            }
            set
            {
                Registry.SetValue(ApplicationKey, "auto-update-url", value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the application should start automaticly on login. This value reads from and writes to the windows setting.
        /// </summary>
        public static bool StartupOnLogin
        {
            // Any non-blank Run entry with this name counts as enabled, even one pointing at a
            // different executable path.
            get
            {
                var registeredPath = GetRegisteredStartupPath();
                return !string.IsNullOrWhiteSpace(registeredPath);
            }
            set
            {
                if (value)
                {
                    var registeredPath = GetRegisteredStartupPath();
                    var correctPath = GetCorrectStartupPath();
                    // Writes only when the registered path differs from the current executable
                    // path, compared case-insensitively, so a moved executable re-points the
                    // entry.
                    if (!string.Equals(registeredPath, correctPath, StringComparison.InvariantCultureIgnoreCase))
                    {
                        Registry.SetValue(LegacyStartupKey, "TakeCareConnector", correctPath);
                    }
                }
                else
                {
                    var registeredPath = GetRegisteredStartupPath();
                    if (!string.IsNullOrWhiteSpace(registeredPath))
                    {
                        DeleteValue(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "TakeCareConnector");
                    }
                }
            }
        }

        private static void DeleteValue(string subkeyName, string valueName)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(subkeyName, true))
            {
                // A missing subkey gives null and nothing happens; passing false suppresses the
                // exception for a missing value.
                key?.DeleteValue(valueName, false);
            }
        }

        private static string GetRegisteredStartupPath()
        {
            return Registry.GetValue(LegacyStartupKey, "TakeCareConnector", "") as string;
        }

        private static string GetCorrectStartupPath()
        {
            return System.Windows.Forms.Application.ExecutablePath;
        }
    }
}
