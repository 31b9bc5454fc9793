using Comfort.Core.Kw1281;

namespace Comfort.Core.Tests;

public class AirbagDumpTests
{
    [Fact]
    public void CodingWorkshopAndEquipment_AreReadAndWrittenBack()
    {
        // VW51 dump: coding 16720 stored doubled (82 A0), workshop 12345 (30 39), equipment
        // 50 00 03 ×3 + F9 at 100; the zero fill around it must not be taken for a block.
        var dump = new byte[512];
        dump[332] = 0x82; dump[333] = 0xA0;
        dump[334] = 0x30; dump[335] = 0x39;
        byte[] block = [0x50, 0x00, 0x03, 0x50, 0x00, 0x03, 0x50, 0x00, 0x03, 0xF9];
        block.CopyTo(dump, 100);

        var coding = AirbagDumpHelper.ReadCodingInfo(dump)!;
        Assert.Equal((16720, 12345), (coding.CodingValue, coding.WorkshopCode));
        Assert.Equal(new AirbagEquipmentBlock(100, 0x50, 0x00, 0x03, 0xF9), AirbagDumpHelper.FindEquipmentBlock(dump));

        AirbagDumpHelper.ApplyCodingInfo(dump, 74, 1234);
        AirbagDumpHelper.ApplyEquipmentBlock(dump, 100, 0x58, 0x93, 0x0F);

        Assert.Equal(new byte[] { 0x00, 0x94, 0x04, 0xD2 }, dump[332..336]);
        coding = AirbagDumpHelper.ReadCodingInfo(dump)!;
        Assert.Equal((74, 1234), (coding.CodingValue, coding.WorkshopCode));
        Assert.Equal(new AirbagEquipmentBlock(100, 0x58, 0x93, 0x0F, 0xEE), AirbagDumpHelper.FindEquipmentBlock(dump));
    }

    [Fact]
    public void Vw61Dump_UsesItsOwnCodingOffsets()
    {
        var dump = new byte[768];
        dump[646] = 0x82; dump[647] = 0xA0;
        dump[648] = 0x30; dump[649] = 0x39;

        var coding = AirbagDumpHelper.ReadCodingInfo(dump)!;

        Assert.Equal((646, 16720, 12345), (coding.CodingOffset, coding.CodingValue, coding.WorkshopCode));
    }

    [Fact]
    public void OutOfRangeOrShortDump_IsRefused()
    {
        // 32001 would not fit doubled into the ushort word; a short dump has no coding word.
        Assert.Throws<ArgumentOutOfRangeException>(() => AirbagDumpHelper.ApplyCodingInfo(new byte[512], 32001, 0));
        Assert.Throws<ArgumentException>(() => AirbagDumpHelper.ApplyCodingInfo(new byte[300], 74, 0));
        Assert.Null(AirbagDumpHelper.ReadCodingInfo(new byte[300]));
    }

    [Fact]
    public void CodingPresets_SpellTheirIndex()
    {
        // A coding value is its index in ASCII: "0M" is 30 4D (12365), "X1" is 58 31 (22577).
        static int CodingOf(string part, string index) => AirbagDumpHelper
            .GetKnownCodingPresets(new AirbagIdentInfo(AirbagDumpKind.VW61, 768, "768", "", part, index))
            .First(p => p.Index == index && !p.IsSoftSuggestion).CodingValue;

        Assert.Equal((12365, 22577), (CodingOf("6Q0909605A", "0M"), CodingOf("6Q0909605F", "X1")));
    }
}
