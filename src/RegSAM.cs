namespace InstallDBHelper
{
    /// <summary>
    /// the enum for the registry access rights
    /// </summary>
    public enum RegSAM
    {
        /// <summary>
        /// the registry type for querying values
        /// </summary>
        QueryValue = 0x0001,

        /// <summary>
        /// the registry type for setting values
        /// </summary>
        SetValue = 0x0002,

        /// <summary>
        /// the registry type for creating sub-keys
        /// </summary>
        CreateSubKey = 0x0004,

        /// <summary>
        /// the registry type for enumerating sub-keys
        /// </summary>
        EnumerateSubKeys = 0x0008,

        /// <summary>
        /// the registry type for being notified of changes
        /// </summary>
        Notify = 0x0010,

        /// <summary>
        /// the registry type for creating links
        /// </summary>
        CreateLink = 0x0020,

        /// <summary>
        /// the registry type for 32bit
        /// </summary>
        WOW6432Key = 0x0200,

        /// <summary>
        /// the registry type for 64bit
        /// </summary>
        WOW6464Key = 0x0100,

        /// <summary>
        /// the registry type for result 64bit
        /// </summary>
        WOW64Res = 0x0300,

        /// <summary>
        /// the registry type for reading
        /// </summary>
        Read = 0x00020019,

        /// <summary>
        /// the registry type for writing
        /// </summary>
        Write = 0x00020006,

        /// <summary>
        /// the registry type for executing
        /// </summary>
        Execute = 0x00020019,

        /// <summary>
        /// the registry type for all access
        /// </summary>
        AllAccess = 0x000f003f
    }
}
