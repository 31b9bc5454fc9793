// Stand-in for the outside KW1281 library (BitFab.KW1281Test): only the members the project calls.
namespace BitFab.KW1281Test.Cluster;

public sealed class ClusterSession : IDisposable
{
    public string StartupLog { get; private set; } = "";

    public static Task<ClusterSession> OpenAsync(string port, int baud, string dumpDirectory, CancellationToken cancellationToken)
        => throw new NotImplementedException();

    public Task<string> RunCommandAsync(string command, IProgress<string>? progress, CancellationToken cancellationToken)
        => throw new NotImplementedException();

    public void Dispose() { }
}
