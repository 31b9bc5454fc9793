using Comfort.Core.Cluster;
using Comfort.Core.Kw1281;
using Comfort.Core.Settings;

namespace Comfort.Core.Tests;

/// <summary>
/// The cluster window's jobs as it joins them, against a simulated cluster (bus 0x17) written into
/// a temp folder that PortName points at (settings are changed in memory only, never saved).
/// </summary>
public sealed class ClusterWindowJobsTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("comfort-cluster-").FullName;

    public ClusterWindowJobsTests()
    {
        SettingsStore.Current.PortName = _folder;
        SettingsStore.Current.LogsDirectory = Path.Combine(_folder, "logs");
    }

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private static string L(string key, string fallback) => fallback;

    private byte[] Image => File.ReadAllBytes(Path.Combine(_folder, "17.bin"));

    /// <summary>A 2 KiB VWK 501 cluster: platform A4 at 296, fuel shift 0 l at 326.</summary>
    private void Cluster(params string[] facts)
    {
        var image = new byte[2048];
        "A4"u8.CopyTo(image.AsSpan(296));
        image[326] = 128;
        File.WriteAllBytes(Path.Combine(_folder, "17.bin"), image);
        File.WriteAllLines(Path.Combine(_folder, "17.txt"), ["ecu 1J0920906L  KOMBI+WEGFAHRSP VDO V02", "coding 01102", .. facts]);
    }

    [Fact]
    public async Task KeptSession_ReadsEepromWritesAStagedChangeAndReadsSkc()
    {
        Cluster("skc 01234");
        using var session = await Kw1281Session.OpenAsync(ConnectionSettings.Port, ConnectionSettings.ClusterBaud, ClusterRunner.UiAddress);
        Func<string, Task<ClusterRunResult>> run = command => ClusterRunner.RunAsync(session, command);
        var ws = new ClusterDumpWorkspace();

        var ident = ClusterIdentParser.Parse(session.StartupLog + (await run("ReadIdent")).StdOut);
        await ClusterEepromJobs.ReadIntoAsync(run, ws, Path.Combine(_folder, "read.bin"));
        var before = ClusterDumpValues.ReadFuelSettings(ws.SettingsReader!.Value).ShiftLiters;
        ClusterEepromJobs.Stage(ws, ws.SettingsReader, ClusterSettingsEncoder.FuelShift(-2.5), L);
        var written = await ClusterEepromJobs.WritePendingAsync(run, ws, _folder, L);
        var skc = ClusterCommandOutput.FindSkc((await run("GetSKC")).StdOut);

        Assert.Equal("1J0920906L", ident.PartNumber);
        Assert.Equal(0, before);
        Assert.Equal((1, 118), (written, (int)Image[326]));
        Assert.False(ws.HasPending);
        Assert.Equal(-2.5, ClusterDumpValues.ReadFuelSettings(ws.SettingsReader!.Value).ShiftLiters);
        Assert.Equal("01234", skc);
    }

    [Fact]
    public async Task RefusedWrite_KeepsTheStagedChangeAndTheCluster()
    {
        Cluster("protect 320 16");
        Func<string, Task<ClusterRunResult>> run = command => ClusterRunner.RunAsync(command);
        var ws = new ClusterDumpWorkspace();
        await ClusterEepromJobs.ReadIntoAsync(run, ws, Path.Combine(_folder, "read.bin"));
        ClusterEepromJobs.Stage(ws, ws.SettingsReader, ClusterSettingsEncoder.FuelShift(-2.5), L);

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => ClusterEepromJobs.WritePendingAsync(run, ws, _folder, L));

        Assert.StartsWith("The cluster refused the write.", refused.Message);
        Assert.Equal(1, ws.PendingCount);
        Assert.Equal(128, Image[326]);
    }
}
