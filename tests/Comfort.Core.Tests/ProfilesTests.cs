using BitFab.KW1281Test.Ccm;
using Comfort.Core.Kw1281;
using Comfort.Core.Patches;
using Comfort.Core.Profiles;

namespace Comfort.Core.Tests;

public class ProfilesTests : IDisposable
{
    /// <summary>
    /// ProfilesDir is static, so each test points it at its own temp folder and puts it back
    /// afterwards.
    /// </summary>
    private readonly string _savedDir = ProfilesStore.ProfilesDir;

    public ProfilesTests() => ProfilesStore.ProfilesDir = Directory.CreateTempSubdirectory("profiles-").FullName;

    public void Dispose()
    {
        // Delete first: once the path is restored, this call would remove the real profiles
        // folder.
        Directory.Delete(ProfilesStore.ProfilesDir, true);
        ProfilesStore.ProfilesDir = _savedDir;
    }

    /// <summary>
    /// Only the mirror-patch fields vary between calls; the rest are fixed.
    /// </summary>
    private static ProfileDumpScan Scan(bool? mirrorPatchApplied, Dictionary<string, int> mirrorPatchOriginal) => new(
        MirrorFoldOriginal: new() { ["100"] = 0x01 },
        MirrorFoldActivated: false,
        SafeOriginal: new() { ["200"] = 0x02 },
        SafeOffApplied: false,
        MirrorPatchOriginal: mirrorPatchOriginal,
        MirrorPatchApplied: mirrorPatchApplied,
        WindowCloserActive: true,
        CodingBytes: new() { [0] = 0x10 },
        CodingAllSets: new() { [0] = [0x10, 0x10, -1] },
        Report: "");

    [Fact]
    public void Rename_ReplacesTheOldFile()
    {
        var profile = new CarProfile { Name = "Old" };
        ProfilesStore.Save(profile);
        profile.Name = "New";
        // Same Id under a new name: the old file must go, leaving one.
        ProfilesStore.Save(profile);

        Assert.Equal("New", Assert.Single(ProfilesStore.LoadAll()).Name);
        Assert.Single(Directory.GetFiles(ProfilesStore.ProfilesDir));
    }

    [Fact]
    public void MirrorPatchOriginals_AreKeptFromTheFirstUnpatchedScan()
    {
        var profile = new CarProfile();
        ProfileDumpScanner.ApplyTo(profile, Scan(false, new() { ["8208"] = 0x55 }));
        // A later unpatched scan with 0x66 must not overwrite the first original, 0x55.
        ProfileDumpScanner.ApplyTo(profile, Scan(false, new() { ["8208"] = 0x66 }));
        // A scan that did not find the block keeps the stored state.
        ProfileDumpScanner.ApplyTo(profile, Scan(null, new()));

        Assert.Equal(0x55, profile.MirrorPatchOriginal["8208"]);
        Assert.False(profile.MirrorPatchApplied);
    }

    [Fact]
    public void DumpScan_OfA1C0_IsKeptInTheProfile()
    {
        var dump = new byte[20992];
        // Filled with 0xFF so that only the bytes set below hold other values.
        Array.Fill(dump, (byte)0xFF);
        dump[4352] = dump[4353] = dump[4354] = 0x12; // coding byte 0, three copies
        dump[WindowCloserHelper.GetPrimaryAddress("1C0")] = 0xF1; // closer bits clear: active
        var driver = MirrorFoldHelper.GetProfiles("1C0").Single(p => p.SideKey == "driver");
        // The driver's fold bytes are at the target, so the scan reports the fold as activated.
        foreach (var address in driver.Addresses) dump[address] = driver.TargetValue;
        // The passenger door refused its window: its fold bytes are not taken as originals.
        CcmReadRange[] refused = [new(0x3000, 512)];

        var scan = ProfileDumpScanner.Scan(dump, refused, "1C0");
        var profile = new CarProfile { Name = "Scan" };
        ProfileDumpScanner.ApplyTo(profile, scan);
        ProfilesStore.Save(profile);
        // An unreadable file is skipped, so LoadAll still returns just the saved profile.
        File.WriteAllText(Path.Combine(ProfilesStore.ProfilesDir, "broken.json"), "{ not json");
        var loaded = Assert.Single(ProfilesStore.LoadAll());

        Assert.Equal((profile.Id, "Scan"), (loaded.Id, loaded.Name));
        Assert.True(loaded.MirrorFoldActivated);
        // Only the driver's addresses are kept as originals; the refused passenger ones are left
        // out.
        Assert.Equal(driver.Addresses.Select(a => a.ToString()).Order(), loaded.MirrorFoldOriginal.Keys.Order());
        Assert.True(loaded.WindowCloserActivated);
        Assert.Equal(0x12, loaded.CodingBytes[0]);
        Assert.Equal(new[] { 0x12, 0x12, 0x12 }, loaded.CodingBytesAllSets[0]);
    }

    [Fact]
    public void RefusedSafeByte_KeepsTheStoredOriginals_AndLeavesItsCodingSlotMissing()
    {
        var dump = new byte[20992];
        Array.Fill(dump, (byte)0x12);
        // The SAFE-off addresses are the three copies of coding byte 2; the second one was refused.
        CcmReadRange[] refused = [new(PatchHelper.SafeOffAddresses[1], 1)];
        // Stored originals of 0x34 differ from the dump's 0x12, so any overwrite would show.
        var profile = new CarProfile { SafeOriginal = PatchHelper.SafeOffAddresses.ToDictionary(a => a.ToString(), _ => 0x34) };

        ProfileDumpScanner.ApplyTo(profile, ProfileDumpScanner.Scan(dump, refused, "1C0"));
        var grid = ProfileCodingGrid.BuildSets(profile, ProfileCodingGrid.ResolveCapacity(profile));

        Assert.All(profile.SafeOriginal.Values, v => Assert.Equal(0x34, v));
        // The refused copy is Missing in the second set; the other two copies read 0x12.
        Assert.Equal(new[] { 0x12, ProfileCodingGrid.Missing, 0x12 }, grid.Select(set => set[2]));
    }
}
