/*
 * Appends timestamped, level-tagged lines carrying the process id to a per-day file under the
 * roaming AppData logs folder. Initialize creates the folder once using double-checked locking,
 * and Write calls it itself, so callers can log before any explicit setup. One shared lock also
 * keeps appends from different threads from interleaving. Every failure inside Write is swallowed,
 * so logging never throws into a caller.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace OneNoteWechat.Logging
{
    /// <summary>
    /// AppData\Roaming\OneNoteWechat\logs\addin-yyyyMMdd.log — survives OneNote crashes,
    /// rotated by date, includes pid so multi-process issues are diagnosable.
    /// </summary>
    public static class Logger
    {
        private static readonly object _gate = new object();
        private static string _logDir;

        public static void Initialize()
        {
            // Fast path without the lock. The second check inside the lock stops two threads from
            // both creating the folder and assigning the field.
            if (_logDir != null) return;
            lock (_gate)
            {
                if (_logDir != null) return;
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "OneNoteWechat", "logs");
                Directory.CreateDirectory(dir);
                // Assigned only after CreateDirectory succeeds, so a failed attempt leaves _logDir
                // null and the next call tries again.
                _logDir = dir;
            }
        }

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Warn(string message)
        {
            Write("WARN", message);
        }

        public static void Error(string message, Exception ex = null)
        {
            // The exception's ToString, with its type, message and stack trace, is appended after
            // ' :: '.
            Write("ERROR", ex == null ? message : message + " :: " + ex);
        }

        private static void Write(string level, string message)
        {
            try
            {
                Initialize();
                lock (_gate)
                {
                    // Named by today's date at each write, so a process running past midnight
                    // moves on to the next day's file.
                    File.AppendAllText(Path.Combine(_logDir,
                        "addin-" + DateTime.Now.ToString("yyyyMMdd") + ".log"),
                        DateTime.Now.ToString("HH:mm:ss.fff") + " [" + level + "] " +
                        "[pid=" + Process.GetCurrentProcess().Id + "] " +
                        message + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
