using System.Globalization;

namespace Comfort.Core.Cluster;

/// <summary>
/// "Software Coding" — the numeric status displayed on the KOMBI. The last three digits are
/// what the user changes; the first two digits depend on enabled options.
/// </summary>
public readonly record struct ClusterSoftwareCoding(
    byte ExtraOptions,      // first two digits, 00..99
    byte CountryVariant,    // hundreds place
    byte ServiceInterval,   // tens place
    byte ImpulseSelector)   // ones place
{
    /// <summary>
    /// With three fixed trailing digits, this caps ExtraOptions at 32 for a valid coding. For
    /// example, 32767 passes and 32768 fails.
    /// </summary>
    public const int MaxValue = 32767;

    /// <summary>Accepts exactly five ASCII digits.</summary>
    public static bool TryParse(string? text, out ClusterSoftwareCoding coding)
    {
        coding = default;
        string s = (text ?? "").Trim();
        // Surrounding whitespace is trimmed first. Null counts as empty and fails the length
        // check, as does any inner space or sign.
        if (s.Length != 5 || s.Any(c => c is < '0' or > '9')) return false;

        coding = new(
            byte.Parse(s[..2], CultureInfo.InvariantCulture),
            (byte)(s[2] - '0'),
            (byte)(s[3] - '0'),
            (byte)(s[4] - '0'));
        return true;
    }

    public bool IsValid =>
        ExtraOptions <= 99
        && CountryVariant <= 9
        && ServiceInterval <= 9
        && ImpulseSelector <= 9
        && Value <= MaxValue;

    /// <summary>
    /// Digit-wise value. For example, "12345" gives 12*1000 + 3*100 + 4*10 + 5 = 12345.
    /// </summary>
    public int Value => ExtraOptions * 1000 + CountryVariant * 100 + ServiceInterval * 10 + ImpulseSelector;

    /// <summary>
    /// ExtraOptions is zero-padded to two digits. For example, 5 with 0, 1, 2 prints as "05012".
    /// </summary>
    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"{ExtraOptions:D2}{CountryVariant}{ServiceInterval}{ImpulseSelector}");
}
