namespace VelreVan.Manage;

using System.Text.Json;
using VelreVan.Api;

/// <summary>
/// The backend-backed ports: the session/revoke/state operations ride <see cref="PhoneApi"/>;
/// the short-lived unrevoked-session ledger here feeds sign-out's one bounded cleanup revoke.
/// Holder-injected like the api.
/// </summary>
public sealed class PhoneManagePorts : IManageWebPorts
{
    private readonly Func<PhoneApi?> api;
    private readonly Func<PhoneSsClient?> client;
    private readonly Func<bool> webViewReady;
    private readonly Func<long> _now;
    private readonly object _lock = new();
    private readonly Dictionary<string, long> _unrevoked = new(StringComparer.Ordinal);
    private string? _active;

    /// <param name="api">null before setup ⇒ auth_required on every call.</param>
    public PhoneManagePorts(Func<PhoneApi?> api, Func<PhoneSsClient?> client, Func<bool> webViewReady, Func<long>? now = null)
    {
        this.api = api;
        this.client = client;
        this.webViewReady = webViewReady;
        _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    /// <summary>Sessions opened on this device that haven't been confirmed revoked
    /// (removed on a successful revoke; cleared at sign-out).</summary>
    public IReadOnlyCollection<string> Unrevoked
    {
        // The keys are copied under the lock, so callers get a snapshot that later changes never
        // alter.
        get { lock (_lock) return [.. _unrevoked.Keys]; }
    }

    /// <summary>A failing holder is fail-closed false.</summary>
    public bool WebViewReady()
    {
        try { return webViewReady(); } catch { return false; }
    }

    public async Task<(PhoneWebSession? Session, PhoneSsFailure? Failure)> CreateAsync(
        ManagePage page, string locationId, HandoffBinding binding, string idempotencyKey)
    {
        var p = api();
        if (p is null) return (null, new PhoneSsFailure("auth_required", false, 401, null));
        try
        {
            var s = await p.CreateWebSessionAsync(
                page.Purpose, page.RouteId, locationId, null, binding.State, binding.CodeChallenge,
                idempotencyKey, client(), default).ConfigureAwait(false);
            return (s, null);
        }
        catch (PhoneApiException ex) { return (null, PhoneSsFailure.Of(ex, retriesAllowed: true)); }
    }

    public async Task<bool> RevokeAsync(string sessionId)
    {
        var p = api();
        // A null api counts as a failed revoke, and the session then stays in the ledger for
        // sign-out.
        var ok = p is not null && await p.RevokeWebSessionAsync(sessionId).ConfigureAwait(false);
        if (ok) lock (_lock) _unrevoked.Remove(sessionId);
        return ok;
    }

    /// <summary>
    /// Re-opening an id overwrites its timestamp, which restarts its 29-minute window.
    /// </summary>
    public void Opened(string sessionId) { lock (_lock) { _active = sessionId; _unrevoked[sessionId] = _now(); } }

    public void Closed(string sessionId)
    {
        // Only the current session is cleared; closing does not remove the id from the unrevoked
        // ledger.
        lock (_lock) { if (_active == sessionId) _active = null; }
    }

    /// <summary>
    /// Sign-out gate: revoke every ledgered session opened within the last 29 minutes
    /// (bounded, one round, failures ignored).
    /// </summary>
    public async Task<(int Attempted, int Revoked)> RevokeActiveBeforeSignOutAsync(TimeSpan timeout)
    {
        List<string> ids;
        lock (_lock)
        {
            // Only sessions opened in the last 29 minutes are sent; older ledger entries are
            // dropped unrevoked. At a clock of 10,000,000 ms the cutoff is 8,260,000, so an entry
            // stamped exactly at the cutoff is skipped.
            var cutoff = _now() - 29 * 60 * 1000L;
            ids = [.. _unrevoked.Where(kv => kv.Value > cutoff).Select(kv => kv.Key)];
            // The ledger is emptied under the lock before any network call, so a revoke that fails
            // or times out here is never retried and the entry cannot come back.
            _unrevoked.Clear(); _active = null;
        }
        if (ids.Count == 0) return (0, 0);
        var p = api();
        // No api means nothing could be revoked, yet the ledger is already cleared, so the count
        // comes back as attempted with zero revoked.
        if (p is null) return (ids.Count, 0);
        var revoked = 0;
        try
        {
            // All revokes run at once; WaitAsync bounds the whole round, and calls still running
            // after the timeout are not cancelled and are not counted.
            await Task.WhenAll(ids.Select(async id =>
            {
                if (await p.RevokeWebSessionAsync(id).ConfigureAwait(false)) Interlocked.Increment(ref revoked);
            })).WaitAsync(timeout).ConfigureAwait(false);
        }
        catch (Exception) { /* bounded */ }
        // Revoked is read once when the round ends, so a call finishing after the timeout can bump
        // the counter without changing the result.
        return (ids.Count, Volatile.Read(ref revoked));
    }
}
