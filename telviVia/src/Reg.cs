using System;
using Microsoft.Win32;
using DTuneInterface;

namespace telviVia
{
    /// <summary>
    /// Registry reads by full key name ("HKEY_LOCAL_MACHINE\..."); a missing key or value gives
    /// the default.
    /// </summary>
    public static class Reg
    {
        public enum REG_KEY
        {
            LOCAL_MACHINE,
            DTUNE_CONFIG_KEY
        }

        private const string DTuneConfigKey = @"SOFTWARE\Sample Vendor\DTune";
        private const string SymbolicMachine = @"\Registry\Machine\";

        private static string SubKey(REG_KEY root, string subKey)
        {
            return root == REG_KEY.DTUNE_CONFIG_KEY ? DTuneConfigKey + "\\" + subKey : subKey;
        }

        public static string GetKeyName(REG_KEY root, string subKey)
        {
            return Registry.LocalMachine.Name + "\\" + SubKey(root, subKey);
        }

        /// <summary>
        /// The key of a product's configuration, e.g. "HKEY_LOCAL_MACHINE\SOFTWARE\...\DTune\P\0".
        /// </summary>
        public static string GetDTuneKeyName(REG_KEY key, string product, uint index)
        {
            return GetKeyName(key, product + "\\" + index);
        }

        /// <summary>
        /// Turns a device key as Windows reports it ("\Registry\Machine\System\...") into a key
        /// name ("HKEY_LOCAL_MACHINE\System\..."); anything else gives an empty string.
        /// </summary>
        public static string ConvertSymbolicLink(string symbolicKey)
        {
            if (symbolicKey == null || !symbolicKey.StartsWith(SymbolicMachine, StringComparison.OrdinalIgnoreCase))
                return string.Empty;
            return Registry.LocalMachine.Name + "\\" + symbolicKey.Substring(SymbolicMachine.Length);
        }

        /// <summary>
        /// The value when it is a T, defaultValue otherwise.
        /// </summary>
        public static T GetValue<T>(string keyName, string valueName, T defaultValue)
        {
            try
            {
                object value = Registry.GetValue(keyName, valueName, null);
                if (value is T)
                    return (T)value;
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }
            return defaultValue;
        }

        /// <summary>
        /// The strings of a REG_MULTI_SZ value, none when it is missing.
        /// </summary>
        public static string[] GetMultiStringValue(string keyName, string valueName)
        {
            return GetValue<string[]>(keyName, valueName, new string[0]);
        }

        /// <summary>
        /// The names of the subkeys, or null when the key does not exist.
        /// </summary>
        public static object GetSubKeys(REG_KEY root, string subKey)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SubKey(root, subKey)))
                {
                    if (key != null)
                        return key.GetSubKeyNames();
                }
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }
            return null;
        }
    }
}
