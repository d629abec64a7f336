/*
 * Keeps a per-session debug log both in memory and in a file under the user's application data
 * folder. Clear resets the in-memory list and overwrites the file with a session header, and each
 * Log call appends one timestamped line to both.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace AnnoPro
{
    // Session debug log: Clear starts a fresh log file, Log appends to memory and to the file.
    internal static class DebugLogger
    {
        private static readonly string _logPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "AnnoPro", "debug.log");

        /// <summary>
        /// Holds every line logged since the last Clear, including lines whose file write failed.
        /// </summary>
        private static readonly List<string> _session = new List<string>();

        public static IReadOnlyList<string> SessionMessages => _session;

        public static string FilePath => _logPath;

        public static void Clear()
        {
            _session.Clear();
            // File errors are swallowed, so logging never throws to the caller.
            try
            {
                string dir = Path.GetDirectoryName(_logPath)!;
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(_logPath, $"=== Session {DateTime.Now:yyyy-MM-dd HH:mm:ss} ==={Environment.NewLine}");
            }
            catch { }
        }

        public static void Log(string message)
        {
            string line = $"[{DateTime.Now:HH:mm:ss.fff}] {message}";
            _session.Add(line);
            try
            {
                File.AppendAllText(_logPath, line + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Returns null rather than an empty string when nothing has been logged since Clear.
        /// </summary>
        public static string? Summary()
        {
            if (_session.Count == 0) return null;
            return string.Join(Environment.NewLine, _session);
        }

    }
}
