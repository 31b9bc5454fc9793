// EasyEccm - Standalone KW1281 comfort tool
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Comfort.Core.Kw1281;

/// <summary>
/// What a CCM's part number's revision suffix means for its factory coding.
/// </summary>
/// <remarks>
/// <para>A CCM's part number carries a revision suffix of up to two letters,
/// <c>1C0959799&lt;suffix&gt;</c> or <c>1J0959799&lt;suffix&gt;</c>. The comfort
/// coding catalogue is keyed by family and by that suffix. A suffix with no
/// recorded entry yields no revision coding.</para>
/// </remarks>
public static class CcmRevisions
{
    /// <summary>
    /// Catalogue keyed first by family, then by suffix with ordinal comparison. OwnComfortCoding
    /// upper-cases and trims the suffix before lookup, so keys must be stored upper-case.
    /// </summary>
    private static readonly IReadOnlyDictionary<CcmFamily, Dictionary<string, RevisionComfortCoding>> OwnComfortCodings =
        new Dictionary<CcmFamily, Dictionary<string, RevisionComfortCoding>>
        {
            [CcmFamily.CCM_1J0] = new(StringComparer.Ordinal)
            {
                ["J"] = new RevisionComfortCoding(CcmCodingUnits.Comfort1J0RevJ, "easyccm.desc.1j0j", IsVerified: false),
            },
        };

    /// <summary>
    /// The up to two letters after the base part number, or <see cref="string.Empty"/>
    /// when the part number carries none or is not recognized.
    /// </summary>
    public static string ParseSuffix(string? partNo)
    {
        if (string.IsNullOrWhiteSpace(partNo))
        {
            return string.Empty;
        }

        // Whitespace is stripped before matching, so "1J0 959 799 J" and "1j0959799j" both yield
        // "J".
        var compact = Regex.Replace(partNo, @"\s+", "").ToUpperInvariant();
        // Anchored at both ends: a third trailing letter or any other base number fails the match,
        // giving an empty suffix rather than a partial one.
        var m = Regex.Match(compact, @"^1[CJ]0959799(?<suffix>[A-Z]{0,2})$");
        if (!m.Success)
        {
            return string.Empty;
        }

        return m.Groups["suffix"].Value;
    }

    /// <summary>The family name with its revision; or just the family.</summary>
    public static string Describe(CcmFamily family, string? suffix)
    {
        // An empty or whitespace suffix gives the family code alone, with no trailing space.
        var name = CcmFamilies.ToCode(family);
        var letters = (suffix ?? string.Empty).Trim().ToUpperInvariant();
        return letters.Length == 0 ? name : $"{name} {letters}";
    }

    /// <summary>
    /// The comfort coding recorded for this revision, or <c>null</c> when
    /// none is recorded for it.
    /// </summary>
    public static RevisionComfortCoding? OwnComfortCoding(CcmFamily family, string? suffix)
    {
        // An empty suffix never matches an entry, even if one were recorded under "".
        var safe = (suffix ?? string.Empty).Trim().ToUpperInvariant();
        if (safe.Length == 0)
        {
            return null;
        }

        return OwnComfortCodings.TryGetValue(family, out var revisions) && revisions.TryGetValue(safe, out var coding)
            ? coding
            : null;
    }
}
