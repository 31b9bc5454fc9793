/*
 * Reads, checks and edits airbag EEPROM dumps, and reads airbag identity and fault data from
 * diagnostic tool text. Dump size picks the layout: 512 bytes is VW51, 768 is VW61, and the size
 * also fixes where the big-endian coding and workshop words sit. Ident text is matched by three
 * regex forms in turn to get part number, index, system, crash sensor version and software
 * version. Those values then select suggested codings from a static table, with extra suggestions
 * borrowed from a related part where a mapping exists. A separate scanner finds the repeated
 * three-byte equipment block and its checksum, and rewrites it in place.
 */
#nullable enable

namespace Comfort.Core.Kw1281;

using System.Globalization;
using System.Text.RegularExpressions;

/// <summary>
/// Helper functions for VW airbag EEPROM dumps.
/// </summary>
public static partial class AirbagDumpHelper
{
    /// <summary>
    /// Byte offsets of the 16-bit coding and workshop words for dumps shorter than 768 bytes;
    /// GetCodingOffsets switches to the VW61 pair at 768 bytes or more.
    /// </summary>
    public const int CodingOffset = 332; // 0x014C
    public const int WorkshopOffset = 334; // 0x014E
    public const int CodingOffsetVW61 = 646; // 0x0286
    public const int WorkshopOffsetVW61 = 648; // 0x0288
    /// <summary>
    /// Upper bound for the coding value. The stored word is twice the value, so 32000 becomes
    /// 64000, which still fits in a ushort.
    /// </summary>
    public const int MaxCodingValue = 32000;
    /// <summary>
    /// Workshop codes are stored as-is in a 16-bit word, so the full ushort range is allowed.
    /// </summary>
    public const int MaxWorkshopCode = 65535;

    /// <summary>
    /// Matches an ident line carrying part number, index, an "AIRBAG VW..." designation, a 2 to 4
    /// digit crash sensor version and a 4 digit software version. The part group allows spaces
    /// between its 3-character blocks and takes an optional 1 to 2 character suffix.
    /// </summary>
    private static readonly Regex EcuLineRegex = new(
        @"(?<part>[0-9A-Z]{3}\s*[0-9A-Z]{3}\s*[0-9A-Z]{3}(?:\s*[0-9A-Z]{1,2})?)\s+(?<index>[0-9A-Z]{1,2})\s+(?<system>AIRBAG\s+VW(?:\s*[0-9A-Z\-]+)+)\s+(?<crash>\d{2,4})\s+(?<software>\d{4})",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Matches ident lines that have no separate index column and end in "V" plus two software
    /// digits. The index, if present, is stuck to the part number and is split off later by
    /// SplitLegacyIndexedPart.
    /// </summary>
    private static readonly Regex LegacyEcuLineRegex = new(
    @"(?<part>[0-9A-Z]{3}\s*[0-9A-Z]{3}\s*[0-9A-Z]{3}(?:\s*[0-9A-Z]{1,2})?)\s+(?<system>AIRBAG\s+VW(?:\s*[0-9A-Z\-]+)+)\s+V(?<software>\d{2})",
    RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Matches dump file names whose fields are separated by underscores or spaces, for example
    /// "6Q0909605F_0B_AIRBAG_VW61_12_3456.BIN". The name must end after the software digits, or
    /// continue with ".BIN" or an underscore.
    /// </summary>
    private static readonly Regex DumpFileNameRegex = new(
        @"(?<part>[0-9A-Z]{9,11})[\s_]+(?<index>[0-9A-Z]{1,2})[\s_]+(?<system>AIRBAG(?:[_\s]+[A-Z0-9]+)+)[\s_]+(?<crash>\d{2,4})[\s_]+(?<software>\d{4})(?:\.BIN|_|$)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// A fault code is any run of exactly five digits that stands as a whole word. Longer digit
    /// runs do not match.
    /// </summary>
    private static readonly Regex DtcCodeRegex = new(
        @"\b(?<code>\d{5})\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Fault codes that DetectCrashDataStatus treats as proof that crash data is stored. Comparison
    /// is ordinal, so codes must keep their leading zeros.
    /// </summary>
    private static readonly HashSet<string> CrashDataDtcCodes = new(StringComparer.Ordinal)
    {
        "00595",
        "01214",
        "01226",
        "01227",
        "01635",
        "01650",
        "01651",
    };

    /// <summary>
    /// Fault codes that DetectManualHintCodes reports back to the caller when they appear in the
    /// output.
    /// </summary>
    private static readonly HashSet<string> ManualHintDtcCodes = new(StringComparer.Ordinal)
    {
        "01044",
        "01224",
    };

    /// <summary>
    /// Part numbers whose index can follow with no separator. GetPartNumberCandidates and
    /// SplitLegacyIndexedPart treat anything after one of these prefixes as an index.
    /// </summary>
    private static readonly string[] LegacyIndexedPartPrefixes =
    {
        "1J0909603",
        "1J0909608",
        "1J0909609",
        "6Q0909608",
    };

    /// <summary>
    /// Known equipment byte triplets. MatchPreset compares all three bytes exactly, so a triplet
    /// not listed here gets no name.
    /// </summary>
    private static readonly IReadOnlyList<AirbagEquipmentPreset> _presets = new AirbagEquipmentPreset[]
    {
        new("single_driver", "1 airbag", "Driver airbag only.", 0x50, 0x00, 0x01),
        new("driver_passenger", "2 airbags", "Driver and passenger airbags.", 0x50, 0x00, 0x03),
        new("driver_passenger_side_sensors", "2 airbags + 2 side impact sensors", "Driver and passenger airbags with two side impact sensors.", 0x50, 0x13, 0x0F),
        new("known_pattern_a", "Known pattern A", "Sequence from notes: 50 00 31.", 0x50, 0x00, 0x31),
        new("known_pattern_b", "Known pattern B", "Sequence from notes: 58 93 0F.", 0x58, 0x93, 0x0F),
    };

    /// <summary>
    /// Suggested codings keyed by part number and index. Lookups normalize both sides and widen the
    /// part number through GetPartNumberCandidates. All entries are exact suggestions; soft ones
    /// are copies made in GetSoftCodingPresets.
    /// </summary>
    private static readonly IReadOnlyList<AirbagCodingPreset> _codingPresets = new AirbagCodingPreset[]
    {
        new("1J0909603", "AP", 16720, "Driver airbag only", false, null),
        new("1J0909603", "AN", 16718, "Driver + passenger airbags", false, null),
        new("1J0909603", "J", 74, "Driver + passenger airbags, USA", false, null),
        new("1J0909608", "AS", 16723, "Driver + side airbags", false, null),
        new("1J0909608", "AR", 16722, "Driver + passenger + side airbags", false, null),
        new("1J0909609", "B", 66, "Driver + side airbags + electric belt tensioners", false, null),
        new("1J0909609", "C", 67, "Driver + side airbags + electric belt tensioners, USA", false, null),
        new("1J0909609", "A", 65, "Driver + passenger + side airbags + electric belt tensioners", false, null),
        new("6Q0909601", "0B", 12354, "Driver airbag only", false, null),
        new("6Q0909601", "0C", 12355, "Driver + passenger airbags", false, null),
        new("6Q0909601", "12", 12594, "Driver + passenger airbags", false, null),
        new("6Q0909601", "0D", 12356, "Driver + passenger airbags, USA", false, null),
        new("6Q0909601", "0M", 12365, "Driver + passenger airbags, USA (Mexico 909)", false, null),
        new("6Q0909601", "1F", 12614, "Driver + passenger airbags", false, null),
        new("6Q0909601", "1G", 12615, "Driver + passenger airbags, USA", false, null),
        new("6Q0909601", "1H", 12616, "Driver + passenger airbags, USA (Brazil 909)", false, null),
        new("6Q0909601", "1J", 12618, "Driver + passenger airbags with seat belt detection", false, null),
        new("6Q0909601", "1K", 12619, "Driver + passenger airbags, USA", false, null),
        new("6Q0909601", "1L", 12620, "Driver + passenger airbags with seat belt detection, USA (Brazil 909)", false, null),
        new("6Q0909601", "21", 12849, "Driver + passenger airbags", false, null),
        new("6Q0909601", "22", 12850, "Driver + passenger airbags, USA", false, null),
        new("6Q0909601", "23", 12851, "Driver + passenger airbags, USA", false, null),
        new("6Q0909601", "13", 12595, "Driver + passenger airbags, USA (Brazil 909)", false, null),
        new("6Q0909605A", "01", 12337, "Driver + side airbags + electric belt tensioners", false, null),
        new("6Q0909605A", "2B", 12866, "Driver + passenger + side airbags + electric belt tensioners", false, null),
        new("6Q0909605A", "0E", 12357, "Driver + side airbags + electric belt tensioners", false, null),
        new("6Q0909605A", "2D", 12868, "Driver + side airbags + electric belt tensioners (Brazil 605A)", false, null),
        new("6Q0909605A", "2E", 12869, "Driver + passenger + side airbags + electric belt tensioners", false, null),
        new("6Q0909605A", "02", 12338, "Driver + passenger + side airbags + electric belt tensioners", false, null),
        new("6Q0909605A", "0F", 12358, "Driver + passenger + side airbags + electric belt tensioners", false, null),
        new("6Q0909605A", "0G", 12359, "Driver + passenger + side airbags + electric belt tensioners with seat belt detection", false, null),
        new("6Q0909605A", "0T", 12372, "Driver + passenger + side airbags + electric belt tensioners", false, null),
        new("6Q0909605A", "13", 12595, "Driver + passenger + side airbags + electric belt tensioners (Brazil 605A)", false, null),
        new("6Q0909605A", "03", 12339, "Driver + passenger + side airbags + electric belt tensioners, USA", false, null),
        new("6Q0909605A", "09", 12345, "Driver + passenger + side airbags + electric belt tensioners, USA (Mexico 605A)", false, null),
        new("6Q0909605A", "11", 12593, "Driver + passenger + side airbags + electric belt tensioners, USA (Brazil 605A)", false, null),
        new("6Q0909605A", "12", 12594, "Driver + passenger + side airbags + electric belt tensioners, USA", false, null),
        new("6Q0909605A", "14", 12596, "Driver + passenger + side airbags + electric belt tensioners, USA (Brazil 605A)", false, null),
        new("6Q0909605A", "21", 12849, "Driver + passenger + side airbags + electric belt tensioners, USA", false, null),
        new("6Q0909605A", "22", 12850, "Driver + passenger + side airbags + electric belt tensioners (Brazil 605A)", false, null),
        new("6Q0909605A", "23", 12851, "Driver + passenger + side airbags + electric belt tensioners", false, null),
        new("6Q0909605A", "15", 12597, "Driver + passenger + side airbags + electric belt tensioners, USA (Mexico 605A)", false, null),
        new("6Q0909605A", "UM", 21837, "Driver + passenger + side airbags + electric belt tensioners, USA (Brazil 605A) with seat belt detection", false, null),
        new("6Q0909605A", "UN", 21838, "Driver + passenger + side airbags + electric belt tensioners, USA (Mexico 605A) with seat belt detection", false, null),
        new("6Q0909605A", "1N", 12622, "Driver + passenger + side airbags + electric belt tensioners, USA (Mexico 605A) with seat belt detection", false, null),
        new("6Q0909605A", "0M", 12365, "Driver + passenger + side airbags + electric belt tensioners, USA", false, null),
        new("6Q0909605A", "1M", 12621, "Driver + passenger + side airbags + electric belt tensioners, USA (Brazil 605A) with seat belt detection", false, null),
        new("6Q0909605F", "01", 12337, "Driver + side + side curtain airbags + electric belt tensioners", false, null),
        new("6Q0909605F", "02", 12338, "Driver + passenger + side + side curtain airbags + electric belt tensioners", false, null),
        new("6Q0909605F", "X1", 22577, "Driver + passenger + side + side curtain airbags + electric belt tensioners", false, null),
        new("6Q0909605F", "X4", 22580, "Driver + passenger + side + side curtain airbags + electric belt tensioners, USA", false, null),
        new("6Q0909605F", "Y3", 22835, "Driver + passenger + side + side curtain airbags + electric belt tensioners, USA with seat belt detection", false, null),
        new("6Q0909605F", "Y4", 22836, "Driver + passenger + side + side curtain airbags + electric belt tensioners, USA with seat belt detection", false, null),
        new("6Q0909605F", "03", 12339, "Driver + passenger + side + side curtain airbags + electric belt tensioners, USA", false, null),
        new("6Q0909605F", "04", 12340, "Driver + passenger + side + side curtain airbags + electric belt tensioners, USA with seat belt detection (Mexico 605F)", false, null),
        new("6Q0909605F", "05", 12341, "Driver + passenger + side + side curtain airbags + electric belt tensioners, USA (Mexico 605F)", false, null),
        new("6Q0909605F", "06", 12342, "Driver + passenger + side + side curtain airbags + electric belt tensioners, USA", false, null),
        new("6Q0909605F", "07", 12343, "Driver + passenger + side + side curtain airbags + electric belt tensioners, USA (Brazil 605F)", false, null),
        new("6Q0909605F", "08", 12344, "Driver + passenger + side + side curtain airbags + electric belt tensioners, USA with seat belt detection (Brazil 605F)", false, null),
        new("6Q0909605F", "09", 12345, "Driver + passenger + side + side curtain airbags + electric belt tensioners, USA (Mexico 605F)", false, null),
        new("6Q0909605F", "0A", 12353, "Driver + passenger + side + side curtain airbags + electric belt tensioners", false, null),
        new("6Q0909605F", "0B", 12354, "Driver + passenger + side + side curtain airbags + electric belt tensioners, USA (Brazil 605F)", false, null),
        new("6Q0909605F", "21", 12849, "Driver + passenger + side + side curtain airbags + electric belt tensioners", false, null),
        new("6Q0909608", "AT", 16724, "Driver + passenger + side curtain airbags", false, null),
        new("1C0909601", "1F", 12614, "Driver + passenger airbags", false, null),
        new("1C0909601", "1G", 12615, "Driver + passenger airbags (Mexico 909)", false, null),
        new("1C0909601", "1H", 12616, "Driver + passenger airbags (Brazil 909)", false, null),
        new("1C0909601", "1J", 12618, "Driver + passenger airbags", false, null),
        new("1C0909601", "1K", 12619, "Driver + passenger airbags with seat belt detection, USA (Mexico 909)", false, null),
        new("1C0909601", "1L", 12620, "Driver + passenger airbags with seat belt detection, USA (Brazil 909)", false, null),
        new("1C0909601", "21", 12849, "Driver + passenger airbags", false, null),
        new("1C0909601", "22", 12850, "Driver + passenger airbags (Brazil 909)", false, null),
        new("1C0909601", "23", 12851, "Driver + passenger airbags", false, null),
        new("1C0909605A", "12", 12594, "Driver + passenger + side airbags + electric belt tensioners", false, null),
        new("1C0909605A", "14", 12596, "Driver + passenger + side airbags + electric belt tensioners (Brazil 605A)", false, null),
        new("1C0909605A", "15", 12597, "Driver + passenger + side airbags + electric belt tensioners (Mexico 605A)", false, null),
        new("1C0909605A", "1M", 12621, "Driver + passenger + side airbags + electric belt tensioners, USA (Brazil 605A) with seat belt detection", false, null),
        new("1C0909605A", "1N", 12622, "Driver + passenger + side airbags + electric belt tensioners, USA (Mexico 605A) with seat belt detection", false, null),
        new("1C0909605A", "0G", 12359, "Driver + passenger + side airbags + electric belt tensioners with seat belt detection", false, null),
        new("1C0909605A", "21", 12849, "Driver + passenger + side airbags + electric belt tensioners", false, null),
        new("1C0909605A", "22", 12850, "Driver + passenger + side airbags + electric belt tensioners (Brazil 605A)", false, null),
        new("1C0909605A", "23", 12851, "Driver + passenger + side airbags + electric belt tensioners (Mexico 605A)", false, null),
        new("1C0909605A", "2B", 12866, "Driver + passenger + side airbags + electric belt tensioners", false, null),
        new("1C0909605A", "2D", 12868, "Driver + passenger + side airbags + electric belt tensioners (Brazil 605A)", false, null),
        new("1C0909605A", "2E", 12869, "Driver + passenger + side airbags + electric belt tensioners (Mexico 605A)", false, null),
        new("1C0909605F", "0A", 12353, "Driver + passenger + side + side curtain airbags + electric belt tensioners", false, null),
        new("1C0909605F", "0B", 12354, "Driver + passenger + side + side curtain airbags + electric belt tensioners (Brazil 605F)", false, null),
        new("1C0909605F", "03", 12339, "Driver + passenger + side + side curtain airbags + electric belt tensioners with seat belt detection", false, null),
        new("1C0909605F", "04", 12340, "Driver + passenger + side + side curtain airbags + electric belt tensioners with seat belt detection (Mexico 605F)", false, null),
        new("1C0909605F", "05", 12341, "Driver + passenger + side + side curtain airbags + electric belt tensioners (Mexico 605F)", false, null),
        new("1C0909605F", "06", 12342, "Driver + passenger + side + side curtain airbags + electric belt tensioners", false, null),
        new("1C0909605F", "07", 12343, "Driver + passenger + side + side curtain airbags + electric belt tensioners (Brazil 605F)", false, null),
        new("1C0909605F", "08", 12344, "Driver + passenger + side + side curtain airbags + electric belt tensioners with seat belt detection (Brazil 605F)", false, null),
        new("1C0909605F", "09", 12345, "Driver + passenger + side + side curtain airbags + electric belt tensioners (Mexico 605F)", false, null),
    };

    /// <summary>
    /// Maps an ident part number (and optionally one index) to another part number. That part's
    /// codings are offered as soft suggestions. A null Index would match any index.
    /// </summary>
    private static readonly IReadOnlyList<(string? PartNumber, string? Index, string? FallbackPartNumber)> SoftPresetMappings =
        new (string? PartNumber, string? Index, string? FallbackPartNumber)[]
        {
            ("1C0909605F", "02", "6Q0909605F"),
        };

    /// <summary>
    /// Picks the coding and workshop offsets from the dump size alone. Only the byte count is
    /// considered, not the detected kind.
    /// </summary>
    private static (int CodingOffset, int WorkshopOffset) GetCodingOffsets(int dumpLength)
    {
        // A 512-byte dump gets 332/334. A 768-byte dump, or any longer one, gets 646/648.
        return dumpLength < 768
            ? (CodingOffset, WorkshopOffset)
            : (CodingOffsetVW61, WorkshopOffsetVW61);
    }

    /// <summary>
    /// Read-only view of the equipment preset table, so callers can list the named triplets.
    /// </summary>
    public static IReadOnlyList<AirbagEquipmentPreset> Presets => _presets;

    /// <summary>
    /// Builds ident info from tool output. Returns null unless the text names VW51 or VW61.
    /// unknownEcuText stands in for the ECU line when none is found.
    /// </summary>
    public static AirbagIdentInfo? DetectAirbagIdent(string? stdout, string? stderr, string unknownEcuText)
    {
        // stdout and stderr are joined with a newline so that both streams are searched as one
        // text.
        var combined = (stdout ?? string.Empty) + "\n" + (stderr ?? string.Empty);
        // Takes the text after "ECU:" on the first line that starts with it. Multiline mode makes
        // ^ and $ match at line breaks.
        var ecu = Regex.Match(combined, @"(?m)^\s*ECU:\s*(.+?)\s*$").Groups[1].Value.Trim();
        if (string.IsNullOrWhiteSpace(ecu))
            ecu = unknownEcuText;

        AirbagIdentInfo? info = null;
        // VW61 is tested first, so output that mentions both kinds is classed as VW61.
        if (Regex.IsMatch(combined, @"\bVW61\b", RegexOptions.IgnoreCase))
        {
            info = new AirbagIdentInfo(AirbagDumpKind.VW61, 768, "768", ecu, null, null, null, null, null);
        }
        else if (Regex.IsMatch(combined, @"\bVW51\b", RegexOptions.IgnoreCase))
        {
            info = new AirbagIdentInfo(AirbagDumpKind.VW51, 512, "0x200", ecu, null, null, null, null, null);
        }

        // Metadata is looked for first in the whole output and then in the ECU line alone. The
        // first source that parses wins.
        return ApplyParsedMetadata(info, combined, ecu);
    }

    /// <summary>
    /// Infers the dump kind from file size. Only 512 and 768 bytes are known; any other size gives
    /// null. The display line is then parsed for part and version details.
    /// </summary>
    public static AirbagIdentInfo? CreateInfoFromDumpLength(int dumpSizeBytes, string ecuDisplayLine)
    {
        var info = dumpSizeBytes switch
        {
            512 => new AirbagIdentInfo(AirbagDumpKind.VW51, 512, "0x200", ecuDisplayLine, null, null, null, null, null),
            768 => new AirbagIdentInfo(AirbagDumpKind.VW61, 768, "768", ecuDisplayLine, null, null, null, null, null),
            _ => null,
        };

        // With a null info, ApplyParsedMetadata returns null whatever the line contains, so
        // unknown sizes stay null.
        return ApplyParsedMetadata(info, ecuDisplayLine);
    }

    /// <summary>
    /// Decodes the coding and workshop words from a dump. Returns null when the dump is too short
    /// to hold both words at the offsets chosen for its size.
    /// </summary>
    public static AirbagCodingInfo? ReadCodingInfo(byte[] dump)
    {
        if (dump is null)
            throw new ArgumentNullException(nameof(dump));

        var (codingOffset, workshopOffset) = GetCodingOffsets(dump.Length);

        // The workshop word lies after the coding word, so checking its end covers both fields.
        // For example, a 300-byte dump returns null.
        if (dump.Length < workshopOffset + 2)
            return null;

        // Words are big-endian. Bytes 0x00 0x94 give 148, and the coding value is 148 / 2 = 74.
        // Integer division drops the low bit of an odd word.
        var rawCoding = (ushort)((dump[codingOffset] << 8) | dump[codingOffset + 1]);
        var rawWorkshop = (ushort)((dump[workshopOffset] << 8) | dump[workshopOffset + 1]);

        return new AirbagCodingInfo(
            CodingOffset: codingOffset,
            RawCodingWord: rawCoding,
            CodingValue: rawCoding / 2,
            WorkshopOffset: workshopOffset,
            RawWorkshopWord: rawWorkshop,
            WorkshopCode: rawWorkshop);
    }

    /// <summary>
    /// Range check used by EncodeCodingWord. Callers can use it to validate input before encoding,
    /// without catching exceptions.
    /// </summary>
    public static bool IsValidCodingValue(int codingValue)
    {
        return codingValue >= 0 && codingValue <= MaxCodingValue;
    }

    public static bool IsValidWorkshopCode(int workshopCode)
    {
        return workshopCode >= 0 && workshopCode <= MaxWorkshopCode;
    }

    /// <summary>
    /// Turns a coding value into its stored word by doubling it, so 74 becomes 148. Values outside
    /// 0..32000 throw before any arithmetic.
    /// </summary>
    public static ushort EncodeCodingWord(int codingValue)
    {
        if (!IsValidCodingValue(codingValue))
            throw new ArgumentOutOfRangeException(nameof(codingValue), $"Coding must be in range 0..{MaxCodingValue}.");

        // After the range check the product is at most 64000, so the checked cast cannot overflow
        // here.
        return checked((ushort)(codingValue * 2));
    }

    /// <summary>
    /// The workshop word is the code itself. Only the range is checked: 12345 is stored as 0x3039.
    /// </summary>
    public static ushort EncodeWorkshopWord(int workshopCode)
    {
        if (!IsValidWorkshopCode(workshopCode))
            throw new ArgumentOutOfRangeException(nameof(workshopCode), $"Workshop code must be in range 0..{MaxWorkshopCode}.");

        return (ushort)workshopCode;
    }

    /// <summary>
    /// Encodes both values and pairs them with the offsets for the given dump length. Either
    /// encoder throws ArgumentOutOfRangeException for out-of-range input, so no partial info is
    /// returned.
    /// </summary>
    public static AirbagCodingInfo CreateCodingInfo(int codingValue, int workshopCode, int dumpLength)
    {
        var rawCoding = EncodeCodingWord(codingValue);
        var rawWorkshop = EncodeWorkshopWord(workshopCode);
        var (codingOffset, workshopOffset) = GetCodingOffsets(dumpLength);
        return new AirbagCodingInfo(
            CodingOffset: codingOffset,
            RawCodingWord: rawCoding,
            CodingValue: codingValue,
            WorkshopOffset: workshopOffset,
            RawWorkshopWord: rawWorkshop,
            WorkshopCode: workshopCode);
    }

    /// <summary>
    /// Classifies tool output into stored crash data, no crash data, or unknown. Lines are checked
    /// in order, and the first crash hint found decides the result and is returned with the line it
    /// came from.
    /// </summary>
    public static AirbagCrashStatusInfo DetectCrashDataStatus(string? stdout, string? stderr)
    {
        var combined = ((stdout ?? string.Empty) + "\n" + (stderr ?? string.Empty)).Trim();
        // Empty or whitespace-only output gives Unknown, so missing output is never read as a
        // clean result.
        if (string.IsNullOrWhiteSpace(combined))
            return new AirbagCrashStatusInfo(AirbagCrashDataStatus.Unknown);

        // Splitting on both CRLF and LF and dropping blank lines keeps the returned evidence line
        // free of line-end characters.
        var lines = combined
            .Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)
            .Select(l => l.Trim())
            .Where(l => !string.IsNullOrWhiteSpace(l))
            .ToList();

        foreach (var line in lines)
        {
            // Every five-digit code on the line is checked. A line such as "01044 ... 01226" still
            // reports 01226 even though the first code is not a crash code.
            foreach (Match match in DtcCodeRegex.Matches(line))
            {
                var code = match.Groups["code"].Value;
                if (CrashDataDtcCodes.Contains(code))
                    return new AirbagCrashStatusInfo(AirbagCrashDataStatus.CrashDataStored, code, line);
            }

            // Free-text fallback: a line holding both phrases counts as stored crash data even
            // when it has no listed code, and the code is returned as null.
            if (line.Contains("Crash data", StringComparison.OrdinalIgnoreCase)
                && line.Contains("stored", StringComparison.OrdinalIgnoreCase))
            {
                return new AirbagCrashStatusInfo(AirbagCrashDataStatus.CrashDataStored, null, line);
            }
        }

        // Explicit "no faults" wording gives NoCrashData. These checks run only after every line
        // has been searched for crash hints.
        if (Regex.IsMatch(combined, @"\bNo DTC recognized\b", RegexOptions.IgnoreCase)
            || Regex.IsMatch(combined, @"\bNo fault codes\b", RegexOptions.IgnoreCase)
            || Regex.IsMatch(combined, @"\b0\s+DTCs?\s+recognized\b", RegexOptions.IgnoreCase))
        {
            return new AirbagCrashStatusInfo(AirbagCrashDataStatus.NoCrashData);
        }

        // Output that shows fault codes or a DTC count, but no crash hint, is also NoCrashData.
        // Only output with none of these signs stays Unknown.
        if (Regex.IsMatch(combined, @"\b\d+\s+DTCs?\s+recognized\b", RegexOptions.IgnoreCase)
            || DtcCodeRegex.IsMatch(combined))
        {
            return new AirbagCrashStatusInfo(AirbagCrashDataStatus.NoCrashData);
        }

        return new AirbagCrashStatusInfo(AirbagCrashDataStatus.Unknown);
    }

    /// <summary>
    /// Collects the manual-hint codes present in the output. Duplicates are merged, and the list is
    /// sorted ordinally: text with 01224, 01044, 01044 returns ["01044", "01224"].
    /// </summary>
    public static IReadOnlyList<string> DetectManualHintCodes(string? stdout, string? stderr)
    {
        var combined = ((stdout ?? string.Empty) + "\n" + (stderr ?? string.Empty)).Trim();
        if (string.IsNullOrWhiteSpace(combined))
            return Array.Empty<string>();

        var matches = new HashSet<string>(StringComparer.Ordinal);
        foreach (Match match in DtcCodeRegex.Matches(combined))
        {
            var code = match.Groups["code"].Value;
            if (ManualHintDtcCodes.Contains(code))
                matches.Add(code);
        }

        return matches.OrderBy(code => code, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Writes coding and workshop words into the dump in place, big-endian. Coding 74 and workshop
    /// 12345 give bytes 00 94 at the coding offset and 30 39 at the workshop offset.
    /// </summary>
    public static void ApplyCodingInfo(byte[] dump, int codingValue, int workshopCode)
    {
        if (dump is null)
            throw new ArgumentNullException(nameof(dump));

        // Values are validated here before the length check, so bad values throw
        // ArgumentOutOfRangeException even for a short dump.
        var info = CreateCodingInfo(codingValue, workshopCode, dump.Length);
        // Nothing is written when the dump is too short, so the array is never half updated.
        if (dump.Length < info.WorkshopOffset + 2)
            throw new ArgumentException("Dump is too short for coding/workshop fields.", nameof(dump));

        dump[info.CodingOffset] = (byte)(info.RawCodingWord >> 8);
        dump[info.CodingOffset + 1] = (byte)(info.RawCodingWord & 0xFF);
        dump[info.WorkshopOffset] = (byte)(info.RawWorkshopWord >> 8);
        dump[info.WorkshopOffset + 1] = (byte)(info.RawWorkshopWord & 0xFF);
    }

    /// <summary>
    /// Returns the coding suggestions for the ident's part number. Exact table entries for any
    /// candidate part number come first, then soft suggestions from SoftPresetMappings. No part
    /// number gives an empty list.
    /// </summary>
    public static IReadOnlyList<AirbagCodingPreset> GetKnownCodingPresets(AirbagIdentInfo? ident)
    {
        var partNumber = NormalizePartNumber(ident?.PartNumber);
        if (string.IsNullOrWhiteSpace(partNumber))
            return Array.Empty<AirbagCodingPreset>();

        var candidates = GetPartNumberCandidates(partNumber);
        var exact = _codingPresets
            .Where(p => NormalizePartNumber(p.PartNumber) is { } partNo && candidates.Contains(partNo))
            .ToList();

        // Soft suggestions skip coding values already present in the exact list, so the same value
        // is not offered twice.
        var soft = GetSoftCodingPresets(ident, exact);

        // false sorts before true, so exact entries lead. Within each group, entries sort by
        // coding value and then by index.
        return exact
            .Concat(soft)
            .OrderBy(p => p.IsSoftSuggestion)
            .ThenBy(p => p.CodingValue)
            .ThenBy(p => NormalizeIndex(p.Index))
            .ToList();
    }

    /// <summary>
    /// True only when the table has an entry whose index equals the ident's index for one of the
    /// candidate part numbers. Soft mappings are not considered, and a missing part or index gives
    /// false.
    /// </summary>
    public static bool HasKnownCodingsForExactIndex(AirbagIdentInfo? ident)
    {
        var partNumber = NormalizePartNumber(ident?.PartNumber);
        var index = NormalizeIndex(ident?.Index);
        if (string.IsNullOrWhiteSpace(partNumber) || string.IsNullOrWhiteSpace(index))
            return false;

        var candidates = GetPartNumberCandidates(partNumber);
        return _codingPresets.Any(p =>
            NormalizePartNumber(p.PartNumber) is { } partNo
            && candidates.Contains(partNo)
            && NormalizeIndex(p.Index) == index);
    }

    /// <summary>
    /// Finds the suggestion matching a coding value read from a dump. An entry that also matches
    /// the ident's index is preferred; otherwise the first entry with that value in
    /// GetKnownCodingPresets order is used.
    /// </summary>
    public static AirbagCodingPreset? MatchCodingPreset(AirbagIdentInfo? ident, int codingValue)
    {
        var presets = GetKnownCodingPresets(ident);
        if (presets.Count == 0)
            return null;

        var index = NormalizeIndex(ident?.Index);
        if (!string.IsNullOrWhiteSpace(index))
        {
            var exact = presets.FirstOrDefault(p => p.CodingValue == codingValue && NormalizeIndex(p.Index) == index);
            if (exact is not null)
                return exact;
        }

        return presets.FirstOrDefault(p => p.CodingValue == codingValue);
    }

    /// <summary>
    /// Searches a dump for the equipment block: a byte triplet written three times in a row
    /// followed by its checksum, ten bytes in all. Dumps shorter than ten bytes give null.
    /// </summary>
    public static AirbagEquipmentBlock? FindEquipmentBlock(byte[] dump)
    {
        if (dump is null || dump.Length < 10)
            return null;

        // First pass only accepts blocks starting with 0x50 or 0x58, the first bytes used in the
        // preset table. A second pass accepts any first byte only when the first pass finds
        // nothing.
        var preferredPrefixes = new HashSet<byte> { 0x50, 0x58 };

        var preferred = FindEquipmentBlockInternal(dump, b0 => preferredPrefixes.Contains(b0));
        if (preferred is not null)
            return preferred;

        return FindEquipmentBlockInternal(dump, _ => true);
    }

    /// <summary>
    /// Linear scan returning the lowest offset where the repeat pattern and checksum both hold. The
    /// upper bound leaves room for all ten bytes.
    /// </summary>
    private static AirbagEquipmentBlock? FindEquipmentBlockInternal(byte[] dump, Func<byte, bool> prefixPredicate)
    {

        for (var i = 0; i <= dump.Length - 10; i++)
        {
            var b0 = dump[i];
            var b1 = dump[i + 1];
            var b2 = dump[i + 2];

            if (!prefixPredicate(b0))
                continue;

            // Bytes 3 to 5 and 6 to 8 must each repeat bytes 0 to 2 exactly before the checksum is
            // checked.
            if (dump[i + 3] != b0 || dump[i + 4] != b1 || dump[i + 5] != b2)
                continue;
            if (dump[i + 6] != b0 || dump[i + 7] != b1 || dump[i + 8] != b2)
                continue;

            var checksum = CalculateEquipmentChecksum(b0, b1, b2);
            if (dump[i + 9] != checksum)
                continue;

            return new AirbagEquipmentBlock(i, b0, b1, b2, checksum);
        }

        return null;
    }

    /// <summary>
    /// Writes a full ten-byte block at offset: the triplet three times, then its checksum. The
    /// offset is not checked against any existing block, so the caller must pass the one from
    /// FindEquipmentBlock.
    /// </summary>
    public static void ApplyEquipmentBlock(byte[] dump, int offset, byte byte0, byte byte1, byte byte2)
    {
        if (dump is null)
            throw new ArgumentNullException(nameof(dump));

        // The last byte written is offset + 9, so it must be a valid index. In a 512-byte dump the
        // highest allowed offset is 502.
        if (offset < 0 || offset + 9 >= dump.Length)
            throw new ArgumentOutOfRangeException(nameof(offset));

        dump[offset + 0] = byte0;
        dump[offset + 1] = byte1;
        dump[offset + 2] = byte2;
        dump[offset + 3] = byte0;
        dump[offset + 4] = byte1;
        dump[offset + 5] = byte2;
        dump[offset + 6] = byte0;
        dump[offset + 7] = byte1;
        dump[offset + 8] = byte2;
        dump[offset + 9] = CalculateEquipmentChecksum(byte0, byte1, byte2);
    }

    /// <summary>
    /// The checksum is three times the byte sum, kept to the low 8 bits. For 50 00 03: 0x53 * 3 =
    /// 0xF9. For 58 93 0F: 250 * 3 = 750, and 750 &amp; 0xFF = 0xEE.
    /// </summary>
    public static byte CalculateEquipmentChecksum(byte byte0, byte byte1, byte byte2)
    {
        return (byte)(((byte0 + byte1 + byte2) * 3) & 0xFF);
    }

    /// <summary>
    /// Needs all three bytes to match. Returns null for triplets not in the preset table.
    /// </summary>
    public static AirbagEquipmentPreset? MatchPreset(byte byte0, byte byte1, byte byte2)
    {
        return _presets.FirstOrDefault(p => p.Byte0 == byte0 && p.Byte1 == byte1 && p.Byte2 == byte2);
    }

    /// <summary>
    /// Two-digit uppercase hex joined by spaces, so 0x50, 0x00, 0x03 gives "50 00 03".
    /// </summary>
    public static string FormatTriplet(byte byte0, byte byte1, byte byte2) =>
        $"{byte0:X2} {byte1:X2} {byte2:X2}";

    /// <summary>
    /// Renders the full ten-byte block as it would be written by ApplyEquipmentBlock. For 50 00 03
    /// it ends in F9.
    /// </summary>
    public static string FormatSequence(byte byte0, byte byte1, byte byte2)
    {
        var checksum = CalculateEquipmentChecksum(byte0, byte1, byte2);
        return $"{byte0:X2} {byte1:X2} {byte2:X2} {byte0:X2} {byte1:X2} {byte2:X2} {byte0:X2} {byte1:X2} {byte2:X2} {checksum:X2}";
    }

    /// <summary>
    /// Parses one hex byte from user text. "0x5A", "0X5a" and " 5 A " all give 0x5A. Values above
    /// FF, such as "1FF", and text that is empty after stripping, such as "0x", return false.
    /// </summary>
    public static bool TryParseHexByte(string text, out byte value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // Every "0x" is removed, not only a leading one, and the space removal joins split digits
        // before parsing.
        return byte.TryParse(
            text.Trim().Replace("0x", string.Empty, StringComparison.OrdinalIgnoreCase).Replace(" ", string.Empty),
            NumberStyles.HexNumber,
            CultureInfo.InvariantCulture,
            out value);
    }

    /// <summary>
    /// Trims and upper-cases an index, so " 0g " becomes "0G". Blank input gives null, which index
    /// comparisons treat as no index.
    /// </summary>
    public static string? NormalizeIndex(string? index)
    {
        if (string.IsNullOrWhiteSpace(index))
            return null;

        return index.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Groups a normalized part number into blocks of three, with any remainder as the last block.
    /// A normalized value of 6Q0909605A gives "6Q0 909 605 A", and 1J0909603 gives "1J0 909 603".
    /// </summary>
    public static string FormatPartNumber(string? partNumber)
    {
        var compact = NormalizePartNumber(partNumber);
        if (string.IsNullOrWhiteSpace(compact))
            return string.Empty;

        if (compact.Length <= 3)
            return compact;
        if (compact.Length <= 6)
            return compact[..3] + " " + compact[3..];
        if (compact.Length <= 9)
            return $"{compact[..3]} {compact.Substring(3, 3)} {compact[6..]}";

        return $"{compact[..3]} {compact.Substring(3, 3)} {compact.Substring(6, 3)} {compact[9..]}";
    }

    /// <summary>
    /// Builds the part numbers to try in the coding table. A normalized 1J0909603AP yields itself,
    /// the legacy prefix 1J0909603, and 1J0909603A with its last letter dropped. The set ignores
    /// case.
    /// </summary>
    private static HashSet<string> GetPartNumberCandidates(string compactPartNumber)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            compactPartNumber,
        };

        foreach (var prefix in LegacyIndexedPartPrefixes)
        {
            // The part must be strictly longer than the prefix, so an exact prefix is not added
            // twice and at least one character is left as an index.
            if (compactPartNumber.Length > prefix.Length
                && compactPartNumber.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                result.Add(prefix);
            }
        }

        // Parts longer than nine characters ending in a letter also try without that letter, so
        // 6Q0909605A also matches 6Q0909605.
        if (compactPartNumber.Length > 9
            && char.IsLetter(compactPartNumber[^1]))
        {
            result.Add(compactPartNumber[..^1]);
        }

        return result;
    }

    /// <summary>
    /// Builds soft suggestions from the first SoftPresetMappings entry matching the ident's part
    /// number and index. For a 1C0909605F with index 02, the 6Q0909605F codings not already offered
    /// are returned, marked soft and tagged "6Q0 909 605 F".
    /// </summary>
    private static IReadOnlyList<AirbagCodingPreset> GetSoftCodingPresets(
        AirbagIdentInfo? ident,
        IReadOnlyCollection<AirbagCodingPreset> exactPresets)
    {
        var partNumber = NormalizePartNumber(ident?.PartNumber);
        var index = NormalizeIndex(ident?.Index);

        var mapping = SoftPresetMappings.FirstOrDefault(m =>
            string.Equals(NormalizePartNumber(m.PartNumber), partNumber, StringComparison.OrdinalIgnoreCase)
            && (m.Index is null || string.Equals(NormalizeIndex(m.Index), index, StringComparison.OrdinalIgnoreCase)));

        // FirstOrDefault on a tuple list yields a tuple of three nulls when nothing matches. That
        // is how "no mapping" is detected here.
        if (mapping.PartNumber is null && mapping.Index is null && mapping.FallbackPartNumber is null)
            return Array.Empty<AirbagCodingPreset>();

        var fallback = NormalizePartNumber(mapping.FallbackPartNumber);
        var sourceHint = FormatPartNumber(mapping.FallbackPartNumber);
        var existingCodingValues = new HashSet<int>(exactPresets.Select(p => p.CodingValue));

        // Copies are made with "with", so the shared table entries keep their exact status.
        return _codingPresets
            .Where(p => string.Equals(NormalizePartNumber(p.PartNumber), fallback, StringComparison.OrdinalIgnoreCase))
            .Where(p => !existingCodingValues.Contains(p.CodingValue))
            .Select(p => p with { IsSoftSuggestion = true, SourceHint = sourceHint })
            .OrderBy(p => p.CodingValue)
            .ThenBy(p => NormalizeIndex(p.Index))
            .ToList();
    }

    /// <summary>
    /// Parses the sources in order and copies the first metadata found into info. All five fields
    /// are replaced, so a legacy match sets CrashSensorVersion to null. A null info stays null even
    /// when a source parses.
    /// </summary>
    private static AirbagIdentInfo? ApplyParsedMetadata(AirbagIdentInfo? info, params string?[] sources)
    {
        foreach (var source in sources)
        {
            if (string.IsNullOrWhiteSpace(source))
                continue;

            var meta = ParseIdentMetadata(source);
            if (meta is null)
                continue;

            return info is null
                ? info
                : info with
                {
                    PartNumber = meta.PartNumber,
                    Index = meta.Index,
                    SystemDesignation = meta.SystemDesignation,
                    CrashSensorVersion = meta.CrashSensorVersion,
                    SoftwareVersion = meta.SoftwareVersion,
                };
        }

        return info;
    }

    /// <summary>
    /// Tries the full ident line format first, then the legacy format, then the dump file name. The
    /// first that matches decides the fields.
    /// </summary>
    private static AirbagIdentMetadata? ParseIdentMetadata(string source)
    {
        if (string.IsNullOrWhiteSpace(source))
            return null;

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
            // The legacy part field may include the index, so it is split on the known prefixes.
            var splitPart = SplitLegacyIndexedPart(match.Groups["part"].Value);
            return new AirbagIdentMetadata(
                PartNumber: splitPart.PartNumber,
                Index: splitPart.Index,
                SystemDesignation: NormalizeSystemDesignation(match.Groups["system"].Value),
                CrashSensorVersion: null,
                SoftwareVersion: match.Groups["software"].Value);
        }

        // The source is trimmed first so that trailing whitespace does not block the end-of-name
        // anchor.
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
    /// Collapses any whitespace run to one space, so spacing differences between tool outputs give
    /// the same designation.
    /// </summary>
    private static string NormalizeSystemDesignation(string value)
    {
        return Regex.Replace(value.Trim(), @"\s+", " ");
    }

    /// <summary>
    /// Splits a legacy part number into formatted part and index. A normalized 1J0909609B gives
    /// ("1J0 909 609", "B"). A part with no known prefix keeps its full number and gets a null
    /// index.
    /// </summary>
    private static (string? PartNumber, string? Index) SplitLegacyIndexedPart(string rawPart)
    {
        var compact = NormalizePartNumber(rawPart);
        if (string.IsNullOrWhiteSpace(compact))
            return (null, null);

        foreach (var prefix in LegacyIndexedPartPrefixes)
        {
            if (compact.Length > prefix.Length
                && compact.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return (FormatPartNumber(prefix), NormalizeIndex(compact[prefix.Length..]));
            }
        }

        return (FormatPartNumber(compact), null);
    }
}
