using Comfort.Core.Patches;

namespace Comfort.Core.Tests;

public class ClusterPatchHeaderTests
{
    // Header: checksum 0x74, data length 6 with "always install", code length 2, ROM match 1A/05;
    // then 2 code bytes and one replacement (0x012345 := 0x7F) plus the 2-byte trailer.
    private static byte[] Patch() =>
        [0x74, 0x86, 0x02, 0x00, 0x1A, 0x05, 0xAA, 0xBB, 0x01, 0x23, 0x45, 0x7F, 0x00, 0x00];

    private static readonly byte[] Rom = [0, 0, 0, 0, 0, 0, 0, 0, 0x1A, 0x05];

    [Fact]
    public void PatchHeader_IsReadAndChecked()
    {
        var result = ClusterPatchHeaderReader.Validate(Patch(), Rom);

        Assert.True(result.IsValid);
        Assert.Equal(new ClusterPatchHeader(0x74, 6, true, 2, 0x1A, 0x05), result.Header);
        Assert.Equal(new[] { (0x012345, (byte)0x7F) }, ClusterPatchHeaderReader.Replacements(Patch()));
    }

    [Fact]
    public void DamagedPatch_ReportsItsProblem()
    {
        var badSum = Patch();
        badSum[0] = 0x75;
        var otherRom = (byte[])Rom.Clone();
        otherRom[9] = 0x06;

        Assert.Equal(["cluster.patch.invalid.checksum"], ClusterPatchHeaderReader.Validate(badSum).Problems);
        Assert.Equal(["cluster.patch.invalid.truncated"], ClusterPatchHeaderReader.Validate(Patch()[..13]).Problems);
        Assert.Equal(["cluster.patch.invalid.rom_mismatch"], ClusterPatchHeaderReader.Validate(Patch(), otherRom).Problems);
        Assert.Equal(["cluster.patch.invalid.too_short"], ClusterPatchHeaderReader.Validate(Patch()[..5]).Problems);
    }
}
