using Microsoft.Win32;

namespace Csc.Infrastructure.Utililities
{
    public static class Misc
    {
        /// <summary>
        /// Reads a registry value; a missing key or value, or one of another type, gives the default.
        /// </summary>
        public static T GetRegistryValue<T>(RegistryHive hive, string keyName, string valueName, RegistryView view)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
            using (var key = baseKey.OpenSubKey(keyName))
            {
                var value = key == null ? null : key.GetValue(valueName);
                return value is T ? (T)value : default(T);
            }
        }
    }
}
