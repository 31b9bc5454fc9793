using Comfort.Core.Kw1281;

namespace Comfort.Core.Tests;

public class CodingWritePlannerTests
{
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
