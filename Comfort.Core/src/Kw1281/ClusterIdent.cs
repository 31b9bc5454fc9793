// Immobilizer-relevant ECU identification read from a diagnostic session.
using System;
using System.Text.RegularExpressions;

namespace Comfort.Core.Kw1281;

/// <summary>
/// The immobilizer-relevant part of an ECU identification read from a
/// diagnostic session.
/// </summary>
public sealed record ClusterIdent(
    string? PartNumber,
    string? Component,
    string? Coding,
    string? WorkshopCode,
    string? Immo,
    string? Vin)
{
    /// <summary>
    /// Depends only on the part number taken from the ECU: line; the other fields may be present
    /// without it.
    /// </summary>
    public bool IsIdentified => !string.IsNullOrWhiteSpace(PartNumber);
}

/// <summary>
/// Parses ident output into a <see cref="ClusterIdent"/>: the <c>ECU:</c>
/// line, the <c>Software Coding &lt;code&gt;, Workshop Code: &lt;code&gt;</c>
/// line, immobilizer and VIN lines, with a VIN search over the whole text
/// as fallback.
/// </summary>
public static class ClusterIdentParser
{
    /// <summary>Empty/unrecognized output yields an <c>IsIdentified == false</c>
    /// record with every field null; never returns null.</summary>
    public static ClusterIdent Parse(string? output)
    {
        var text = output ?? "";
        string? partNumber = null, component = null, coding = null, workshopCode = null,
            immo = null, vin = null;

        // Each line enters at most one branch, tested in this order; a later matching line
        // overwrites the value set by an earlier one.
        foreach (var line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var current = line.Trim();

            if (current.StartsWith("ECU:", StringComparison.OrdinalIgnoreCase))
            {
                var ecu = current["ECU:".Length..].Trim();
                // "ECU: ABC123 INSTRUMENT" gives part number "ABC123" and component "INSTRUMENT";
                // with no space after the prefix the whole value becomes the part number and
                // component stays null.
                var split = ecu.IndexOf(' ');
                if (split > 0)
                {
                    partNumber = ecu[..split].Trim();
                    component = ecu[split..].Trim();
                }
                else
                {
                    partNumber = ecu;
                }
            }
            else if (current.StartsWith("Software Coding", StringComparison.OrdinalIgnoreCase))
            {
                var match = Regex.Match(current,
                    @"Software Coding\s+(\S+),\s*Workshop Code:\s*(\S+)",
                    RegexOptions.IgnoreCase);

                if (match.Success)
                {
                    coding = match.Groups[1].Value;
                    workshopCode = match.Groups[2].Value;
                }
                else
                {
                    // Fallback when no workshop code follows: coding is the text up to the first
                    // comma, or all of it, and workshopCode keeps any earlier value.
                    var index = current.IndexOf("Software Coding", StringComparison.OrdinalIgnoreCase);
                    var rest = current[(index + "Software Coding".Length)..].Trim();
                    var comma = rest.IndexOf(',');
                    coding = comma > 0 ? rest[..comma].Trim() : rest;
                }
            }
            else if (current.Contains("IMMO-IDENTNR", StringComparison.OrdinalIgnoreCase))
            {
                // This Contains test runs before the "Immo" prefix test, so such lines never reach
                // it; if the regex fails, immo keeps its earlier value.
                var match = Regex.Match(current, @"IMMO-IDENTNR:\s*(\S+)", RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    immo = match.Groups[1].Value;
                }
            }
            else if (current.StartsWith("Immo", StringComparison.OrdinalIgnoreCase)
                     || current.StartsWith("Immobilizer", StringComparison.OrdinalIgnoreCase))
            {
                var colon = current.IndexOf(':');
                // Requires at least one character after the colon, so "Immo:" alone leaves immo
                // unchanged.
                if (colon >= 0 && colon + 1 < current.Length)
                {
                    immo = current[(colon + 1)..].Trim();
                }
            }
            else if (current.StartsWith("VIN", StringComparison.OrdinalIgnoreCase))
            {
                var colon = current.IndexOf(':');
                if (colon >= 0 && colon + 1 < current.Length)
                {
                    vin = current[(colon + 1)..].Trim();
                }
            }
        }

        if (string.IsNullOrWhiteSpace(vin))
        {
            // Fallback scans the whole text for a standalone 17-character token of digits and
            // capitals other than I, O and Q; the first such token wins.
            var vinMatch = Regex.Match(text, @"\b[A-HJ-NPR-Z0-9]{17}\b");
            if (vinMatch.Success)
            {
                vin = vinMatch.Value;
            }
        }

        return new ClusterIdent(partNumber, component, coding, workshopCode, immo, vin);
    }
}
