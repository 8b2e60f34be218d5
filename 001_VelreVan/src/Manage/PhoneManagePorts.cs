namespace VelreVan.Manage;

using VelreVan.Api;

/// <summary>Portal ports — the place that talks to the server about web sessions.</summary>
public sealed class PhoneManagePorts : IManageWebPorts
{
    private readonly Func<PhoneApi?> _api;
    private readonly Func<PhoneSsClient?> _client;
    private readonly Func<bool> _webViewReady;
    private readonly Func<long> _now;
    private readonly object _lock;
    private readonly Dictionary<string, long> _unrevoked; string? _active;
    /// <summary>The app's CURRENT <c>PhoneApi</c> (replaced on login) + PhoneSsClient (client) (per call).</summary>
    public PhoneManagePorts(Func<PhoneApi?> api, Func<PhoneSsClient?> client, Func<bool> webViewReady, Func<long>? now = null)
    { _api = api; _client = client; _webViewReady = webViewReady; _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()); _lock = new(); _unrevoked = new(StringComparer.Ordinal); }
    public IReadOnlyCollection<string> Unrevoked { get { lock (_lock) { return _unrevoked.Keys.ToList(); } } } // a copy of the session ids not yet revoked
    /// <summary>
    /// A probe that throws counts as not ready.
    /// </summary>
    public bool WebViewReady() { try { return _webViewReady(); } catch (Exception) { return false; } }
    public async Task<(PhoneWebSession? Session, PhoneSsFailure? Failure)> CreateAsync(ManagePage page, string locationId, HandoffBinding binding, string idempotencyKey)
    {
        PhoneApi? a = _api(); if (a is null) return (null, new PhoneSsFailure("auth_required", false, 401, null));
        try { return (await a.CreateWebSessionAsync(page.Purpose, page.RouteId, locationId, null, binding.State, binding.CodeChallenge, idempotencyKey, _client(), default).ConfigureAwait(false), null); }
        catch (PhoneApiException x) { return (null, PhoneSsFailure.Of(x, true)); }
    }
    /// <summary>
    /// Only a confirmed revoke stops tracking the id; false or a missing api leaves it for
    /// sign-out.
    /// </summary>
    public async Task<bool> RevokeAsync(string sessionId) { PhoneApi? a = _api(); bool k = a is not null && await a.RevokeWebSessionAsync(sessionId).ConfigureAwait(false); if (k) lock (_lock) _unrevoked.Remove(sessionId); return k; }
    /// <summary>
    /// Reopening an id re-stamps its time.
    /// </summary>
    public void Opened(string sessionId) { lock (_lock) { _active = sessionId; _unrevoked[sessionId] = _now(); } }
    /// <summary>
    /// Closing keeps the id tracked, so a closed but unrevoked session is still revoked at
    /// sign-out.
    /// </summary>
    public void Closed(string sessionId) { lock (_lock) { if (_active == sessionId) _active = null; } }
    // Sign-out: revoke what's live right now. BOUNDED, because a revoke stuck behind the client's default timeout must not hang
    // sign-out forever; only ids opened within the last 29 minutes are revoked, older ones are left out.
    public async Task<(int Live, int Revoked)> RevokeActiveBeforeSignOutAsync(TimeSpan timeout)
    {
        // The list is cleared before any revoke runs, so Unrevoked is empty afterwards whatever
        // the outcome, and failed or skipped ids are not tried again. With now = 10,000,000 ms the
        // cutoff is 8,260,000, and an id stamped exactly at the cutoff is skipped because the test
        // is strict.
        List<string> ids; lock (_lock) { long cutoff = _now() - 29 * 60_000L; ids = _unrevoked.Where(kv => kv.Value > cutoff).Select(kv => kv.Key).ToList(); _unrevoked.Clear(); _active = null; }
        if (ids.Count is 0) return (0, 0);
        PhoneApi? a = _api();
        if (a is null) return (ids.Count, 0);
        int revoked = 0;
        // A timeout throws and is swallowed, but revokes still in flight keep running. Revokes run
        // concurrently, hence Interlocked; the count read below is only what finished by then.
        try { await Task.WhenAll(ids.Select(async id => { if (await a.RevokeWebSessionAsync(id).ConfigureAwait(false)) Interlocked.Increment(ref revoked); })).WaitAsync(timeout).ConfigureAwait(false); }
        catch (Exception) { }    // a slow/dead server must never block logging out
        return (ids.Count, Volatile.Read(ref revoked));
    }
}
