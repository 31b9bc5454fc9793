namespace Comfort.Core.Cluster;

/// <summary>
/// Which copy of a setting an address names: the default one, or the forgotten-light flag that
/// moves with the EEPROM layout.
/// </summary>
public enum ClusterAddressRole
{
    Default,
    ForgottenLight
}

/// <summary>Bytes to write at one EEPROM offset.</summary>
public sealed record ClusterWriteBlock(int Offset, byte[] Bytes, ClusterAddressRole Role = ClusterAddressRole.Default);

/// <summary>One named change: the blocks written together, with a localisation key for its name.</summary>
public sealed record ClusterWriteSet(string Key, string Fallback, params ClusterWriteBlock[] Blocks);
