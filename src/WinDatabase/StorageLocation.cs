namespace WinDatabase
{
    /// <summary>
    /// Where database files are stored; the Roaming and AllUsers notes hold only for those Windows
    /// targets.
    /// </summary>
    internal enum StorageLocation
    {
        /// <summary>
        /// Indicates a directory for storing application data that is local to the device.
        /// </summary>
        Local,

        /// <summary>
        /// Indicates a directory for storing application data that can be shared across multiple devices 
        /// and may be synchronized with a cloud service.
        /// <note> Available only in apps that target Windows 8 or Windows Server 2012.</note>
        /// </summary>
        Roaming,

        /// <summary>
        /// Indicates a directory for storing application data that is available to all users of this device.
        /// <note> Available only in apps that target Windows 8 or Windows Server 2012.</note>
        /// </summary>
        AllUsers
    }
}
