using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BitFab.KW1281Test.Ccm;
using Comfort.Core.Kw1281;
using Comfort.Core.Patches;

namespace Comfort.Core.Profiles;

/// <summary>
/// Scan of original and target bytes for a snapshot of all supported functions.
/// </summary>
public sealed record ProfileDumpScan(
    Dictionary<string, int>? MirrorFoldOriginal,
    bool? MirrorFoldActivated,
    Dictionary<string, int>? SafeOriginal,
    bool? SafeOffApplied,
    Dictionary<string, int>? MirrorPatchOriginal,
    bool? MirrorPatchApplied,
    bool? WindowCloserActive,
    Dictionary<int, byte>? CodingBytes,
    Dictionary<int, int[]>? CodingAllSets,
    string Report);

/// <summary>
/// Reads a controller dump into a per-feature snapshot and a text report, then copies that snapshot
/// into a car profile.
/// </summary>
public static class ProfileDumpScanner
{
    /// <summary>Minimum required buffer length for all addresses in the family.</summary>
    public static int RequiredLength(string family)
    {
        // Only the mirror-fold addresses set this length. For addresses 100 and 250 the result is
        // 251, and a family with no profiles gives 0.
        var mirrorAddresses = MirrorFoldHelper.GetProfiles(family)
            .SelectMany(p => p.Addresses).ToList();

        return mirrorAddresses.Count > 0 ? mirrorAddresses.Max() + 1 : 0;
    }

    /// <summary>
    /// Reads the original and current values of the profile functions from the controller dump.
    /// Addresses listed in <c>refusedRanges</c> or beyond the dump are skipped.
    /// </summary>
    public static ProfileDumpScan Scan(
        byte[] dumpBytes,
        IReadOnlyList<CcmReadRange> refusedRanges,
        string family)
    {
        // Every scan step appends to this one report, so the order of the calls below is the order
        // of the report sections.
        var sb = new StringBuilder();

        // Helper: address in dump, but not in refused
        bool WasRead(int address) =>
            address < dumpBytes.Length &&
            !refusedRanges.Any(r => address >= r.Address && address < r.Address + r.Length);

        // 1) Mirror fold: profile adaptations
        var (mirrorFoldOriginal, mirrorFoldActivated) = ScanMirrorFold(dumpBytes, family, WasRead, sb);

        // 2) SAFE OFF addresses
        var (safeOriginal, safeOffApplied) = ScanSafeOff(dumpBytes, WasRead, sb);

        // 3) Mirror patch at offset 0x2000 (decimal 8192)
        var (mirrorPatchOriginal, mirrorPatchApplied) = ScanMirrorPatch(dumpBytes, WasRead, sb);

        // 4) Window closer — primary address
        var windowCloserActive = ScanWindowCloser(dumpBytes, family, sb);

        // 5) Coding: all byte sets
        var (codingBytes, codingAllSets) = ScanCoding(dumpBytes, family, WasRead, sb);

        return new ProfileDumpScan(
            MirrorFoldOriginal: mirrorFoldOriginal,
            MirrorFoldActivated: mirrorFoldActivated,
            SafeOriginal: safeOriginal,
            SafeOffApplied: safeOffApplied,
            MirrorPatchOriginal: mirrorPatchOriginal,
            MirrorPatchApplied: mirrorPatchApplied,
            WindowCloserActive: windowCloserActive,
            CodingBytes: codingBytes,
            CodingAllSets: codingAllSets,
            Report: sb.ToString().TrimEnd());
    }

    /// <summary>
    /// The feature counts as activated only if every address that was read holds its target value.
    /// If nothing was read, the result is null.
    /// </summary>
    private static (Dictionary<string, int>? original, bool? activated) ScanMirrorFold(
        byte[] dump, string family,
        Func<int, bool> wasRead, StringBuilder report)
    {
        var original = new Dictionary<string, int>();
        var activated = true;
        var anyRead = false;

        foreach (var profile in MirrorFoldHelper.GetProfiles(family))
            foreach (var addr in profile.Addresses)
            {
                // Unread addresses appear only in the report, so the originals dictionary holds
                // bytes that were actually read.
                if (!wasRead(addr))
                {
                    report.AppendLine($"  [{profile.SideKey}] addr {addr} = — (не прочитан)");
                    continue;
                }

                var val = dump[addr];
                original[addr.ToString()] = val;
                anyRead = true;

                if (val != profile.TargetValue)
                    activated = false;

                report.AppendLine($"  [{profile.SideKey}] addr {addr} = 0x{val:X2}  (target 0x{profile.TargetValue:X2})");
            }

        // Null means nothing could be read, which is different from being read but not at the
        // target value.
        bool? result = anyRead ? activated : null;
        report.AppendLine();
        report.AppendLine("  Статус складывания: " +
            (result == true ? "✓ Активировано" : result == false ? "✗ Не активировано" : "—"));
        return (original, result);
    }

    private static (Dictionary<string, int>? original, bool? applied) ScanSafeOff(
        byte[] dump, Func<int, bool> wasRead, StringBuilder report)
    {
        var original = new Dictionary<string, int>();
        // Unlike mirror fold, an unread address makes this false, so this result is never null.
        var applied = true; // we assume it is applied until we learn otherwise

        report.AppendLine();
        report.AppendLine("  [SAFE OFF адреса]");
        foreach (var addr in PatchHelper.SafeOffAddresses)
        {
            if (!wasRead(addr))
            {
                applied = false;
                report.AppendLine($"  addr {addr} = — (не прочитан)");
                continue;
            }

            var val = dump[addr];
            original[addr.ToString()] = val;

            if (val != PatchHelper.SafeOffValue)
                applied = false;

            report.AppendLine($"  addr {addr} = 0x{val:X2}  (target 0x{PatchHelper.SafeOffValue:X2})");
        }

        report.AppendLine($"  SAFE OFF: {(applied == true ? "✓ Применён" : "✗ Не применён")}");
        return (original, applied);
    }

    private static (Dictionary<string, int>? original, bool? applied) ScanMirrorPatch(
        byte[] dump, Func<int, bool> wasRead, StringBuilder report)
    {
        var original = new Dictionary<string, int>();
        bool? applied = null;

        // The code block is searched in the driver door module's window of the dump
        const int windowOffset = PatchHelper.MirrorScanStart;
        const int searchLen = PatchHelper.MirrorScanLength;

        // The search window must fit in the dump. Only its first and last bytes are checked
        // against the refused ranges.
        if (dump.Length >= windowOffset + searchLen &&
            wasRead(windowOffset) && wasRead(windowOffset + searchLen - 1))
        {
            var doorWindow = new byte[searchLen];
            Array.Copy(dump, windowOffset, doorWindow, 0, searchLen);

            var codeOffsetInWindow = PatchHelper.FindMirrorCodeBlock(doorWindow);
            if (codeOffsetInWindow >= 0)
            {
                // The header sits 4 bytes before the code block. With the block at window offset 20,
                // the stored keys are 8208..8211 for the header and 8212..8261 for the code.
                var headerOffsetInWindow = codeOffsetInWindow + PatchHelper.MirrorHeaderOffset;

                var patchApplied =
                    PatchHelper.MatchesAt(doorWindow, codeOffsetInWindow, PatchHelper.MirrorPatchReplacementCode) &&
                    PatchHelper.MatchesAt(doorWindow, headerOffsetInWindow, PatchHelper.MirrorHeaderEnabled);

                applied = patchApplied;

                // Originals are captured only while the patch is absent, so the stored bytes are
                // the unpatched ones.
                if (patchApplied == false) // patch NOT applied — save original
                {
                    for (var i = 0; i < PatchHelper.MirrorHeaderLength; i++)
                        original[(windowOffset + headerOffsetInWindow + i).ToString()] = doorWindow[headerOffsetInWindow + i];
                    for (var i = 0; i < PatchHelper.MirrorCodeLength; i++)
                        original[(windowOffset + codeOffsetInWindow + i).ToString()] = doorWindow[codeOffsetInWindow + i];
                }
            }
        }

        report.AppendLine();
        report.Append("  Патч зеркал при охране: " +
            (applied == true ? "✓ Применён" : applied == false ? "✗ Не применён" : "— Не найден в дампе"));

        return (original, applied);
    }

    private static bool? ScanWindowCloser(byte[] dump, string family, StringBuilder report)
    {
        if (!WindowCloserHelper.IsSupportedFamily(family))
            return null;

        var addr = WindowCloserHelper.GetPrimaryAddress(family);
        // This check uses only the dump length; the refused ranges are not consulted here.
        if (dump.Length <= addr)
            return null;

        var val = dump[addr];
        var active = WindowCloserHelper.IsActive(val);
        report.AppendLine();
        report.Append($"  Доводчик стекол: addr {addr} = 0x{val:X2}  → " +
                      (active ? "✓ Активирован" : "✗ Не активирован"));
        return active;
    }

    private static (Dictionary<int, byte>? single, Dictionary<int, int[]>? allSets) ScanCoding(
        byte[] dump, string family, Func<int, bool> wasRead, StringBuilder report)
    {
        var single = new Dictionary<int, byte>();
        var allSets = new Dictionary<int, int[]>();

        var byteCount = CcmCodingDumpHelper.GetCodingByteCapacity(family);
        if (byteCount <= 0)
            return (single, allSets);

        // Each coding byte has up to three address sets. A set with no address, or one that was
        // not read, is stored as -1, and only the first set feeds the single-byte map.
        for (var i = 0; i < byteCount; i++)
        {
            var addresses = CcmCodingDumpHelper.GetCodingAddresses(family, i);
            var vals = new int[ProfileCodingGrid.SetCount];
            for (var j = 0; j < ProfileCodingGrid.SetCount; j++)
                vals[j] = j < addresses.Length && wasRead(addresses[j]) ? dump[addresses[j]] : ProfileCodingGrid.Missing;

            allSets[i] = vals;
            if (vals[0] >= 0)
                single[i] = (byte)vals[0];
        }

        if (single.Count > 0)
        {
            report.AppendLine();
            report.Append("  Кодировка: " +
                string.Join(", ", single.Select(kv => $"Byte{kv.Key}=0x{kv.Value:X2}")));
        }

        return (single, allSets);
    }

    /// <summary>Updates the profile target values from a scan snapshot (applied profile).</summary>
    public static void ApplyTo(CarProfile profile, ProfileDumpScan scan)
    {
        // Mirror fold: take originals only from a non-activated dump or when none are stored
        if (scan.MirrorFoldActivated == false || profile.MirrorFoldOriginal.Count == 0)
            profile.MirrorFoldOriginal = scan.MirrorFoldOriginal;
        // The activation state is always taken from the scan, even when the stored originals are
        // kept.
        profile.MirrorFoldActivated = scan.MirrorFoldActivated;

        if ((scan.SafeOffApplied == false && scan.SafeOriginal.Count == PatchHelper.SafeOffAddresses.Length) ||
            profile.SafeOriginal.Count == 0)
            profile.SafeOriginal = scan.SafeOriginal;
        profile.SafeOffApplied = scan.SafeOffApplied;

        // Mirror patch originals are written only once, from an unpatched dump, and are never
        // replaced after that.
        if (scan.MirrorPatchApplied == false && scan.MirrorPatchOriginal.Count > 0 &&
            profile.MirrorPatchOriginal.Count == 0)
            profile.MirrorPatchOriginal = scan.MirrorPatchOriginal;
        // A null result means the block was not found, so the previously stored state is kept.
        if (scan.MirrorPatchApplied.HasValue)
            profile.MirrorPatchApplied = scan.MirrorPatchApplied;

        if (scan.WindowCloserActive.HasValue)
            profile.WindowCloserActivated = scan.WindowCloserActive;

        // A coding scan that read no byte leaves the stored coding values untouched.
        if (scan.CodingAllSets.Any(kv => kv.Value.Any(v => v >= 0)))
            profile.CodingBytesAllSets = scan.CodingAllSets;
        if (scan.CodingBytes.Count > 0)
            profile.CodingBytes = scan.CodingBytes;
    }
}
