namespace Comfort.Core.Kw1281;

/// <summary>
/// Public API for AirbagDumpHelper.
/// </summary>
public static partial class AirbagDumpHelper
{
    /// <summary>
    /// These part numbers are written with the index joined on. Each prefix must stay exactly 9
    /// characters so the remainder is taken as the index.
    /// </summary>
    private static readonly string[] LegacyIndexedPartPrefixes =
    {
        "1J0909603",
        "1J0909608",
        "1J0909609",
        "6Q0909608",
    };

}
