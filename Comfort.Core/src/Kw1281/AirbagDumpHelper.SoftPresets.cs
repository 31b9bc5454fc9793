/*
 * Maps a part number, and an index when one is given, to another part number whose coding presets
 * are offered as soft suggestions.
 */
namespace Comfort.Core.Kw1281;

/// <summary>
/// Public API for AirbagDumpHelper.
/// </summary>
public static partial class AirbagDumpHelper
{
    private static readonly IReadOnlyList<(string PartNumber, string? Index, string FallbackPartNumber)> SoftPresetMappings =
    new (string, string?, string)[]
    {
        ("1C0909605F", "02", "6Q0909605F"),
    };
}
