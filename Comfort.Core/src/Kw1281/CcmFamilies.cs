namespace Comfort.Core.Kw1281;

/// <summary>
/// Lookups for the CCM family types.
/// </summary>
public static class CcmFamilies
{
    /// <summary>
    /// Null, whitespace and letter case are tolerated; anything not recognised maps to Unknown.
    /// </summary>
    public static CcmFamily Parse(string? code) => (code ?? "").Trim().ToUpperInvariant() switch
    {
        "1C0" => CcmFamily.CCM_1C0,
        "1J0" => CcmFamily.CCM_1J0,
        _ => CcmFamily.Unknown
    };

    /// <summary>
    /// Unknown maps to "Unknown", which Parse does not map back to a family.
    /// </summary>
    public static string ToCode(CcmFamily family) => family switch
    {
        CcmFamily.CCM_1C0 => "1C0",
        CcmFamily.CCM_1J0 => "1J0",
        _ => "Unknown"
    };

    /// <summary>
    /// Number of coding bytes: 8 for 1C0, 6 for 1J0. Unknown defaults to 8.
    /// </summary>
    public static int CodingByteCount(CcmFamily family) => family == CcmFamily.CCM_1J0 ? 6 : 8;

    /// <summary>
    /// Highest valid byte index: 5 for 1J0, and 7 otherwise, Unknown included.
    /// </summary>
    public static int MaxByteIndex(CcmFamily family) => CodingByteCount(family) - 1;
}
