using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Comfort.Core.Cluster;

public sealed record ClusterImpulseOption(byte Selector, int? Impulses, string Description);

public static class ClusterCodingProfile
{
    public static string Platform(ClusterDumpReader dump)
    {
        // The platform code is the trimmed two ASCII bytes at 296, read through any layout; the
        // null-forgiving operator hides that a short dump or blank field yields null.
        return dump.Ascii(296, 2)!;
    }

    public static bool AllowsGermany(ClusterDumpReader? dump)
    {
        // A null dump never allows it; only the four listed platforms do.
        return dump is { } d && Platform(d) is "B5" or "W8" or "A+" or "SB";
    }

    public static byte ExtraOptionsMask(ClusterDumpReader? dump)
    {
        // With no dump or no layout the default mask 0x17 is returned, the same as a full FIS
        // cluster.
        if (dump is not { Layout: not null } d) return 0x17;

        var platform = Platform(d);
        // These two platforms get every bit of the five-bit mask, including 0x08.
        if (platform is "A+" or "SB") return 0x1F;
        // Without full FIS, bit 0x10 is dropped from the default, leaving 0x07.
        if (!ClusterCapabilities.HasFullFis(d)) return 0x07;
        return 0x17;
    }

    /// <summary>
    /// Selectors are per platform, so the same byte means different impulse counts on different
    /// platforms.
    /// </summary>
    public static IReadOnlyList<ClusterImpulseOption> Impulses(ClusterDumpReader dump)
    {
        return Platform(dump) switch
        {
            "B5" or "W8" => new[]
            {
                new ClusterImpulseOption(0x01, 23400, "CAN (23400)"),
                new ClusterImpulseOption(0x03, 4134, "6 цилиндров, бронированный (4134)"),
                new ClusterImpulseOption(0x05, 4182, "Все двигатели (4182)"),
                new ClusterImpulseOption(0x06, 4128, "W8 (4128)"),
            },

            "S5" => new[]
            {
                new ClusterImpulseOption(0x02, 3538, "1.6 / 1.8 / 2.3 / 1.9 TDI (3538)"),
                new ClusterImpulseOption(0x04, 3650, "1.8T / 1.9 TDI / V6 (3650)"),
                new ClusterImpulseOption(0x06, 4146, "1.6 / 1.9 SDI (4146)"),
                new ClusterImpulseOption(0x07, 4358, "1.4 (4358)"),
            },

            "A+" => new[]
            {
                new ClusterImpulseOption(0x01, 4297, "1.4 55 kW (4297)"),
                new ClusterImpulseOption(0x02, 3480, "1.4 / 1.6 / 1.8T / 2.0 / TDI (3480)"),
                new ClusterImpulseOption(0x03, 4078, "1.6 МКПП / SDI (4078)"),
                new ClusterImpulseOption(0x04, 3599, "1.9 TDI PD (3599)"),
            },

            "SB" => new[] { new ClusterImpulseOption(0x05, 4090, "Штатное значение (4090)") },

            "M3" or "M7" => new[]
            {
                new ClusterImpulseOption(0x01, null, "МКПП / 5-ступенчатая АКПП"),
                new ClusterImpulseOption(0x03, null, "4-ступенчатая АКПП"),
            },

            "A4" => Golf,
            _ => dump.Layout is null ? Golf : Array.Empty<ClusterImpulseOption>(),
        };
    }

    public static IReadOnlyList<ClusterImpulseOption> Golf { get; } =
    [
        new(0x00, 3612, "CAN (3612)"),
        new(0x01, 4358, "1.4 AHW/AKQ, МКПП (4358)"),
        new(0x02, 3528, "Другие двигатели / АКПП (3528)"),
        new(0x03, 4146, "1.6 / 1.9 SDI, МКПП (4146)"),
        new(0x04, 3648, "Другие (3648)"),
    ];
}

public static class ClusterCommandOutput
{
    private static readonly Regex SkcRegex = new(@"SKC:\s*([0-9]{4,5})", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex EepromValueRegex = new(@"Address\s+(\d+)[^:]*:\s*Value\s+(\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static bool TryParseAddress(string? text, out int address)
    {
        address = 0;
        // The address must fit in 16 bits, 0 to 65535; blank or null text fails with address 0.
        return int.TryParse((text ?? "").Trim(), out address) && address is >= 0 and <= 0xffff;
    }

    public static bool TryParseByteValue(string? text, out int value)
    {
        value = 0;
        // Accepted values are a single byte, 0 to 255.
        return int.TryParse((text ?? "").Trim(), out value) && value is >= 0 and <= 0xff;
    }

    public static string FormatAddress(int address)
    {
        // Pads to five digits, so 300 becomes 00300 and 65535 stays as is.
        return address.ToString("D5", CultureInfo.InvariantCulture);
    }

    public static string? FindSkc(string? output)
    {
        // Only the first match counts, and it must have four or five digits.
        var m = SkcRegex.Match(output ?? "");
        return m.Success ? m.Groups[1].Value : null;
    }

    public static (string Address, string Value)? FindEepromValue(string? output)
    {
        // Both parts come back as the matched decimal text, not parsed numbers.
        var m = EepromValueRegex.Match(output ?? "");
        if (!m.Success) return null;
        return (m.Groups[1].Value, m.Groups[2].Value);
    }

    public static bool IsWriteFailure(string? output)
    {
        return (output ?? "").Contains("WriteEeprom failed", StringComparison.OrdinalIgnoreCase);
    }
}
