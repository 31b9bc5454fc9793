using System.Globalization;

namespace Comfort.Core.Cluster;

/// <summary>
/// The additional editor fields: settings the encoders know that no other cluster window edits.
/// Addresses are mapped through the layout, so a field the layout does not hold is left out.
/// </summary>
public static class ClusterEditorFields
{
    public static IReadOnlyList<ClusterEditorField> For(ClusterEepromLayout layout, ClusterDumpReader? dump)
    {
        var fields = new List<ClusterEditorField>();

        // Byte 493 as two hex digits, e.g. "1F" (the illumination test byte).
        if (layout.Address(493, 1) is { } light)
            fields.Add(new ClusterEditorField(
                "illumination_ignition",
                "Illumination setting with ignition on",
                "Raw byte, two hex digits.",
                [(light, 1)],
                d => d.Raw.Byte(light)?.ToString("X2", CultureInfo.InvariantCulture) ?? "",
                (_, value) => byte.TryParse(value.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var b)
                    ? Blocks(ClusterSettingsEncoder.IlluminationTest(b))
                    : throw new InvalidOperationException("Enter a HEX byte: 00..FF")));

        // The service reset pattern (eight zero bytes and FF); ticking writes it, unticking writes nothing.
        var reset = Blocks(ClusterSettingsEncoder.ServiceReset())[0].Bytes;
        if (layout.Address(352, reset.Length) is { } service)
            fields.Add(new ClusterEditorField(
                "service_reset",
                "Service reset",
                "Resets the service counters.",
                [(service, reset.Length)],
                d => (d.Raw.Slice(service, reset.Length) is { } now && now.AsSpan().SequenceEqual(reset)).ToString(),
                (_, value) => value == bool.TrueString ? Blocks(ClusterSettingsEncoder.ServiceReset()) : [],
                IsBoolean: true));

        return fields;
    }

    // The layout maps these offsets to themselves (or not at all), so the encoders' blocks are written as they are.
    private static IReadOnlyList<ClusterWriteBlock> Blocks(IReadOnlyList<ClusterWriteSet> sets)
        => sets.SelectMany(s => s.Blocks).ToList();
}
