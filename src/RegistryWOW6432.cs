namespace InstallDBHelper
{
    using Microsoft.Win32;

    /// <summary>
    /// Reads the 64-bit and 32-bit views of the registry
    /// </summary>
    public static class RegistryWOW6432
    {
        /// <summary>
        /// Gets a string value from the 64-bit view of the registry.
        /// </summary>
        /// <param name="hive">The registry hive.</param>
        /// <param name="keyName">Name of the key.</param>
        /// <param name="valueName">Name of the value.</param>
        /// <returns>the string value, or null if the key or the value is missing</returns>
        public static string GetRegKey64(RegHive hive, string keyName, string valueName)
        {
            using (RegistryKey key = OpenSubKey(hive, keyName, RegSAM.WOW6464Key))
            {
                return key == null ? null : key.GetValue(valueName) as string;
            }
        }

        /// <summary>
        /// Indicates if a key exists in the 64-bit view of the registry.
        /// </summary>
        /// <param name="hive">The registry hive.</param>
        /// <param name="keyName">Name of the key.</param>
        /// <returns>If the key exists or not</returns>
        public static bool HasLocalMachineRegKey64(RegHive hive, string keyName)
        {
            return HasRegKey(hive, keyName, RegSAM.WOW6464Key);
        }

        /// <summary>
        /// Indicates if a key exists in the 32-bit view of the registry.
        /// </summary>
        /// <param name="hive">The registry hive.</param>
        /// <param name="keyName">Name of the key.</param>
        /// <returns>If the key exists or not</returns>
        public static bool HasLocalMachineRegKey32(RegHive hive, string keyName)
        {
            return HasRegKey(hive, keyName, RegSAM.WOW6432Key);
        }

        /// <summary>
        /// Indicates if a key exists in a view of the registry.
        /// </summary>
        /// <param name="hive">The registry hive.</param>
        /// <param name="keyName">Name of the key.</param>
        /// <param name="view">WOW6464Key or WOW6432Key.</param>
        /// <returns>If the key exists or not</returns>
        private static bool HasRegKey(RegHive hive, string keyName, RegSAM view)
        {
            using (RegistryKey key = OpenSubKey(hive, keyName, view))
            {
                return key != null;
            }
        }

        /// <summary>
        /// Opens a key for reading in a view of the registry.
        /// </summary>
        /// <param name="hive">The registry hive.</param>
        /// <param name="keyName">Name of the key.</param>
        /// <param name="view">WOW6464Key or WOW6432Key.</param>
        /// <returns>the key, or null if it is missing</returns>
        private static RegistryKey OpenSubKey(RegHive hive, string keyName, RegSAM view)
        {
            RegistryView registryView = view == RegSAM.WOW6464Key ? RegistryView.Registry64 : RegistryView.Registry32;
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey((RegistryHive)hive, registryView))
            {
                return baseKey.OpenSubKey(keyName);
            }
        }
    }
}
