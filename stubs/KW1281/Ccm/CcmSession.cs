// Stand-in for the outside KW1281 library (BitFab.KW1281Test): only the members the project calls.
namespace BitFab.KW1281Test.Ccm;

public sealed class CcmSession : IDisposable
{
    public string StartupLog { get; private set; } = "";

    public static Task<CcmSession> OpenAsync(string port, int baud, int busAddress, CancellationToken cancellationToken)
        => throw new NotImplementedException();

    public Task<string> RunCommandAsync(string command, IProgress<string>? progress, CancellationToken cancellationToken)
        => throw new NotImplementedException();

    public void Dispose() { }
}
