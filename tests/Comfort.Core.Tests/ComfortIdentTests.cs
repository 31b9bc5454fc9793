using Comfort.Core.Kw1281;

namespace Comfort.Core.Tests;

public class ComfortIdentTests
{
    [Fact]
    public void Ident_WithDoorLines_IsParsed()
    {
        const string stdout = """
            Connecting...
            ECU: 1C0959799C  46 Komfortgeraet HLO 0001
            Software Coding 00259, Workshop Code: 01234
            Ident: 1C0959801A  Tuersteuergeraet FS 0203
            Ident: 1C0959802A  Tuersteuergeraet BF 0203
            Ident: Tuersteuergeraet HL antwortet nicht
            """;

        var ident = ComfortIdentParser.Parse(stdout);
        var doors = CcmDoorModules.Parse(ident.IdentLines)!;

        Assert.Equal(("1C0959799C", "46", "Komfortgeraet", "HLO", "0001"),
            (ident.PartNo, ident.AddrOrType, ident.Component, ident.Variant, ident.Revision));
        Assert.Equal((CcmFamily.CCM_1C0, "00259", "01234"), (ident.Family, ident.Coding, ident.WorkshopCode));
        Assert.Equal(new[] { CcmCodingUnit.DoorFrontLeft, CcmCodingUnit.DoorFrontRight, CcmCodingUnit.DoorRearLeft },
            doors.Select(d => d.Door));
        Assert.Equal(("1C0959801A", "Tuersteuergeraet FS 0203"), (doors[0].PartNo, doors[0].Description));
        Assert.Equal(new[] { "62" }, CcmDoorModules.AbsentControllers(doors));
        // A door reported absent is not read; one the text does not list is still tried.
        Assert.False(CcmDoorModules.MayBePresent(doors, CcmCodingUnit.DoorRearLeft));
        Assert.True(CcmDoorModules.MayBePresent(doors, CcmCodingUnit.DoorRearRight));
    }

    [Fact]
    public void UnlabelledAbsentLine_TakesTheDoorOfItsPosition()
    {
        var doors = CcmDoorModules.Parse(["1J0959801A  Tuersteuergeraet FS 0203", "antwortet nicht"])!;

        Assert.Equal(new[] { (CcmCodingUnit.DoorFrontLeft, true), (CcmCodingUnit.DoorFrontRight, false) },
            doors.Select(d => (d.Door, d.Present)));
        Assert.Null(CcmDoorModules.Parse(["Komfortgeraet 0001"]));
    }
}
