/*
 * Registry helpers for the setup program. They provide a cached list of installed .NET Framework
 * versions read from the NDP key, path constants for the product's own key and uninstall keys, and
 * thin get/set wrappers that open a subkey, touch one value and close it. Overloads without a hive
 * use def_reg_key, and the app-value helpers fix the path to REG_NORMETIA_PATH.
 */
using System;
using System.Collections;
using Microsoft.Win32;
using System.Text;

namespace fenrivo
{
    class reg
    {
        static string[] NetVersions;

        /// <summary>
        /// Cached in NetVersions after the first call. A "v*" subkey whose Install is "1"
        /// contributes its own Version. Otherwise its subkeys are scanned in order, and the first
        /// one with Install "1" contributes its Version, which may be an empty string that
        /// latest_runtime later skips.
        /// </summary>
        public static string[] GetVersionFromRegistry()
        {
            if (NetVersions != null)
                return NetVersions;
            //
            // Opens the registry key for the .NET Framework entry.
            //
            ArrayList versions = new ArrayList();
            // An empty machine name makes OpenRemoteBaseKey open the local HKEY_LOCAL_MACHINE.
            using (RegistryKey ndpKey =
                RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, "").
                OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\"))
            {
                foreach (string versionKeyName in ndpKey.GetSubKeyNames())
                {
                    if (versionKeyName.StartsWith("v"))
                    {
                        RegistryKey versionKey = ndpKey.OpenSubKey(versionKeyName);
                        string versionvalue = (string)versionKey.GetValue("Version", "");
                        string sp = versionKey.GetValue("SP", "").ToString();
                        string install = versionKey.GetValue("Install", "").ToString();
                        if (install == "1")
                            versions.Add(versionvalue);
                        else
                        {
                            foreach(string subKeyName in versionKey.GetSubKeyNames())
                            {
                                RegistryKey subKey = versionKey.OpenSubKey(subKeyName);
                                versionvalue = (string)subKey.GetValue("Version", "");
                                if (versionvalue != "")
                                {
                                    sp = subKey.GetValue("SP", "").ToString();
                                }
                                install = subKey.GetValue("Install", "").ToString();
                                if (install == "1")
                                {
                                    versions.Add(versionvalue);
                                    // At most one installed subkey is taken per version key.
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            NetVersions = (string[]) versions.ToArray(typeof(string));
            return NetVersions;
        }

        public static readonly string REG_NORMETIA_PATH = @"SOFTWARE\Normetia";
        public static readonly string REG_SOFTWARE =
            @"SOFTWARE\Microsoft\Windows\CurrentVersion";
        public static readonly string REG_IE = @"SOFTWARE\Microsoft\Internet Explorer";
        public static readonly string REG_UNINSTALL_VPN = @"\Uninstall\Normetia";
        public static readonly string REG_UNINSTALL_BROWSER = @"\Uninstall\Normetia Browser";
        /// <summary>
        /// Example: for a non-browser install this gives
        /// SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Normetia.
        /// </summary>
        public static string get_uninstall_path()
        {
            return REG_SOFTWARE + (!conf.is_browser_install ? REG_UNINSTALL_VPN : REG_UNINSTALL_BROWSER);
        }

        /// <summary>
        /// Reads "workdir" under REG_NORMETIA_PATH through native calls instead of RegistryKey,
        /// using an ANSI query into a 1024-character buffer. get_workdir is the managed read
        /// through def_reg_key.
        /// </summary>
        public static string get_workdir_native()
        {
            UIntPtr key = UIntPtr.Zero;
            string reg_normetia_path = REG_NORMETIA_PATH;
            uint datatype = 0;
            StringBuilder data = new StringBuilder(1024);
            uint datalen = 1024;
            // KEY_ALL_ACCESS | KEY_WOW64_64KEY
            winapi.RegOpenKeyEx(RegistryHive.LocalMachine, ref reg_normetia_path,
                0, 0xF013F, out key);
            winapi.RegQueryValueExA(key, "workdir", 0, ref datatype, data,
                ref datalen);
            winapi.RegCloseKey(key);
            return data.ToString();
        }

        /// <summary>
        /// Public and mutable, initially HKEY_LOCAL_MACHINE. Every overload without an hkey
        /// argument uses it, so reassigning it redirects them all.
        /// </summary>
        public static RegistryKey def_reg_key = Registry.LocalMachine;

        public static RegistryKey open_key(RegistryKey hkey, 
            string key, bool writable)
        {
            return hkey.OpenSubKey(key, writable);
        }

        public static RegistryKey open_key(string key, bool writable)
        {
            return open_key(def_reg_key, key, writable);
        }

        /// <summary>
        /// Returns null when the subkey or the value is missing. The key is closed before
        /// returning.
        /// </summary>
        public static object get_value(RegistryKey hkey, string path, string name)
        {
            RegistryKey key = open_key(hkey, path, false);
            var value = key == null ? null : key.GetValue(name);
            if (key != null)
                key.Close();
            return value;
        }

        public static object get_value(string path, string name)
        {
            return get_value(def_reg_key, path, name);
        }

        public static object get_app_value(string name)
        {
            return get_value(REG_NORMETIA_PATH, name);
        }

        public static object get_app_value(RegistryKey hkey, string name)
        {
            return get_value(hkey, REG_NORMETIA_PATH, name);
        }

        /// <summary>
        /// OpenSubKey does not create keys, so a missing path makes this return without writing.
        /// </summary>
        public static void set_value(RegistryKey hkey, string path, string name, object value)
        {
            var key = open_key(hkey, path, true);
            if (key == null)
                return;
            key.SetValue(name, value);
            key.Close();
        }

        public static void set_value(string path, string name, object value)
        {
            set_value(def_reg_key, path, name, value);
        }

        public static void set_app_value(string name, object value)
        {
            set_value(REG_NORMETIA_PATH, name, value);
        }

        /// <summary>
        /// A missing value yields null. A value stored as a non-string type makes the cast throw.
        /// </summary>
        public static string get_workdir()
        {
            return (string)get_app_value(def_reg_key, "workdir");
        }

    }
}
