using System.Collections.Generic;
using Microsoft.Win32;

namespace IXVEVO.Server.MIK.Common
{
    public static class WinRegistry
    {
        /// <summary>
        /// Reads a value as text from the 64-bit view of the hive; null when the key or value is
        /// missing or cannot be read.
        /// </summary>
        public static string Read(RegistryHive hive, string keyPath, string valueName)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                using (RegistryKey key = baseKey.OpenSubKey(keyPath))
                {
                    object value = key == null ? null : key.GetValue(valueName);
                    return value == null ? null : value.ToString();
                }
            }
            catch (System.Exception)
            {
                return null;
            }
        }
    }

    public static class Utils
    {
        /// <summary>
        /// A new dictionary with the same entries; the values themselves are shared.
        /// </summary>
        public static Dictionary<TKey, TValue> CloneDictionary<TKey, TValue>(Dictionary<TKey, TValue> source)
        {
            return new Dictionary<TKey, TValue>(source, source.Comparer);
        }
    }
}
