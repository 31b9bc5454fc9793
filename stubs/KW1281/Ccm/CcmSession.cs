// Stand-in for the outside KW1281 library (BitFab.KW1281Test): only the members the project calls.
// It talks to a simulated module (see Simulation/SimulatedModule.cs) instead of a serial port.
using System.Diagnostics;
using System.Text;
using BitFab.KW1281Test.Simulation;

namespace BitFab.KW1281Test.Ccm;

/// <summary>A session with one module at a bus address (the CCM, a door, the airbag, the cluster).</summary>
public sealed class CcmSession : IDisposable
{
    private readonly SimulatedModule _module;
    private int _nextActuator;

    public string StartupLog { get; private set; } = "";

    private CcmSession(SimulatedModule module)
    {
        _module = module;
        StartupLog = string.Concat(module.IdentHeader().Select(line => line + Environment.NewLine));
    }

    public static Task<CcmSession> OpenAsync(string port, int baud, int busAddress, CancellationToken cancellationToken)
        => Task.Run(() => new CcmSession(SimulatedModule.Connect(port, busAddress)), cancellationToken);

    public Task<string> RunCommandAsync(string command, IProgress<string>? progress, CancellationToken cancellationToken)
        => Task.Run(() => _module.Run(command, progress, null, refusedWriteIsOutput: false, cancellationToken), cancellationToken);

    /// <summary>One keep-alive exchange; throws when the module no longer answers.</summary>
    public Task KeepAliveAsync(CancellationToken cancellationToken)
        => Task.Run(_module.EnsureAnswers, cancellationToken);

    /// <summary>
    /// The first call starts the output tests; each call moves to the next actuator and returns
    /// its name, null after the last one (a later call starts over).
    /// </summary>
    public Task<string?> ActuatorTestNextAsync(CancellationToken cancellationToken) => Task.Run(() =>
    {
        _module.EnsureAnswers();
        var actuators = _module.Actuators;
        if (_nextActuator < actuators.Count) return actuators[_nextActuator++];
        _nextActuator = 0;
        return (string?)null;
    }, cancellationToken);

    /// <summary>
    /// Reads [start, start+length) into an image whose unread bytes are 0xFF. A 1C0/1J0 CCM with
    /// <see cref="Kw1281Options.FastEepromRead"/> on and the full range reads only the five mapped
    /// windows; anything else reads sequentially. Windows of <paramref name="absentDoors"/> are
    /// skipped; a window the module refuses is listed (or thrown when refusals are not skipped).
    /// </summary>
    public Task<CcmDumpResult> ReadEepromDumpAsync(int start, int length, IReadOnlyCollection<string> absentDoors,
        bool skipRefusedRanges, IProgress<CcmDumpProgress>? progress, CancellationToken cancellationToken) => Task.Run(() =>
    {
        const int chunk = 64;
        var watch = Stopwatch.StartNew();
        var log = new StringBuilder(StartupLog);
        var part = (_module.EcuText ?? "").Trim().ToUpperInvariant();
        var reason = !Kw1281Options.FastEepromRead ? "fast EEPROM read is off"
            : !(part.StartsWith("1C0", StringComparison.Ordinal) || part.StartsWith("1J0", StringComparison.Ordinal))
                ? "the module is not a 1C0/1J0 comfort module"
            : start != 0 || length != CcmDumpPlan.MappedFileLength
                ? $"only the full range 0..{CcmDumpPlan.MappedFileLength} is read mapped"
            : null;
        var mapped = reason is null;
        var skipped = CcmDumpPlan.DoorWindows.Where(d => absentDoors.Contains(d.Controller)
            && d.Address < start + length && start < d.Address + CcmDumpPlan.WindowLength).ToList();

        // Segments never cross a window edge, so a refusal covers exactly one door window.
        var cuts = new SortedSet<int> { start, start + length };
        foreach (var (address, _) in CcmDumpPlan.DoorWindows)
            foreach (var cut in new[] { address, address + CcmDumpPlan.WindowLength })
                if (cut > start && cut < start + length) cuts.Add(cut);
        var bounds = cuts.ToList();
        var segments = mapped
            ? new[] { CcmDumpPlan.CcmWindow }.Concat(CcmDumpPlan.DoorWindows.Select(d => d.Address))
                .Select(a => (Address: a, Length: CcmDumpPlan.WindowLength)).ToList()
            : bounds.Zip(bounds.Skip(1), (from, to) => (Address: from, Length: to - from)).ToList();
        segments.RemoveAll(s => skipped.Any(d => s.Address >= d.Address && s.Address < d.Address + CcmDumpPlan.WindowLength));

        var plan = new CcmDumpPlan
        {
            StartAddress = start,
            FileLength = length,
            BytesToRead = segments.Sum(s => s.Length),
            IsMapped = mapped,
            FastReadSkippedReason = reason,
            SkippedDoorWindows = skipped,
        };
        log.AppendLine(mapped ? "Mapped read (CCMreader)." : $"Sequential read: {reason}.");

        var bytes = Enumerable.Repeat((byte)0xFF, length).ToArray();
        var refused = new List<CcmReadRange>();
        var completed = 0;
        foreach (var (address, size) in segments)
        {
            try
            {
                for (var offset = 0; offset < size; offset += chunk)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var count = Math.Min(chunk, size - offset);
                    _module.Read(address + offset, count).CopyTo(bytes, address + offset - start);
                    completed += count;
                    progress?.Report(new CcmDumpProgress(mapped, completed, plan.BytesToRead));
                }
                log.AppendLine($"Read 0x{address:X4}..0x{address + size - 1:X4}.");
            }
            catch (CcmRefusedException ex) when (skipRefusedRanges)
            {
                refused.Add(new CcmReadRange(address, size));
                completed += size;
                log.AppendLine(ex.Message);
            }
        }

        var ecuInfo = string.Join(Environment.NewLine, _module.IdentHeader()).Trim();
        return new CcmDumpResult
        {
            Bytes = bytes,
            Plan = plan,
            Elapsed = watch.Elapsed,
            RefusedRanges = refused,
            DiagnosticLog = log.ToString(),
            EcuInfo = ecuInfo.StartsWith("ECU: ", StringComparison.Ordinal) ? ecuInfo["ECU: ".Length..] : ecuInfo,
        };
    }, cancellationToken);

    public void Dispose() { }
}
