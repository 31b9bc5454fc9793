/*
 * Turns a raw coding dump, read from disk or given as bytes, into a CcmCodingDump of per-index
 * coding bytes for one of two CCM families. Parse first settles the family: an explicit choice,
 * then the raw length, then the file name. It then cuts out the coding segment: an exact-length
 * dump is taken whole, otherwise a window is located from the address range in the file name,
 * otherwise the data is assumed to start at address 0. The segment goes to CcmCodingSegmentReader,
 * whose chosen values, mismatches and warnings are merged into the result.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Comfort.Core.Kw1281;

public sealed record CcmCodingDump(
    string Family,
    IReadOnlyDictionary<int, byte> Bytes,
    string SourcePath,
    bool IsFullDump,
    int RawSegmentLength,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<CcmCodingCopyMismatch> Mismatches);

public static class CcmCodingDumpHelper
{
    private const string Family1C0 = "1C0";
    private const string Family1J0 = "1J0";

    public static bool IsSupportedFamily(string? family)
        => NormalizeFamily(family).Length > 0;

    public static string NormalizeFamily(string? family)
    {
        // Null becomes empty and the value is trimmed and upper-cased, so " 1c0 " maps to "1C0".
        // Anything other than the two family codes returns the empty string, which every caller
        // treats as an unknown family.
        string normalized = (family ?? string.Empty).Trim().ToUpperInvariant();
        return normalized switch
        {
            Family1C0 => Family1C0,
            Family1J0 => Family1J0,
            _ => string.Empty
        };
    }

    /// <summary>
    /// Returns null for an unknown family, because the empty normalized string is passed through;
    /// the public getters below turn that null into 0.
    /// </summary>
    private static CcmCodingLayout? ComfortLayout(string? family)
        => CcmCodingUnits.Layout(CcmCodingUnit.Comfort, NormalizeFamily(family));

    public static int GetCodingByteCapacity(string? family)
        => ComfortLayout(family)?.ByteCount ?? 0;

    public static int GetCodingDumpStart(string? family)
        => ComfortLayout(family)?.Start ?? 0;

    public static int GetCodingDumpLength(string? family)
        => ComfortLayout(family)?.Length ?? 0;

    /// <summary>
    /// These are the fixed lengths of the older, shorter dump format, kept apart from the layout;
    /// an unknown family gives 0.
    /// </summary>
    public static int GetLegacyCodingDumpLength(string? family)
    {
        return NormalizeFamily(family) switch
        {
            Family1C0 => 21,
            Family1J0 => 18,
            _ => 0
        };
    }

    public static int[] GetCodingAddresses(string? family, int byteIndex)
    {
        var layout = ComfortLayout(family);
        // An unknown family throws the same range error as an out-of-range index, so check
        // IsSupportedFamily first to tell the two cases apart.
        if (layout == null || byteIndex < 0 || byteIndex >= layout.Value.ByteCount)
            throw new ArgumentOutOfRangeException(nameof(byteIndex));
        return layout.Value.AddressesOf(byteIndex);
    }

    public static CcmCodingDump LoadFromFile(string path, string? preferredFamily = null, bool allowFullDump = true)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("Dump file path is empty.", nameof(path));
        if (!File.Exists(path))
            throw new FileNotFoundException("Dump file not found.", path);

        // Only the bare file name is passed on for family and address-range detection, while the
        // full path is kept as the source.
        byte[] raw = File.ReadAllBytes(path);
        return Parse(raw, Path.GetFileName(path), preferredFamily, path, allowFullDump);
    }

    public static CcmCodingDump Parse(byte[] raw, string? fileName = null, string? preferredFamily = null, string? sourcePath = null, bool allowFullDump = true)
    {
        if (raw == null || raw.Length == 0)
            throw new InvalidOperationException("Dump file is empty.");

        var warnings = new List<string>();
        // The family must be known before extraction, because every length, start and legacy check
        // below depends on it.
        string family = ResolveFamily(raw, fileName, preferredFamily);
        if (family.Length == 0)
            throw new InvalidOperationException("Unable to determine CCM family from dump. Run identification first or choose family explicitly.");

        // The warnings list is shared by extraction and byte reading, so segment notes come before
        // per-byte copy warnings.
        byte[] relevant = ExtractRelevantSegment(raw, fileName, family, warnings, allowFullDump, out bool isFullDump);
        var mismatches = new List<CcmCodingCopyMismatch>();
        Dictionary<int, byte> bytes = ExtractCodingBytes(relevant, family, warnings, mismatches);
        // An empty map means no copy of any byte fell inside the segment; this is reported as an
        // error rather than returned as an empty dump.
        if (bytes.Count == 0)
            throw new InvalidOperationException("No coding bytes were found in the selected dump.");

        // RawSegmentLength is the length of the extracted segment, not of the whole file.
        return new CcmCodingDump(
            family,
            bytes,
            sourcePath ?? fileName ?? string.Empty,
            isFullDump,
            relevant.Length,
            warnings,
            mismatches);
    }

    private static string ResolveFamily(byte[] raw, string? fileName, string? preferredFamily)
    {
        // An explicit family wins even when the size suggests the other one. For example,
        // preferred "1J0" with a 21-byte file stays 1J0, and strict mode then reports that the
        // file looks like 1C0.
        string normalizedPreferred = NormalizeFamily(preferredFamily);
        if (normalizedPreferred.Length > 0)
            return normalizedPreferred;

        // Exact coding-dump sizes decide next: 18 gives 1J0, and 21 or 24 gives 1C0. Any other
        // size falls back to the file name.
        return raw.Length switch
        {
            18 => Family1J0,
            21 => Family1C0,
            24 => Family1C0,
            _ => DetectFamilyFromName(fileName)
        };
    }

    private static string DetectFamilyFromName(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
            return string.Empty;

        string normalized = Path.GetFileNameWithoutExtension(fileName).ToUpperInvariant();
        // The match runs on the upper-cased name without its extension. 1C0 is tested first, so a
        // name containing both codes resolves to 1C0.
        if (normalized.Contains(Family1C0, StringComparison.Ordinal))
            return Family1C0;
        if (normalized.Contains(Family1J0, StringComparison.Ordinal))
            return Family1J0;
        return string.Empty;
    }

    private static byte[] ExtractRelevantSegment(byte[] raw, string? fileName, string family, List<string> warnings, bool allowFullDump, out bool isFullDump)
    {
        // A file of exactly the coding or legacy length is taken whole and is never reinterpreted
        // as a larger dump.
        if (TryExtractExactCodingDump(raw, family, warnings, out byte[] exact))
        {
            isFullDump = false;
            return exact;
        }

        // With full dumps disallowed, every other size fails here, with a message that names the
        // family the size suggests.
        if (!allowFullDump)
            throw new InvalidOperationException(BuildStrictCodingDumpMismatchMessage(raw.Length, family));

        // The address range in the name is used only when its size equals the real file length. If
        // it does not match, or the window does not fit, the file is read as if it began at
        // address 0.
        if (TryParseDumpEnvelope(fileName, out int dumpStart, out int dumpSize) &&
            dumpSize == raw.Length &&
            TryExtractFromDump(raw, dumpStart, family, warnings, out byte[] fileRange, out isFullDump))
        {
            return fileRange;
        }

        if (TryExtractFromDump(raw, dumpStart: 0, family, warnings, out byte[] unknownRange, out isFullDump))
            return unknownRange;

        throw new InvalidOperationException($"Selected dump does not contain CCM coding bytes for family {family}. File size: {raw.Length} bytes.");
    }

    private static string BuildStrictCodingDumpMismatchMessage(int fileLength, string family)
    {
        string normalized = NormalizeFamily(family);
        if (normalized == Family1C0)
        {
            if (fileLength == 18)
                return "Selected dump looks like 1J0 (18 bytes), but the current block expects 1C0 coding dump (24 bytes, or legacy 21 bytes).";
            return $"Selected dump does not match 1C0 coding format. Expected 24 bytes (or legacy 21 bytes), got {fileLength} bytes.";
        }

        if (normalized == Family1J0)
        {
            if (fileLength == 21 || fileLength == 24)
                return $"Selected dump looks like 1C0 ({fileLength} bytes), but the current block expects 1J0 coding dump (18 bytes).";
            return $"Selected dump does not match 1J0 coding format. Expected 18 bytes, got {fileLength} bytes.";
        }

        return $"Selected dump does not match supported CCM coding format. File size: {fileLength} bytes.";
    }

    private static bool TryExtractExactCodingDump(byte[] raw, string family, List<string> warnings, out byte[] segment)
    {
        // The legacy branch applies only when the legacy length differs from the layout length, so
        // a family whose layout already has that length never gets the short-dump warning.
        int expectedLength = GetCodingDumpLength(family);
        if (raw.Length == expectedLength)
        {
            segment = raw;
            return true;
        }

        int legacyLength = GetLegacyCodingDumpLength(family);
        if (legacyLength != expectedLength && raw.Length == legacyLength)
        {
            warnings.Add("Legacy short 1C0 coding dump detected: byte 7 is not present in this file.");
            segment = raw;
            return true;
        }

        segment = Array.Empty<byte>();
        return false;
    }

    private static bool TryExtractFromDump(byte[] raw, int dumpStart, string family, List<string> warnings, out byte[] segment, out bool isFullDump)
    {
        // The offset is where the coding block sits inside this file. If the layout start were 20
        // and the file started at address 16, copying would begin at raw[4]. A file starting after
        // the block gives a negative offset and no match.
        int codingStart = GetCodingDumpStart(family);
        int codingLength = GetCodingDumpLength(family);
        int legacyLength = GetLegacyCodingDumpLength(family);
        int offset = codingStart - dumpStart;
        if (offset < 0)
        {
            segment = Array.Empty<byte>();
            isFullDump = false;
            return false;
        }

        int endFull = offset + codingLength;
        // The full layout length is preferred. A file that ends early but still holds the legacy
        // length is accepted as a legacy segment instead.
        if (endFull <= raw.Length)
        {
            segment = new byte[codingLength];
            Array.Copy(raw, offset, segment, 0, codingLength);
            // False only when the file is exactly the segment at offset 0, that is, when nothing
            // surrounds the coding bytes.
            isFullDump = offset != 0 || raw.Length != codingLength;
            return true;
        }

        int endLegacy = offset + legacyLength;
        if (legacyLength != codingLength && endLegacy <= raw.Length)
        {
            warnings.Add("Legacy short 1C0 coding dump detected: byte 7 is not present in this file.");
            segment = new byte[legacyLength];
            Array.Copy(raw, offset, segment, 0, legacyLength);
            isFullDump = offset != 0 || raw.Length != legacyLength;
            return true;
        }

        segment = Array.Empty<byte>();
        isFullDump = false;
        return false;
    }

    private static bool TryParseDumpEnvelope(string? fileName, out int dumpStart, out int dumpSize)
    {
        dumpStart = 0;
        dumpSize = 0;
        if (string.IsNullOrWhiteSpace(fileName))
            return false;

        // The name must end in _start_size_ followed by an 8-digit group, an underscore and a
        // 6-digit group, with an optional extension. Only start and size are used, and both are
        // read as decimal.
        var match = Regex.Match(
            Path.GetFileName(fileName),
            @"_(?<start>\d+)_(?<size>\d+)_(?<stamp>\d{8}_\d{6})(?:\.[^.]+)?$",
            RegexOptions.IgnoreCase);
        if (!match.Success)
            return false;

        // A number too large for int makes TryParse fail, so the range is ignored and extraction
        // falls back to address 0.
        return int.TryParse(match.Groups["start"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out dumpStart)
            && int.TryParse(match.Groups["size"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out dumpSize);
    }

    private static Dictionary<int, byte> ExtractCodingBytes(byte[] segment, string family, List<string> warnings, List<CcmCodingCopyMismatch> mismatches)
    {
        CcmCodingLayout? layout = ComfortLayout(family);
        if (layout == null)
            return new Dictionary<int, byte>();

        // The normalized family is the label that prefixes each per-byte warning.
        var read = CcmCodingSegmentReader.Read(segment, layout.Value, NormalizeFamily(family));
        warnings.AddRange(read.Warnings);
        mismatches.AddRange(read.Mismatches);
        // The reader's bytes are copied into a fresh dictionary, detached from the reader's
        // result.
        return new Dictionary<int, byte>(read.Bytes);
    }
}
