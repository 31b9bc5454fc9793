using Comfort.Core.Cluster;
using Comfort.Core.Patches;

namespace Comfort.Core.Tests;

public class ClusterEepromTests
{
    /// <summary>A 2 KiB VWK 501 dump: platform A4 at 296, full FIS at 926, plus the given cells.</summary>
    private static byte[] Dump(params (int Address, byte[] Bytes)[] cells)
    {
        var dump = new byte[2048];
        "A4"u8.CopyTo(dump.AsSpan(296));
        dump[926] = 0x31;
        foreach (var (address, bytes) in cells) bytes.CopyTo(dump, address);
        return dump;
    }

    private static ClusterDumpWorkspace Workspace(byte[] dump) => new() { LastKnownBytes = dump, LastKnownStart = 0 };

    private static string L(string key, string fallback) => fallback;

    /// <summary>Stages the write sets as the cluster window does, through the settings reader's layout.</summary>
    private static void Stage(ClusterDumpWorkspace ws, IReadOnlyList<ClusterWriteSet> sets)
        => ClusterEepromJobs.Stage(ws, ws.SettingsReader, sets, L);

    /// <summary>The saved dump (original plus pending) is what the working mirror now holds; read it with the layout.</summary>
    private static ClusterDumpReader Saved(ClusterDumpWorkspace ws, byte[] original)
    {
        var file = (byte[])original.Clone();
        ws.ApplyToFullDump(file);
        Assert.Equal(ws.LastKnownBytes, file);
        return new ClusterDumpReader(file, 0, ws.Layout);
    }

    [Fact]
    public void Coding_ReadsAndWritesBackTheSoftwareCodingWithTheImpulseCalibration()
    {
        byte[] cal = [0x10, 0x00, 4146 & 0xFF, 4146 >> 8];
        var dump = Dump((321, [0x03]), (322, [0x02]), (323, [0x01]), (324, [0x05]), (334, cal));
        var original = (byte[])dump.Clone();
        var ws = Workspace(dump);
        var coding = ClusterDumpValues.ReadCoding(ws.SettingsReader!.Value);
        Assert.Equal("05123", new ClusterSoftwareCoding(coding.ExtraOptions!.Value, coding.CountryVariant!.Value,
            coding.ServiceInterval!.Value, coding.ImpulseSelector!.Value).ToString());

        Assert.True(ClusterSoftwareCoding.TryParse("18241", out var wanted));
        Stage(ws, ClusterSettingsEncoder.ExtraOptionsForProfile(ws.SettingsReader, wanted.ExtraOptions));
        Stage(ws, ClusterSettingsEncoder.CountryVariant(wanted.CountryVariant));
        Stage(ws, ClusterSettingsEncoder.ServiceIntervalByte(wanted.ServiceInterval));
        Stage(ws, ClusterSettingsEncoder.ImpulsePreset(ws.SettingsReader, wanted.ImpulseSelector));

        var saved = Saved(ws, original);
        var back = ClusterDumpValues.ReadCoding(saved);
        Assert.Equal((byte?[])[18, 2, 1, 4], [back.ExtraOptions, back.CountryVariant, back.ImpulseSelector, back.ServiceInterval]);
        // Golf selector 1 is 4358 impulses; the checksum byte keeps the block sum.
        var block = saved.Slice(334, 4)!;
        Assert.Equal(4358, saved.Le16(336));
        Assert.Equal((cal[0] + cal[2] + cal[3]) & 0xFF, (block[0] + block[2] + block[3]) & 0xFF);
    }

    [Fact]
    public void MfdSettings_ReadsAndWritesBackFrostMdaBrightnessAndFeatures()
    {
        var dump = Dump((501, [0x41]), (512, [0x20, 0x00]), (927, [0xE6]), (928, [7]), (1046, [0x20]), (1047, [0x6B]));
        var original = (byte[])dump.Clone();
        var ws = Workspace(dump);
        Assert.Equal(new ClusterMfdSettings(true, 4, true, true, true, true, 70),
            ClusterDumpValues.ReadMfdSettings(ws.SettingsReader!.Value));

        Stage(ws, ClusterSettingsEncoder.FrostWarning(ws.SettingsReader, true, 6));
        Stage(ws, ClusterSettingsEncoder.MdaBrightness(ws.SettingsReader, true, 30));
        Stage(ws, ClusterSettingsEncoder.Features(ws.SettingsReader, false, false, false));

        Assert.Equal(new ClusterMfdSettings(true, 6, false, false, false, true, 30),
            ClusterDumpValues.ReadMfdSettings(Saved(ws, original)));
        Assert.Equal(0x31, ws.LastKnownBytes![926]);
    }

    [Fact]
    public void ServiceInterval_ReadsAndWritesBackDistancesDaysAndWarning()
    {
        var dump = Dump((361, [15]), (363, [30, 0x6D, 0x01]), (366, [15, 10]));
        var original = (byte[])dump.Clone();
        var ws = Workspace(dump);
        Assert.Equal(new ClusterServiceInterval(15000, 30000, 365, 1500),
            ClusterDumpValues.ReadServiceInterval(ws.SettingsReader!.Value));

        Stage(ws, ClusterSettingsEncoder.ServiceIntervalIndividual(10000, 20000, 730));
        Stage(ws, ClusterSettingsEncoder.ServiceWarning(2000));

        Assert.Equal(new ClusterServiceInterval(10000, 20000, 730, 2000),
            ClusterDumpValues.ReadServiceInterval(Saved(ws, original)));
    }

    [Fact]
    public void SpeedCurve_ReadsAndWritesBackTheCurveAndKeepsTheCalibrationSum()
    {
        double[] speed = [0, 20, 40, 60, 100, 140, 200, 260];
        int[] steps = [0, 100, 200, 300, 500, 700, 1000, 1300];
        var dump = Dump((544, ClusterDumpValues.EncodeSpeedCurve(speed, steps)), (334, [0x5A]));
        var original = (byte[])dump.Clone();
        var ws = Workspace(dump);
        Assert.Equal(speed, ClusterDumpValues.ReadSpeedCurve(ws.SettingsReader!.Value).Speed);

        double[] faster = [0, 21, 42.5, 63, 104, 146, 208, 270];
        Stage(ws, ClusterSettingsEncoder.SpeedCurve(ws.SettingsReader, faster, steps));

        var saved = Saved(ws, original);
        var back = ClusterDumpValues.ReadSpeedCurve(saved);
        Assert.Equal(faster, back.Speed);
        Assert.Equal(steps, back.Steps);
        int Sum(byte[] d) => d[334] + d.Skip(544).Take(32).Sum(b => b);
        Assert.Equal(Sum(original) & 0xFF, Sum(ws.LastKnownBytes!) & 0xFF);
    }

    [Fact]
    public void RpmCurve_ReadsAndWritesBackThresholdsAndSteps()
    {
        var ws = Workspace(Dump((576, [0xE8, 0x03, 0xD0, 0x07, 0xB8, 0x0B, 0xA0, 0x0F, 10, 0, 20, 0, 30, 0, 40, 0])));
        var original = (byte[])ws.LastKnownBytes!.Clone();
        Assert.Equal([1000, 2000, 3000, 4000], ClusterDumpValues.ReadRpmCurve(ws.SettingsReader!.Value).Rpm);

        Stage(ws, ClusterSettingsEncoder.RpmCurve([1500, 3000, 4500, 6000], [15, 30, 45, 60]));

        var back = ClusterDumpValues.ReadRpmCurve(Saved(ws, original));
        Assert.Equal([1500, 3000, 4500, 6000], back.Rpm);
        Assert.Equal([15, 30, 45, 60], back.Steps);
    }

    [Fact]
    public void FuelCurve_ReadsAndWritesBackShiftAndWarning()
    {
        var ws = Workspace(Dump((326, [128]), (508, [52, 68, 52, 68])));
        var original = (byte[])ws.LastKnownBytes!.Clone();
        Assert.Equal(new ClusterFuelSettings(0, 6.5), ClusterDumpValues.ReadFuelSettings(ws.SettingsReader!.Value));

        Stage(ws, ClusterSettingsEncoder.FuelShift(-2.5));
        Stage(ws, ClusterSettingsEncoder.FuelWarning(10));

        Assert.Equal(new ClusterFuelSettings(-2.5, 10), ClusterDumpValues.ReadFuelSettings(Saved(ws, original)));
    }

    [Fact]
    public void CoolantCurve_ReadsAndWritesBackRangeAndLinearMode()
    {
        var ws = Workspace(Dump((728, [0xD0, 0x02, 0x20, 0x03]), (740, [0x00, 0x03, 0x00, 0x03])));
        var original = (byte[])ws.LastKnownBytes!.Clone();
        Assert.Equal(new ClusterCoolantSettings(90, 100, false), ClusterDumpValues.ReadCoolantSettings(ws.SettingsReader!.Value));

        Stage(ws, ClusterSettingsEncoder.CoolantSettings(75, 110, true));

        Assert.Equal(new ClusterCoolantSettings(75, 110, true), ClusterDumpValues.ReadCoolantSettings(Saved(ws, original)));
    }

    [Fact]
    public void WarningSounds_ReadAndWriteBackBitsVolumesAndFrequencies()
    {
        var ws = Workspace(Dump((466, [90, 110, 255, 128]), (485, [0xF8]), (495, [0xF0])));
        var original = (byte[])ws.LastKnownBytes!.Clone();
        var read = ClusterDumpValues.ReadWarningSounds(ws.SettingsReader!.Value);
        Assert.Equal((true, false, 100.0, 90), (read.SpeedWarning, read.ForgottenLight, read.VolumeBeepPercent, read.FrequencyBeep));

        Stage(ws, ClusterSettingsEncoder.WarningSounds(ws.SettingsReader, false, true, 50, 120, 100, 200));

        var back = ClusterDumpValues.ReadWarningSounds(Saved(ws, original));
        Assert.Equal((false, true, 50.0, 120, 100.0, 200),
            (back.SpeedWarning, back.ForgottenLight, Math.Round(back.VolumeBeepPercent!.Value), back.FrequencyBeep,
                back.VolumeChimePercent, back.FrequencyChime));
        // Only the masked bits change.
        Assert.Equal(new byte[] { 0xF0, 0xF1 }, new[] { ws.LastKnownBytes![485], ws.LastKnownBytes[495] });
    }

    [Fact]
    public void Illumination_ReadsAndWritesBackLevelsKeepingTheHighNibble()
    {
        var ws = Workspace(Dump((964, [0x27, 0x27]), (972, [0xA5, 0xA5]), (980, [0x0F, 0x0F])));
        var original = (byte[])ws.LastKnownBytes!.Clone();
        Assert.Equal(new ClusterIlluminationBrightness(5, 15, 7),
            ClusterDumpValues.ReadIlluminationBrightness(ws.SettingsReader!.Value));

        Stage(ws, ClusterSettingsEncoder.IlluminationBrightness(ws.SettingsReader, 9, 12, 3));

        Assert.Equal(new ClusterIlluminationBrightness(9, 12, 3), ClusterDumpValues.ReadIlluminationBrightness(Saved(ws, original)));
        Assert.Equal((byte[])[0xA9, 0xA9], ws.LastKnownBytes![972..974]);
    }

    [Fact]
    public void Modifications_ReadAndWriteBackSwitchesVehicleIconAndPatchStatus()
    {
        var ws = Workspace(Dump((1047, [0x02])));
        var original = (byte[])ws.LastKnownBytes!.Clone();
        var welcome = new ClusterPatchDefinition
        {
            Kind = ClusterPatchKind.WelcomeMessage, DefaultOffset = 0x0417, Bytes = [0x6B], ExpectedOldBytes = [0x02],
        };
        Assert.Equal(new ClusterModifications(false, false, false, false, false, false, false),
            ClusterDumpValues.ReadModifications(ws.SettingsReader!.Value));
        Assert.Equal(PatchActiveStatus.NotActive, ClusterPatchStatusReader.Get(welcome, ws.SettingsReader));

        Stage(ws, ClusterSettingsEncoder.GlowPlug(ws.SettingsReader, true));
        Stage(ws, ClusterSettingsEncoder.SpeedSignal(ws.SettingsReader, true));
        Stage(ws, ClusterSettingsEncoder.AutoTransmission(ws.SettingsReader, true, true));
        Stage(ws, ClusterSettingsEncoder.SignalInputs(ws.SettingsReader, true, true, true));
        Stage(ws, ClusterSettingsEncoder.VehicleIconForLayout(ws.SettingsReader, 0x42, "92A3"));
        Stage(ws, ClusterSettingsEncoder.Features(ws.SettingsReader, false, true, false));

        var saved = Saved(ws, original);
        Assert.Equal(new ClusterModifications(true, true, true, true, true, true, true), ClusterDumpValues.ReadModifications(saved));
        Assert.Equal((byte)0x42, saved.Byte(503));
        Assert.Equal(PatchActiveStatus.Active, ClusterPatchStatusReader.Get(welcome, ws.SettingsReader));
    }

    [Fact]
    public void Layout_Immo2MovesTheForgottenLightFlagTo501AndUnmapsTheFrostMode()
    {
        // CHK words all 0xFFFF but one 0xFFFE: immo variant 2.
        var chk = Enumerable.Repeat((byte)0xFF, 16).ToArray();
        chk[0] = 0xFE;
        var dump = Dump((252, chk), (495, [0x00]), (501, [0x41]), (512, [0x20, 0x00]));
        var original = (byte[])dump.Clone();
        var ws = Workspace(dump);
        Assert.Same(ClusterEepromLayout.Vwk501Immo2, ws.Layout);
        Assert.True(ClusterDumpValues.ReadWarningSounds(ws.SettingsReader!.Value).ForgottenLight); // bit 0 of 501
        Assert.Null(ClusterDumpValues.ReadMfdSettings(ws.SettingsReader.Value).FrostWarningTempC);
        Assert.Empty(ClusterSettingsEncoder.FrostWarning(ws.SettingsReader, true, 4));
        Assert.Empty(ClusterSettingsEncoder.VehicleIconForLayout(ws.SettingsReader, 0x42, "92A3"));

        Stage(ws, ClusterSettingsEncoder.WarningSounds(ws.SettingsReader, false, false, 50, 1, 50, 1));

        Assert.False(ClusterDumpValues.ReadWarningSounds(Saved(ws, original)).ForgottenLight);
        Assert.Equal(new byte[] { 0x00, 0x40 }, new[] { ws.LastKnownBytes![495], ws.LastKnownBytes[501] });
    }

    [Fact]
    public void Layout_RomIdDecidesAndWithoutOneThePlatformMust()
    {
        var dump = new ClusterDumpReader(Dump(), 0);
        Assert.Same(ClusterEepromLayout.Vwk501, ClusterEepromLayout.Detect(dump, null));
        Assert.Null(ClusterEepromLayout.Detect(dump, "00AE"));
        var noPlatform = new ClusterDumpReader(new byte[2048], 0);
        Assert.Null(ClusterEepromLayout.Detect(noPlatform, null));
        Assert.Same(ClusterEepromLayout.Vwk501, ClusterEepromLayout.Detect(noPlatform, " 10a4"));
    }
}
