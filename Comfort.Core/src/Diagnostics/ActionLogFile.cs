using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Comfort.Core.Diagnostics
{
    /// <summary>
    /// The actions log (actions.log in the logs folder next to the app, the same file the updater
    /// appends to). The main window reads its recent lines back at start.
    /// </summary>
    public static class ActionLogFile
    {
        private const int RecentLineCount = 200;
        private static readonly object Sync = new();

        public static string GetPath(string logsDir) => Path.Combine(logsDir, "actions.log");

        /// <summary>
        /// Zero or a negative setting falls back to 1 MiB (1048576 bytes).
        /// </summary>
        public static int MaxBytes
        {
            get
            {
                var value = Settings.SettingsStore.Current.LogMaxBytes;
                return value <= 0 ? 1024 * 1024 : value;
            }
        }

        public static bool IsEnabled => Settings.SettingsStore.Current.FileLoggingEnabled;

        /// <summary>
        /// Writes one line in the main window's format, e.g. "[12:34:56] [Airbag] message".
        /// </summary>
        public static void AppendEntry(string logsDir, string area, string message)
            => Append(logsDir, $"[{DateTime.Now:HH:mm:ss}] [{area}] {message}");

        /// <summary>
        /// Writes nothing while file logging is off. Any failure is swallowed, so callers never
        /// see an exception.
        /// </summary>
        public static void Append(string logsDir, string line)
        {
            try
            {
                if (!IsEnabled)
                    return;

                Directory.CreateDirectory(logsDir);
                var path = GetPath(logsDir);
                lock (Sync)
                {
                    File.AppendAllText(path, line + Environment.NewLine, Encoding.UTF8);
                    TrimLogFileIfNeeded(path, MaxBytes);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The last lines of the log, newest first, as the main window lists them. A missing or
        /// unreadable file gives no lines.
        /// </summary>
        public static IEnumerable<string> ReadRecent(string logsDir)
        {
            try
            {
                var path = GetPath(logsDir);
                if (!File.Exists(path))
                    return Array.Empty<string>();

                // The updater may hold the file open for writing at the same time.
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var reader = new StreamReader(fs, Encoding.UTF8);
                var lines = reader.ReadToEnd()
                    .Split('\n')
                    .Select(l => l.TrimEnd('\r'))
                    .Where(l => l.Trim().Length > 0)
                    .ToList();
                lines.Reverse();
                return lines.Take(RecentLineCount).ToList();
            }
            catch
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Keeps at most the last maxBytes bytes, starting at a whole line, so the lines read back
        /// never start partway through.
        /// </summary>
        private static void TrimLogFileIfNeeded(string path, int maxBytes)
        {
            var fi = new FileInfo(path);
            if (!fi.Exists || fi.Length <= maxBytes)
                return;

            var bytes = File.ReadAllBytes(path);
            int start = bytes.Length - maxBytes;
            // A cut inside a line moves on to the start of the next line.
            while (start < bytes.Length && bytes[start - 1] != (byte)'\n')
                start++;
            File.WriteAllBytes(path, bytes[start..]);
        }
    }
}
