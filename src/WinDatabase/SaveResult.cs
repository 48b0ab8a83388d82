namespace WinDatabase
{
    /// <summary>
    /// Whether a table was written to its file; a table that failed stays dirty.
    /// </summary>
    public enum SaveResult
    {
        Ok,
        Error
    }
}
