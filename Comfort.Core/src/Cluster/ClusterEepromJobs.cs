using System.Globalization;
using Comfort.Core.Kw1281;

namespace Comfort.Core.Cluster;

/// <summary>
/// The EEPROM jobs of the cluster window over one command runner (a kept session or a
/// self-contained <see cref="ClusterRunner"/> run): read the EEPROM into the workspace, stage
/// what an editor applies, write the staged changes and check them by reading them back.
/// </summary>
public static class ClusterEepromJobs
{
    /// <summary>Bytes read by a whole-EEPROM read, from address 0.</summary>
    public const int EepromLength = 2048;

    /// <summary>Reads [start, start + length) through <c>DumpEeprom</c> into the file at path and returns its bytes.</summary>
    public static async Task<byte[]> ReadAsync(Func<string, Task<ClusterRunResult>> run, int start, int length, string path)
    {
        var result = await run($"DumpEeprom {start} {length} \"{path}\"");
        if (result.ExitCode != 0)
            throw new InvalidOperationException(Details(result));
        return await File.ReadAllBytesAsync(path);
    }

    /// <summary>
    /// Reads the whole EEPROM into <see cref="ClusterDumpWorkspace.LastKnownBytes"/>. Changes still
    /// pending are laid over the new bytes, so the editors keep showing them.
    /// </summary>
    public static async Task ReadIntoAsync(Func<string, Task<ClusterRunResult>> run, ClusterDumpWorkspace workspace, string path)
    {
        var bytes = await ReadAsync(run, 0, EepromLength, path);
        workspace.ApplyToFullDump(bytes);
        workspace.LastKnownBytes = bytes;
        workspace.LastKnownStart = 0;
        workspace.OfflineDumpBytes = null;
        workspace.OfflineDumpPath = null;
        workspace.IsConnected = true;
    }

    /// <summary>
    /// Stages every block of the sets and returns the count of bytes staged. Block offsets are
    /// read through the layout of <paramref name="settings"/> (the reader the encoder was given);
    /// without a layout they are EEPROM addresses. A block the mirror already holds changes
    /// nothing and is not staged. An empty list means the encoder had nothing to write and is
    /// refused.
    /// </summary>
    public static int Stage(ClusterDumpWorkspace workspace, ClusterDumpReader? settings,
        IReadOnlyList<ClusterWriteSet> sets, Func<string, string, string> l)
    {
        if (sets.Count == 0)
            throw new InvalidOperationException(l("cluster.stage.nothing",
                "Nothing to stage: the values this setting needs are not read, or the choice is not valid for this cluster."));

        var staged = 0;
        foreach (var set in sets)
        {
            var changed = false;
            foreach (var block in set.Blocks)
            {
                var address = settings?.Layout is { } layout
                    ? layout.Address(block.Offset, block.Bytes.Length, block.Role)
                    : block.Offset;
                if (address is null)
                    throw new InvalidOperationException(string.Format(l("cluster.stage.unmapped",
                        "Address {0} has no place in this cluster's EEPROM layout."), block.Offset));
                if (workspace.Reader?.Slice(address.Value, block.Bytes.Length) is { } now && now.AsSpan().SequenceEqual(block.Bytes))
                    continue;
                workspace.Stage(address.Value, block.Bytes);
                staged += block.Bytes.Length;
                changed = true;
            }

            if (changed)
                workspace.AddLabel(l(set.Key, set.Fallback));
        }

        return staged;
    }

    /// <summary>
    /// Writes the pending cells: reads the pending range, writes it back with the cells that
    /// differ replaced (<c>LoadEeprom</c>), reads it again and compares every pending cell. On
    /// success the read-back goes into the mirrors and the pending cells are cleared; on a refused
    /// write or a mismatch the pending cells stay and the call throws. Returns the count of cells
    /// that differed.
    /// </summary>
    public static async Task<int> WritePendingAsync(Func<string, Task<ClusterRunResult>> run,
        ClusterDumpWorkspace workspace, string directory, Func<string, string, string> l)
    {
        var range = workspace.Range();
        if (range.Addresses.Count == 0)
            return 0;

        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture);
        var current = await ReadAsync(run, range.Start, range.Length, Path.Combine(directory, $"cluster_before_{stamp}.bin"));
        var differing = workspace.DifferingFrom(current, range.Start);
        if (differing.Count > 0)
        {
            var writePath = Path.Combine(directory, $"cluster_write_{stamp}.bin");
            await File.WriteAllBytesAsync(writePath, workspace.MergeInto(current, range.Start, differing));
            var result = await run($"LoadEeprom {range.Start} \"{writePath}\"");
            if (result.ExitCode != 0 || ClusterCommandOutput.IsWriteFailure(result.StdOut))
                throw new InvalidOperationException(string.Format(l("cluster.write.refused",
                    "The cluster refused the write.\n\n{0}"), Details(result)));
        }

        var verify = await ReadAsync(run, range.Start, range.Length, Path.Combine(directory, $"cluster_verify_{stamp}.bin"));
        var mismatch = workspace.FirstMismatch(verify, range.Start, range.Addresses);
        if (mismatch >= 0)
            throw new InvalidOperationException(string.Format(l("cluster.write.mismatch",
                "Read-back differs at address {0}: the cluster did not keep the written value."), mismatch));

        workspace.UpdateInMemoryBuffers(range.Start, verify);
        workspace.ClearPending();
        return differing.Count;
    }

    /// <summary>Standard error first, standard output when it is empty.</summary>
    public static string Details(ClusterRunResult result)
        => !string.IsNullOrWhiteSpace(result.StdErr) ? result.StdErr.Trim() : result.StdOut.Trim();
}
