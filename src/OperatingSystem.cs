/*
 * Holds language and operating system descriptions and works out a readable Windows name.
 * GetOSFullName asks WMI for the Win32_OperatingSystem caption and, when that yields nothing,
 * builds the name from the registry's ProductName and CSDVersion values. Either way "Microsoft "
 * is put in front unless the text already starts with it.
 */
using System;
using System.Management;
using Microsoft.Win32;

namespace CalnoLix
{
    public class Language
    {
        public string Type { get; set; }
        public string Version { get; set; }
        public string Name { get; set; }
    }

    public class OperatingSystem
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public int Arch { get; set; }
        public string Lang { get; set; }
        public string Locale { get; set; }
        public string Timezone { get; set; }
        public long Time { get; set; }
        
        /// <summary>
        /// Reads one value under HKEY_LOCAL_MACHINE; a missing key, or any exception such as a
        /// non-string value failing the cast, gives an empty string.
        /// </summary>
        private static string HKLM_GetString(String path, String key)
        {
            try
            {
                using RegistryKey rk = Registry.LocalMachine.OpenSubKey(path);
                if (rk == null) return "";
                return (string)rk.GetValue(key);
            }
            catch { return ""; }
        }

        public static string GetOSName()
        {
            string r = HKLM_GetString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", @"ProductName");
            string csdver = HKLM_GetString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", @"CSDVersion");
            if (r != "")
            {
                // ProductName "Windows 7 Enterprise" with CSDVersion "Service Pack 1" gives
                // "Microsoft Windows 7 Enterprise Service Pack 1".
                return ((r.StartsWith("Microsoft")) ? "" : "Microsoft ") + r + ((!string.IsNullOrEmpty(csdver)) ? " " + csdver : "");
            }
            return "";
        }

        public static string GetOSFriendlyName()
        {
            string result = string.Empty;
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem"))
                {
                    // Only the first result is used; a null caption throws, and the catch leaves
                    // the result empty.
                    foreach (ManagementObject os in searcher.Get())
                    {
                        result = os["Caption"].ToString();
                        break;
                    }
                }
            }
            catch { }
            // When the query fails the result stays empty, without the prefix.
            return result == string.Empty ? result : ((result.StartsWith("Microsoft")) ? "" : "Microsoft ") + result;
        }

        public static string GetOSFullName()
        {
            string s = GetOSFriendlyName();
            // The registry is tried when the friendly name is empty.
            if (string.IsNullOrEmpty(s)) s = GetOSName();
            return s;
        }
    }
}
