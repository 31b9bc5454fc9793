/*
 * Runs cluster fault-code reads and clears through the injected runner, which takes a command name
 * ("ReadFaultCodes" or "ClearFaultCodes") and returns the process result. RunAsync is the single
 * path for both: it resets the shown state, optionally runs a clear and checks its output, then
 * runs a read, parses it with FaultCodeReader and only then marks the result confirmed. Changed
 * fires when a run starts, between clear and read, and when it ends. The confirmed flag gates
 * clearing, copying, the summary text and the clipboard report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Comfort.Core.Localization;

namespace Comfort.Core.Kw1281;

/// <summary>
/// Headless state for the dedicated cluster fault-code operation. Clearing
/// requires a successful read beforehand, and every clear is followed by a
/// fresh read, so the user always sees which faults remain on the cluster.
/// </summary>
public sealed class ClusterFaultCodesPresenter
{
    private readonly Func<string, Task<ClusterRunResult>> _run;
    /// <summary>
    /// Set true only when a read passes every check in RunAsync, and reset at the start of each
    /// run, so a failed, timed-out or unconfirmed run leaves copy and clear disabled.
    /// </summary>
    private bool _confirmed;

    public ClusterFaultCodesPresenter(Func<string, Task<ClusterRunResult>> run) => _run = run;

    public event Action? Changed;

    public bool IsBusy { get; private set; }
    public IReadOnlyList<FaultCode> Faults { get; private set; } = Array.Empty<FaultCode>();
    public string Status { get; private set; } = L("cluster.faultcodes.status.ready", "Ready.");
    public string Details { get; private set; } = "";
    /// <summary>
    /// A confirmed but empty list disables clearing, since there is nothing stored to clear.
    /// </summary>
    public bool CanClear => !IsBusy && _confirmed && Faults.Count > 0;
    public bool CanCopy => !IsBusy && _confirmed;
    public DateTimeOffset? ReadAt { get; private set; }

    public string Summary => _confirmed
        ? string.Format(L("cluster.faultcodes.count", "Fault codes found: {0}"), Faults.Count)
        : L("cluster.faultcodes.not_read", "Fault codes have not been read.");

    public Task RefreshAsync() => RunAsync(clear: false);
    /// <summary>
    /// Returns a completed task without running anything when clearing is not allowed, so callers
    /// need not check CanClear first.
    /// </summary>
    public Task ClearAsync() => CanClear ? RunAsync(clear: true) : Task.CompletedTask;

    private async Task RunAsync(bool clear)
    {
        // A call made while another run is active returns without doing anything.
        if (IsBusy) return;
        IsBusy = true;
        // Earlier results are dropped before any await, so stale faults are never shown while busy
        // or after a failed run.
        _confirmed = false;
        Faults = Array.Empty<FaultCode>();
        ReadAt = null;
        Details = "";
        Status = clear
            ? L("cluster.faultcodes.status.clearing", "Clearing fault codes...")
            : L("cluster.faultcodes.status.reading", "Reading fault codes...");
        Changed?.Invoke();

        try
        {
            if (clear)
            {
                var clearResult = await _run("ClearFaultCodes");
                Details = Output(clearResult);
                if (Failed(clearResult))
                {
                    Fail(clearResult, clear: true);
                    return;
                }
                // Either line counts as confirmation; without one the method returns before
                // reading, and the finally block still clears IsBusy and notifies.
                if (!HasLine(clearResult.StdOut, "Fault codes cleared.") &&
                    !HasLine(clearResult.StdOut, "Fault codes:"))
                {
                    Status = L(
                        "cluster.faultcodes.clear.unconfirmed",
                        "The cluster did not confirm clearing. Read the codes again.");
                    return;
                }
                Status = L("cluster.faultcodes.status.reading", "Reading fault codes...");
                // Notifies between the clear and the follow-up read so the status change is
                // visible.
                Changed?.Invoke();
            }

            var result = await _run("ReadFaultCodes");
            // Details accumulates the clear output and the read output into one text.
            Details = (Details + Environment.NewLine + Output(result)).Trim();
            if (Failed(result))
            {
                Fail(result, clear: false);
                return;
            }

            var parsed = FaultCodeReader.Parse(result.StdOut, out var recognized);
            // Only a recognized read with an explicit "Fault codes:" line and
            // no empty codes counts; an empty list from that path means the
            // cluster has no stored faults.
            if (!recognized || !HasLine(result.StdOut, "Fault codes:") ||
                parsed.Any(f => f.Code.Length == 0))
            {
                Status = L(
                    "cluster.faultcodes.read.unexpected",
                    "Could not decode the cluster response. See communication details.");
                return;
            }

            // Fills in a localized fallback on the parsed objects themselves, so both the UI and
            // the report show some description.
            foreach (var fault in parsed)
            {
                if (string.IsNullOrWhiteSpace(fault.CodeDescription))
                    fault.CodeDescription = L("cluster.faultcodes.unknown",
                        "No description available for this code.");
            }
            Faults = parsed;
            _confirmed = true;
            ReadAt = DateTimeOffset.Now;
            // For example, clearing followed by a read that still returns two codes gives the
            // "still stored" status; zero codes gives "No fault codes." whichever path ran.
            Status = parsed.Count == 0
                ? L("cluster.faultcodes.status.none", "No fault codes.")
                : clear
                    ? L("cluster.faultcodes.status.remaining",
                        "Read again after clearing. The faults listed are still stored.")
                    : L("cluster.faultcodes.status.loaded", "Fault codes read.");
        }
        catch (Exception ex)
        {
            // The exception path leaves _confirmed false and Faults empty, so nothing can be
            // copied or cleared.
            Details = (Details + Environment.NewLine + ex.Message).Trim();
            Status = L("cluster.faultcodes.read.failed",
                "Could not read fault codes. Check the connection and retry.");
        }
        finally
        {
            IsBusy = false;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// A timeout takes precedence over the read or clear message.
    /// </summary>
    private void Fail(ClusterRunResult result, bool clear) =>
        Status = result.TimedOut
            ? L("cluster.faultcodes.read.timeout",
                "The cluster did not respond in time. Check the connection and retry.")
            : clear
                ? L("cluster.faultcodes.clear.failed",
                    "Could not clear fault codes. See communication details.")
                : L("cluster.faultcodes.read.failed",
                    "Could not read fault codes. Check the connection and retry.");

    /// <summary>
    /// A single report for the clipboard. Excludes the raw communication details.
    /// </summary>
    public string CreateReport()
    {
        if (!CanCopy) return "";
        var sb = new StringBuilder();
        sb.AppendLine(L("cluster.faultcodes.title", "Cluster fault codes (17)"));
        // ReadAt is set on the same success path as _confirmed, so it has a value whenever CanCopy
        // allowed the report.
        sb.AppendLine(ReadAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz"));
        sb.AppendLine(Summary);
        if (Faults.Count == 0) sb.AppendLine(Status);
        foreach (var fault in Faults)
        {
            sb.AppendLine();
            sb.AppendLine($"{fault.Code} — {fault.CodeDescription}");
            sb.AppendLine($"    {fault.StatusCode} — {fault.StatusDescription}");
        }
        return sb.ToString().TrimEnd();
    }

    private static bool Failed(ClusterRunResult result) =>
        result.ExitCode != 0 || result.TimedOut || !result.Connected;

    private static string Output(ClusterRunResult result) =>
        (result.StdOut + Environment.NewLine + result.StdErr).Trim();

    /// <summary>
    /// Splitting on '\n' and trimming also handles CRLF output; the whole line must match, ignoring
    /// case, so "Fault codes: 2" does not match "Fault codes:".
    /// </summary>
    private static bool HasLine(string text, string value) =>
        text.Split('\n').Any(line => line.Trim().Equals(value, StringComparison.OrdinalIgnoreCase));

    private static string L(string key, string fallback) =>
        LocalizationManager.Instance.T(key, fallback);
}
