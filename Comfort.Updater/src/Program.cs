using System.IO;
using System.Reflection;
using System.Text;

using System.Windows;

internal static class Program
{
    [STAThread]
    static void Main()
    {
        int waitPid = 0;
        string installerPath = "";
        string targetDir = "";
        string launchExe = "";
        bool autoMode = false;

        string[] args = Environment.GetCommandLineArgs();
        for (int i = 1; i < args.Length; i++)
        {
            switch (args[i])
            {
                // A value that does not parse leaves waitPid at 0, which makes the run skip
                // waiting for a process.
                case "--wait-pid":      if (i + 1 < args.Length) int.TryParse(args[++i], out waitPid); break;
                case "--installer":     if (i + 1 < args.Length) installerPath = args[++i]; break;
                // A flag given last with no value after it is ignored and leaves its default in
                // place.
                case "--target":        if (i + 1 < args.Length) targetDir     = args[++i]; break;
                case "--launch":        if (i + 1 < args.Length) launchExe     = args[++i]; break;
                case "--auto":          autoMode = true;           break;
            }
        }

        // The log goes under the install folder when one was given, otherwise next to the updater,
        // so both modes append to the same actions.log.
        var logDir = !string.IsNullOrWhiteSpace(targetDir)
            ? Path.Combine(targetDir, "logs")
            : Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? ".", "logs");
        Directory.CreateDirectory(logDir);
        var logPath = Path.Combine(logDir, "actions.log");

        // ── автоматический режим: без окна, только журнал -------------
        if (autoMode)
        {
            StreamWriter? logWriter = null;
            // If the log cannot be opened the update still runs; log then writes nothing because
            // the writer stays null.
            try { logWriter = new StreamWriter(logPath, append: true, Encoding.UTF8) { AutoFlush = true }; } catch { }
            void log(string msg) { try { logWriter?.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [Updater] {msg}"); } catch { } }
            log("=== Comfort.Updater запущен (авто) ===");
            log($"Args: wait-pid={waitPid} installer={installerPath} target={targetDir} launch={launchExe}");
            try
            {
                // Only the auto mode writes the failure reason here; the manual window shows it on
                // screen instead.
                var outcome = UpdateCore.Run(waitPid, installerPath, targetDir, launchExe, log);
                if (!outcome.Ok && outcome.Reason is { } reason) log("Причина: " + reason);
            }
            catch (Exception ex) { log($"КРИТИЧЕСКАЯ ОШИБКА: {ex}"); }
            logWriter?.Flush();
            logWriter?.Close();
            return;
        }

        // ── ручной режим: окно прогресса -------------------------------
        if (string.IsNullOrWhiteSpace(installerPath) || string.IsNullOrWhiteSpace(targetDir))
            return;

        var app = new Application();
        try
        {
            // This is a fallback theme; the window constructor may replace it with the theme from
            // the user's settings.
            app.Resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri("Themes/Theme.Dark.xaml", UriKind.Relative),
            });
        }
        catch { }

        var window = new UpdateProgressWindow(waitPid, installerPath, targetDir, launchExe, logPath);
        app.Run(window);
    }
}
