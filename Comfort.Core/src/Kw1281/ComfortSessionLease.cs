/*
 * Gives callers a session to use and ties closing it to ownership. A live shared session is
 * borrowed only for address 0x2E. Any other case opens a new session with the port and baud from
 * ConnectionSettings, and only that session is disposed with the lease.
 */
namespace Comfort.Core.Kw1281;

/// <summary>
/// Uses shared probe session or opens one if needed (for direct Coding invocation).
/// </summary>
public sealed class ComfortSessionLease : IDisposable
{
    private readonly Kw1281Session? _owned;

    public Kw1281Session Session { get; }
    public bool IsOwned => _owned is not null;

    private ComfortSessionLease(Kw1281Session session, Kw1281Session? owned)
    {
        Session = session;
        _owned = owned;
    }

    public static Task<ComfortSessionLease> AcquireAsync(Kw1281Session? shared, CancellationToken ct = default)
        => AcquireAsync(shared, 0x2E, ct);

    public static async Task<ComfortSessionLease> AcquireAsync(Kw1281Session? shared, int uiAddress, CancellationToken ct = default)
    {
        // A dead shared session, or any other address, leads to a fresh connection rather than
        // reusing the shared one.
        if (shared is not null && shared.IsAlive && uiAddress == 0x2E)
            return new ComfortSessionLease(shared, null);

        var opened = await Kw1281Session.OpenAsync(
            ConnectionSettings.Port, ConnectionSettings.Baud, uiAddress, ct);
        return new ComfortSessionLease(opened, opened);
    }

    /// <summary>
    /// A borrowed shared session is left open, because only a session the lease opened itself is
    /// disposed.
    /// </summary>
    public void Dispose() => _owned?.Dispose();
}
