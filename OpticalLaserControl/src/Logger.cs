/*
 * Writes log lines to one file in the common application data folder. Each line starts with a
 * local timestamp to the millisecond and a bracketed tag. Every write, read and copy takes the
 * same lock, so calls within this process do not interleave lines or read a half-written one. An
 * error entry gets " ERROR" after its log type, and a laser error also adds the serial number and
 * error name.
 */
using System;
using System.IO;

namespace OpticalLaserControl
{
    /// <summary>
    /// Appends timestamped lines to CommonApplicationData\TORMEREN.log. Safe to call from any thread.
    /// </summary>
    public static class Logger
    {
        private static readonly string LogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TORMEREN.log");
        private static readonly object _lock = new object();

        public static void Log(LogType type, string msg, bool isError = false)
        {
            Write(type + (isError ? " ERROR" : ""), msg);
        }

        public static void LogLaserError(LaserError err, ushort serial, string msg)
        {
            Log(LogType.Laser, $"{msg} (S/N {serial}, error {err})", true);
        }

        public static void LogException(LogType type, Exception ex, string msg = null)
        {
            // With no msg the entry is only the exception's ToString text, with no leading space.
            Log(type, (msg == null ? "" : msg + " ") + ex, true);
        }

        public static void Debug(string msg)
        {
            Write("Debug", msg);
        }

        public static void SaveLog(string path)
        {
            lock (_lock)
            {
                // Passing true overwrites an existing file at path; File.Copy throws if the log
                // file does not exist yet.
                File.Copy(LogPath, path, true);
            }
        }

        /// <summary>
        /// The whole log file, for the log window.
        /// </summary>
        public static string ReadLog()
        {
            lock (_lock)
            {
                return File.Exists(LogPath) ? File.ReadAllText(LogPath) : "";
            }
        }

        private static void Write(string tag, string msg)
        {
            lock (_lock)
            {
                File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{tag}] {msg}{Environment.NewLine}");
            }
        }
    }
}
