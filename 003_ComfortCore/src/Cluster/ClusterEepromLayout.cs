namespace Comfort.Core.Cluster;

/// <summary>Where the settings of one cluster firmware family lie in its EEPROM.</summary>
public sealed class ClusterEepromLayout
{
    public static ClusterEepromLayout Vwk501 { get; } = new();

    public bool IsImmo2 { get; init; }

    /// <summary>Firmware family name shown in window titles.</summary>
    public string Family { get; init; } = "";

    public static ClusterEepromLayout? Detect(ClusterDumpReader dump, string? romId) => throw new NotImplementedException();

    public int? Address(int address, int length, ClusterAddressRole role = ClusterAddressRole.Default)
        => throw new NotImplementedException();
}
