using System.Text;
using BitFab.KW1281Test.Cluster;
using Comfort.Core.Settings;

namespace Comfort.Core.Kw1281;

/// <summary>Result of executing a single command against the wall cluster.</summary>
/// <param name="Connected">
/// <c>false</c> when the session itself never came up (no cluster on the K-line, no
/// response to the startup sequence). Lets the UI distinguish "cluster absent" from
/// "cluster responded but the command itself failed".
/// </param>
public sealed record ClusterRunResult(
    int ExitCode,
    string StdOut,
    string StdErr,
    bool TimedOut,
    bool Connected = true);

/// <summary>
/// Sends a single KW1281 command to the wall cluster over the cluster's own port
/// (<see cref="ConnectionSettings"/>).
/// </summary>
/// <remarks>
/// Without an open session each call is self-contained: it opens its own
/// <see cref="ClusterSession"/> at the configured cluster speed, runs the command and
/// disposes the session afterwards.
/// </remarks>
public static class ClusterRunner
{
    /// <summary>Logical address of the instrument-cluster module.</summary>
    public const int UiAddress = 17;

    /// <summary>
    /// Runs <paramref name="command"/> on an already-open <paramref name="session"/>.
    /// Falls back to a self-contained run when no session is given. See
    /// <see cref="Kw1281Session.RunCommandAsync"/>.
    /// </summary>
    public static async Task<ClusterRunResult> RunAsync(
        Kw1281Session session,
        string command,
        TimeSpan? timeout = null,
        CancellationToken ct = default)
    {
        // A null session cannot be used, so the call moves to the self-contained overload, with no
        // line callback and the default 60-second timeout when none is given.
        if (session is null)
            return await RunAsync(command, timeout, onLine: null, ct).ConfigureAwait(false);

        try
        {
            var stdOut = await session.RunCommandAsync(command, ct).ConfigureAwait(false);
            return new ClusterRunResult(0, stdOut, string.Empty, TimedOut: false);
        }
        catch (Exception ex)
        {
            // The open session is left as it is; any failure becomes exit code 1 with the message
            // as StdErr, and Connected keeps its default of true.
            return new ClusterRunResult(1, string.Empty, ex.Message, TimedOut: false);
        }
    }

    /// <summary>
    /// Runs <paramref name="command"/> against the wall cluster over the cluster's own
    /// port (<c>ConnectionSettings.Port</c> at <c>ConnectionSettings.ClusterBaud</c>) in a
    /// dedicated <see cref="ClusterSession"/> opened for this call only.
    /// </summary>
    /// <remarks>
    /// The session's startup log and every progress line are passed to
    /// <paramref name="onLine"/> when given. Without a <paramref name="timeout"/> the run
    /// is cancelled after 60 seconds.
    /// </remarks>
    public static async Task<ClusterRunResult> RunAsync(
        string command,
        TimeSpan? timeout = null,
        Action<string>? onLine = null,
        CancellationToken ct = default)
    {
        var output = new StringBuilder();
        var connected = false;
        // The linked source keeps the caller's token while adding the timeout, so the catch
        // filters below can tell a timeout from a caller cancellation by checking ct alone.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeout ?? TimeSpan.FromSeconds(60));

        try
        {
            using var session = await ClusterSession
                .OpenAsync(ConnectionSettings.Port, ConnectionSettings.ClusterBaud, DumpDirectory, timeoutCts.Token)
                .ConfigureAwait(false);
            // Set only after OpenAsync returns, so a failure or timeout during startup reports
            // Connected = false ("cluster absent") while later failures report true.
            connected = true;
            output.Append(session.StartupLog);
            if (onLine is not null)
                foreach (var line in SplitLines(session.StartupLog)) onLine(line);
            var progress = onLine is null ? null : new Progress<string>(onLine);
            output.Append(await session.RunCommandAsync(command, progress, timeoutCts.Token).ConfigureAwait(false));
            return new ClusterRunResult(0, output.ToString(), string.Empty, false);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new ClusterRunResult(-1, output.ToString(), "Приборка не ответила вовремя.", true, connected);
        }
        catch (OperationCanceledException)
        {
            return new ClusterRunResult(-1, output.ToString(), "Операция отменена.", true, connected);
        }
        catch (Exception ex)
        {
            return new ClusterRunResult(1, output.ToString(), ex.Message, false, connected);
        }
    }

    /// <summary>
    /// Directory for hex dumps. User-artifact path, so routed through <see cref="AppDataPaths"/>:
    /// an operator-chosen absolute <c>SettingsStore.Current.LogsDirectory</c> wins, relative
    /// values are anchored to <c>UserDataRoot</c>.
    /// </summary>
    public static string DumpDirectory
    {
        get
        {
            var dir = SettingsStore.Current.LogsDirectory;
            // Blank or whitespace settings fall back to the default logs folder; relative ones are
            // resolved against the user data root, e.g. "dumps" becomes UserDataRoot/dumps.
            if (string.IsNullOrWhiteSpace(dir)) dir = AppDataPaths.UserData("logs");
            else if (!Path.IsPathRooted(dir)) dir = Path.GetFullPath(Path.Combine(AppDataPaths.UserDataRoot, dir));
            // A failure to create the directory is swallowed, so the getter always returns a path
            // even if it cannot be written to.
            try { Directory.CreateDirectory(dir); }
            catch { }
            return dir;
        }
    }

    private static IEnumerable<string> SplitLines(string text)
    {
        // Splitting on '\n' and trimming '\r' handles both LF and CRLF logs; blank lines are
        // dropped so onLine never gets an empty string.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (line.Length > 0) yield return line;
        }
    }
}
