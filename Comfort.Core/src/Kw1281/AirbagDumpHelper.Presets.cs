namespace Comfort.Core.Kw1281;

/// <summary>
/// Public API for AirbagDumpHelper.
/// </summary>
public static partial class AirbagDumpHelper
{
    // Known patterns from physical dumps / notes.
    private static readonly IReadOnlyList<AirbagEquipmentPreset> _presets = new[]
    {
        new AirbagEquipmentPreset(
            Key: "single_driver",
            Name: "1 airbag",
            Description: "Driver airbag only.",
            Byte0: 0x50,
            Byte1: 0x00,
            Byte2: 0x01),
        new AirbagEquipmentPreset(
            Key: "driver_passenger",
            Name: "2 airbags",
            Description: "Driver and passenger airbags.",
            Byte0: 0x50,
            Byte1: 0x00,
            Byte2: 0x03),
        new AirbagEquipmentPreset(
            Key: "driver_passenger_side_sensors",
            Name: "2 airbags + 2 side impact sensors",
            Description: "Driver and passenger airbags with two side impact sensors.",
            Byte0: 0x50,
            Byte1: 0x13,
            Byte2: 0x0F),
        new AirbagEquipmentPreset(
            Key: "known_pattern_a",
            Name: "Known pattern A",
            Description: "Sequence from notes: 50 00 31.",
            Byte0: 0x50,
            Byte1: 0x00,
            Byte2: 0x31),
        new AirbagEquipmentPreset(
            Key: "known_pattern_b",
            Name: "Known pattern B",
            Description: "Sequence from notes: 58 93 0F.",
            Byte0: 0x58,
            Byte1: 0x93,
            Byte2: 0x0F),
    };

    /// <summary>
    /// Each entry holds a part number, an index, a coding value and a description. Lookups use the
    /// index to pick one entry. Part numbers are normalized before they are compared, so the
    /// spelling here does not need spaces.
    /// </summary>
    private static readonly IReadOnlyList<AirbagCodingPreset> _codingPresets = new[]
    {
        new AirbagCodingPreset("1J0909603", "AP", 16720, "Driver airbag only"),
        new AirbagCodingPreset("1J0909603", "AN", 16718, "Driver + passenger airbags"),
        new AirbagCodingPreset("1J0909603", "J", 74, "Driver + passenger airbags, USA"),
        new AirbagCodingPreset("1J0909608", "AS", 16723, "Driver + side airbags"),
        new AirbagCodingPreset("1J0909608", "AR", 16722, "Driver + passenger + side airbags"),
        new AirbagCodingPreset("1J0909609", "B", 66, "Driver + side airbags + electric belt tensioners"),
        new AirbagCodingPreset("1J0909609", "C", 67, "Driver + side airbags + electric belt tensioners, USA"),
        new AirbagCodingPreset("1J0909609", "A", 65, "Driver + passenger + side airbags + electric belt tensioners"),

        new AirbagCodingPreset("6Q0909601", "0B", 12354, "Driver airbag only"),
        new AirbagCodingPreset("6Q0909601", "0C", 12355, "Driver + passenger airbags"),
        new AirbagCodingPreset("6Q0909601", "12", 12594, "Driver + passenger airbags"),
        new AirbagCodingPreset("6Q0909601", "0D", 12356, "Driver + passenger airbags, USA"),
        new AirbagCodingPreset("6Q0909601", "0M", 12365, "Driver + passenger airbags, USA (Mexico 909)"),
        new AirbagCodingPreset("6Q0909601", "1F", 12614, "Driver + passenger airbags"),
        new AirbagCodingPreset("6Q0909601", "1G", 12615, "Driver + passenger airbags, USA"),
        new AirbagCodingPreset("6Q0909601", "1H", 12616, "Driver + passenger airbags, USA (Brazil 909)"),
        new AirbagCodingPreset("6Q0909601", "1J", 12618, "Driver + passenger airbags with seat belt detection"),
        new AirbagCodingPreset("6Q0909601", "1K", 12619, "Driver + passenger airbags, USA"),
        new AirbagCodingPreset("6Q0909601", "1L", 12620, "Driver + passenger airbags with seat belt detection, USA (Brazil 909)"),
        new AirbagCodingPreset("6Q0909601", "21", 12849, "Driver + passenger airbags"),
        new AirbagCodingPreset("6Q0909601", "22", 12850, "Driver + passenger airbags, USA"),
        new AirbagCodingPreset("6Q0909601", "23", 12851, "Driver + passenger airbags, USA"),
        new AirbagCodingPreset("6Q0909601", "13", 12595, "Driver + passenger airbags, USA (Brazil 909)"),

        new AirbagCodingPreset("6Q0909605A", "01", 12337, "Driver + side airbags + electric belt tensioners"),
        new AirbagCodingPreset("6Q0909605A", "2B", 12866, "Driver + passenger + side airbags + electric belt tensioners"),
        new AirbagCodingPreset("6Q0909605A", "0E", 12357, "Driver + side airbags + electric belt tensioners"),
        new AirbagCodingPreset("6Q0909605A", "2D", 12868, "Driver + side airbags + electric belt tensioners (Brazil 605A)"),
        new AirbagCodingPreset("6Q0909605A", "2E", 12869, "Driver + passenger + side airbags + electric belt tensioners"),
        new AirbagCodingPreset("6Q0909605A", "02", 12338, "Driver + passenger + side airbags + electric belt tensioners"),
        new AirbagCodingPreset("6Q0909605A", "0F", 12358, "Driver + passenger + side airbags + electric belt tensioners"),
        new AirbagCodingPreset("6Q0909605A", "0G", 12359, "Driver + passenger + side airbags + electric belt tensioners with seat belt detection"),
        new AirbagCodingPreset("6Q0909605A", "0T", 12372, "Driver + passenger + side airbags + electric belt tensioners"),
        new AirbagCodingPreset("6Q0909605A", "13", 12595, "Driver + passenger + side airbags + electric belt tensioners (Brazil 605A)"),
        new AirbagCodingPreset("6Q0909605A", "03", 12339, "Driver + passenger + side airbags + electric belt tensioners, USA"),
        new AirbagCodingPreset("6Q0909605A", "09", 12345, "Driver + passenger + side airbags + electric belt tensioners, USA (Mexico 605A)"),
        new AirbagCodingPreset("6Q0909605A", "11", 12593, "Driver + passenger + side airbags + electric belt tensioners, USA (Brazil 605A)"),
        new AirbagCodingPreset("6Q0909605A", "12", 12594, "Driver + passenger + side airbags + electric belt tensioners, USA"),
        new AirbagCodingPreset("6Q0909605A", "14", 12596, "Driver + passenger + side airbags + electric belt tensioners, USA (Brazil 605A)"),
        new AirbagCodingPreset("6Q0909605A", "21", 12849, "Driver + passenger + side airbags + electric belt tensioners, USA"),
        new AirbagCodingPreset("6Q0909605A", "22", 12850, "Driver + passenger + side airbags + electric belt tensioners (Brazil 605A)"),
        new AirbagCodingPreset("6Q0909605A", "23", 12851, "Driver + passenger + side airbags + electric belt tensioners"),
        new AirbagCodingPreset("6Q0909605A", "15", 12597, "Driver + passenger + side airbags + electric belt tensioners, USA (Mexico 605A)"),
        new AirbagCodingPreset("6Q0909605A", "UM", 21837, "Driver + passenger + side airbags + electric belt tensioners, USA (Brazil 605A) with seat belt detection"),
        new AirbagCodingPreset("6Q0909605A", "UN", 21838, "Driver + passenger + side airbags + electric belt tensioners, USA (Mexico 605A) with seat belt detection"),
        new AirbagCodingPreset("6Q0909605A", "1N", 12622, "Driver + passenger + side airbags + electric belt tensioners, USA (Mexico 605A) with seat belt detection"),
        new AirbagCodingPreset("6Q0909605A", "0M", 12365, "Driver + passenger + side airbags + electric belt tensioners, USA"),
        new AirbagCodingPreset("6Q0909605A", "1M", 12621, "Driver + passenger + side airbags + electric belt tensioners, USA (Brazil 605A) with seat belt detection"),

        new AirbagCodingPreset("6Q0909605F", "01", 12337, "Driver + side + side curtain airbags + electric belt tensioners"),
        new AirbagCodingPreset("6Q0909605F", "02", 12338, "Driver + passenger + side + side curtain airbags + electric belt tensioners"),
        new AirbagCodingPreset("6Q0909605F", "X1", 22577, "Driver + passenger + side + side curtain airbags + electric belt tensioners"),
        new AirbagCodingPreset("6Q0909605F", "X4", 22580, "Driver + passenger + side + side curtain airbags + electric belt tensioners, USA"),
        new AirbagCodingPreset("6Q0909605F", "Y3", 22835, "Driver + passenger + side + side curtain airbags + electric belt tensioners, USA with seat belt detection"),
        new AirbagCodingPreset("6Q0909605F", "Y4", 22836, "Driver + passenger + side + side curtain airbags + electric belt tensioners, USA with seat belt detection"),
        new AirbagCodingPreset("6Q0909605F", "03", 12339, "Driver + passenger + side + side curtain airbags + electric belt tensioners, USA"),
        new AirbagCodingPreset("6Q0909605F", "04", 12340, "Driver + passenger + side + side curtain airbags + electric belt tensioners, USA with seat belt detection (Mexico 605F)"),
        new AirbagCodingPreset("6Q0909605F", "05", 12341, "Driver + passenger + side + side curtain airbags + electric belt tensioners, USA (Mexico 605F)"),
        new AirbagCodingPreset("6Q0909605F", "06", 12342, "Driver + passenger + side + side curtain airbags + electric belt tensioners, USA"),
        new AirbagCodingPreset("6Q0909605F", "07", 12343, "Driver + passenger + side + side curtain airbags + electric belt tensioners, USA (Brazil 605F)"),
        new AirbagCodingPreset("6Q0909605F", "08", 12344, "Driver + passenger + side + side curtain airbags + electric belt tensioners, USA with seat belt detection (Brazil 605F)"),
        new AirbagCodingPreset("6Q0909605F", "09", 12345, "Driver + passenger + side + side curtain airbags + electric belt tensioners, USA (Mexico 605F)"),
        new AirbagCodingPreset("6Q0909605F", "0A", 12353, "Driver + passenger + side + side curtain airbags + electric belt tensioners"),
        new AirbagCodingPreset("6Q0909605F", "0B", 12354, "Driver + passenger + side + side curtain airbags + electric belt tensioners, USA (Brazil 605F)"),
        new AirbagCodingPreset("6Q0909605F", "21", 12849, "Driver + passenger + side + side curtain airbags + electric belt tensioners"),
        new AirbagCodingPreset("6Q0909608", "AT", 16724, "Driver + passenger + side curtain airbags"),

        new AirbagCodingPreset("1C0909601", "1F", 12614, "Driver + passenger airbags"),
        new AirbagCodingPreset("1C0909601", "1G", 12615, "Driver + passenger airbags (Mexico 909)"),
        new AirbagCodingPreset("1C0909601", "1H", 12616, "Driver + passenger airbags (Brazil 909)"),
        new AirbagCodingPreset("1C0909601", "1J", 12618, "Driver + passenger airbags"),
        new AirbagCodingPreset("1C0909601", "1K", 12619, "Driver + passenger airbags with seat belt detection, USA (Mexico 909)"),
        new AirbagCodingPreset("1C0909601", "1L", 12620, "Driver + passenger airbags with seat belt detection, USA (Brazil 909)"),
        new AirbagCodingPreset("1C0909601", "21", 12849, "Driver + passenger airbags"),
        new AirbagCodingPreset("1C0909601", "22", 12850, "Driver + passenger airbags (Brazil 909)"),
        new AirbagCodingPreset("1C0909601", "23", 12851, "Driver + passenger airbags"),

        new AirbagCodingPreset("1C0909605A", "12", 12594, "Driver + passenger + side airbags + electric belt tensioners"),
        new AirbagCodingPreset("1C0909605A", "14", 12596, "Driver + passenger + side airbags + electric belt tensioners (Brazil 605A)"),
        new AirbagCodingPreset("1C0909605A", "15", 12597, "Driver + passenger + side airbags + electric belt tensioners (Mexico 605A)"),
        new AirbagCodingPreset("1C0909605A", "1M", 12621, "Driver + passenger + side airbags + electric belt tensioners, USA (Brazil 605A) with seat belt detection"),
        new AirbagCodingPreset("1C0909605A", "1N", 12622, "Driver + passenger + side airbags + electric belt tensioners, USA (Mexico 605A) with seat belt detection"),
        new AirbagCodingPreset("1C0909605A", "0G", 12359, "Driver + passenger + side airbags + electric belt tensioners with seat belt detection"),
        new AirbagCodingPreset("1C0909605A", "21", 12849, "Driver + passenger + side airbags + electric belt tensioners"),
        new AirbagCodingPreset("1C0909605A", "22", 12850, "Driver + passenger + side airbags + electric belt tensioners (Brazil 605A)"),
        new AirbagCodingPreset("1C0909605A", "23", 12851, "Driver + passenger + side airbags + electric belt tensioners (Mexico 605A)"),
        new AirbagCodingPreset("1C0909605A", "2B", 12866, "Driver + passenger + side airbags + electric belt tensioners"),
        new AirbagCodingPreset("1C0909605A", "2D", 12868, "Driver + passenger + side airbags + electric belt tensioners (Brazil 605A)"),
        new AirbagCodingPreset("1C0909605A", "2E", 12869, "Driver + passenger + side airbags + electric belt tensioners (Mexico 605A)"),

        new AirbagCodingPreset("1C0909605F", "0A", 12353, "Driver + passenger + side + side curtain airbags + electric belt tensioners"),
        new AirbagCodingPreset("1C0909605F", "0B", 12354, "Driver + passenger + side + side curtain airbags + electric belt tensioners (Brazil 605F)"),
        new AirbagCodingPreset("1C0909605F", "03", 12339, "Driver + passenger + side + side curtain airbags + electric belt tensioners with seat belt detection"),
        new AirbagCodingPreset("1C0909605F", "04", 12340, "Driver + passenger + side + side curtain airbags + electric belt tensioners with seat belt detection (Mexico 605F)"),
        new AirbagCodingPreset("1C0909605F", "05", 12341, "Driver + passenger + side + side curtain airbags + electric belt tensioners (Mexico 605F)"),
        new AirbagCodingPreset("1C0909605F", "06", 12342, "Driver + passenger + side + side curtain airbags + electric belt tensioners"),
        new AirbagCodingPreset("1C0909605F", "07", 12343, "Driver + passenger + side + side curtain airbags + electric belt tensioners (Brazil 605F)"),
        new AirbagCodingPreset("1C0909605F", "08", 12344, "Driver + passenger + side + side curtain airbags + electric belt tensioners with seat belt detection (Brazil 605F)"),
        new AirbagCodingPreset("1C0909605F", "09", 12345, "Driver + passenger + side + side curtain airbags + electric belt tensioners (Mexico 605F)"),
    };
}
