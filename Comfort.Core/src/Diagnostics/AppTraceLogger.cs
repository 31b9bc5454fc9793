/*
 * Appends timestamped, area-tagged lines to diagnostics.log, but only when both FileLoggingEnabled
 * and StartupLicenseTraceEnabled are set. Each Trace call reads the current settings, formats the
 * message, resolves and creates the logs directory, then under one static lock appends the line
 * and trims the file to its size cap, keeping only the newest bytes. Every failure is swallowed,
 * so tracing never throws to its caller.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Comfort.Core.Diagnostics
{
    public static class AppTraceLogger
    {
        private static readonly object Sync = new();

        public static void Trace(string area, string message, params object[] args)
        {
            try
            {
                // Falls back to a default AppSettings when the store has no current settings.
                var settings = Settings.SettingsStore.Current ?? new Settings.AppSettings();
                if (!settings.FileLoggingEnabled || !settings.StartupLicenseTraceEnabled)
                    return;

                // Placeholders are only applied when arguments are passed, so a message with
                // literal braces and no arguments is written unchanged.
                var text = args != null && args.Length > 0
                    ? string.Format(CultureInfo.InvariantCulture, message, args)
                    : message;

                var logsDir = GetLogsDir(settings);
                Directory.CreateDirectory(logsDir);
                var path = Path.Combine(logsDir, "diagnostics.log");
                var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{area}] {text}";

                // The lock pairs each append with its trim, so concurrent callers cannot append
                // between another call's append and trim.
                lock (Sync)
                {
                    File.AppendAllText(path, line + Environment.NewLine, Encoding.UTF8);
                    TrimLogFileIfNeeded(path, GetLogMaxBytes(settings));
                }
            }
            catch
            {
            }
        }

        private static string GetLogsDir(Settings.AppSettings settings)
        {
            var configured = settings.LogsDirectory;
            // An empty setting gives the logs folder under AppContext.BaseDirectory, a relative
            // one is resolved against that base, and a rooted path is used as is.
            if (string.IsNullOrWhiteSpace(configured))
                return Path.Combine(AppContext.BaseDirectory, "logs");
            if (!Path.IsPathRooted(configured))
                return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, configured));
            return configured;
        }

        private static int GetLogMaxBytes(Settings.AppSettings settings)
        {
            const int oneMiB = 1024 * 1024;
            var value = settings.LogMaxBytes;
            // A zero or negative setting falls back to 1,048,576 bytes.
            return value <= 0 ? oneMiB : value;
        }

        private static void TrimLogFileIfNeeded(string path, int maxBytes)
        {
            try
            {
                var fi = new FileInfo(path);
                if (!fi.Exists || fi.Length <= maxBytes)
                    return;

                using var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
                // The size is checked again on the opened stream, since the file can change after
                // the FileInfo check.
                if (fs.Length <= maxBytes)
                    return;

                // For a 1,100,000-byte file and a 1,048,576 cap, reading starts at offset 51,424;
                // the file is then emptied and that tail is written back from the start.
                fs.Seek(-maxBytes, SeekOrigin.End);
                var keep = new byte[maxBytes];
                fs.Read(keep, 0, keep.Length);
                fs.SetLength(0);
                fs.Seek(0, SeekOrigin.Begin);
                fs.Write(keep, 0, keep.Length);
            }
            catch
            {
            }
        }
    }
}
