using BitFab.KW1281Test;
using Comfort.Core.Cluster;
using Comfort.Core.Kw1281;
using Comfort.Core.Settings;

namespace Comfort.Core.Tests;

/// <summary>
/// The jobs that talk to a module, against a simulated car written into a temp folder that
/// PortName points at (settings are changed in memory only, never saved).
/// </summary>
public sealed class DeviceLinkTests : IDisposable
{
    private readonly SimulatedCar _car = new();

    public void Dispose() => _car.Dispose();

    private static string L(string key, string fallback) => fallback;

    [Fact]
    public async Task Connect_ReadsCcmIdentAndDoorModules()
    {
        using var session = await Kw1281Session.OpenAsync(ConnectionSettings.Port, ConnectionSettings.Baud, 46);
        var ident = ComfortIdentParser.Parse(session.StartupLog);
        var doors = CcmDoorModules.Parse(
            ComfortIdentParser.Parse(await session.RunCommandAsync("ReadIdent")).IdentLines);

        Assert.True(session.IsIdentified && session.IsNativeCcm);
        Assert.Equal(("1C0959799C", CcmFamily.CCM_1C0, "00259", "01234"), (ident.PartNo, ident.Family, ident.Coding, ident.WorkshopCode));
        Assert.Equal("1C0959801A", doors![0].PartNo);
        Assert.Equal(new[] { "72" }, CcmDoorModules.AbsentControllers(doors));
    }

    [Fact]
    public async Task CodingByte_IsWrittenToEveryCopy()
    {
        using var lease = await ComfortSessionLease.AcquireAsync(null, 46);
        var path = Path.Combine(_car.Folder, "coding.bin");
        await lease.Session.RunCommandAsync(
            $"DumpEeprom {CcmCodingDumpHelper.GetCodingDumpStart("1C0")} {CcmCodingDumpHelper.GetCodingDumpLength("1C0")} \"{path}\"");
        var dump = CcmCodingDumpHelper.LoadFromFile(path, "1C0", false);
        var edited = dump.Bytes.ToDictionary(b => b.Key, b => b.Value);
        edited[2] = 0x5A;

        var plan = CodingWritePlanner.Plan("1C0", edited, dump.Bytes, 7, dump.Mismatches);
        await CodingWritePlanner.RunAsync(plan,
            async (address, value) => { await lease.Session.RunCommandAsync($"WriteEeprom {address} {value}"); return true; },
            (_, _) => Task.CompletedTask);

        var image = _car.Image(0x46);
        Assert.Equal(0x12, dump.Bytes[2]);
        Assert.All(CcmCodingDumpHelper.GetCodingAddresses("1C0", 2), address => Assert.Equal(0x5A, image[address]));
    }

    [Fact]
    public async Task EasyCcmDoorCoding_IsReadAndAChangedByteWrittenToEveryCopy()
    {
        using var lease = await ComfortSessionLease.AcquireAsync(null, 46);
        var units = new EasyCcmUnitsPresenter(CcmFamily.CCM_1C0, "C", debugMode: false);
        var door = units.State(CcmCodingUnit.DoorFrontLeft);
        var layout = door.Layout!.Value;
        var path = Path.Combine(_car.Folder, "door.bin");
        await lease.Session.RunCommandAsync($"DumpEeprom {layout.Start} {layout.Length} \"{path}\"");
        units.ApplyRead(CcmUnitCodingReader.Interpret(door.Unit, layout, File.ReadAllBytes(path), CcmFamily.CCM_1C0));
        door.Edited[2] = 0x5A;

        var plan = CodingWritePlanner.Plan(layout, door.Edited, door.HasEdited, door.Read, door.HasRead, door.Mismatches);
        await CodingWritePlanner.RunAsync(plan,
            async (address, value) => { await lease.Session.RunCommandAsync($"WriteEeprom {address} {value}"); return true; },
            (_, _) => Task.CompletedTask);

        var image = _car.Image(0x46);
        Assert.Equal(0x22, door.Read[2]);
        Assert.All(new[] { 0x2021, 0x204E, 0x207B }, address => Assert.Equal(0x5A, image[address]));
    }

    [Fact]
    public async Task DoorByteByAddress_IsWrittenAndReadBack()
    {
        // As the read-by-address window does: a session of the door's own for each command.
        var path = Path.Combine(_car.Folder, "byte.bin");
        using (var lease = await ComfortSessionLease.AcquireAsync(null, 42))
            await lease.Session.RunCommandAsync("WriteEeprom 300 90");
        using (var lease = await ComfortSessionLease.AcquireAsync(null, 42))
            await lease.Session.RunCommandAsync($"DumpEeprom 300 1 \"{path}\"");

        Assert.Equal(new byte[] { 90 }, File.ReadAllBytes(path));
        Assert.Equal(90, _car.Image(0x42)[300]);
    }

    [Fact]
    public async Task MirrorFolding_IsActivatedOnBothFrontDoors()
    {
        using var lease = await ComfortSessionLease.AcquireAsync(null, 46);
        await MirrorFoldPlanner.RunAsync(MirrorFoldPlanner.PlanActivation("1C0"),
            async (address, value) => { await lease.Session.RunCommandAsync($"WriteEeprom {address} {value}"); return true; },
            (_, _) => Task.CompletedTask);

        var image = _car.Image(0x46);
        Assert.All(new[] { 0x2029, 0x2056, 0x2083, 0x3029, 0x3056, 0x3083 }, address => Assert.Equal(0x01, image[address]));
    }

    [Fact]
    public async Task MappedDump_SkipsAbsentDoorAndListsRefusedOne()
    {
        Kw1281Options.FastEepromRead = true;
        using var session = await Kw1281Session.OpenAsync(ConnectionSettings.Port, ConnectionSettings.Baud, 46);
        var refused = await session.ReadCcmDumpAsync(0, 20992, true, null, CancellationToken.None);
        session.AbsentDoorControllers = CcmDoorModules.AbsentControllers(CcmDoorModules.Parse(
            ComfortIdentParser.Parse(await session.RunCommandAsync("ReadIdent")).IdentLines));
        var result = await session.ReadCcmDumpAsync(0, 20992, true, null, CancellationToken.None);

        var image = _car.Image(0x46);
        Assert.True(result.Plan.IsMapped && result.IsComplete);
        Assert.Equal(4 * 512, result.Plan.BytesToRead);
        Assert.Equal(image[0x1000..0x1200], result.Bytes[0x1000..0x1200]);
        Assert.Equal(image[0x4000..0x4200], result.Bytes[0x4000..0x4200]);
        Assert.All(result.Bytes[0x1200..0x2000].Concat(result.Bytes[0x5000..]), b => Assert.Equal(0xFF, b));
        Assert.Contains("Door modules that answered: 3 of 4.", CcmDumpReport.DescribeForLog(result));
        Assert.Equal("0x5000..0x51FF — door 72", CcmDumpReport.DescribeRefusedRanges(refused, c => "door " + c));

        Kw1281Options.FastEepromRead = false;
        var sequential = await session.ReadCcmDumpAsync(0, 20992, true, null, CancellationToken.None);
        Assert.Equal(image[..0x5000], sequential.Bytes[..0x5000]);
        Assert.Contains("Sequential read: fast EEPROM read is off.", CcmDumpReport.DescribeForLog(sequential));
    }

    [Fact]
    public async Task EepromDumpWindowRead_UsesItsOwnPort()
    {
        // The window's port names the car; the saved port names none.
        SettingsStore.Current.PortName = Path.Combine(_car.Folder, "COM9");
        var result = await EepromDumpReader.ReadAsync("1C0", Path.Combine(_car.Folder, "logs"), 46, _car.Folder, 9600);

        var (start, length) = EepromDumpReader.GetRange("1C0");
        Assert.Equal(EepromDumpOutcome.Ok, result.Outcome);
        Assert.Equal(_car.Image(0x46)[start..(start + length)], result.Bytes);
    }

    [Fact]
    public async Task FaultCodes_AreReadAndCleared()
    {
        using var lease = await ComfortSessionLease.AcquireAsync(null, 46);
        var before = FaultCodeReader.Parse(await lease.Session.RunCommandAsync("ReadFaultCodes"), out _);
        await lease.Session.RunCommandAsync("ClearFaultCodes");
        var after = FaultCodeReader.Parse(await lease.Session.RunCommandAsync("ReadFaultCodes"), out var header);

        Assert.Equal(("00778", "27-10"), (before.Single().Code, before.Single().StatusCode));
        Assert.True(header);
        Assert.Empty(after);
    }

    [Fact]
    public async Task AdaptationValue_IsSavedInTheModule()
    {
        using (var lease = await ComfortSessionLease.AcquireAsync(null, 46))
        {
            Assert.Equal(3, AdaptationCommandResult.ConfirmedValue(await lease.Session.RunCommandAsync("AdaptationRead 1")));
            Assert.Equal(9, AdaptationCommandResult.ConfirmedValue(await lease.Session.RunCommandAsync("AdaptationTest 1 9")));
            Assert.Equal(5, AdaptationCommandResult.ConfirmedValue(await lease.Session.RunCommandAsync("AdaptationSave 1 5")));
        }
        using var again = await ComfortSessionLease.AcquireAsync(null, 46);
        Assert.Equal(5, AdaptationCommandResult.ConfirmedValue(await again.Session.RunCommandAsync("AdaptationRead 1")));
    }

    [Fact]
    public async Task MeasuringGroups_AreRead()
    {
        using var session = await Kw1281Session.OpenAsync(ConnectionSettings.Port, ConnectionSettings.Baud, 46);
        var values = await session.ReadComfortGroupAsync(1, CancellationToken.None);
        var text = await session.ReadComfortGroupAsync(2, CancellationToken.None);

        Assert.Equal(new[] { "12.5 V", "closed", "open" }, values.Values.Select(v => v.Format("en")));
        Assert.True(text.IsWholeRow);
        Assert.Equal("Rear window locked", text.Format("en"));
    }

    [Fact]
    public async Task Airbag_IdentDumpAndCrashCheck()
    {
        var identRun = await AirbagRunner.RunAsync("ReadIdent");
        var info = AirbagDumpHelper.DetectAirbagIdent(identRun.StdOut, identRun.StdErr, "?")!;
        var path = Path.Combine(_car.Folder, "airbag.bin");
        await AirbagRunner.RunAsync($"DumpEeprom 0 {info.DumpLengthArgument} \"{path}\"");
        var coding = AirbagDumpHelper.ReadCodingInfo(File.ReadAllBytes(path))!;
        var crash = AirbagPresenter.InterpretCrashCheck(await AirbagRunner.RunAsync("ReadFaultCodes"), L);
        var clear = await AirbagRunner.RunAsync("ClearCrashData");
        var after = AirbagPresenter.InterpretCrashCheck(await AirbagRunner.RunAsync("ReadFaultCodes"), L);

        Assert.Equal((AirbagDumpKind.VW51, "0x200"), (info.Kind, info.DumpLengthArgument));
        Assert.Equal((74, 4321), (coding.CodingValue, coding.WorkshopCode));
        Assert.Equal((AirbagCrashDataStatus.CrashDataStored, "01650"), (crash.Status, crash.Detail));
        Assert.Equal(0, clear.ExitCode);
        Assert.Equal(AirbagCrashDataStatus.NoCrashData, after.Status);
    }

    [Fact]
    public async Task ClusterFaultCodes_AreReadAndCleared()
    {
        var presenter = new ClusterFaultCodesPresenter(command => ClusterRunner.RunAsync(null!, command, TimeSpan.FromSeconds(20)));
        await presenter.RefreshAsync();
        var found = presenter.Faults.Select(f => f.Code).ToList();
        await presenter.ClearAsync();

        Assert.Equal(new[] { "01314" }, found);
        Assert.True(presenter.CanCopy);
        Assert.Empty(presenter.Faults);
    }

    [Fact]
    public async Task MissingPortAndSilentModule_Fail()
    {
        File.Delete(Path.Combine(_car.Folder, "17.txt"));
        var cluster = await ClusterRunner.RunAsync("ReadIdent");
        SettingsStore.Current.PortName = Path.Combine(_car.Folder, "COM9");

        await Assert.ThrowsAnyAsync<Exception>(() => ComfortSessionLease.AcquireAsync(null, 46));
        Assert.False(cluster.Connected);
    }

    [Fact]
    public async Task KeepAlive_ReportsALostLink()
    {
        var session = await Kw1281Session.OpenAsync(ConnectionSettings.Port, ConnectionSettings.Baud, 46);
        var lost = new TaskCompletionSource<string>();
        // As the main window does: the handler disposes the session it was raised from.
        session.ConnectionLost += (sender, message) => { ((Kw1281Session)sender!).Dispose(); lost.SetResult(message); };
        File.Delete(Path.Combine(_car.Folder, "46.bin"));

        Assert.Contains("46", await lost.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.False(session.IsAlive);
        await Assert.ThrowsAsync<InvalidOperationException>(() => session.RunCommandAsync("ReadIdent"));
    }

    /// <summary>A car of simulated modules in a temp folder; PortName and the logs folder point at it.</summary>
    private sealed class SimulatedCar : IDisposable
    {
        public string Folder { get; } = Directory.CreateTempSubdirectory("comfort-car-").FullName;

        public SimulatedCar()
        {
            SettingsStore.Current.PortName = Folder;
            SettingsStore.Current.LogsDirectory = Path.Combine(Folder, "logs");
            var ccm = Enumerable.Range(0, 20992).Select(i => (byte)(i * 7)).ToArray();
            for (var copy = 0; copy < 3; copy++)
            {
                for (var i = 0; i < 8; i++) ccm[0x1100 + 3 * i + copy] = (byte)(0x10 + i);
                for (var i = 0; i < 10; i++) ccm[0x201F + 45 * copy + i] = (byte)(0x20 + i); // door 42's coding
            }
            Module(0x46, ccm,
                "ecu 1C0959799C  46 Komfortgeraet HLO 0001", "coding 00259", "wsc 01234", "doors 42 52 62 72",
                "fault 00778 155", "adaptation 1 3", "group 1 12.5 V | closed | open", "grouptext 2 Rear window locked");
            Module(0x42, new byte[512], "ecu 1C0959801A  Tuersteuergeraet FS 0203");
            Module(0x52, new byte[512], "ecu 1C0959802A  Tuersteuergeraet BF 0203");
            Module(0x62, new byte[512], "ecu 1C0959811A  Tuersteuergeraet HL 0203");
            var airbag = new byte[512];
            airbag[333] = 74 * 2;
            (airbag[334], airbag[335]) = (4321 >> 8, 4321 & 0xFF);
            Module(0x15, airbag, "ecu 1C0909605A  27 AIRBAG VW51 01   0004", "coding 00074", "wsc 04321",
                "fault 00588 35", "crash 01650 35");
            Module(0x17, new byte[2048], "ecu 1J0920906L  KOMBI+WEGFAHRSP VDO V02", "coding 01102", "wsc 04321",
                "fault 01314 35", "protect 0 256");
        }

        private void Module(int bus, byte[] image, params string[] facts)
        {
            File.WriteAllBytes(Path.Combine(Folder, $"{bus:X2}.bin"), image);
            File.WriteAllLines(Path.Combine(Folder, $"{bus:X2}.txt"), facts);
        }

        public byte[] Image(int bus) => File.ReadAllBytes(Path.Combine(Folder, $"{bus:X2}.bin"));

        public void Dispose()
        {
            Kw1281Options.FastEepromRead = false;
            Directory.Delete(Folder, recursive: true);
        }
    }
}
