using Comfort.Core.Kw1281;

namespace Comfort.Core.Tests;

public class CodingWritePlannerTests
{
    [Fact]
    public async Task ChangedByte_IsWrittenToEveryCopy()
    {
        var original = new Dictionary<int, byte> { [0] = 0x10, [1] = 0x20 };
        var edited = new Dictionary<int, byte> { [0] = 0x10, [1] = 0x22, [9] = 0x99 };

        var plan = CodingWritePlanner.Plan("1C0", edited, original, 7);
        var written = new List<(int, byte)>();
        await CodingWritePlanner.RunAsync(plan,
            (address, value) => { written.Add((address, value)); return Task.FromResult(true); },
            (_, _) => Task.CompletedTask);

        // Only byte 1 changed; on 1C0 its copies lie at 0x1103..0x1105. Byte 9 is past the last index.
        Assert.Equal(new CodingChange(1, true, 0x20, 0x22), Assert.Single(plan.Changes));
        Assert.Equal(new[] { (0x1103, (byte)0x22), (0x1104, (byte)0x22), (0x1105, (byte)0x22) }, written);
    }

    [Fact]
    public async Task FailedWrite_StopsTheRun()
    {
        var plan = CodingWritePlanner.Plan("1J0", new Dictionary<int, byte> { [0] = 1 }, new Dictionary<int, byte>(), 5);
        var attempts = 0;

        await Assert.ThrowsAsync<Exception>(() => CodingWritePlanner.RunAsync(plan,
            (_, _) => { attempts++; return Task.FromResult(false); },
            (_, _) => Task.CompletedTask));

        Assert.Equal(3, plan.Writes.Count);
        Assert.Equal(1, attempts);
    }
}
