using System.Text.RegularExpressions;

namespace Comfort.Core.Kw1281;

/// <summary>
/// One door module as listed in the comfort system's identification text: present with
/// its part number and description, or absent ("antwortet nicht").
/// </summary>
public sealed record CcmDoorModule(
    CcmCodingUnit Door,
    bool Present,
    string PartNo,
    string Description,
    string RawLine);

/// <summary>
/// Parsing of the door module lines (FS/BF/HL/HR) in the comfort system's identification
/// text.
/// </summary>
public static class CcmDoorModules
{
    /// <summary>
    /// Returns null when there is no text or no door line, so callers can tell "nothing parsed"
    /// apart from "doors listed". Otherwise the result is in Doors order whatever the text order.
    /// </summary>
    public static IReadOnlyList<CcmDoorModule>? Parse(IEnumerable<string>? identLines)
    {
        if (identLines is null) return null;
        // Lines are trimmed before matching, so the part number regex, anchored at the start, sees
        // the text without leading blanks.
        var lines = identLines.Select(line => line.Trim()).Where(IsDoorLine).ToList();
        if (lines.Count == 0) return null;
        var result = new Dictionary<CcmCodingUnit, CcmDoorModule>();
        for (var index = 0; index < lines.Count; index++)
        {
            var line = lines[index];
            // An unlabelled line takes the door at its position among the door lines. This is how
            // an "antwortet nicht" line with no label is placed; a fifth unlabelled line gets no
            // door.
            var door = DoorFromToken(line) ?? (index < CcmCodingUnits.Doors.Count
                ? CcmCodingUnits.Doors[index]
                : null);
            // The first line for a door wins; later duplicates are ignored.
            if (door is not CcmCodingUnit doorUnit || result.ContainsKey(doorUnit)) continue;
            result[doorUnit] = NotResponding.IsMatch(line)
                ? new CcmDoorModule(doorUnit, false, "", "", line)
                : Present(doorUnit, line);
        }
        return CcmCodingUnits.Doors
            .Where(result.ContainsKey)
            .Select(door => result[door])
            .ToList();
    }

    /// <summary>
    /// Null in gives null out, keeping "unknown" distinct from "no doors present".
    /// </summary>
    public static IReadOnlyCollection<CcmCodingUnit>? PresentDoors(
        IReadOnlyList<CcmDoorModule>? doors) =>
        doors?.Where(d => d.Present).Select(d => d.Door).ToList();

    /// <summary>Diagnostic addresses of door modules reported absent, e.g. ["62", "72"].</summary>
    public static IReadOnlyCollection<string> AbsentControllers(
        IReadOnlyList<CcmDoorModule>? doors) =>
        doors?.Where(d => !d.Present)
            .Select(d => CcmCodingUnits.DiagnosticAddress(d.Door)).ToList() ?? [];

    /// <summary>
    /// Per module list only: false only for a known door explicitly marked absent; a missing
    /// parse or a missing door label never bars a door read.
    /// </summary>
    public static bool MayBePresent(IReadOnlyList<CcmDoorModule>? doors, CcmCodingUnit door)
    {
        // With no parse, or with the door not listed, the read is not blocked.
        if (doors is null) return true;
        if (!doors.Any(d => d.Door == door)) return true;
        return doors.Any(d => d.Door == door && d.Present);
    }

    /// <summary>
    /// A line counts as a door line when it says "antwortet nicht", or when it both mentions
    /// "steuer" and carries a door token.
    /// </summary>
    private static bool IsDoorLine(string line) =>
        NotResponding.IsMatch(line)
        || (line.Contains("steuer", StringComparison.OrdinalIgnoreCase)
            && DoorToken.IsMatch(line));

    /// <summary>
    /// "Fahr" and "FS" both mean the driver's door.
    /// </summary>
    private static CcmCodingUnit? DoorFromToken(string line) =>
        DoorToken.Match(line) is not { Success: true } door ? null : door.Groups[1].Value switch
        {
            "Fahr" or "FS" => CcmCodingUnit.DoorFrontLeft,
            "BF" => CcmCodingUnit.DoorFrontRight,
            "HL" => CcmCodingUnit.DoorRearLeft,
            "HR" => CcmCodingUnit.DoorRearRight,
            _ => null
        };

    /// <summary>
    /// When no part number leads the line, the whole line becomes the description and the part
    /// number is empty. When one does, its inner spaces are removed.
    /// </summary>
    private static CcmDoorModule Present(CcmCodingUnit door, string line) =>
        PartNumber.Match(line) is not { Success: true } match
            ? new CcmDoorModule(door, true, "", line, line)
            : new CcmDoorModule(
                door,
                true,
                match.Groups["part"].Value.Replace(" ", ""),
                match.Groups["rest"].Value.Trim(),
                line);

    /// <summary>
    /// The lookarounds stop tokens inside longer words from matching, for example HL inside a
    /// longer run of letters. Tokens are case-sensitive.
    /// </summary>
    private static readonly Regex DoorToken = new(
        @"(?<![A-Za-z])(Fahr|FS|BF|HL|HR)(?![A-Za-z])",
        RegexOptions.CultureInvariant);
    private static readonly Regex NotResponding = new(
        @"antwortet\s+nicht",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex PartNumber = new(
        @"^\s*(?<part>[0-9][A-Z0-9]{2}\s?\d{3}\s?\d{3}\s?[A-Z]{0,3})\s+(?<rest>.*)$",
        RegexOptions.CultureInvariant);
}
