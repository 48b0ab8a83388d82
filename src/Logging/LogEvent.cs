/*
 * Writes leveled log messages as colored HTML lines appended to a file under the app data folder.
 * Each level method on the shared Log instance goes through the Trace delegate. That delegate
 * filters by the static Level, appends the exception message, picks a color and calls LogHandler.
 * The default handler escapes the text, adds a timestamp and appends the line under a lock,
 * rotating the file once it passes a size limit. LogHandler can be replaced to send output
 * elsewhere, and exceptions thrown inside it are swallowed so they do not reach the caller.
 */
using zalnotor;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;


namespace zalnotor.Logging
{
    /// <summary>El nivel de seguridad del registro de nivel</summary>
    internal enum LogLevel
    {
        /// <summary>Depuración de alto nivel, cuanto más detalle mejor</summary>
        Trace = 0,
        /// <summary>Información de depuración de alto nivel</summary>
        Debug = 1,
        /// <summary>Tipo de información de nivel</summary>
        Info = 2,
        /// <summary>Sólo registra las advertencias y mensajes de la operación normal</summary>
        Warn = 3,
        /// <summary>Sólo un mensaje de error, que es normalmente una excepción</summary>
        Error = 4,
        /// <summary>Un error grave</summary>
        Critical = 5,
        /// <summary>No mensaje de grabación</summary>
        Off = 99

    }

    internal sealed class LogEvent
    {
        /// <summary>
        /// Minimum level written. Messages below it are dropped and Off drops everything, so with
        /// the default Info a Debug call produces no output.
        /// </summary>
        internal static LogLevel Level = LogLevel.Info;
        /// <summary>
        /// Base path without extension. The handler appends suffixes to it to form the current and
        /// rotated log file names.
        /// </summary>
        internal static string LogFile = Path.Combine(Program.GetDirectoryAppData(true), Program.APP_NAME);
        /// <summary>
        /// Static fields initialize in textual order, so Log must stay above LogHandler, which
        /// binds to this instance's default handler method.
        /// </summary>
        internal static LogEvent Log = new LogEvent();
        /// <summary>
        /// Replaceable sink that receives the formatted text and a color name. Setting it to null
        /// stops output while the level filter still runs.
        /// </summary>
        internal static Action<string, string> LogHandler = new Action<string, string>(Log.LogHandlerDefault);

        private static Action<String, LogLevel, Exception> ed;

        private object lockLog = new object();
        /// <summary>
        /// Shared path for every level method. With Level at Info, a Warn call with message "Disk
        /// full" and an exception whose message is "denied" reaches the handler as "[Warn] Disk
        /// full (denied)" in chocolate. Debug messages, when enabled, fall through to black.
        /// </summary>
        private Action<string, LogLevel, Exception> Trace = (message, level, ex) =>
        {
            if (Level != LogLevel.Off && level >= Level)
            {
                if (ex != null)
                {
                    message += " (" + ex.Message + ")";
                }
                if (LogHandler != null)
                {
                    string color = "black";
                    if (level == LogLevel.Info)
                    {
                        color = "green";
                    }
                    else if (level == LogLevel.Warn)
                    {
                        color = "chocolate";
                    }
                    else if (level == LogLevel.Error)
                    {
                        color = "red";
                    }
                    else if (level == LogLevel.Critical)
                    {
                        color = "purple";
                    }

                    // Exceptions from a custom or default handler are swallowed so a logging
                    // failure does not propagate to the code that logged.
                    try
                    {
                        LogHandler(string.Format("[" + level + "] {0}", message), color);
                    }
                    catch
                    {
                    }
                }
                if (Debugger.IsAttached)
                {
                }
            }
        };

        public LogEvent()
        {
        }

        internal void Debug(string message, Exception ex = null)
        {
            Trace(message, LogLevel.Debug, ex);
        }

        internal void Info(string message, Exception ex = null)
        {
            Trace(message, LogLevel.Info, ex);
        }

        internal void Warn(string message, Exception ex = null)
        {
            Trace(message, LogLevel.Warn, ex);
        }

        internal void Error(string message, Exception ex = null)
        {
            Trace(message, LogLevel.Error, ex);
        }
        internal void Critical(string message, Exception ex = null)
        {
            Trace(message, LogLevel.Critical, ex);
        }

        /// <summary>
        /// Default sink. The lock serializes rotation and appends for concurrent callers that go
        /// through this instance.
        /// </summary>
        private void LogHandlerDefault(string text, string color = "black")
        {
            lock(lockLog)
            {
                string statusFile = LogFile + "_log.htm"; 

                // If the log file does not exist yet, reading Length throws and the empty catch
                // skips rotation.
                try
                {
                    FileInfo fi = new FileInfo(statusFile);
                    // Past 2,048,000 bytes the file is copied over any previous rotated file and
                    // then deleted, so at most one old log is kept.
                    if (fi.Length > 2048000) //2MB
                    {
                        string logRename = LogFile + "_oldlog.htm"; 
                        File.Copy(statusFile, logRename, true);
                        File.Delete(statusFile);
                    }
                }
                catch { }

                // The colons are escaped in the format string so they stay literal instead of
                // becoming the culture's time separator.
                string stime = "<font color=\"gray\">" + string.Format("{0:yyyy-MM-dd HH\\:mm\\:ss.ffff} - ", DateTime.Now) + "</font>";
                // Ampersand is escaped first so entities produced by later replacements are not
                // escaped again. CRLF is replaced before LF so a Windows line break becomes one
                // <br/>, not two.
                string stext = "<font color=\"" + color + "\">"
                                   + text.Replace("&", "&amp;")
                                   .Replace("\"", "&quot;")
                                   .Replace("\'", "&apos;")
                                   .Replace("<", "&lt;")
                                   .Replace(">", "&gt;")
                                   .Replace("\r\n", "<br/>")
                                   .Replace("\n", "<br/>")
                               + "<br/></font>\r\n";

                string output = stime + stext;

                File.AppendAllText(statusFile, output, Encoding.UTF8);

            }
        }
    } //class
}
