namespace Comfort.Core.Cluster;

/// <summary>
/// Where the settings of one cluster firmware family lie in its EEPROM. Readers and encoders name
/// logical addresses (those of the VWK 501 layout); Address turns them into physical ones.
/// </summary>
public sealed class ClusterEepromLayout
{
    /// <summary>Logical address of the forgotten-light flag (bit 0x01) that the readers name.</summary>
    private const int ForgottenLightAddress = 495;

    /// <summary>VWK 501: every logical address is its own physical address.</summary>
    public static ClusterEepromLayout Vwk501 { get; } = new("VWK501MH", false, ForgottenLightAddress);

    /// <summary>
    /// VWK 501 with the Immo2 data: the forgotten-light flag moves to 501, so 501 no longer holds the
    /// frost-warning mode and reads as unmapped.
    /// </summary>
    public static ClusterEepromLayout Vwk501Immo2 { get; } = new("VWK501MH Immo2", true, 501);

    private readonly int _forgottenLight;

    private ClusterEepromLayout(string family, bool isImmo2, int forgottenLight)
    {
        Family = family;
        IsImmo2 = isImmo2;
        _forgottenLight = forgottenLight;
    }

    /// <summary>Firmware family name shown to the operator.</summary>
    public string Family { get; }

    public bool IsImmo2 { get; }

    /// <summary>
    /// A ROM id decides the family; without one (a dump opened from a file) the platform code at
    /// 296 must be one the coding profile knows. Unknown firmware gives null. The Immo2 variant is
    /// told from the immo variant of the CHK words.
    /// </summary>
    public static ClusterEepromLayout? Detect(ClusterDumpReader dump, string? romId)
    {
        var raw = dump.Raw;
        if (string.IsNullOrWhiteSpace(romId))
        {
            if (raw.Ascii(296, 2) is not ("A4" or "B5" or "W8" or "S5" or "A+" or "SB" or "M3" or "M7")) return null;
        }
        else if (!ClusterVersionTable.IsVwk501(romId))
        {
            return null;
        }

        return ClusterDumpValues.ReadIdent(raw).ImmoVariant == 2 ? Vwk501Immo2 : Vwk501;
    }

    /// <summary>
    /// Physical address of a logical range, or null when any byte of it is unmapped. Under the
    /// ForgottenLight role only the flag's own byte is mapped.
    /// </summary>
    public int? Address(int address, int length, ClusterAddressRole role = ClusterAddressRole.Default)
    {
        if (role == ClusterAddressRole.ForgottenLight)
        {
            return address == ForgottenLightAddress && length == 1 ? _forgottenLight : null;
        }

        // A relocated flag takes its new byte away from the default addresses.
        if (_forgottenLight != ForgottenLightAddress && address <= _forgottenLight && _forgottenLight < address + length)
        {
            return null;
        }

        return address;
    }
}
