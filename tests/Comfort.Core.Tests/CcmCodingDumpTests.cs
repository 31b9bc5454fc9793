using Comfort.Core.Kw1281;

namespace Comfort.Core.Tests;

public class CcmCodingDumpTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own directory, which Dispose removes with its contents.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("ccm-coding-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string Write(string name, byte[] raw)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, raw);
        return path;
    }

    // 1C0: three copies side by side (byte i at 3i..3i+2); 1J0: three 6-byte copies one after another.
    private static byte[] Dump1C0(params byte[] values) => values.SelectMany(v => new[] { v, v, v }).ToArray();

    private static byte[] Dump1J0(params byte[] values) => [.. values, .. values, .. values];

    [Fact]
    public void CodingDump_OfEachFamily_Loads()
    {
        // Eight 1C0 values make a 24-byte file, and six 1J0 values make an 18-byte file.
        var c = CcmCodingDumpHelper.LoadFromFile(Write("a.bin", Dump1C0(0x10, 0x11, 0x12, 0x13, 0x14, 0x15, 0x16, 0x17)), "1C0", false);
        var j = CcmCodingDumpHelper.LoadFromFile(Write("b.bin", Dump1J0(0x20, 0x21, 0x22, 0x23, 0x24, 0x25)), "1J0", false);

        Assert.Equal("1C0", c.Family);
        Assert.Equal(Enumerable.Range(0, 8).Select(i => (byte)(0x10 + i)), Enumerable.Range(0, 8).Select(i => c.Bytes[i]));
        Assert.Equal("1J0", j.Family);
        Assert.Equal(Enumerable.Range(0, 6).Select(i => (byte)(0x20 + i)), Enumerable.Range(0, 6).Select(i => j.Bytes[i]));
        Assert.Empty(c.Mismatches);
        Assert.Empty(j.Mismatches);
    }

    [Fact]
    public void LegacyShort1C0_LacksByte7_AndWrongSizeIsRefused()
    {
        // Seven values give a 21-byte file, which loads as a legacy dump with bytes 0 to 6 and
        // exactly one warning.
        var legacy = CcmCodingDumpHelper.LoadFromFile(Write("l.bin", Dump1C0(1, 2, 3, 4, 5, 6, 7)), "1C0", false);

        Assert.Equal(7, legacy.Bytes.Count);
        Assert.False(legacy.Bytes.ContainsKey(7));
        Assert.Single(legacy.Warnings);
        // The coding windows load strictly: a 1J0-sized file is no 1C0 coding dump.
        Assert.Throws<InvalidOperationException>(() =>
            CcmCodingDumpHelper.LoadFromFile(Write("j.bin", Dump1J0(1, 2, 3, 4, 5, 6)), "1C0", false));
    }

    [Fact]
    public void DifferingCopies_VoteAndBlockTheWriteWithoutMajority()
    {
        var raw = Dump1C0(1, 2, 3, 4, 5, 6, 7, 8);
        raw[3 * 2 + 1] = 0x33;                        // byte 2: 03 33 03 -> majority 03
        raw[3 * 5 + 1] = 0x55; raw[3 * 5 + 2] = 0x66; // byte 5: 06 55 66 -> no majority

        var dump = CcmCodingDumpHelper.LoadFromFile(Write("m.bin", raw), "1C0", false);
        // Only byte 0 is to be written, yet the plan is blocked, because a mismatch without a
        // majority anywhere in the dump stops every write.
        var plan = CodingWritePlanner.Plan("1C0", new Dictionary<int, byte> { [0] = 9 }, dump.Bytes, 7, dump.Mismatches);

        Assert.Equal(3, dump.Bytes[2]);
        // Byte 2 is still reported even though its majority value was used; only byte 5 blocks.
        Assert.Equal(new[] { (2, true), (5, false) }, dump.Mismatches.Select(m => (m.ByteIndex, m.HasMajority)));
        Assert.True(plan.IsBlocked);
        Assert.Equal(5, Assert.Single(plan.Blockers).ByteIndex);
        Assert.Empty(plan.Writes);
    }
}
