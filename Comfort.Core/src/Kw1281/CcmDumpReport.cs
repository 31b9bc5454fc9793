using System.IO;
using BitFab.KW1281Test.Ccm;

namespace Comfort.Core.Kw1281;

/// <summary>
/// Helpers for the CCM dump entry points: file name synthesis, the read log lines and
/// the refused-range summary. All presentation-independent.
/// </summary>
public static class CcmDumpReport
{
    /// <summary>Name synthesis:
    /// &lt;part number without spaces&gt;_&lt;start&gt;_&lt;length&gt;_&lt;timestamp&gt;.bin,
    /// with a trailing _CCMreader for a mapped read.</summary>
    public static string BuildFileName(string? ecuPartNo, int start, int length, bool mapped)
    {
        // A blank part number falls back to a fixed base name. Characters not allowed in file
        // names, and spaces, become underscores.
        var name = string.IsNullOrWhiteSpace(ecuPartNo) ? "ccm_dump" : ecuPartNo!;
        foreach (var invalid in Path.GetInvalidFileNameChars())
            name = name.Replace(invalid, '_');
        name = name.Replace(' ', '_');
        // Uses local time with the invariant culture, so the digits do not depend on the user's
        // locale. Start and length are written in decimal, not hex.
        var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss",
            System.Globalization.CultureInfo.InvariantCulture);
        return $"{name}_{start}_{length}_{timestamp}{(mapped ? "_CCMreader" : "")}.bin";
    }

    /// <summary>Lines describing a completed read for the KW1281 log.</summary>
    public static IReadOnlyList<string> DescribeForLog(CcmDumpResult result)
    {
        var lines = new List<string>
        {
            $"Native read: {result.Plan.BytesToRead} bytes in "
            + $"{result.Elapsed.TotalSeconds:F1}s; "
            + $"file={result.Bytes.Length}; CCMreader={result.Plan.IsMapped}."
        };
        foreach (var refused in result.RefusedRanges)
        {
            // A refusal at a door window is reported as that door module being absent.
            var door = CcmDumpPlan.DoorControllerForAddress(refused.Address);
            lines.Add($"Refused by the controller, left unread (FF): "
                + FormatRange(refused.Address, refused.Length)
                + (door == null ? "." : $" (door module {door} not present)."));
        }
        foreach (var (address, controller) in result.Plan.SkippedDoorWindows)
        {
            // The 512 here is fixed and is not taken from the plan.
            lines.Add($"Not read: {FormatRange(address, 512)} "
                + $"(door module {controller} not installed - "
                + "comfort module identification).");
        }
        if (result.Plan.IsMapped)
        {
            // A door counts as answering only if no refused range starts exactly at its window
            // address and the window was not skipped. A refusal that starts elsewhere in the
            // window does not count.
            var present = CcmDumpPlan.DoorWindows.Count(d =>
                result.RefusedRanges.All(r => r.Address != d.Item1) &&
                !result.Plan.SkippedDoorWindows.Contains(d));
            lines.Add($"Door modules that answered: {present} of {CcmDumpPlan.DoorWindows.Count}.");
            lines.Add("CCMreader dump: only the five mapped regions were read; "
                + "gaps are synthetic FF.");
        }
        else if (result.Plan.FastReadSkippedReason != null)
        {
            lines.Add($"Sequential read: {result.Plan.FastReadSkippedReason}.");
        }
        return lines;
    }

    /// <summary>Summary of refused ranges naming unavailable door controllers, for
    /// a refusal message (the caller localizes the controller names).</summary>
    public static string DescribeRefusedRanges(CcmDumpResult result, Func<string, string> controllerName)
    {
        return string.Join(Environment.NewLine, result.RefusedRanges.Select(r =>
        {
            var controller = CcmDumpPlan.DoorControllerForAddress(r.Address);
            var range = FormatRange(r.Address, r.Length);
            // The caller's controllerName is called only for ranges that map to a door controller.
            return controller == null ? range : $"{range} — {controllerName(controller)}";
        }));
    }

    // The end address is inclusive.
    private static string FormatRange(int address, int length)
        => $"0x{address:X4}..0x{address + length - 1:X4}";
}
