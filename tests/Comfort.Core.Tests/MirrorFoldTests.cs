using Comfort.Core.Kw1281;
using Comfort.Core.Profiles;

namespace Comfort.Core.Tests;

public class MirrorFoldTests
{
    /// <summary>
    /// Ignores the key, so the texts asserted below are the English fallbacks.
    /// </summary>
    private static string L(string key, string fallback) => fallback;

    /// <summary>Reads each profile's span out of a whole CCM dump, as the comfort window reads it.</summary>
    private static (MirrorFoldStatus Driver, MirrorFoldStatus Passenger) Check(string family, byte[] dump)
    {
        // GetProfiles gives the driver first and the passenger second; the tuple below relies on
        // that order.
        var statuses = MirrorFoldHelper.GetProfiles(family).Select(p =>
        {
            var (start, length) = MirrorFoldHelper.GetReadSpan(p);
            // The slice starts at start, so Evaluate is given that offset to place each address in
            // it.
            return MirrorFoldHelper.Evaluate(p, start, dump[start..(start + length)]);
        }).ToList();
        return (statuses[0], statuses[1]);
    }

    [Fact]
    public void Ccm1C0_InactiveAndPartialDoors_SaveOriginalsAndPlanBothWays()
    {
        var dump = new byte[ProfileDumpScanner.RequiredLength("1C0")];
        dump[0x3056] = 0x01; // one of the passenger's three copies already at the target

        var (driver, passenger) = Check("1C0", dump);

        Assert.False(driver.IsActive || driver.IsPartial);
        Assert.True(passenger.IsPartial);
        // Addresses print in decimal: 0x2029 is 8233, 0x2056 is 8278 and 0x2083 is 8323.
        Assert.Equal("Not activated. 8233=0x00, 8278=0x00, 8323=0x00", MirrorFoldPlanner.FormatStatus(driver, null, false, L));
        // A partial passenger door does not count as activated.
        Assert.False(MirrorFoldPlanner.EvaluateActivated(driver, passenger));

        var activation = MirrorFoldPlanner.PlanActivation("1C0");
        Assert.Equal([0x2029, 0x2056, 0x2083, 0x3029, 0x3056, 0x3083], activation.Writes.Select(w => w.Address));
        Assert.All(activation.Writes, w => Assert.Equal(0x01, w.Value));

        var profile = new CarProfile { MirrorFoldOriginal = MirrorFoldPlanner.CollectOriginalValues(driver, passenger) };
        // Undo restores all six saved originals, including the 0x01 that was already there.
        var undo = MirrorFoldPlanner.PlanDeactivation(profile, "1C0", isLicensed: true);
        Assert.True(undo.CanRun);
        Assert.Equal(6, undo.Writes.Count);
        Assert.Contains(new MirrorFoldWrite(0x3056, 0x01), undo.Writes);
    }

    [Fact]
    public void Ccm1J0_ActiveDump_ScansActivatedAndPlansOneWritePerDoor()
    {
        var dump = new byte[ProfileDumpScanner.RequiredLength("1J0")];
        // 1J0 has one address per door: 0x21B5 is 8629 and 0x31B5 is 12725.
        dump[0x21B5] = 0x01;
        dump[0x31B5] = 0x01;

        var (driver, passenger) = Check("1J0", dump);
        // No refused ranges, so every byte of the dump counts as read.
        var scan = ProfileDumpScanner.Scan(dump, [], "1J0");

        Assert.True(driver.IsActive && passenger.IsActive);
        Assert.True(scan.MirrorFoldActivated);
        Assert.Equal(new Dictionary<string, int> { ["8629"] = 1, ["12725"] = 1 }, scan.MirrorFoldOriginal);
        Assert.Equal([new MirrorFoldWrite(0x21B5, 0x01), new MirrorFoldWrite(0x31B5, 0x01)],
            MirrorFoldPlanner.PlanActivation("1J0").Writes);
        // Lower case with a trailing space still matches the 1J0 family.
        Assert.Equal([0x21B5, 0x31B5], MirrorFoldHelper.GetKnownAddresses("1j0 "));
    }

    [Fact]
    public void Evaluate_ShortRead_LeavesTheMissingAddressesUnreadAndNotActive()
    {
        var profile = MirrorFoldHelper.GetProfiles("1C0")[0];
        var (start, _) = MirrorFoldHelper.GetReadSpan(profile);

        // 50 bytes reach 8233 and 8278 but not 8323; the unread address shows as — and is left out
        // of Values.
        var status = MirrorFoldHelper.Evaluate(profile, start, Enumerable.Repeat((byte)0x01, 50).ToArray());

        Assert.False(status.IsActive);
        Assert.True(status.IsPartial);
        Assert.Equal("8233=0x01, 8278=0x01, 8323=—", status.ValuesSummary);
        Assert.Equal(2, status.Values.Count);
    }

    [Fact]
    public void UnknownFamily_IsRefusedUnlessCompatibilityIsIgnored()
    {
        Assert.False(MirrorFoldHelper.IsSupportedFamily("Unknown"));
        Assert.Equal(MirrorFoldRefusal.FamilyUnsupported, MirrorFoldPlanner.PlanActivation("Unknown").Refusal);
        Assert.Empty(MirrorFoldHelper.GetKnownAddresses("Unknown"));
        // With compatibility ignored, an unknown family gets the 1C0 writes.
        Assert.Equal(MirrorFoldPlanner.PlanActivation("1C0").Writes,
            MirrorFoldPlanner.PlanActivation("Unknown", ignoreCompatibility: true).Writes);
    }
}
