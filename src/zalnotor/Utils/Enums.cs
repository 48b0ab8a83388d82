namespace zalnotor.Utils
{
    /// <summary>
    /// Ordered from no connection to wired, with Offline as 0.
    /// </summary>
    enum NetworkStatus
    {
        Offline = 0,
        Mobile = 1,
        Wifi = 2,
        Wired = 3
    }

    enum StorageLocation
    {
        Local = 0,
        Temp = 1,
        Roaming = 2,
        AllUsers = 3
    }
}
