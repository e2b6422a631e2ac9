namespace InstallDBHelper
{
    /// <summary>
    /// the enum for the registry hives
    /// </summary>
    public enum RegHive : uint
    {
        /// <summary>
        /// the local machine hive, as Microsoft.Win32.RegistryHive.LocalMachine
        /// </summary>
        HKEY_LOCAL_MACHINE = 0x80000002
    }
}
