using System.Text;
using System.Text.RegularExpressions;

namespace Comfort.Core.Cluster;

/// <summary>Encode/decode pairs of the cluster EEPROM values.</summary>
public static class ClusterEepromMap
{
    /// <summary>
    /// A part number: three characters starting with a digit, two groups of three digits and up
    /// to three index letters, each group optionally set off by a space (1J0 920 826 C).
    /// </summary>
    private const string PartNumberPattern = @"[0-9][A-Z0-9]{2} ?\d{3} ?\d{3} ?[A-Z]{0,3}";

    private static readonly Regex PartNumberExact = new($"^{PartNumberPattern}$", RegexOptions.CultureInvariant);

    // The lookarounds keep the scan from starting or ending inside a longer run of letters or digits.
    private static readonly Regex PartNumberInText = new(
        $"(?<![A-Z0-9]){PartNumberPattern}(?![A-Z0-9])", RegexOptions.CultureInvariant);

    /// <summary>A volume byte as a percentage of its full scale: 255 is 100 %, 0 is 0 %.</summary>
    public static double RawToPercent(byte raw) => raw * 100.0 / 255;

    /// <summary>Inverse of RawToPercent, rounded and clamped to the byte: 50 % gives 128.</summary>
    public static byte PercentToRaw(double percent) => (byte)Math.Clamp((int)Math.Round(percent * 255 / 100), 0, 0xff);

    /// <summary>
    /// Frost-warning temperature from the little-endian word at 512/513, stored like the coolant
    /// values at 8 counts per °C. Only 0-9 °C is a valid setting; anything else (a blank 0xFFFF
    /// too) gives null.
    /// </summary>
    public static int? DecodeFrostWarningTemp(byte low, byte high)
    {
        var tempC = (low | (high << 8)) / 8;
        return tempC is >= 0 and <= 9 ? tempC : null;
    }

    /// <summary>Inverse of DecodeFrostWarningTemp: 4 °C gives 32 = 0x20, 0x00.</summary>
    public static byte[] EncodeFrostWarningTemp(int tempC)
    {
        var raw = tempC * 8;
        return [(byte)(raw & 0xff), (byte)((raw >> 8) & 0xff)];
    }

    /// <summary>MDA brightness: the byte at 928 holds percent / 10, so raw 7 is 70 %.</summary>
    public static int DecodeMdaBrightnessPercent(byte raw) => raw * 10;

    /// <summary>Inverse of DecodeMdaBrightnessPercent; 75 % is cut to 7, 0-100 % fits 0-10.</summary>
    public static byte EncodeMdaBrightnessPercent(int percent) => (byte)(Math.Clamp(percent, 0, 100) / 10);

    /// <summary>Illumination brightness, 0-15: the low nibble of its byte.</summary>
    public static int DecodeBrightness(byte raw) => raw & 0x0F;

    /// <summary>
    /// The target level goes into the low nibble and the high nibble keeps the current byte's bits:
    /// target 9 on 0xA3 gives 0xA9.
    /// </summary>
    public static byte EncodeBrightness(int target, byte currentRaw) =>
        (byte)((currentRaw & 0xF0) | Math.Clamp(target, 0, 15));

    public static bool LooksLikePartNumber(string text) => PartNumberExact.IsMatch(text.Trim());

    /// <summary>
    /// First part number found anywhere in the dump's bytes read as ASCII, or null. Bytes that are
    /// not printable ASCII break the text, so no match spans them.
    /// </summary>
    public static string? FindPartNumberFallback(byte[] bytes)
    {
        var text = new StringBuilder(bytes.Length);
        foreach (var b in bytes)
        {
            text.Append(b is >= 0x20 and < 0x7F ? (char)b : '\n');
        }

        var match = PartNumberInText.Match(text.ToString());
        return match.Success ? match.Value.Trim() : null;
    }
}

/// <summary>Display equipment of a cluster, from the display-type byte at 926.</summary>
public static class ClusterCapabilities
{
    /// <summary>
    /// A display (MFA) is fitted unless 926 reads 0xFF; an unreadable byte counts as none.
    /// </summary>
    public static bool HasMfa(ClusterDumpReader dump) => dump.Byte(926) is { } b && b != 0xFF;

    /// <summary>
    /// Full FIS clusters keep 0x3_ at 926 (the MFD writer sets 0x31/0x33 there), the smaller
    /// displays 0x2_.
    /// </summary>
    public static bool HasFullFis(ClusterDumpReader dump) => dump.Byte(926) is { } b && (b & 0xF0) == 0x30;
}

/// <summary>Per-ROM facts of the cluster firmware versions.</summary>
public static class ClusterVersionTable
{
    /// <summary>ROM ids of the VWK501MH firmware, as the patch catalog names them.</summary>
    private static readonly string[] Vwk501RomIds = ["92A3", "00A4", "10A4"];

    /// <summary>Physical address of the FIS vehicle-icon byte: 503 on the VWK 501 ROMs, else null.</summary>
    public static int? VehicleIconOffset(string? romId) => IsVwk501(romId) ? 503 : null;

    /// <summary>ROM ids compare trimmed and without regard to case, as the patch header check does.</summary>
    internal static bool IsVwk501(string? romId) =>
        romId is not null && Vwk501RomIds.Contains(romId.Trim(), StringComparer.OrdinalIgnoreCase);
}

/// <summary>Keeps the cached EEPROM images in step with staged writes.</summary>
public static class ClusterEepromWriter
{
    /// <summary>
    /// Copies the written bytes into a cached buffer that starts at bufferStart; bytes that fall
    /// outside the buffer are skipped, and a missing buffer is left alone.
    /// </summary>
    public static void ApplyToCachedBuffer(byte[]? buffer, int bufferStart, int writeStart, byte[] newBytes)
    {
        if (buffer == null) return;
        for (var i = 0; i < newBytes.Length; i++)
        {
            var offset = writeStart + i - bufferStart;
            if (offset >= 0 && offset < buffer.Length)
            {
                buffer[offset] = newBytes[i];
            }
        }
    }
}
