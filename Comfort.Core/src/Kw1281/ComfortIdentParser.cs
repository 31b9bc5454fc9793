/*
 * Parses session text by regex into a ComfortIdent. The text is stdout followed by stderr. Only
 * the first "ECU:" line is split into part number, address, component, variant and revision. The
 * coding, the workshop code and every non-blank "Ident:" line are matched separately, and the
 * family comes from the part number's prefix.
 */
using System.Text.RegularExpressions;

namespace Comfort.Core.Kw1281;

/// <summary>
/// Pure parser for the session's ident output (startup log or ReadIdent). Family detection uses the leading three characters of the part number.
/// </summary>
public static class ComfortIdentParser
{
    public static ComfortIdent Parse(string stdout, string? stderr = null)
    {
        var combined = stdout + "\n" + (stderr ?? "");

        string partNo = "", addr = "", comp = "", variant = "", rev = "", rawIdent = "";
        // Fields not found stay empty strings rather than null.
        var idMatch = MatchGroup(combined, @"(?m)^\s*ECU:\s*(.+?)\s*$");
        if (!string.IsNullOrWhiteSpace(idMatch))
        {
            rawIdent = idMatch.Trim();
            // Runs of two or more whitespace characters collapse to one space before the split.
            // For example, "AAA111222 01 Body unit X1 0002" gives part AAA111222, address 01,
            // component "Body unit", variant X1 and revision 0002.
            string joined = Regex.Replace(rawIdent, @"\s{2,}", " ");
            var hdr = Regex.Match(joined, @"^(?<part>\S+)\s+(?<addr>\S+)\s+(?<rest>.+)$");
            if (hdr.Success)
            {
                partNo = hdr.Groups["part"].Value.Trim();
                addr = hdr.Groups["addr"].Value.Trim();
                string rest = hdr.Groups["rest"].Value.Trim();
                // The component is matched lazily, so the last two tokens become the variant and
                // revision only when they fit 2–4 alphanumerics and 3–4 digits. Otherwise the
                // whole remainder becomes the component.
                var tail = Regex.Match(rest, @"^(?<comp>.+?)\s+(?<variant>[A-Za-z0-9]{2,4})\s+(?<rev>\d{3,4})$");
                if (tail.Success)
                {
                    comp = tail.Groups["comp"].Value.Trim();
                    variant = tail.Groups["variant"].Value.Trim();
                    rev = tail.Groups["rev"].Value.Trim();
                }
                else
                {
                    comp = rest;
                }
            }
            else
            {
                comp = joined;
            }
        }

        // Takes only the digits between "Software Coding" and the next comma.
        string coding = MatchGroup(combined, @"(?m)^\s*Software\s+Coding\s+(\d+)\s*,");
        string ws = MatchGroup(combined, @"(?m)Workshop\s+Code:\s*(\d+)\s*$");
        var lines = Regex.Matches(combined, @"(?m)^\s*Ident:\s*(.+?)\s*$")
            .Select(m => m.Groups[1].Value.Trim())
            .Where(l => !string.IsNullOrWhiteSpace(l))
            .ToList();

        var family = DetectFamily(partNo);
        return new ComfortIdent(partNo, addr, comp, variant, rev, rawIdent, coding, ws, lines, family);
    }

    /// <summary>
    /// The match is case-insensitive after trimming, and any other prefix, or null, gives Unknown.
    /// </summary>
    public static CcmFamily DetectFamily(string? partNo)
    {
        var p = (partNo ?? "").Trim().ToUpperInvariant();
        if (p.StartsWith("1C0", StringComparison.Ordinal)) return CcmFamily.CCM_1C0;
        if (p.StartsWith("1J0", StringComparison.Ordinal)) return CcmFamily.CCM_1J0;
        return CcmFamily.Unknown;
    }

    /// <summary>123456789 -> 123 456 789 (display only)</summary>
    public static string PrettyPartNo(string? raw)
    {
        string p = (raw ?? "").Trim();
        // Only a 9-character value is grouped as 3+3+3; anything else is returned trimmed.
        if (p.Length != 9) return p;
        return $"{p[..3]} {p.Substring(3, 3)} {p.Substring(6, 3)}";
    }

    private static string MatchGroup(string text, string pattern)
    {
        var m = Regex.Match(text, pattern);
        return m.Success ? m.Groups[1].Value.Trim() : "";
    }
}
