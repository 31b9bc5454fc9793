/*
 * Holds one named three-byte airbag equipment setting and shows those bytes as spaced hex.
 */
namespace Comfort.Core.Kw1281;

public sealed record AirbagEquipmentPreset(
    string Key,
    string Name,
    string Description,
    byte Byte0,
    byte Byte1,
    byte Byte2)
{
    /// <summary>
    /// Each byte is two uppercase hex digits, so bytes 10, 255 and 0 give "0A FF 00".
    /// </summary>
    public string HexTriplet => $"{Byte0:X2} {Byte1:X2} {Byte2:X2}";

    public override string ToString() => Name;
}
