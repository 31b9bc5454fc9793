// Stand-in for the outside KW1281 library (BitFab.KW1281Test): only the members the project calls.
// It talks to the simulated cluster, module 17 (see Simulation/SimulatedModule.cs), instead of a serial port.
using BitFab.KW1281Test.Simulation;

namespace BitFab.KW1281Test.Cluster;

/// <summary>A session with the instrument cluster (bus address 0x17).</summary>
public sealed class ClusterSession : IDisposable
{
    private const int BusAddress = 0x17;

    private readonly SimulatedModule _module;
    private readonly string _dumpDirectory;

    public string StartupLog { get; private set; } = "";

    private ClusterSession(SimulatedModule module, string dumpDirectory)
    {
        _module = module;
        _dumpDirectory = dumpDirectory;
        StartupLog = string.Concat(module.IdentHeader().Select(line => line + Environment.NewLine));
    }

    /// <summary>A relative dump or load path is taken from <paramref name="dumpDirectory"/>.</summary>
    public static Task<ClusterSession> OpenAsync(string port, int baud, string dumpDirectory, CancellationToken cancellationToken)
        => Task.Run(() => new ClusterSession(SimulatedModule.Connect(port, BusAddress), dumpDirectory), cancellationToken);

    /// <summary>
    /// A write the cluster refuses is not thrown: its output carries the "WriteEeprom failed" line.
    /// </summary>
    public Task<string> RunCommandAsync(string command, IProgress<string>? progress, CancellationToken cancellationToken)
        => Task.Run(() => _module.Run(command, progress, _dumpDirectory, refusedWriteIsOutput: true, cancellationToken), cancellationToken);

    public void Dispose() { }
}
