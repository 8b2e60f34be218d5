/*
 * Keeps at most one intercom session and the first-page entry verdict, raising Changed whenever
 * either is replaced. The entry is built from the current place and the api overview, and its pair
 * state follows a live staff session as that session reports changes. Opening a session first
 * closes the previous one, then builds the new one over a media bridge that is reused across
 * sessions and rebuilt only when the media factory instance changes. Close disposes the session
 * but keeps the bridge; only Dispose releases it.
 */
namespace VelreVan.Intercom;

using System.Text.Json.Nodes;
using VelreVan.Api;
using Garvora.Voip.Intercom;
using Garvora.Voip.Rtc;

/// <summary>Где живёт сессия — у первой страницы, а не у вида: клиент выходит — разговор не рвётся.</summary>
public sealed class IntercomHub : IDisposable
{
    private readonly Action<string> _log;
    private PhoneApi _api;
    private Func<CancellationToken, Task<IntercomPlace?>> _placeOf;
    private Func<RtcMediaFactory?> _media;
    private Func<CancellationToken, Task<string?>> _idToken;
    private IIntercomSecrets? _secrets;
    /// <summary>
    /// Shared by successive sessions; _bridgeOf records which factory built it, so a different
    /// factory gets a new bridge.
    /// </summary>
    private IcomMedia? _bridge;
    private RtcMediaFactory? _bridgeOf;

    public IntercomHub(
        PhoneApi api,
        Func<CancellationToken, Task<IntercomPlace?>> placeOf,
        Func<RtcMediaFactory?> media,
        Func<CancellationToken, Task<string?>> idToken,
        IIntercomSecrets secrets,
        Action<string>? log = null)
    {
        _api = api; _placeOf = placeOf; _media = media; _idToken = idToken; _secrets = secrets;
        _log = log ?? (_ => { });
        Entry = new IntercomEntry(false, null, IntercomPairState.None, null);
    }

    /// <summary>Не null — есть разговор.</summary>
    public IntercomSession? Session { get; private set; }
    public IntercomEntry Entry { get; private set; }

    /// <summary>Только для подписки; состояние забирают у Entry/Session.</summary>
    public event Action? Changed;

    /// <summary>Узнаёт вердикт для входа. Сбой api — входа нет.</summary>
    public async Task RefreshEntryAsync(CancellationToken ct = default)
    {
        var p = await _placeOf(ct).ConfigureAwait(false);
        // Without a place the api is not called and the entry stays hidden.
        if (p == null) { SetEntry(new IntercomEntry(false, null, IntercomPairState.None, null)); return; }

        try
        {
            var ov = await _api.IntercomOverviewAsync(p.OwnerId, p.LocationId, ct).ConfigureAwait(false);
            var mine = ov.Devices.FirstOrDefault(d => d.Paired && d.Mine);
            string? key = ov.Available ? null : IntercomKeys.ExplainKey(ov.Reason);
            // A live staff session's view decides the pair state; otherwise one of our paired
            // devices shows as PeerOffline and none shows None.
            IntercomPairState pair =
                Session?.Role == IcomRole.Staff ? Session.View.Pair
                : mine == null ? IntercomPairState.None
                : IntercomPairState.PeerOffline;
            // Visible when available, or when unavailable with a known reason so its explanation
            // can be shown. Example: Available false, Reason "no_balance" gives key
            // "CtrWhyNoBalance" and Visible true; an unknown reason gives a null key and hides the
            // entry.
            SetEntry(new IntercomEntry(ov.Available || key != null, key, pair, mine?.Label));
        }
        catch (PhoneApiException x)
        {
            // Only PhoneApiException is caught here; other failures reach the caller.
            _log($"интерком: вердикт — {x.Status} {x.Code}");
            SetEntry(new IntercomEntry(false, null, IntercomPairState.None, null));
        }
    }

    public async Task<IntercomSession?> OpenStaff(CancellationToken ct = default)
    {
        // A session of the same role is reused; one of the other role is closed inside Open.
        if (Session is { Role: IcomRole.Staff } ready) return ready;
        var s = await Open(IcomRole.Staff, ct).ConfigureAwait(false);
        if (s != null) await s.RefreshAsync(ct).ConfigureAwait(false);
        return s;
    }

    public async Task<IntercomSession?> OpenPoint(string? label, CancellationToken ct = default)
    {
        if (Session is { Role: IcomRole.Point } ready) return ready;
        var s = await Open(IcomRole.Point, ct).ConfigureAwait(false);
        if (s != null) await s.StartPointAsync(label, ct).ConfigureAwait(false);
        return s;
    }

    private async Task<IntercomSession?> Open(IcomRole role, CancellationToken ct)
    {
        // Closing comes first, so a missing place or media still leaves no session and returns
        // null.
        Close();
        var p = await _placeOf(ct).ConfigureAwait(false);
        var media = _media();
        if (p == null || media == null) return null;

        if (_bridge == null || _bridgeOf != media) { _bridge?.Dispose(); _bridge = new IcomMedia(media, _log); _bridgeOf = media; }
        var s = new IntercomSession(_api, p, role, _bridge, _idToken, _secrets!, log: _log);
        s.Changed += OnSessionChanged;
        Session = s;
        Changed?.Invoke();
        return s;
    }

    private void OnSessionChanged(IntercomView v)
    {
        // Only staff views feed the entry, and an unchanged pair is ignored so Changed is not
        // raised again.
        if (v.Role != IcomRole.Staff || Entry.Pair == v.Pair) return;
        // Keeps the earlier label when the view has none.
        SetEntry(Entry with { Pair = v.Pair, Label = v.DeviceLabel ?? Entry.Label });
    }

    /// <summary>media не трогаем — bridge живёт дальше: повторный вход грабил бы устройство заново.</summary>
    public void Close()
    {
        if (Session is not { } old) return;
        // Cleared before disposal so Changed listeners see no session.
        Session = null;
        old.Changed -= OnSessionChanged;
        // Staff mode is switched off without awaiting the returned task.
        if (old.Role == IcomRole.Staff && old.View.Mode) _ = old.SetModeAsync(false);
        old.Dispose();
        Changed?.Invoke();
    }

    private void SetEntry(IntercomEntry e)
    {
        // Record equality means an identical entry raises no Changed.
        if (e == Entry) return;
        Entry = e;
        Changed?.Invoke();
    }

    public void Dispose()
    {
        Close();
        // The bridge is released only here, not in Close.
        _bridge?.Dispose();
        _bridge = null;
    }
}
