/*
 * Reads and writes the coding word, the workshop code and the equipment block inside 512-byte
 * (VW51) and 768-byte (VW61) airbag dumps, and interprets VCDS text output. Ident detection picks
 * the dump kind from the text, then ApplyParsedMetadata fills in part number, index and versions
 * using the patterns in the Metadata part. Coding lookups normalize the part number, widen it into
 * candidate spellings and filter the static preset table, adding soft suggestions from the
 * soft-preset mappings. Crash-data and manual-hint detection scan the text for five-digit fault
 * codes. ApplyCodingInfo and ApplyEquipmentBlock change the caller's array in place.
 */
namespace Comfort.Core.Kw1281;

using System.Text.RegularExpressions;

/// <summary>
/// Public API for AirbagDumpHelper.
/// </summary>
public static partial class AirbagDumpHelper
{
    /// <summary>Byte offset of coding bytes for VW51 (512 byte) dump.</summary>
    public const int CodingOffset = 332;

    /// <summary>Byte offset of workshop code bytes for VW51 (512 byte) dump.</summary>
    public const int WorkshopOffset = 334;

    /// <summary>Byte offset of coding bytes for VW61 (768 byte) dump.</summary>
    public const int CodingOffsetVW61 = 646;

    /// <summary>Byte offset of workshop code bytes for VW61 (768 byte) dump.</summary>
    public const int WorkshopOffsetVW61 = 648;

    /// <summary>Maximum configurable coding value.</summary>
    public const int MaxCodingValue = 32000;

    /// <summary>Maximum configurable workshop code.</summary>
    public const int MaxWorkshopCode = 65535;

    /// <summary>
    /// Every length below 768 uses the VW51 offsets, so a 700-byte array gets 332/334, while 768
    /// and above get 646/648. Callers must still check that the chosen words fit.
    /// </summary>
    private static (int CodingOffset, int WorkshopOffset) GetCodingOffsets(int dumpLength)
    {
        if (dumpLength < 768)
        {
            return (CodingOffset, WorkshopOffset);
        }

        return (CodingOffsetVW61, WorkshopOffsetVW61);
    }

    public static IReadOnlyList<AirbagEquipmentPreset> Presets => _presets;

    /// <summary>
    /// Detects airbag module identity from VCDS output.
    /// </summary>
    public static AirbagIdentInfo? DetectAirbagIdent(string? stdout, string? stderr, string unknownEcuText)
    {
        // Both streams are joined so that an ECU line or a dump-kind token in either one is found.
        var combined = (stdout ?? string.Empty) + "\n" + (stderr ?? string.Empty);
        // Takes the text after the first line that starts with "ECU:". Groups[1] is empty when
        // there is no such line, and the code then falls back to the placeholder text.
        var ecu = Regex.Match(combined, @"(?m)^\s*ECU:\s*(.+?)\s*$").Groups[1].Value.Trim();
        if (string.IsNullOrWhiteSpace(ecu))
        {
            ecu = unknownEcuText;
        }

        AirbagIdentInfo? info = null;
        // VW61 is tested before VW51, so text that names both gives the 768-byte kind.
        if (Regex.IsMatch(combined, @"\bVW61\b", RegexOptions.IgnoreCase))
        {
            info = new AirbagIdentInfo(
                Kind: AirbagDumpKind.VW61,
                DumpSizeBytes: 768,
                DumpLengthArgument: "768",
                EcuDisplayLine: ecu);
        }
        else if (Regex.IsMatch(combined, @"\bVW51\b", RegexOptions.IgnoreCase))
        {
            info = new AirbagIdentInfo(
                Kind: AirbagDumpKind.VW51,
                DumpSizeBytes: 512,
                DumpLengthArgument: "0x200",
                EcuDisplayLine: ecu);
        }

        // Without either token no ident is returned. Otherwise metadata is parsed from the whole
        // text first and then from the ECU line alone.
        return info is null ? null : ApplyParsedMetadata(info, combined, ecu);
    }

    /// <summary>
    /// Builds airbag module identity from an existing dump length.
    /// Useful when VCDS output is missing or not fit and only a previous .bin is available.
    /// </summary>
    public static AirbagIdentInfo? CreateInfoFromDumpLength(int dumpSizeBytes, string ecuDisplayLine)
    {
        // Only the two known sizes map to a kind. Any other length gives null.
        var info = dumpSizeBytes switch
        {
            512 => new AirbagIdentInfo(
                Kind: AirbagDumpKind.VW51,
                DumpSizeBytes: 512,
                DumpLengthArgument: "0x200",
                EcuDisplayLine: ecuDisplayLine),
            768 => new AirbagIdentInfo(
                Kind: AirbagDumpKind.VW61,
                DumpSizeBytes: 768,
                DumpLengthArgument: "768",
                EcuDisplayLine: ecuDisplayLine),
            _ => null,
        };

        // The same text is passed as both sources, so a failed parse is just tried again on
        // identical input and the info comes back without metadata.
        return info is null ? null : ApplyParsedMetadata(info, ecuDisplayLine, ecuDisplayLine);
    }

    public static AirbagCodingInfo? ReadCodingInfo(byte[] dump)
    {
        if (dump is null)
        {
            throw new ArgumentNullException(nameof(dump));
        }

        // Offsets come from the array length, so a truncated dump shorter than 768 bytes is read
        // with the VW51 layout.
        var (codingOffset, workshopOffset) = GetCodingOffsets(dump.Length);

        // The workshop word sits after the coding word in both layouts, so this one check covers
        // both. For example, a 335-byte array gives null.
        if (dump.Length < workshopOffset + 2)
        {
            return null;
        }

        // The words are big-endian. Bytes 41 20 give 0x4120 = 16672, and the coding value is half
        // of that, 8336. An odd raw word loses its low bit in CodingValue.
        var codingWord = (ushort)((dump[codingOffset] << 8) | dump[codingOffset + 1]);
        // The workshop word is used unscaled, unlike the coding word.
        var workshopWord = (ushort)((dump[workshopOffset] << 8) | dump[workshopOffset + 1]);
        return new AirbagCodingInfo(
            CodingOffset: codingOffset,
            RawCodingWord: codingWord,
            CodingValue: codingWord / 2,
            WorkshopOffset: workshopOffset,
            RawWorkshopWord: workshopWord,
            WorkshopCode: workshopWord);
    }

    public static bool IsValidCodingValue(int codingValue) => codingValue >= 0 && codingValue <= MaxCodingValue;

    public static bool IsValidWorkshopCode(int workshopCode) => workshopCode >= 0 && workshopCode <= MaxWorkshopCode;

    public static ushort EncodeCodingWord(int codingValue)
    {
        if (!IsValidCodingValue(codingValue))
        {
            throw new ArgumentOutOfRangeException(
                nameof(codingValue),
                $"Coding must be in range 0..{MaxCodingValue}.");
        }

        // The stored word is twice the coding value. The cap of 32000 keeps the largest result,
        // 64000, inside a ushort, so checked cannot throw once validation passes. For example,
        // 16720 becomes 33440 (0x82A0).
        return (ushort)checked(codingValue * 2);
    }

    public static ushort EncodeWorkshopWord(int workshopCode)
    {
        if (!IsValidWorkshopCode(workshopCode))
        {
            throw new ArgumentOutOfRangeException(
                nameof(workshopCode),
                $"Workshop code must be in range 0..{MaxWorkshopCode}.");
        }

        // Stored as it is. The allowed range matches the full span of a ushort.
        return (ushort)workshopCode;
    }

    public static AirbagCodingInfo CreateCodingInfo(int codingValue, int workshopCode, int dumpLength)
    {
        var rawCodingWord = EncodeCodingWord(codingValue);
        var rawWorkshopWord = EncodeWorkshopWord(workshopCode);
        // Offsets follow the same length rule as reading, so a value written and then read back on
        // the same array lands at the same place.
        var (codingOffset, workshopOffset) = GetCodingOffsets(dumpLength);

        return new AirbagCodingInfo(
            CodingOffset: codingOffset,
            RawCodingWord: rawCodingWord,
            CodingValue: codingValue,
            WorkshopOffset: workshopOffset,
            RawWorkshopWord: rawWorkshopWord,
            WorkshopCode: workshopCode);
    }

    /// <summary>
    /// Detects whether control unit has stored crash data from VCDS output.
    /// </summary>
    public static AirbagCrashStatusInfo DetectCrashDataStatus(string? stdout, string? stderr)
    {
        var combined = ((stdout ?? string.Empty) + "\n" + (stderr ?? string.Empty)).Trim();
        // Empty output cannot be judged, so the status is Unknown rather than NoCrashData.
        if (string.IsNullOrWhiteSpace(combined))
        {
            return new AirbagCrashStatusInfo(AirbagCrashDataStatus.Unknown);
        }

        // Working line by line lets the result report the exact line that matched.
        var lines = combined
            .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim())
            .Where(l => !string.IsNullOrWhiteSpace(l))
            .ToList();

        // Lines are scanned in order and the first hit returns at once. Within a line, listed
        // codes are checked before the crash-data phrase.
        foreach (var line in lines)
        {
            foreach (Match dtcMatch in DtcCodeRegex.Matches(line))
            {
                var code = dtcMatch.Groups["code"].Value;
                if (CrashDataDtcCodes.Contains(code))
                {
                    return new AirbagCrashStatusInfo(
                        Status: AirbagCrashDataStatus.CrashDataStored,
                        DtcCode: code,
                        MatchedLine: line);
                }
            }

            // Both words must appear somewhere in the same line, in any case and in any order.
            if (line.Contains("Crash data", StringComparison.OrdinalIgnoreCase)
                && line.Contains("stored", StringComparison.OrdinalIgnoreCase))
            {
                return new AirbagCrashStatusInfo(
                    Status: AirbagCrashDataStatus.CrashDataStored,
                    MatchedLine: line);
            }
        }

        // Explicit phrases saying no faults were found mean there is no crash data.
        if (Regex.IsMatch(combined, @"\bNo DTC recognized\b", RegexOptions.IgnoreCase)
            || Regex.IsMatch(combined, @"\bNo fault codes\b", RegexOptions.IgnoreCase)
            || Regex.IsMatch(combined, @"\b0\s+DTCs?\s+recognized\b", RegexOptions.IgnoreCase))
        {
            return new AirbagCrashStatusInfo(AirbagCrashDataStatus.NoCrashData);
        }

        // Any other fault count, or any five-digit number left in the text, means codes were read
        // but none was a crash-data code. This is also reported as NoCrashData.
        if (Regex.IsMatch(combined, @"\b\d+\s+DTCs?\s+recognized\b", RegexOptions.IgnoreCase)
            || DtcCodeRegex.IsMatch(combined))
        {
            return new AirbagCrashStatusInfo(AirbagCrashDataStatus.NoCrashData);
        }

        // Reached only when the text carries no fault information at all.
        return new AirbagCrashStatusInfo(AirbagCrashDataStatus.Unknown);
    }

    /// <summary>
    /// Detects fault codes that likely require deeper manual diagnosis (e.g. 01044, 01224).
    /// </summary>
    public static IReadOnlyList<string> DetectManualHintCodes(string? stdout, string? stderr)
    {
        var combined = ((stdout ?? string.Empty) + "\n" + (stderr ?? string.Empty)).Trim();
        if (string.IsNullOrWhiteSpace(combined))
        {
            return Array.Empty<string>();
        }

        // The set drops repeats, so a code that appears several times is returned once.
        var found = new HashSet<string>(StringComparer.Ordinal);
        foreach (Match match in DtcCodeRegex.Matches(combined))
        {
            var code = match.Groups["code"].Value;
            if (ManualHintDtcCodes.Contains(code))
            {
                found.Add(code);
            }
        }

        // Ordinal sorting gives a fixed order, for example 01044 before 01224.
        return found
            .OrderBy(code => code, StringComparer.Ordinal)
            .ToList();
    }

    public static void ApplyCodingInfo(byte[] dump, int codingValue, int workshopCode)
    {
        if (dump is null)
        {
            throw new ArgumentNullException(nameof(dump));
        }

        // CreateCodingInfo validates both values and throws before the dump is touched.
        var info = CreateCodingInfo(codingValue, workshopCode, dump.Length);
        // The length is checked before any write. Without it, a short array would fail partway
        // through and be left with only the coding bytes changed.
        if (dump.Length < info.WorkshopOffset + 2)
        {
            throw new ArgumentException("Dump is too short for coding/workshop fields.", nameof(dump));
        }

        // High byte first, matching the byte order ReadCodingInfo expects.
        dump[info.CodingOffset] = (byte)(info.RawCodingWord >> 8);
        dump[info.CodingOffset + 1] = (byte)(info.RawCodingWord & 0xFF);
        dump[info.WorkshopOffset] = (byte)(info.RawWorkshopWord >> 8);
        dump[info.WorkshopOffset + 1] = (byte)(info.RawWorkshopWord & 0xFF);
    }

    /// <summary>
    /// Returns known coding suggestions for exact ECCU-style identity.
    /// Exact part-number matches always come first.
    /// Optional related suggestions can also follow for compatible part-number ranges.
    /// </summary>
    public static IReadOnlyList<AirbagCodingPreset> GetKnownCodingPresets(AirbagIdentInfo? ident)
    {
        // Normalization drops spaces and punctuation and upper-cases the rest, so "6Q0 909 605 A"
        // and "6q0909605a" both become 6Q0909605A.
        var compactPart = NormalizePartNumber(ident?.PartNumber);
        if (string.IsNullOrWhiteSpace(compactPart))
        {
            return Array.Empty<AirbagCodingPreset>();
        }

        // The candidates let a part with an index or a trailing letter still match table rows
        // stored under the shorter part number.
        var candidates = GetPartNumberCandidates(compactPart);

        var exact = _codingPresets
            .Where(p =>
            {
                var presetPart = NormalizePartNumber(p.PartNumber);
                return presetPart is not null && candidates.Contains(presetPart);
            })
            .ToList();

        // Soft presets leave out coding values already present among the exact matches.
        var soft = GetSoftCodingPresets(ident, exact);

        // False sorts before true, so exact rows come first. Each group is then ordered by coding
        // value and then by index.
        return exact
            .Concat(soft)
            .OrderBy(p => p.IsSoftSuggestion)
            .ThenBy(p => p.CodingValue)
            .ThenBy(p => NormalizeIndex(p.Index))
            .ToList();
    }

    /// <summary>
    /// Needs both a part number and an index. It checks for a table row with that index under any
    /// candidate part number, and ignores soft mappings.
    /// </summary>
    public static bool HasKnownCodingsForExactIndex(AirbagIdentInfo? ident)
    {
        var compactPart = NormalizePartNumber(ident?.PartNumber);
        var index = NormalizeIndex(ident?.Index);
        if (string.IsNullOrWhiteSpace(compactPart) || string.IsNullOrWhiteSpace(index))
        {
            return false;
        }

        var candidates = GetPartNumberCandidates(compactPart);

        return _codingPresets.Any(p =>
        {
            var presetPart = NormalizePartNumber(p.PartNumber);
            return presetPart is not null
                   && candidates.Contains(presetPart)
                   && NormalizeIndex(p.Index) == index;
        });
    }

    /// <summary>
    /// Tries to detect a preset that exactly matches a coding value.
    /// Matches on the ident's index are preferred over other ones.
    /// </summary>
    public static AirbagCodingPreset? MatchCodingPreset(AirbagIdentInfo? ident, int codingValue)
    {
        // The list can include soft suggestions, which sort after the exact rows.
        var presets = GetKnownCodingPresets(ident);
        if (presets.Count == 0)
        {
            return null;
        }

        // When the ident has an index, a row with that index and the value is tried first. For
        // example, 1J0909603 with index AN and value 16718 returns the AN row.
        var index = NormalizeIndex(ident?.Index);
        if (!string.IsNullOrWhiteSpace(index))
        {
            // Several indexes can share one coding value. The ident's own index is used to break
            // the tie.
            var exact = presets.FirstOrDefault(p =>
                p.CodingValue == codingValue &&
                NormalizeIndex(p.Index) == index);

            if (exact is not null)
            {
                return exact;
            }
        }

        // Otherwise the first row with the value in the sort order is returned, so exact rows win
        // over soft ones.
        return presets.FirstOrDefault(p => p.CodingValue == codingValue);
    }

    /// <summary>
    /// Finds equipment block by scanning for triple-triple-checksum pattern.
    /// </summary>
    public static AirbagEquipmentBlock? FindEquipmentBlock(byte[] dump)
    {
        // A block is ten bytes, so a shorter array cannot hold one.
        if (dump is null || dump.Length < 10)
        {
            return null;
        }

        // The whole dump is searched for blocks starting with 0x50 or 0x58 first. Such a block
        // found later in the dump therefore wins over an earlier block with another first byte.
        var preferredPrefixes = new HashSet<byte> { 0x50, 0x58 };

        var prioritizedMatch = FindEquipmentBlockInternal(
            dump,
            b0 => preferredPrefixes.Contains(b0));

        if (prioritizedMatch is not null)
        {
            return prioritizedMatch;
        }

        // Backward-compatible fallback: if preferred prefixes not found, keep previous behavior.
        return FindEquipmentBlockInternal(dump, _ => true);
    }

    private static AirbagEquipmentBlock? FindEquipmentBlockInternal(byte[] dump, Func<byte, bool> prefixPredicate)
    {
        // Every start offset up to Length - 10 is tried, so a block that ends on the last byte is
        // still found.
        for (var offset = 0; offset <= dump.Length - 10; offset++)
        {
            var b0 = dump[offset + 0];
            var b1 = dump[offset + 1];
            var b2 = dump[offset + 2];

            if (!prefixPredicate(b0))
            {
                continue;
            }

            // The three bytes must appear three times in a row, for example 50 00 03 50 00 03 50
            // 00 03.
            var tripleMatches =
                dump[offset + 3] == b0 &&
                dump[offset + 4] == b1 &&
                dump[offset + 5] == b2 &&
                dump[offset + 6] == b0 &&
                dump[offset + 7] == b1 &&
                dump[offset + 8] == b2;

            if (!tripleMatches)
            {
                continue;
            }

            // The tenth byte must equal the checksum of the three bytes.
            var checksum = CalculateEquipmentChecksum(b0, b1, b2);
            if (dump[offset + 9] != checksum)
            {
                continue;
            }

            // The first offset that passes all the checks is returned.
            return new AirbagEquipmentBlock(offset, b0, b1, b2, checksum);
        }

        return null;
    }

    public static void ApplyEquipmentBlock(byte[] dump, int offset, byte byte0, byte byte1, byte byte2)
    {
        if (dump is null)
        {
            throw new ArgumentNullException(nameof(dump));
        }

        // The tenth byte at offset + 9 must lie inside the array, so all ten bytes fit.
        if (offset < 0 || offset + 9 >= dump.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }

        dump[offset + 0] = byte0;
        dump[offset + 1] = byte1;
        dump[offset + 2] = byte2;

        dump[offset + 3] = byte0;
        dump[offset + 4] = byte1;
        dump[offset + 5] = byte2;

        dump[offset + 6] = byte0;
        dump[offset + 7] = byte1;
        dump[offset + 8] = byte2;

        // The triplet is written three times and then the checksum byte, in the layout
        // FindEquipmentBlockInternal looks for.
        dump[offset + 9] = CalculateEquipmentChecksum(byte0, byte1, byte2);
    }

    public static byte CalculateEquipmentChecksum(byte byte0, byte byte1, byte byte2)
    {
        // Triples the sum of the bytes and keeps the low byte. For 50 00 03 the sum is 83, and 83
        // × 3 = 249 = 0xF9. For 58 93 0F the sum is 250, and 250 × 3 = 750 = 0x2EE, which wraps to
        // 0xEE.
        var sum = byte0 + byte1 + byte2;
        return (byte)((sum * 3) & 0xFF);
    }

    /// <summary>
    /// Returns the first equipment preset whose three bytes all match, or null.
    /// </summary>
    public static AirbagEquipmentPreset? MatchPreset(byte byte0, byte byte1, byte byte2) =>
        _presets.FirstOrDefault(p => p.Byte0 == byte0 && p.Byte1 == byte1 && p.Byte2 == byte2);

    public static string FormatTriplet(byte byte0, byte byte1, byte byte2) => $"{byte0:X2} {byte1:X2} {byte2:X2}";

    /// <summary>
    /// Renders the ten bytes as ApplyEquipmentBlock would write them.
    /// </summary>
    public static string FormatSequence(byte byte0, byte byte1, byte byte2)
    {
        var checksum = CalculateEquipmentChecksum(byte0, byte1, byte2);
        return $"{byte0:X2} {byte1:X2} {byte2:X2} {byte0:X2} {byte1:X2} {byte2:X2} {byte0:X2} {byte1:X2} {byte2:X2} {checksum:X2}";
    }

    public static bool TryParseHexByte(string? text, out byte value)
    {
        // Zero is the result on every failure path.
        value = 0x00;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Removes every "0x" (in any case) and every space before parsing, so "0x5 0" becomes 50.
        // Values above FF fail to parse.
        return byte.TryParse(
            text.Trim().Replace("0x", string.Empty, StringComparison.OrdinalIgnoreCase).Replace(" ", string.Empty),
            System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture,
            out value);
    }

    public static string? NormalizePartNumber(string? partNumber)
    {
        if (string.IsNullOrWhiteSpace(partNumber))
        {
            return null;
        }

        // Keeps only letters and digits, upper-cased, so " 1j0-909 603 " becomes 1J0909603. Blank
        // input gives null, but input with no letters or digits gives an empty string.
        return new string(partNumber
            .Trim()
            .Where(char.IsLetterOrDigit)
            .Select(char.ToUpperInvariant)
            .ToArray());
    }

    public static string? NormalizeIndex(string? index)
    {
        if (string.IsNullOrWhiteSpace(index))
        {
            return null;
        }

        // Trims and upper-cases. Blank input gives null.
        return index.Trim().ToUpperInvariant();
    }

    public static string FormatPartNumber(string? partNumber)
    {
        var compact = NormalizePartNumber(partNumber);
        if (string.IsNullOrWhiteSpace(compact))
        {
            return string.Empty;
        }

        // Splits the compact text into groups of three with the rest last. For example, 12345
        // becomes "123 45", 6Q0909605A becomes "6Q0 909 605 A", and 1J0909603AP becomes "1J0 909
        // 603 AP".
        if (compact.Length <= 3)
        {
            return compact;
        }

        if (compact.Length <= 6)
        {
            return compact[..3] + " " + compact[3..];
        }

        if (compact.Length <= 9)
        {
            return $"{compact[..3]} {compact.Substring(3, 3)} {compact[6..]}";
        }

        return $"{compact[..3]} {compact.Substring(3, 3)} {compact.Substring(6, 3)} {compact[9..]}";
    }

    /// <summary>
    /// Starts with the compact number itself. It adds any legacy prefix that the number extends,
    /// and the number without its final letter when the number is longer than nine characters. For
    /// example, 1J0909603AP gives 1J0909603AP, 1J0909603 and 1J0909603A.
    /// </summary>
    private static HashSet<string> GetPartNumberCandidates(string compactPartNumber)
    {
        var candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { compactPartNumber };

        foreach (var prefix in LegacyIndexedPartPrefixes)
        {
            if (compactPartNumber.Length > prefix.Length &&
                compactPartNumber.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                candidates.Add(prefix);
            }
        }

        if (compactPartNumber.Length > 9 &&
            char.IsLetter(compactPartNumber[^1]))
        {
            candidates.Add(compactPartNumber[..^1]);
        }

        return candidates;
    }

    private static IReadOnlyList<AirbagCodingPreset> GetSoftCodingPresets(
        AirbagIdentInfo? ident,
        IReadOnlyCollection<AirbagCodingPreset> exactPresets)
    {
        var partNumber = NormalizePartNumber(ident?.PartNumber);
        var index = NormalizeIndex(ident?.Index);

        // A mapping matches on the part number, and also on the index unless the mapping's index
        // is null. An ident without a part number matches nothing.
        var mapping = SoftPresetMappings.FirstOrDefault(m =>
            string.Equals(NormalizePartNumber(m.PartNumber), partNumber, StringComparison.OrdinalIgnoreCase)
            && (m.Index is null || string.Equals(NormalizeIndex(m.Index), index, StringComparison.OrdinalIgnoreCase)));

        // FirstOrDefault on a value tuple gives all-null fields when nothing matched, and that is
        // how a miss is detected here.
        if (mapping.PartNumber is null && mapping.Index is null && mapping.FallbackPartNumber is null)
        {
            return Array.Empty<AirbagCodingPreset>();
        }

        var fallback = NormalizePartNumber(mapping.FallbackPartNumber);
        var sourceHint = FormatPartNumber(mapping.FallbackPartNumber);

        // Fallback rows whose coding value is already offered are skipped. For 1C0909605F with
        // index 02, the 6Q0909605F row 0A (12353) is dropped because an exact row has that value,
        // while row 02 (12338) is added.
        var existingCodingValues = new HashSet<int>(exactPresets.Select(p => p.CodingValue));

        // Each kept row is copied with the soft flag set and a formatted source hint such as "6Q0
        // 909 605 F".
        return _codingPresets
            .Where(p => string.Equals(NormalizePartNumber(p.PartNumber), fallback, StringComparison.OrdinalIgnoreCase))
            .Where(p => !existingCodingValues.Contains(p.CodingValue))
            .Select(p => p with
            {
                IsSoftSuggestion = true,
                SourceHint = sourceHint,
            })
            .OrderBy(p => p.CodingValue)
            .ThenBy(p => NormalizeIndex(p.Index), StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Tries each source in order and uses the first one that parses. If none parses, info is
    /// returned unchanged.
    /// </summary>
    private static AirbagIdentInfo ApplyParsedMetadata(AirbagIdentInfo info, params string?[] sources)
    {
        foreach (var source in sources)
        {
            if (string.IsNullOrWhiteSpace(source))
            {
                continue;
            }

            var metadata = ParseIdentMetadata(source);
            if (metadata is null)
            {
                continue;
            }

            // All five metadata fields are replaced together, so a legacy match also sets
            // CrashSensorVersion to null.
            return info with
            {
                PartNumber = metadata.PartNumber,
                Index = metadata.Index,
                SystemDesignation = metadata.SystemDesignation,
                CrashSensorVersion = metadata.CrashSensorVersion,
                SoftwareVersion = metadata.SoftwareVersion,
            };
        }

        return info;
    }

    /// <summary>
    /// Tries the full ECU pattern, then the legacy pattern, then the file-name pattern, and the
    /// first match wins.
    /// </summary>
    private static AirbagIdentMetadata? ParseIdentMetadata(string source)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return null;
        }

        var match = EcuLineRegex.Match(source);
        if (match.Success)
        {
            return new AirbagIdentMetadata(
                PartNumber: FormatPartNumber(match.Groups["part"].Value),
                Index: NormalizeIndex(match.Groups["index"].Value),
                SystemDesignation: NormalizeSystemDesignation(match.Groups["system"].Value),
                CrashSensorVersion: match.Groups["crash"].Value,
                SoftwareVersion: match.Groups["software"].Value);
        }

        match = LegacyEcuLineRegex.Match(source);
        if (match.Success)
        {
            // The legacy pattern has no index group, so the index is cut from the end of the part
            // number.
            var (partNumber, index) = SplitLegacyIndexedPart(match.Groups["part"].Value);
            return new AirbagIdentMetadata(
                PartNumber: partNumber,
                Index: index,
                SystemDesignation: NormalizeSystemDesignation(match.Groups["system"].Value),
                CrashSensorVersion: null,
                SoftwareVersion: match.Groups["software"].Value);
        }

        // Trimming lets the end of the file-name pattern match even when the text has trailing
        // whitespace.
        match = DumpFileNameRegex.Match(source.Trim());
        if (match.Success)
        {
            return new AirbagIdentMetadata(
                PartNumber: FormatPartNumber(match.Groups["part"].Value),
                Index: NormalizeIndex(match.Groups["index"].Value),
                SystemDesignation: match.Groups["system"].Value.Replace('_', ' ').Trim(),
                CrashSensorVersion: match.Groups["crash"].Value,
                SoftwareVersion: match.Groups["software"].Value);
        }

        return null;
    }

    /// <summary>
    /// Collapses each run of whitespace to a single space.
    /// </summary>
    private static string NormalizeSystemDesignation(string value) => Regex.Replace(value.Trim(), @"\s+", " ");

    /// <summary>
    /// For example, "1J0 909 603 AP" becomes ("1J0 909 603", "AP"). A part with no known legacy
    /// prefix is only formatted and gets no index.
    /// </summary>
    private static (string? PartNumber, string? Index) SplitLegacyIndexedPart(string rawPart)
    {
        var compactPart = NormalizePartNumber(rawPart);
        if (string.IsNullOrWhiteSpace(compactPart))
        {
            return (null, null);
        }

        foreach (var prefix in LegacyIndexedPartPrefixes)
        {
            if (compactPart.Length > prefix.Length &&
                compactPart.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return (FormatPartNumber(prefix), NormalizeIndex(compactPart[prefix.Length..]));
            }
        }

        return (FormatPartNumber(compactPart), null);
    }
}
