using System.Diagnostics;

namespace Logging
{
    /// <summary>
    /// Possible log levels.
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// Ordered by severity; None is 0 and Critical is the highest.
        /// </summary>
        None = 0,
        Debug = 1,
        Info = 2,
        Warn = 3,
        Error = 4,
        Critical = 5
    }
}
