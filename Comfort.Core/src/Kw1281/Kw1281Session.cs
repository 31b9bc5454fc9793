using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using BitFab.KW1281Test.Blocks;
using BitFab.KW1281Test.Ccm;

namespace Comfort.Core.Kw1281;

/// <summary>
/// One diagnostic session with a module, opened by its UI address (the address digits as a
/// decimal number, e.g. 46 for the CCM).
/// </summary>
/// <remarks>
/// Commands are serialised, because a persistent CCM session is shared by several windows. While
/// the link is quiet a keep-alive runs; when it fails <see cref="ConnectionLost"/> is raised once
/// and the session is no longer alive.
/// </remarks>
public sealed class Kw1281Session : IDisposable
{
    private static readonly TimeSpan KeepAliveInterval = TimeSpan.FromMilliseconds(500);

    private readonly CcmSession _session;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly CancellationTokenSource _keepAlive = new();
    private volatile bool _alive = true;
    private volatile bool _disposed;

    private Kw1281Session(CcmSession session)
    {
        _session = session;
        StartupLog = session.StartupLog;
        var ident = ComfortIdentParser.Parse(StartupLog);
        EcuInfoLine = ident.RawLine.Length > 0 ? ident.RawLine : null;
        // 1C0 959 799 / 1J0 959 799 is the comfort module this program speaks to natively.
        IsNativeCcm = Regex.IsMatch(ident.PartNo, @"^(1C0|1J0)\s*959\s*799", RegexOptions.IgnoreCase);
        _ = KeepAliveLoopAsync(_keepAlive.Token);
    }

    public static async Task<Kw1281Session> OpenAsync(string port, int baud, int uiAddress, CancellationToken ct = default)
    {
        var session = await CcmSession.OpenAsync(port, baud, ToBusAddress(uiAddress), ct).ConfigureAwait(false);
        return new Kw1281Session(session);
    }

    /// <summary>The UI address digits read as hex: 46 gives 0x46.</summary>
    public static int ToBusAddress(int uiAddress)
        => int.Parse(uiAddress.ToString(CultureInfo.InvariantCulture), NumberStyles.HexNumber, CultureInfo.InvariantCulture);

    /// <summary>The CCM (46) and its four door modules (42, 52, 62, 72).</summary>
    public static bool IsComfortBusUiAddress(int uiAddress)
        => CcmCodingUnits.FromDiagnosticAddress(uiAddress.ToString(CultureInfo.InvariantCulture)) is not null;

    /// <summary>False after Dispose or once the keep-alive found the link dead.</summary>
    public bool IsAlive => _alive;
    public bool IsIdentified => EcuInfoLine is not null;
    public bool IsNativeCcm { get; }
    public string StartupLog { get; }
    /// <summary>The text after "ECU:" in the startup log; null when the module sent none.</summary>
    public string? EcuInfoLine { get; }
    /// <summary>Door controllers known to be absent (e.g. ["62", "72"]); a CCM dump skips their windows.</summary>
    public IReadOnlyCollection<string> AbsentDoorControllers { get; set; } = [];

    public event EventHandler<string>? ConnectionLost;

    /// <summary>
    /// Runs one command and returns its output. A failure throws with the output so far in
    /// <c>ex.Data["CommandLog"]</c>.
    /// </summary>
    public async Task<string> RunCommandAsync(string command, CancellationToken ct = default)
    {
        var log = new LineLog();
        await EnterAsync(ct).ConfigureAwait(false);
        try
        {
            return await _session.RunCommandAsync(command, log, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ex.Data["CommandLog"] = log.ToString();
            throw;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<CcmDumpResult> ReadCcmDumpAsync(int start, int length, bool skipRefusedRanges,
        IProgress<CcmDumpProgress>? progress, CancellationToken cancellationToken)
    {
        await EnterAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await _session.ReadEepromDumpAsync(start, length, AbsentDoorControllers, skipRefusedRanges,
                progress, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Reads one measuring group: up to four values, or one whole-row text.</summary>
    public async Task<MeasuringGroupReading> ReadComfortGroupAsync(byte group, CancellationToken ct)
    {
        var output = await RunCommandAsync($"GroupRead {group}", ct).ConfigureAwait(false);
        var values = $"Group {group}:";
        var text = $"Group {group} (text):";
        var line = output.Split('\n').Select(l => l.Trim())
            .FirstOrDefault(l => l.StartsWith(values, StringComparison.Ordinal) || l.StartsWith(text, StringComparison.Ordinal))
            ?? throw new InvalidDataException($"The module did not return group {group}.");
        var fields = GroupReadLineParser.SplitFields(line);
        return line.StartsWith(text, StringComparison.Ordinal)
            ? new MeasuringGroupReading { IsWholeRow = true, Text = string.Join(" | ", fields) }
            : new MeasuringGroupReading { Values = fields.Select(f => new MeasuringValue(f)).ToList() };
    }

    /// <summary>The first call starts the output tests; each call returns the next actuator, null at the end.</summary>
    public async Task<string?> ActuatorTestNextAsync()
    {
        await EnterAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            return await _session.ActuatorTestNextAsync(CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Stops the keep-alive without waiting for it, so a ConnectionLost handler may call this.
    /// The properties stay readable.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _alive = false;
        _keepAlive.Cancel();
        _session.Dispose();
        ConnectionLost = null;
    }

    private async Task EnterAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        if (_alive) return;
        _gate.Release();
        throw new InvalidOperationException(_disposed
            ? "The session is closed."
            : "The connection to the module was lost.");
    }

    private async Task KeepAliveLoopAsync(CancellationToken ct)
    {
        try
        {
            while (true)
            {
                await Task.Delay(KeepAliveInterval, ct).ConfigureAwait(false);
                // A running command keeps the link busy itself; the keep-alive waits for a quiet moment.
                if (!await _gate.WaitAsync(0, ct).ConfigureAwait(false)) continue;
                string? lost = null;
                try
                {
                    await _session.KeepAliveAsync(ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    lost = ex.Message;
                }
                finally
                {
                    _gate.Release();
                }
                if (lost is null) continue;

                // Raised with the gate released, so a handler can dispose the session.
                _alive = false;
                if (!ct.IsCancellationRequested)
                    ConnectionLost?.Invoke(this, lost);
                return;
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>Collects the output lines as they come (synchronously, unlike Progress).</summary>
    private sealed class LineLog : IProgress<string>
    {
        private readonly StringBuilder _lines = new();
        public void Report(string value)
        {
            lock (_lines) _lines.AppendLine(value);
        }
        public override string ToString()
        {
            lock (_lines) return _lines.ToString();
        }
    }
}
