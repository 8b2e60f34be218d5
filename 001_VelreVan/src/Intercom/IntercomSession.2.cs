/*
 * Runs one intercom session for either the staff PC or a point device. It loads, claims or
 * restores a pairing through the PhoneApi, keeps one IcomLink for the paired device, and starts or
 * stops the media loop as the mode changes. Link state changes flow into OnLink, which syncs the
 * peer into the media, retargets translation and recomputes the view. Media events end in
 * Recompute or in API calls. Most shared state, such as _device, the link swap, the feed and the
 * held signals, sits under _lock, and every view change goes through Publish. Peer signals are
 * held per media epoch until that peer has been handed to the media.
 */
using VelreVan.Api;
using VelreVan.CallTranslate;
using Garvora.Voip;
using Garvora.Voip.Cloud;
using Garvora.Voip.Intercom;
using System.Globalization;
using System.Text.Json.Nodes;

namespace VelreVan.Intercom;

/// <summary>
/// Everything the intercom does behind its UI, owned by the window rather than the page: the screen comes and goes, the talk link
/// and the microphone must live on. The two roles differ in who listens, which loop runs and how the channel may begin.
/// <br/>View model out, <see cref="Changed"/> notifies. The pair poll runs only while the device waits for its claim.
/// </summary>
public sealed class IntercomSession : IDisposable
{
    /// <summary>
    /// Used both as the first delay and as the repeat period of the pair poll timer, so the first
    /// check comes five seconds after polling starts.
    /// </summary>
    public static readonly TimeSpan PairPollEvery = TimeSpan.FromSeconds(5);

    private readonly PhoneApi _api;
    private readonly IntercomPlace _place;
    private readonly IcomRole _role;
    private readonly IcomMedia _media;
    private readonly IIntercomSecrets? _secrets;
    private readonly ICloudSocketFactory? _sockets;
    private readonly TimeProvider _time;
    /// <summary>
    /// Guards the device, the link swap, the poll timer, the held signals, the sent epoch and the
    /// View update in Publish; the mode and media flags are read and written without it.
    /// </summary>
    private readonly System.Threading.Lock _lock = new();
    private readonly Action<string> _log;
    /// <summary>
    /// Handed to each IcomLink built in EnsureLink.
    /// </summary>
    private readonly Func<CancellationToken, Task<string?>> _idToken;

    private IcomLink? _link;
    private IntercomDevice? _device;
    private IntercomPolicy? _policy;
    private string? _secret;
    /// <summary>
    /// _mode is the intercom mode, which the point mirrors from the link; _mediaOn tells whether
    /// the media loop is started; _ptt is the staff push-to-talk state; _dcPeerTalk is the
    /// peer-talk flag reported by the media channel.
    /// </summary>
    private bool _mode, _mediaOn, _ptt, _dcPeerTalk;
    /// <summary>
    /// _detected is the catalog language matched from the media's detection; _target is the
    /// language the media currently translates into.
    /// </summary>
    private string? _detected, _target;
    private string? _phase, _fail;
    private IntercomMicState _mic = IntercomMicState.Off;
    private bool _channel;
    private bool _peerPresent;
    private bool _linkJoined;
    /// <summary>
    /// Epoch of the last token answer; OnUsage reports it in place of the device's epoch once it is
    /// above zero.
    /// </summary>
    private int _tokenEpoch;
    /// <summary>
    /// A token body fetched by PointTargetAsync, kept for the first token request whose target
    /// equals the stored language and then dropped.
    /// </summary>
    private (string Target, JsonNode Body)? _stash;
    private ITimer? _poll;
    private bool _disposed;
    private readonly IntercomFeed _feed = new();
    // The signal goes to the media only once ITS peer has been answered AND SENT: an answer the peer minted for the old call must
    // never reach a connection built for the new one. Reset when a new peer is offered.
    private int _peerEpoch = -1, _sentPeerEpoch = -1;
    /// <summary>
    /// Signals that came for a newer epoch than the one sent, capped at 64 and flushed by SyncPeer.
    /// </summary>
    private readonly List<IcomSignal> _pendingSignals = [];
    /// <summary>
    /// Passed to the media on each start; StartMediaAsync makes a fresh one every time.
    /// </summary>
    private string _sessionId = NewSession();

    public IcomRole Role => _role;
    public IntercomPlace Place => _place;
    public IntercomView View { get; private set; }
    public IcomLink? Link => _link;
    public event Action<IntercomView>? Changed;

    public IntercomSession(PhoneApi api, IntercomPlace place, IcomRole role, IcomMedia media,
        Func<CancellationToken, Task<string?>> idToken, IIntercomSecrets? secrets = null,
        ICloudSocketFactory? sockets = null, TimeProvider? time = null, Action<string>? log = null)
    {
        _api = api; _place = place; _role = role; _media = media;
        _idToken = idToken; _secrets = secrets; _sockets = sockets;
        _time = time ?? TimeProvider.System;
        _log = log ?? (_ => { });
        View = IntercomView.Empty with { Role = role };

        // Every handler attached here is detached in Dispose, so the session must be disposed to
        // let go of a media object that outlives it.
        media.TokenRequested += OnTokenRequested;
        media.SignalOut += OnSignalOut;
        media.Text += OnText;
        media.Detected += OnDetected;
        media.Phase += OnPhase;
        media.Mic += OnMic;
        media.Channel += OnChannel;
        media.PeerTalk += OnDcPeerTalk;
        media.Speaking += OnSpeaking;
        media.Usage += OnUsage;
        media.Restart += OnMediaRestart;
    }

    /// <summary>What the hub knows about the location's intercom: whether it is available and the staff's paired device. A failure is said to the log.</summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        // The point does not read the overview; it sets itself up through StartPointAsync.
        if (_role != IcomRole.Staff) return;
        try
        {
            var o = await _api.IntercomOverviewAsync(_place.OwnerId, _place.LocationId, ct).ConfigureAwait(false);
            _policy = o.Policy;
            // Only a device both paired and marked as this user's counts; with several, the first
            // one wins.
            var dev = o.Devices.FirstOrDefault(d => d is { Paired: true, Mine: true });
            lock (_lock) _device = dev;
            Publish(v => v with
            {
                Loading = false, Available = o.Available, Reason = o.Reason, Error = null,
                DeviceLabel = dev?.Label,
            });
            // A link is kept only while the intercom is available and a device is paired;
            // otherwise the link and its media stop. EnsureLink keeps a live link to the same
            // device, so refreshing again does not reconnect.
            if (dev is not null && o.Available)
            {
                EnsureLink(dev.DeviceId, null);
            }
            else
            {
                StopLink();
            }
        }
        catch (PhoneApiException ex)
        {
            _log($"интерком: pair — {ex.Status} {ex.Code}");
            // The reason is "not_deployed" when the API says so, otherwise the error code, or
            // "offline" when the code is empty.
            Publish(v => v with
            {
                Loading = false,
                Available = false,
                Reason = ex.NotDeployed ? "not_deployed" : ex.Code is { Length: > 0 } c ? c : "offline",
            });
        }
    }

    /// <summary>Claims a device by its code or QR; a code that cannot be read is "invalid_code".</summary>
    public async Task<bool> ClaimAsync(string codeOrQr, CancellationToken ct = default)
    {
        // Input that starts with the QR prefix is sent unchanged; anything else is normalized as a
        // typed code, and a null result means it could not be read.
        var trimmed = codeOrQr.Trim();
        var normalized = trimmed.StartsWith("garvora-icom:1:", StringComparison.OrdinalIgnoreCase)
            ? trimmed : IntercomCode.Normalize(trimmed);
        if (normalized is null) { Publish(v => v with { Error = "invalid_code" }); return false; }
        try
        {
            var d = await _api.IntercomPairClaimAsync(_place.OwnerId, _place.LocationId, normalized, ct).ConfigureAwait(false);
            // A claim without a policy keeps the one loaded earlier.
            _policy = d.Policy ?? _policy;
            lock (_lock) _device = d;
            Publish(v => v with { Error = null, Available = true, DeviceLabel = d.Label });
            // Stopping first makes a new claim always reconnect, even when a live link already
            // points at the same device id.
            StopLink();
            EnsureLink(d.DeviceId, null);
            return true;
        }
        catch (PhoneApiException ex)
        {
            // The shown error is the "reason" from the error body when there is one, otherwise the
            // error code.
            Publish(v => v with { Error = ex.Body is { } body ? IntercomDevice.Str(body, "reason") ?? ex.Code : ex.Code });
            return false;
        }
    }

    /// <summary>Ends the pairing and forgets it.</summary>
    public async Task UnpairAsync(CancellationToken ct = default)
    {
        // The device is read before mode, media and link are torn down; SetModeAsync returns at
        // once on the point role.
        IntercomDevice? d; lock (_lock) d = _device;
        await SetModeAsync(false).ConfigureAwait(false);
        StopLink();
        if (d is null) return;
        // Only the point sends its stored secret; staff stops the pairing without one.
        try { await _api.IntercomPairStopAsync(_place.OwnerId, _place.LocationId, d.DeviceId,
            _role == IcomRole.Point ? _secret : null, ct).ConfigureAwait(false); }
        catch (PhoneApiException ex) { _log($"интерком: stop — {ex.Status} {ex.Code}"); }
        lock (_lock) _device = null;
        // Saving a null secret clears the stored pair, so the next StartPointAsync asks for a
        // fresh code.
        if (_role == IcomRole.Point) { _secrets?.Save(_place.OwnerId, _place.LocationId, d.DeviceId, null); _secret = null; }
        Publish(v => v with { Pair = IntercomPairState.None, DeviceLabel = null, Code = null });
    }

    /// <summary>Staff only: turning on needs a joined link. The mode goes over the link and the media loop follows it.</summary>
    public async Task SetModeAsync(bool on)
    {
        if (_role != IcomRole.Staff) return;
        var link = _link;
        // Turning off is always allowed; turning on without a joined link returns and leaves the
        // mode unchanged.
        if (on && link?.State.Status != IcomLinkStatus.Joined) return;
        _mode = on;
        link?.SetMode(on);
        if (on)
        {
            // When the UI locale maps to a wire language, it goes over the link with the mode so
            // the point translates into it.
            var hint = StaffLangHint();
            if (hint is not null) link?.SetLang(hint, "staff");
            await StartMediaAsync().ConfigureAwait(false);
        }
        else
        {
            StopMedia();
        }
        Recompute();
    }

    public void Talk(bool down)
    {
        // Ignored unless staff has the mode on, and when the state is already the requested one,
        // so repeated key-down events send nothing.
        if (_role != IcomRole.Staff || !_mode || down == _ptt) return;
        _ptt = down;
        _media.Talk(down);
        _link?.Talk(down);
        Recompute();
    }

    public void PickGuestLang(string? lang)
    {
        // The source tells the link who picked the language: the guest on the point, staff on the
        // PC; a null language clears the choice.
        var source = _role == IcomRole.Point ? "picked" : "by_staff";
        // A language the link cannot carry is dropped with no change; null still passes.
        if (lang is not null && !IcomLink.IsWireLang(lang)) return;
        _link?.SetLang(lang, lang is null ? "clear" : source);
        Retarget();
        Recompute();
    }

    /// <summary>The device checks its saved pair first, otherwise asks for a code and saves the secret it gets;
    /// while unpaired it polls for the claim.</summary>
    public async Task StartPointAsync(string? label, CancellationToken ct = default)
    {
        if (_role != IcomRole.Point) return;
        var saved = _secrets?.Load(_place.OwnerId, _place.LocationId);
        // Without a saved pair the device id is derived from the install id, so one install always
        // asks under the same id.
        var deviceId = saved?.DeviceId ?? PointDeviceId(_place.InstallId);
        IntercomDevice? d = null;
        // The saved secret is kept only after the device query succeeds; an offline failure
        // escapes this method, while other API failures are logged and fall through to a fresh
        // pairing.
        if (saved is (var id, var savedSecret))
            try
            {
                d = await _api.IntercomDeviceAsync(_place.OwnerId, _place.LocationId, id, savedSecret, ct).ConfigureAwait(false);
                _secret = savedSecret;
                // An off device, a device in another role, or a pairing whose code is gone starts over.
                if (d.State is "off" || d.Role != "point" || (d.State == "pairing" && d.Code is null)) d = null;
            }
            catch (PhoneApiException ex) when (!ex.Offline) { _log($"интерком: состояние устройства — {ex.Status} {ex.Code}"); }
        // Reached with no saved pair, a failed query, or a saved pair judged stale above.
        if (d is null)
            try
            {
                d = await _api.IntercomPairStartAsync(_place.OwnerId, _place.LocationId, deviceId, label, ct).ConfigureAwait(false);
                _secret = d.Secret;
                // The new secret is stored only when it is not empty.
                if (d.Secret is { Length: > 0 } sec) _secrets?.Save(_place.OwnerId, _place.LocationId, deviceId, sec);
            }
            catch (PhoneApiException ex)
            {
                var reason = (ex.Body is { } body ? IntercomDevice.Str(body, "reason") : null)
                    ?? (ex.Code is { Length: > 0 } c ? c : "offline");
                Publish(v => v with { Loading = false, Available = false, Reason = reason });
                return;
            }
        // The policy falls back to the earlier one when the device response carries none; in the
        // view below the disclosure list does the same.
        _policy = d.Policy ?? _policy;
        lock (_lock) _device = d;
        Publish(v => v with
        {
            Loading = false, Available = true, Reason = null,
            DeviceLabel = d.Label, Code = d.Code is null ? null : IntercomCode.Display(d.Code),
            CodeExpiresAt = d.CodeExpiresAt, Disclose = d.Disclose.Count > 0 ? d.Disclose : v.Disclose,
        });
        var secret = _secret;
        // A link is started only with a non-empty secret.
        if (secret is { Length: > 0 }) EnsureLink(d.DeviceId, secret);
        // An unpaired device polls every PairPollEvery until the claim shows up here or on the
        // link.
        if (!d.Paired) StartPairPoll(label);
        Recompute();
    }

    private void StartPairPoll(string? label)
    {
        // Any earlier timer is disposed first so only one poll runs; the callback discards the
        // task, so PollPairAsync handles its own API errors.
        lock (_lock) { _poll?.Dispose(); _poll = _time.CreateTimer(_ => _ = PollPairAsync(label), null, PairPollEvery, PairPollEvery); }
    }

    private async Task PollPairAsync(string? label)
    {
        IntercomDevice? d; lock (_lock) d = _device;
        var secret = _secret;
        // With no device, no secret or a disposed session this tick does nothing.
        if (d is null || secret is not { Length: > 0 } || _disposed) return;
        if (d.Paired) { StopPoll(); return; }
        try
        {
            // A code that ran out without a claim: start over with a fresh one.
            if (d.CodeExpiresAt > 0 && d.CodeExpiresAt <= _time.GetUtcNow().ToUnixTimeMilliseconds())
            {
                // The stale pair is cleared from storage so StartPointAsync asks for a new code
                // instead of reloading it.
                StopPoll(); StopLink();
                _secrets?.Save(_place.OwnerId, _place.LocationId, d.DeviceId, null);
                await StartPointAsync(label).ConfigureAwait(false);
                return;
            }
            var now = await _api.IntercomDeviceAsync(_place.OwnerId, _place.LocationId, d.DeviceId, secret, default).ConfigureAwait(false);
            // The polled state replaces the device but keeps the earlier disclosure list and drops
            // any secret it carried.
            lock (_lock) _device = now with { Disclose = d.Disclose, Secret = null };
            if (now.Paired)
            {
                StopPoll();
                Publish(v => v with { Code = null, DeviceLabel = now.Label });
                Recompute();
            }
        }
        catch (PhoneApiException ex) { _log($"интерком: опрос пары — {ex.Status} {ex.Code}"); }
    }

    private void StopPoll() { lock (_lock) { _poll?.Dispose(); _poll = null; } }

    /// <summary>The stable id of a kiosk device, derived from its install.</summary>
    public static string PointDeviceId(string installId) => CloudDeviceId.Of("kiosk-" + installId);

    /// <summary>
    /// Keeps the current link when it targets the same device with the same secret and has not
    /// expired; otherwise it disposes that link and builds a new one. The swap happens under the
    /// lock, and the handlers are attached and Start is called after it.
    /// </summary>
    private void EnsureLink(string pairDeviceId, string? secret)
    {
        IcomLink link;
        lock (_lock)
        {
            if (_link is { } l && l.Config.PairDeviceId == pairDeviceId && l.Config.Secret == secret
                && l.State.Status != IcomLinkStatus.Expired) return;
            _link?.Dispose();
            link = new IcomLink(new IcomConfig(_place.WsUrl, _place.Brand, IcomConfig.SocketDeviceId(_place.InstallId),
                _place.LocationId, pairDeviceId, _role, secret), _idToken, _sockets, _time, _log);
            // A new link resets the peer bookkeeping, so SyncPeer treats the next peer as new.
            _link = link; _peerEpoch = -1; _peerPresent = false; _linkJoined = false;
        }
        link.Changed += OnLink; link.Signal += OnPeerSignal;
        link.Start();
    }

    private void StopLink()
    {
        // The link is detached under the lock and then unsubscribed, so later events from it no
        // longer reach this session.
        IcomLink? l; lock (_lock) { l = _link; _link = null; }
        if (l is null) return;
        l.Changed -= OnLink; l.Signal -= OnPeerSignal;
        l.Stop();
        StopMedia();
        // The mode drops with the link, because turning it on needs a joined link.
        _mode = false;
        Recompute();
    }

    private void OnLink(IcomLinkState s)
    {
        // Detects the moment the link becomes Joined, so after a reconnect staff resends its
        // language hint when the link holds a different one.
        var joinedNow = s.Status == IcomLinkStatus.Joined && !_linkJoined;
        _linkJoined = s.Status == IcomLinkStatus.Joined;
        if (joinedNow && _role == IcomRole.Staff && _mode)
        {
            var hint = StaffLangHint();
            if (hint is not null && s.StaffLang != hint) _link?.SetLang(hint, "staff");
        }
        if (s.Status == IcomLinkStatus.Expired && _role == IcomRole.Staff)
        {
            // On expiry the staff forgets the device unless the link ended because it was
            // replaced.
            lock (_lock) _device = s.EndedReason == "replaced" ? _device : null;
        }
        // The point follows the mode set by staff over the link and starts or stops media to
        // match.
        if (_role == IcomRole.Point && s.Mode != _mode)
        {
            _mode = s.Mode;
            if (_mode) _ = StartMediaAsync(); else StopMedia();
        }
        // The link can report the claim before the poll does; the device is then marked paired,
        // polling stops and the code is hidden.
        if (_role == IcomRole.Point && s.PairState == "paired" && _device is { Paired: false } dv)
        {
            lock (_lock) _device = dv with { State = "paired" };
            StopPoll();
            Publish(v => v with { Code = null });
        }

        if (_role == IcomRole.Point) _media.PeerTalking(s.PeerTalk);
        // Staff mode ends only when the link closes or expires; other non-joined states keep it.
        if (_role == IcomRole.Staff && s.Status != IcomLinkStatus.Joined && _mode
            && s.Status is IcomLinkStatus.Closed or IcomLinkStatus.Expired) { _mode = false; StopMedia(); }
        SyncPeer(s);
        Retarget();
        Recompute();
    }

    /// <summary>The peer reaches the media once the link has the whole picture: the peer, a joined link and running media.
    /// Each offering gets its own media epoch, and signals held for it are passed on once it is sent.</summary>
    private void SyncPeer(IcomLinkState s)
    {
        // The peer counts as present only while the link is joined, the link sees the peer and
        // media runs.
        bool present = s.Status == IcomLinkStatus.Joined && s.PeerPresent && _mediaOn;
        // Nothing changes when presence is the same and, if present, the epoch matches; for
        // example, present at epoch 3 and then epoch 4 offers the peer again under 4.
        if (present == _peerPresent && (!present || s.MediaEpoch == _peerEpoch)) return;
        _peerPresent = present;
        _peerEpoch = s.MediaEpoch;
        if (!present)
        {
            // Clearing the sent epoch makes later peer signals wait instead of reaching the media.
            lock (_lock) _sentPeerEpoch = -1;
            _media.Peer(false, s.MediaEpoch, []);
            return;
        }
        var link = _link; var epoch = s.MediaEpoch;
        // ICE servers are gathered off the caller's thread: the cloud's STUN server plus whatever
        // TURN servers the link returns.
        _ = Task.Run(async () =>
        {
            var ice = new List<IceServer> { new(IcomConfig.StunOf(_place.Cloud)) };
            if (link is not null) ice.AddRange(await link.TurnAsync().ConfigureAwait(false));
            List<IcomSignal> pending;
            lock (_lock)
            {
                // If the peer left or a newer epoch came during the TURN fetch, this offer is
                // dropped. The peer is sent and the epoch recorded under the lock, so OnPeerSignal
                // cannot slip a signal in between; held signals of other epochs are discarded.
                if (_peerEpoch != epoch || !_peerPresent) return;
                _media.Peer(true, epoch, ice);
                _sentPeerEpoch = epoch;
                pending = _pendingSignals.Where(x => x.MediaEpoch == epoch).ToList();
                _pendingSignals.Clear();
            }
            foreach (var sig in pending) _media.Signal(sig);
        });
    }

    private void OnPeerSignal(IcomSignal sig)
    {
        // Signals for the sent epoch pass straight to the media; a newer epoch waits, up to 64
        // signals, and an older one is dropped. With epoch 2 sent, a signal for 3 is held and one
        // for 1 is dropped.
        lock (_lock) if (sig.MediaEpoch != _sentPeerEpoch)
            { if (sig.MediaEpoch > _sentPeerEpoch && _pendingSignals.Count < 64) _pendingSignals.Add(sig); return; }
        _media.Signal(sig);
    }

    private void OnSignalOut(int mediaEpoch, string signal, string? sdp, JsonNode? candidate)
    {
        // With no link the outgoing signal goes nowhere.
        _link?.SendSignal(mediaEpoch, signal, sdp, candidate);
    }

    // the media loop
    private async Task StartMediaAsync()
    {
        // _mediaOn is set before any await, so a second trigger during startup returns here.
        if (_mediaOn) return;
        _mediaOn = true;
        _sessionId = NewSession();
        // A new session starts with an empty feed.
        _feed.Clear();
        string? t;
        // The point may ask the hub for its target, so _mediaOn is checked again afterwards in
        // case StopMedia ran during the wait.
        if (_role == IcomRole.Staff) t = StaffTarget(); else t = await PointTargetAsync().ConfigureAwait(false);
        _target = t;
        if (!_mediaOn) return;
        // A failed start turns media off and shows "media" as the error; the peer sync below then
        // sees media off.
        if (!await _media.StartAsync(_role, _target, _sessionId).ConfigureAwait(false))
        {
            _mediaOn = false; Publish(v => v with { Error = "media" });
        }
        // The link may have reported the peer before media started; syncing here offers it now.
        if (_link?.State is { } linkState) SyncPeer(linkState);
        Recompute();
    }

    private void StopMedia()
    {
        // Clears every per-call value, held signals included, so the next start begins with a
        // blank call.
        if (!_mediaOn) return;
        _mediaOn = false;
        _media.Stop();
        _ptt = false;
        _phase = null; _fail = null; _channel = false; _mic = IntercomMicState.Off; _stash = null;
        _peerPresent = false; _peerEpoch = -1;
        lock (_lock) { _sentPeerEpoch = -1; _pendingSignals.Clear(); }
    }

    /// <summary>
    /// A restart resets the peer flags without calling Stop on the media, then starts again with a
    /// new session id and target.
    /// </summary>
    private void OnMediaRestart()
    {
        if (!_mediaOn) return;
        _mediaOn = false;
        _peerPresent = false; _peerEpoch = -1;
        lock (_lock) { _sentPeerEpoch = -1; _pendingSignals.Clear(); }
        _ = StartMediaAsync();
    }

    private string? StaffTarget()
    {
        var s = _link?.State;
        // The guest target is built from the link's chosen language, the detected language (the
        // link's if it reports detection, else the local one) and the policy default.
        var guest = IntercomLang.GuestTarget(s?.GuestLang, s?.GuestLangSource, s?.GuestLangSource == "detected" ? s.GuestLang : _detected, _policy?.DefaultGuestLang);
        return guest?.Lang;
    }

    /// <summary>Where the device translates TO: the staff's language first; otherwise a point token asks the hub, and its
    /// answer is kept for the first token request of that language.</summary>
    private async Task<string?> PointTargetAsync()
    {
        var staffLang = _link?.State.StaffLang;
        // The staff language from the link wins; without it and without a device there is no
        // target.
        if (staffLang is { Length: > 0 }) return staffLang;
        var d = _device;
        if (d is null) return null;
        try
        {
            // Asks for a point token without a target so the hub chooses one; an empty target
            // language means none.
            var tok = await _api.IntercomTokenAsync(_place.OwnerId, _place.LocationId, d.DeviceId, true, null, _secret,
                null).ConfigureAwait(false);
            _tokenEpoch = tok.Epoch;
            if (tok.TargetLang.Length == 0) return null;
            _stash = (tok.TargetLang, tok.Body);
            return tok.TargetLang;
        }
        catch (PhoneApiException ex)
        {
            _log($"интерком: токен точки — {ex.Status} {ex.Code}");
            // The failure reason is kept for the view even though no target results.
            _fail = ex.Body is { } body ? IntercomDevice.Str(body, "reason") : null;
            return null;
        }
    }

    private void Retarget()
    {
        if (!_mediaOn) return;
        // On the point, a null staff language keeps the current target.
        var target = _role == IcomRole.Point ? _link?.State.StaffLang ?? _target : StaffTarget();
        if (target == _target) return;
        _target = target;
        _media.Retarget(target);
    }

    /// <summary>
    /// Each path answers the request, so the media is never left waiting; the third argument is
    /// true for a missing device and for 403 or 409 answers.
    /// </summary>
    private async void OnTokenRequested(int req, string target)
    {
        try
        {
            // The stashed body is used once, and only for a matching language.
            if (_stash is var (lang, body) && lang == target) { _stash = null; _media.AnswerToken(req, body); return; }
            var d = _device;
            if (d is null) { _media.AnswerToken(req, null, true); return; }
            var tok = await _api.IntercomTokenAsync(_place.OwnerId, _place.LocationId, d.DeviceId,
                _role == IcomRole.Point, target,
                _secret,
                _place.UiLang).ConfigureAwait(false);
            _tokenEpoch = tok.Epoch;
            _media.AnswerToken(req, tok.Body);
        }
        catch (PhoneApiException ex)
        {
            _log($"интерком: токен — {ex.Status} {ex.Code}");
            var reason = ex.Body is { } b ? IntercomDevice.Str(b, "reason") : null;
            if (reason is not null) _fail = reason;
            _media.AnswerToken(req, null, ex.Status is 403 or 409);
            Recompute();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log("интерком: токен — " + ex.Message);
            _media.AnswerToken(req, null);
        }
    }

    private void OnText(IcomText t)
    {
        // Lines are added under the lock because Recompute copies the feed under the same lock.
        lock (_lock) _feed.Add(t.Mine, t.Translated, t.Seg, t.Text, t.Lang);
        Recompute();
    }

    private void OnDetected(string code)
    {
        if (_role != IcomRole.Point) return;
        var match = IntercomLang.Match(code, IntercomLang.Catalog);
        // An unmatched code or a repeat of the current match changes nothing.
        if (match is null || match == _detected) return;
        _detected = match;
        if (IcomLink.IsWireLang(match)) _link?.SetLang(match, "detected");
        Recompute();
    }

    private void OnPhase(string phase, string? fail)
    {
        _phase = phase;
        // A given failure replaces the old one; reaching "live" clears it; other phases without a
        // failure keep the previous one.
        _fail = fail ?? (phase == "live" ? null : _fail);
        Recompute();
    }

    private void OnMic(string state) { _mic = IntercomKeys.MicOf(state); Recompute(); }
    /// <summary>
    /// A closed channel also clears the peer-talk flag it reported.
    /// </summary>
    private void OnChannel(bool open) { _channel = open; if (!open) _dcPeerTalk = false; Recompute(); }
    private void OnDcPeerTalk(bool on) { _dcPeerTalk = on; Recompute(); }
    /// <summary>On the point device, its own speaking is its talk flag on the link.</summary>
    private void OnSpeaking(bool on) { if (_role == IcomRole.Point) _link?.Talk(on); }

    /// <summary>Reports the media's usage for the paired device; a failure is only logged.</summary>
    private async void OnUsage(IcomUsage u)
    {
        var d = _device;
        if (d is null) return;
        try
        {
            // The token epoch is used once a token has been issued; before that, the device's own
            // epoch.
            await _api.IntercomUsageAsync(_place.OwnerId, _place.LocationId, d.DeviceId,
                _role == IcomRole.Point, _tokenEpoch > 0 ? _tokenEpoch : d.Epoch, u, _secret, ct: default).ConfigureAwait(false);
        }
        catch (PhoneApiException ex) { _log($"интерком: учёт — {ex.Status} {ex.Code}"); }
    }

    private void Recompute()
    {
        var s = _link?.State;
        IntercomDevice? device; IReadOnlyList<IntercomLine> feed;
        lock (_lock) { device = _device; feed = [.. _feed.Lines]; }
        // Staff needs a paired device, while the point's unpaired device is set back to None
        // below. With a device, the state is Paired only when the link is joined and sees the
        // peer; for example, a joined link with no peer gives Waiting.
        var pair = device is not null && (device.Paired || _role != IcomRole.Staff)
            ? s is not { Status: IcomLinkStatus.Joined, PeerPresent: true } ? IntercomPairState.Waiting : IntercomPairState.Paired
            : IntercomPairState.None;
        if (_role == IcomRole.Point && device is { Paired: false }) pair = IntercomPairState.None;
        var peerTalk = s?.PeerTalk == true || _dcPeerTalk;
        // Staff push-to-talk wins over the peer talking, which may come from the link or from the
        // media channel.
        var talk = _role == IcomRole.Staff && _ptt ? IntercomTalkState.Local : peerTalk ? IntercomTalkState.Remote : IntercomTalkState.Closed;
        var guest = IntercomLang.GuestTarget(s?.GuestLang, s?.GuestLangSource, s?.GuestLangSource == "detected" ? s.GuestLang : _detected, _policy?.DefaultGuestLang);
        // Connecting lasts while media runs with a target, until the phase is "live" or "failed".
        var connecting = _mediaOn && _target is not null && _phase is not ("live" or "failed");
        // A failed phase shows its failure, or "network" when none came.
        var reasonFromPhase = _phase == "failed" ? _fail ?? "network" : null;
        // On the point the mic reads Off unless the link's mode is on; Reason prefers the phase
        // failure, then a balance or cap failure, and otherwise keeps the previous reason.
        Publish(v => v with
        {
            Pair = pair, Mode = _role == IcomRole.Point ? s?.Mode ?? false : _mode,
            Connecting = connecting, Talk = talk,
            PeerLang = guest?.Lang, PeerLangSource = guest?.Source,
            Mic = _role == IcomRole.Point && s?.Mode != true ? IntercomMicState.Off : _mic,
            Feed = feed,
            Channel = _channel,
            Reason = reasonFromPhase ?? (_fail is "no_balance" or "cap_reached" ? _fail : v.Reason),
        });
    }

    private void Publish(Func<IntercomView, IntercomView> f)
    {
        IntercomView v;
        // The new view is built and stored under the lock; Changed fires outside it and only when
        // the result differs from the current view.
        lock (_lock) { v = f(View); if (v == View) return; View = v; }
        Changed?.Invoke(v);
    }

    /// <summary>The staff's language from the UI locale, only when the link carries it on the wire.</summary>
    private string? StaffLangHint()
    {
        var code = CallTranslateLanguages.ForUiLocale(_place.UiLang)?.Code;
        return code is not null && IcomLink.IsWireLang(code) ? code : null;
    }

    private static string NewSession()
    {
        // The id is "pc", then the last 8 digits of the Unix milliseconds, then the first 6 hex
        // digits of a new GUID; for example, 1712345678901 ms gives "pc45678901" and six more
        // characters.
        var ms = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
        return "pc" + ms.Substring(ms.Length - 8) + Guid.NewGuid().ToString("N").Substring(0, 6);
    }

    public void Dispose()
    {
        // Runs once; poll, media and link stop before the media handlers are detached.
        if (_disposed) return;
        _disposed = true;
        StopPoll(); StopMedia(); StopLink();
        _media.TokenRequested -= OnTokenRequested;
        _media.SignalOut -= OnSignalOut;
        _media.Text -= OnText;
        _media.Detected -= OnDetected;
        _media.Phase -= OnPhase;
        _media.Mic -= OnMic;
        _media.Channel -= OnChannel;
        _media.PeerTalk -= OnDcPeerTalk;
        _media.Speaking -= OnSpeaking;
        _media.Usage -= OnUsage;
        _media.Restart -= OnMediaRestart;
    }
}
