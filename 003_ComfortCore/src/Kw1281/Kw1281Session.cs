using BitFab.KW1281Test.Blocks;
using BitFab.KW1281Test.Ccm;

namespace Comfort.Core.Kw1281;

/// <summary>
/// One diagnostic session with a module, opened by its UI address (the address digits as a
/// decimal number, e.g. 46 for the CCM).
/// </summary>
public sealed class Kw1281Session : IDisposable
{
    public static Task<Kw1281Session> OpenAsync(string port, int baud, int uiAddress, CancellationToken ct = default)
        => throw new NotImplementedException();

    public static int ToBusAddress(int uiAddress) => throw new NotImplementedException();

    public static bool IsComfortBusUiAddress(int uiAddress) => throw new NotImplementedException();

    public bool IsAlive => throw new NotImplementedException();
    public bool IsIdentified => throw new NotImplementedException();
    public bool IsNativeCcm => throw new NotImplementedException();
    public string StartupLog => throw new NotImplementedException();
    public string? EcuInfoLine => throw new NotImplementedException();
    public IReadOnlyCollection<string> AbsentDoorControllers { get; set; } = [];

    public event EventHandler<string>? ConnectionLost;

    public Task<string> RunCommandAsync(string command, CancellationToken ct = default)
        => throw new NotImplementedException();

    public Task<CcmDumpResult> ReadCcmDumpAsync(int start, int length, bool skipRefusedRanges,
        IProgress<CcmDumpProgress>? progress, CancellationToken cancellationToken)
        => throw new NotImplementedException();

    public Task<MeasuringGroupReading> ReadComfortGroupAsync(byte group, CancellationToken ct)
        => throw new NotImplementedException();

    public Task<string?> ActuatorTestNextAsync() => throw new NotImplementedException();

    public void Dispose() => ConnectionLost = null;
}
