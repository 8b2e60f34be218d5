/*
 * Keeps one Windows PC's connections to telephony locations: exactly one active line in Account
 * plus further lines in _others, all persisted through the store. ConnectAsync registers a
 * connection through the line's brand API and hands it to Place, while SwitchView, DropView and
 * the disconnect methods move lines between the active slot and the others. The status checks all
 * go through StatusAsync, which may run via the circuit. Their results either merge into the
 * line's transport, mark it revoked, or (on errors PlaceLoss maps to a reason) withdraw the line
 * and record a PlaceLoss. After every await the code re-checks under _linesLock that the line is
 * still where it was before writing.
 */
using System.Text.Json;
using VelreVan.Api;
using VelreVan.Offline;

namespace VelreVan.Device;

/// <summary>
/// Подключение Windows к мобильной точке.
///
/// Умеет несколько мест сразу, а звонит — в одно: активно всё время одно,
/// остальные держат соединение и ждут на удержании.
/// </summary>
public sealed class PhoneDeviceConnector
{
    /// <summary>
    /// Main cloud API; ApiOf falls back to it for lines with no brand or with a brand _apiFor
    /// cannot resolve.
    /// </summary>
    private PhoneApi _api;
    private PhoneDeviceStore _store;
    /// <summary>
    /// Bound to the active line's binding; informed of successful status reads, confirmed
    /// revocations, and cleared when no line remains.
    /// </summary>
    private PaLocalProfile? _profile;
    /// <summary>
    /// Optional; when present it wraps every status fetch and is asked to probe after a line is
    /// connected or becomes active.
    /// </summary>
    private PaCloudCircuit? _circuit;
    /// <summary>Источник снимка состояния. <c>null</c> — снимок спрашивается через API бренда строки (<see cref="ApiOf"/>).</summary>
    private PhoneApi? _statusApi;
    /// <summary>The cloud API of another brand, by its domain; a brand without one goes through <see cref="_api"/>.</summary>
    private readonly Func<string, PhoneApi?>? _apiFor;

    /// <summary>
    /// Injectable clock; defaults to UTC now, and every throttle and transport merge reads time
    /// from here.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// Log sink; the default discards messages.
    /// </summary>
    private readonly Action<string> _log;

    /// <summary>
    /// Every write to Account, _others, _revokedOthers and _othersIceCheck after construction
    /// happens under this lock; readers such as Lines and Others return copies made under it.
    /// </summary>
    private readonly object _linesLock;
    /// <summary>
    /// Non-active lines in order. The order matters: DropView promotes the first non-revoked entry,
    /// and a demoted active line is inserted at the front by Place or at the promoted line's index
    /// by SwitchView.
    /// </summary>
    private readonly List<PhoneDeviceAccount> _others;
    /// <summary>
    /// Keys of non-active lines whose status showed no connection; the active line's flag lives in
    /// Revoked instead, and it moves between the two whenever lines swap.
    /// </summary>
    private readonly HashSet<string> _revokedOthers;
    /// <summary>
    /// Per-key time of the last status read for non-active lines, the counterpart of _lastIceCheck
    /// for MaintainOtherAsync throttling.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _othersIceCheck;

    public PhoneDeviceConnector(
        PhoneApi api, PhoneDeviceStore store,
        Func<DateTimeOffset>? now = null, Action<string>? log = null,
        PaLocalProfile? profile = null, PaCloudCircuit? circuit = null,
        PhoneApi? statusApi = null, Func<string, PhoneApi?>? apiFor = null)
    {
        _api = api;
        _apiFor = apiFor;
        _store = store;
        _profile = profile;
        _circuit = circuit;
        _statusApi = statusApi;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _log = log ?? (_ => { });
        // MinValue makes the first check after start never throttled.
        _lastIceCheck = DateTimeOffset.MinValue;
        _lastPinCheck = DateTimeOffset.MinValue;
        // Binds the profile to the stored active line, or to null when none is stored.
        Account = Bound(store.Load(), profile);
        _linesLock = new object();
        // Drops any stored other line with the active line's key, so a line is never both active
        // and among the others.
        _others = store.LoadOthers()
            .Where(o => store.Load() is not PhoneDeviceAccount a || LineKey(o) != LineKey(a))
            .ToList();
        _revokedOthers = new HashSet<string>(StringComparer.Ordinal);
        _othersIceCheck = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
        // Only the active line's revocation survives a restart, via the profile; other lines start
        // unmarked.
        Revoked = profile?.Revoked ?? false;
    }

    /// <summary>Интервал перечитывания status после отказа TLS-пина.</summary>
    public static readonly TimeSpan PinRecheck = TimeSpan.FromMinutes(10);

    /// <summary>Интервал сверки транспорта с сервером.</summary>
    public static readonly TimeSpan IceRecheck = TimeSpan.FromMinutes(1);

    /// <summary>Интервал сверки транспорта при срочной нужде.</summary>
    public static readonly TimeSpan IceUrgent = TimeSpan.FromSeconds(5);

    /// <summary>Интервал опроса запросов администратора.</summary>
    public static readonly TimeSpan DiagPollInterval = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Last status read for the active line, shared by VerifyAsync and RefreshTransportIfDueAsync
    /// for throttling.
    /// </summary>
    private DateTimeOffset _lastIceCheck;
    /// <summary>
    /// Last pin recheck; limits TlsPinRejectedAsync to one read per PinRecheck.
    /// </summary>
    private DateTimeOffset _lastPinCheck;

    public PhoneDeviceAccount? Account { get; private set; }

    /// <summary>Ключ строки этого компьютера — владелец+место.</summary>
    public static string LineKey(PhoneDeviceAccount a) => a.OwnerId + ":" + a.LocationId;

    /// <summary>Строка названного места: совпадение по ключу либо по месту.</summary>
    public PhoneDeviceAccount? Find(string place)
    {
        // Key match is tried first, then bare location id; if two owners share a location id, the
        // first in Lines wins, so the active line is preferred.
        var lines = Lines;
        return lines.FirstOrDefault(a => LineKey(a) == place)
            ?? lines.FirstOrDefault(a => a.LocationId == place);
    }

    /// <summary>Строки «других мест».</summary>
    public IReadOnlyList<PhoneDeviceAccount> Others { get { lock (_linesLock) return _others.ToList(); } }

    /// <summary>Все места этого ПК: ходовое первым, остальные следом.</summary>
    public IReadOnlyList<PhoneDeviceAccount> Lines
    {
        get
        {
            // Returns a fresh list so callers can iterate without holding the lock.
            lock (_linesLock) return Account is { } a ? new[] { a }.Concat(_others).ToList() : _others.ToList();
        }
    }

    /// <summary>Строка по ключу <see cref="LineKey"/> — ходовое или свернутое место.</summary>
    public PhoneDeviceAccount? LineOf(string key)
    {
        // The active line is checked before the others.
        lock (_linesLock)
            return Account is { } a && LineKey(a) == key ? a : _others.FirstOrDefault(o => LineKey(o) == key);
    }

    /// <summary>Место, чьё соединение подтверждённо отключено.</summary>
    public bool IsRevoked(PhoneDeviceAccount a)
    {
        // The active line answers from Revoked, any other from _revokedOthers.
        lock (_linesLock)
            return Account is { } x && LineKey(x) == LineKey(a) ? Revoked : _revokedOthers.Contains(LineKey(a));
    }

    /// <summary>Ходовая линия отозвана.</summary>
    public bool Revoked { get; private set; }

    public PaLocalProfile? Profile => _profile;

    public PaCloudCircuit? Circuit => _circuit;

    /// <summary>
    /// True only with no active line and the store flag set; the flag is set when a disconnect or
    /// withdrawal empties every line, and cleared by Place and Forget.
    /// </summary>
    public bool HeldOff { get { return Account == null && _store.HeldOff(); } }

    public PhoneDeviceStatus? LastStatus { get; private set; }

    public string DeviceId => _store.DeviceId();

    /// <summary>Подпись устройства в кабинете (<c>device_label</c>).</summary>
    public static string DeviceLabel(string machineName)
        => "💻 " + (string.IsNullOrWhiteSpace(machineName) ? "Windows" : machineName.Trim());

    /// <summary>Подключение Windows к мобильной точке: регистрация соединения на АТС.</summary>
    public async Task<ConnectOutcome> ConnectAsync(
        string ownerId, PhoneLocation location, string deviceLabel,
        CancellationToken ct = default, bool asView = true, string? brand = null)
    {
        // At most two attempts. When the server reports credentials already issued but returns
        // none, the loop retries once: attempt 1 continues, attempt 2 fails as Failed(200,
        // "no_credentials").
        for (var attempt = 1; ; attempt++)
        {
            PhoneDeviceConnectResult result;
            try
            {
                // A new request id each attempt; an API exception is mapped by MapFailure and is
                // never retried.
                result = await ApiOf(brand).DeviceConnectAsync(ownerId, location.Id, DeviceId,
                    deviceLabel, PhoneApi.NewRequestId(), ct).ConfigureAwait(false);
            }
            catch (PhoneApiException ex) { return MapFailure(ex); }

            var cred = result.Credentials;
            if (cred is null)
            {
                // Пароль уже выдан раньше — одна повторная попытка.
                if (!result.CredentialsAlreadyIssued || attempt >= 2)
                    return new ConnectOutcome.Failed(200, "no_credentials", "");
                continue;
            }
            // The transport is built from the connect result at the current clock time.
            var account = new PhoneDeviceAccount(ownerId, location.Id, location.Name,
                DeviceId, result.ConnectionId, result.Extension, result.DisplayName, cred,
                PhoneDeviceTransport.From(result, _now()), brand);
            // Default asView=true makes the new line active; with false it lands among the others
            // if another line is active.
            Place(account, asView);
            _circuit?.RequestProbe();
            _log($"ПК подключён к точке {location.Id}: соединение {result.ConnectionId}, добавочный {result.Extension}, " +
                 $"tls={(result.Tls is null ? "нет" : "пин")}, ice={account.Transport.IceServers.Count}");
            return new ConnectOutcome.Connected(account, result.Created);
        }
    }

    /// <summary>Ставит место ходовым либо, при <c>asView = false</c> и другом ходовом, — в «другие места».</summary>
    private void Place(PhoneDeviceAccount account, bool asView)
    {
        // Three cases. If another line is active and asView is false, the new line replaces or
        // appends among the others and nothing else changes, not even the held-off flag. If
        // another line is active and asView is true, the current line is demoted first. Otherwise
        // the active line is simply replaced.
        var key = LineKey(account);
        lock (_linesLock)
        {
            var current = Account;
            if (current is not null && LineKey(current) != key && !asView)
            {
                // Same key replaces in place, keeping its position; a new key is appended.
                var at = _others.FindIndex(o => LineKey(o) == key);
                if (at >= 0) _others[at] = account; else _others.Add(account);
                // A fresh connection is not revoked.
                _revokedOthers.Remove(key);
                _store.SaveOthers(_others);
                return;
            }
            if (current is not null && LineKey(current) != key)
            {
                // Removes the incoming line from the others so it is not listed twice once active.
                _others.RemoveAll(o => LineKey(o) == key);
                _revokedOthers.Remove(key);
                // The demoted line goes to the front, so DropView would pick it first unless it is
                // revoked.
                _others.Insert(0, current);
                // The active line's revoked flag travels with it into the set.
                if (Revoked) _revokedOthers.Add(LineKey(current));
                _store.SaveOthers(_others);
                // The new active line gets no stale status, and its first checks are not
                // throttled.
                LastStatus = null; _lastIceCheck = DateTimeOffset.MinValue; _lastPinCheck = DateTimeOffset.MinValue;
            }
            _store.Save(account);
            // Reached by both the demotion case and the no-other-active case; the new line always
            // starts unrevoked.
            Account = account; Revoked = false;
        }
        _store.SetHeldOff(false);
        _profile?.Bind(BindingOf(account));
    }

    /// <summary>Делает ходовым место, уже лежащее среди «других мест»; прежнее ходовое встаёт на его позицию.</summary>
    /// <returns><c>false</c> — место не найдено среди «других мест».</returns>
    public bool SwitchView(string place)
    {
        // Lookup outside the lock; the line is then looked up again under the lock, since it may
        // have moved meanwhile.
        var target = Find(place);
        if (target is null) return false;
        var key = LineKey(target);
        PhoneDeviceAccount current;
        bool revokedTarget;
        lock (_linesLock)
        {
            // Already active counts as success.
            if (Account is { } x && LineKey(x) == key) return true;
            var index = _others.FindIndex(o => LineKey(o) == key);
            if (index < 0) return false;
            // Here current holds the target line taken from the others.
            current = _others[index];
            _others.RemoveAt(index);
            // The target's revoked mark becomes the active Revoked flag.
            revokedTarget = _revokedOthers.Remove(LineKey(current));
            if (Account is { } active)
            {
                // The former active takes the vacated index: with active A and others [B, C],
                // switching to C gives active C and others [B, A].
                _others.Insert(index, active);
                if (Revoked) _revokedOthers.Add(LineKey(active));
            }
            _store.Save(current);
            _store.SaveOthers(_others);
            Account = current; Revoked = revokedTarget;
            LastStatus = null;
            _lastIceCheck = DateTimeOffset.MinValue; _lastPinCheck = DateTimeOffset.MinValue;
        }
        _profile?.Bind(BindingOf(current));
        // Revocation is re-confirmed after binding so the profile applies it to the new binding.
        if (revokedTarget) _profile?.RevokeConfirmed(BindingOf(current));
        _circuit?.RequestProbe();
        _log("место просмотра → " + current.LocationId);
        return true;
    }

    internal static ConnectOutcome MapFailure(PhoneApiException e)
    {
        // Offline wins over any code. The arms are tried top to bottom, so a named code beats the
        // NotDeployed and PbxFeatureMissing flags, and "field_not_allowed" only counts when
        // neither flag is set.
        if (e.Offline) return new ConnectOutcome.Offline();
        return e.Code switch
        {
            "no_extension" => new ConnectOutcome.NoExtension(),
            "self_service_disabled" => new ConnectOutcome.SelfServiceDisabled(),
            "device_limit" => new ConnectOutcome.DeviceLimit(
                e.Body is { ValueKind: JsonValueKind.Object } b ? PhoneJson.Objects(b, "devices").Select(PhoneJson.Device).ToList()
                                                                 : new List<PhoneDevice>()),
            _ when e.NotDeployed => new ConnectOutcome.NotDeployed(),
            _ when e.PbxFeatureMissing => new ConnectOutcome.PbxNotReady(),
            "field_not_allowed" => new ConnectOutcome.NotDeployed(),
            _ => new ConnectOutcome.Failed(e.Status, e.Code, e.Message),
        };
    }

    /// <summary>Подтверждает, что соединение ещё является местом.</summary>
    public async Task<bool> VerifyAsync(CancellationToken ct = default) =>
        await VerifyAsync(false, ct).ConfigureAwait(false);

    /// <summary>
    /// Foreground is passed to the circuit with the status fetch.
    /// </summary>
    public async Task<bool> VerifyAsync(bool foreground, CancellationToken ct = default)
    {
        if (Account is not { } a) return false;
        PhoneDeviceStatus st;
        bool wasRevoked;
        try
        {
            // Status read for the active line captured before the await.
            st = await StatusAsync(a, foreground, ct).ConfigureAwait(false);
        }
        catch (PhoneApiException ex) { _log($"сверка соединения: {ex.Status} {ex.Code}"); return Lose(a, ex); }
        // The active line changed during the await; the result belongs to a line that is no longer
        // active and is discarded.
        if (!IsView(a)) return false;
        // A full verify also counts as a transport check for RefreshTransportIfDueAsync.
        _lastIceCheck = _now();
        LastStatus = st;
        Seen(st);
        // Not connected: the loss is recorded only on the first detection while Revoked is false,
        // yet true is returned every time.
        if (!st.Connected)
        {
            if (!Revoked)
            {
                _log("сервер не видит соединения этого ПК — отключено владельцем");
                Notify(new PlaceLoss(a.OwnerId, a.LocationId, a.LocationName, PlaceLossReason.DeviceRevoked));
            }
            MarkRevoked(a); return true;
        }
        // Remembered so a line that comes back reports a change even when its transport is
        // unchanged.
        wasRevoked = Revoked;
        Revoked = false;
        // Пароль соединения сброшен в кабинете — переподключаемся.
        if (st.CredentialsVersion is { } cv && cv > a.Credentials.CredentialsVersion)
        {
            _log($"пароль соединения сброшен в кабинете (v{a.Credentials.CredentialsVersion} → v{cv}) — переподключаемся");
            return await ConnectAsync(a.OwnerId, new PhoneLocation(a.LocationId, a.LocationName),
                DeviceLabel(Environment.MachineName), ct, true, a.Brand).ConfigureAwait(false) is ConnectOutcome.Connected;
        }
        return Apply(st) || wasRevoked;
    }

    /// <summary>Сверяет транспорт с сервером, когда он устарел или нужен срочно.</summary>
    public async Task<bool> RefreshTransportIfDueAsync(bool urgent = false, CancellationToken ct = default)
    {
        if (Account is not { } a) return false;
        var now = _now();
        // Non-urgent calls act only when the transport says it needs refreshing; urgent calls skip
        // that test.
        if (!urgent && !a.Transport.NeedsRefresh(now)) return false;
        // Throttle: 1 minute normally, 5 seconds when urgent; an urgent call 3 seconds after the
        // last check returns false.
        if (now - _lastIceCheck < (urgent ? IceUrgent : IceRecheck)) return false;
        // Stamped before the fetch, so a failing call is throttled too.
        _lastIceCheck = now;
        try
        {
            var st = await StatusAsync(a, false, ct).ConfigureAwait(false);
            if (!IsView(a)) return false;
            LastStatus = st;
            Seen(st);
            // Unlike VerifyAsync, revocation is marked without notifying a loss.
            if (!st.Connected) { MarkRevoked(a); return true; }
            return Apply(st);
        }
        catch (PhoneApiException ex) { _log($"освежение TURN: {ex.Status} {ex.Code}"); return Lose(a, ex); }
    }

    /// <summary>TLS к АТС отказал в пине: перечитывает status не чаще <see cref="PinRecheck"/>.</summary>
    public async Task<bool> TlsPinRejectedAsync(CancellationToken ct = default)
    {
        if (Account is not { } a) return false;
        var now = _now();
        // At most one status read per 10 minutes, whatever the outcome.
        if (now - _lastPinCheck < PinRecheck) return false;
        _lastPinCheck = now;
        _log($"сертификат АТС не совпал с закреплённым — перечитываем status");
        try
        {
            var st = await StatusAsync(a, false, ct).ConfigureAwait(false);
            // A disconnected status returns false and is not marked revoked here.
            if (!st.Connected) return false;
            // Pin captured before Apply replaces the account's transport.
            var was = a.Transport.Tls;
            var changed = Apply(st);
            // An unchanged server fingerprint means the pin failure persists; the line stays on
            // TLS.
            if (st.Tls is not null && st.Tls == was)
                _log($"сервер подтверждает тот же отпечаток — без связи, на TCP не переходим");
            return changed;
        }
        catch (PhoneApiException ex) { _log($"перечитывание пина: {ex.Status} {ex.Code}"); return Lose(a, ex); }
    }

    /// <summary>Опрос запросов администратора на диагностику для ходового места.</summary>
    public async Task<PhoneDiagRequest?> PollDiagAsync(CancellationToken ct = default)
    {
        // No polling for a revoked or missing active line.
        if (Account is not { } a || Revoked) return null;
        try
        {
            var st = await StatusAsync(a, false, ct).ConfigureAwait(false);
            // Compares device and location ids only, not the owner; a changed active line discards
            // the result.
            if (Account?.DeviceId != a.DeviceId || Account?.LocationId != a.LocationId) return null;
            LastStatus = st;
            Seen(st);
            // Also raised through DiagRequested by Seen.
            return st.DiagRequest;
        }
        catch (PhoneApiException ex) { _log($"опрос запросов администратора: {ex.Status} {ex.Code}"); Lose(a, ex); return null; }
    }

    /// <summary>
    /// Both events fire only for connected status.
    /// </summary>
    private void Seen(PhoneDeviceStatus st)
    {
        if (st.Connected && st.DiagRequest is { } diag) DiagRequested?.Invoke(diag);
        if (st.Connected) StatusRead?.Invoke(st);
    }

    private async Task<PhoneDeviceStatus> StatusAsync(PhoneDeviceAccount a, bool foreground, CancellationToken ct)
    {
        // A set _statusApi serves status for every line, overriding the brand API.
        var src = _statusApi ?? ApiOf(a.Brand);
        Task<(PhoneDeviceStatus Status, DateTimeOffset? DateTime)> fetch(CancellationToken c) =>
            src.DeviceStatusDatedAsync(a.OwnerId, a.LocationId, DeviceId, c);
        (PhoneDeviceStatus Status, DateTimeOffset? DateTime) r = _circuit is null
            ? await fetch(ct).ConfigureAwait(false)
            : await _circuit.RunAsync($"status:{a.OwnerId}:{a.LocationId}:{a.DeviceId}", fetch, foreground, ct).ConfigureAwait(false);
        var (st, serverTime) = r;
        // The profile hears of success, with the server's time, only for connected status.
        if (st.Connected) _profile?.StatusOk(BindingOf(a), serverTime);
        return st;
    }

    /// <summary>The API of a line's brand; the main one for a line without a brand or of a brand it has none for.</summary>
    private PhoneApi ApiOf(string? brand) =>
        brand is { Length: > 0 } b && _apiFor?.Invoke(b) is { } forBrand ? forBrand : _api;

    /// <summary>
    /// Binding from owner, location, device and connection ids; used for every profile call.
    /// </summary>
    public static PaBinding BindingOf(PhoneDeviceAccount a) =>
        new PaBinding(a.OwnerId, a.LocationId, a.DeviceId, a.ConnectionId);

    /// <summary>
    /// Used by the constructor to bind the profile before Account is set.
    /// </summary>
    private static PhoneDeviceAccount? Bound(PhoneDeviceAccount? account, PaLocalProfile? profile)
    {
        profile?.Bind(account is null ? null : BindingOf(account));
        return account;
    }

    /// <summary>Место ещё занимает ходовую линию.</summary>
    private bool IsView(PhoneDeviceAccount a) => Account is { } x && LineKey(x) == LineKey(a);

    /// <summary>
    /// Sets the active flag whatever a is; callers confirm a is the active line first.
    /// </summary>
    private void MarkRevoked(PhoneDeviceAccount a)
    {
        Revoked = true;
        _profile?.RevokeConfirmed(BindingOf(a));
    }

    /// <summary>Отключиться от ходового места; его место занимает одно из других.</summary>
    public async Task DisconnectAsync(CancellationToken ct = default)
    {
        // The server call runs first; if it throws, the local state stays unchanged.
        if (Account is { } a)
            await ApiOf(a.Brand).DeviceDisconnectAsync(a.OwnerId, a.LocationId, DeviceId, PhoneApi.NewRequestId(), ct).ConfigureAwait(false);
        // Promotes one of the others if any exists.
        DropView();
        // No line left: held off until the next Place or Forget.
        if (Account is null) _store.SetHeldOff(true);
    }

    /// <summary>Отключиться от одного места; ходовое — через <see cref="DisconnectAsync(CancellationToken)"/>.</summary>
    public async Task DisconnectAsync(string place, CancellationToken ct = default)
    {
        // Unknown place does nothing.
        if (Find(place) is not { } target) return;
        // The active line takes the path that promotes a replacement.
        if (IsView(target)) { await DisconnectAsync(ct).ConfigureAwait(false); return; }
        var locationId = target.LocationId;
        // Re-read from a fresh snapshot; the line may have vanished since Find.
        var a = Others.FirstOrDefault(o => LineKey(o) == LineKey(target));
        if (a is null) return;
        // A failed server call leaves the line in place.
        await ApiOf(a.Brand).DeviceDisconnectAsync(a.OwnerId, a.LocationId, DeviceId, PhoneApi.NewRequestId(), ct).ConfigureAwait(false);
        lock (_linesLock)
        {
            // All traces of the key are removed, including its throttle time.
            _others.RemoveAll(o => LineKey(o) == LineKey(a));
            _revokedOthers.Remove(LineKey(a));
            _othersIceCheck.Remove(LineKey(a));
            _store.SaveOthers(_others);
        }
        _log("ПК отключён от точки " + locationId);
    }

    /// <summary>Снимает ходовое место: ходовым становится первое неотозванное из других, иначе любое, иначе никакое.</summary>
    private void DropView()
    {
        PhoneDeviceAccount? place;
        bool revoked;
        lock (_linesLock)
        {
            // Prefers the first non-revoked line: with others [B revoked, C], C becomes active;
            // with only revoked lines, the first one does.
            place = _others.FirstOrDefault(o => !_revokedOthers.Contains(LineKey(o))) ?? _others.FirstOrDefault();
            if (place is null)
            {
                // No other line: the stored active record is cleared as well.
                _store.Clear(); Account = null; Revoked = false; LastStatus = null; place = null; revoked = false;
            }
            else
            {
                _others.Remove(place);
                // The promoted line's revoked mark becomes Revoked.
                revoked = _revokedOthers.Remove(LineKey(place));
                _othersIceCheck.Remove(LineKey(place));
                _store.Save(place); _store.SaveOthers(_others);
                Account = place; Revoked = revoked; LastStatus = null; _lastIceCheck = DateTimeOffset.MinValue; _lastPinCheck = DateTimeOffset.MinValue;
            }
        }
        // With no lines left the profile is cleared rather than rebound.
        if (place is null) { _profile?.Clear(); return; }
        _profile?.Bind(BindingOf(place));
        // Revocation is re-confirmed against the new binding.
        if (revoked) _profile?.RevokeConfirmed(BindingOf(place));
        _circuit?.RequestProbe();
    }

    /// <summary>Забыть только локальное состояние этого ПК.</summary>
    public void Forget()
    {
        lock (_linesLock)
        {
            // Local state only; no server call is made, and the held-off flag and stored losses
            // are reset too.
            _store.Clear(); _store.SetHeldOff(false); _store.ClearLosses(); _others.Clear(); _revokedOthers.Clear(); _othersIceCheck.Clear();
            Account = null; Revoked = false; LastStatus = null;
        }
        _profile?.Clear();
    }

    /// <summary>Сверка всех «других мест».</summary>
    public async Task<bool> MaintainOthersAsync(bool verify, CancellationToken ct = default)
    {
        // Runs over a snapshot, one line at a time; true if any line changed.
        var changed = false;
        foreach (var o in Others)
            changed |= await MaintainOtherAsync(LineKey(o), verify, urgent: false, ct).ConfigureAwait(false);
        return changed;
    }

    /// <summary>Сверка одного из «других мест» по ключу.</summary>
    public async Task<bool> MaintainOtherAsync(string key, bool verify, bool urgent, CancellationToken ct = default)
    {
        // verify=true bypasses both the refresh test and the throttle.
        var now = _now();
        PhoneDeviceAccount a;
        lock (_linesLock)
        {
            if (_others.FirstOrDefault(o => LineKey(o) == key) is not { } x) return false;
            a = x;
            if (!verify)
            {
                if (!urgent && !a.Transport.NeedsRefresh(now)) return false;
                // Same throttle as the active line, tracked per key.
                if (_othersIceCheck.TryGetValue(key, out var last) && now - last < (urgent ? IceUrgent : IceRecheck)) return false;
            }
            // Stamped before the fetch, so failures are throttled too.
            _othersIceCheck[key] = now;
        }
        PhoneDeviceStatus st;
        try { st = await StatusAsync(a, false, ct).ConfigureAwait(false); }
        catch (PhoneApiException ex) { _log($"сверка места {a.LocationId}: {ex.Status} {ex.Code}"); return Lose(a, ex); }
        bool wasRevoked;
        lock (_linesLock)
        {
            // Re-checked after the await: the line may have been removed or promoted meanwhile.
            if (_others.FirstOrDefault(o => LineKey(o) == key) is not { } x) return false;
            a = x;
            // Connected clears the mark, and wasRevoked is true if it was set. Not connected
            // returns false when the line is already marked, so each revocation is reported once.
            if (st.Connected) wasRevoked = _revokedOthers.Remove(key);
            else if (!_revokedOthers.Add(key)) return false;   // уже известен отзывом
            else wasRevoked = false;
        }
        if (!st.Connected)
        {
            _log("сервер не видит соединения места " + a.LocationId + " — отключено владельцем");
            Notify(new PlaceLoss(a.OwnerId, a.LocationId, a.LocationName, PlaceLossReason.DeviceRevoked));
            return true;
        }
        // Reconnect with asView=false, so Place replaces the record among the others.
        if (st.CredentialsVersion is { } cv && cv > a.Credentials.CredentialsVersion) {
            _log($"пароль соединения места " + a.LocationId + " сброшен в кабинете — переподключаемся");
            return await ConnectAsync(a.OwnerId, new PhoneLocation(a.LocationId, a.LocationName), DeviceLabel(Environment.MachineName), ct, false, a.Brand).ConfigureAwait(false) is ConnectOutcome.Connected || wasRevoked;
        }
        // Merged against the record captured under the lock before the fetch.
        var transport = a.Transport.Merge(st, _now());
        if (transport == a.Transport) return wasRevoked;
        lock (_linesLock)
        {
            var at = _others.FindIndex(o => LineKey(o) == key);
            if (at < 0) return wasRevoked;
            // Replaces only the transport at the line's current index.
            _others[at] = a with { Transport = transport };
            _store.SaveOthers(_others);
        }
        // A change in call log settings alone is saved but not reported as a change.
        return wasRevoked || transport with { Calllog = a.Transport.Calllog } != a.Transport;
    }

    /// <summary>Место потеряно по ответу сервера.</summary>
    public event Action<PlaceLoss>? PlaceLost;

    /// <summary>Неподтверждённые потери мест.</summary>
    public IReadOnlyList<PlaceLoss> PendingLosses => _store.Losses();

    /// <summary>Подтвердить потери мест.</summary>
    public void AcknowledgeLosses() => _store.ClearLosses();

    /// <summary>
    /// Errors without a loss reason are not losses: false, and nothing changes.
    /// </summary>
    private bool Lose(PhoneDeviceAccount a, PhoneApiException e)
    {
        if (PlaceLoss.ReasonOf(e) is not { } reason) return false;
        // A line already gone is not reported again.
        if (!Withdraw(a)) return false;
        _log($"доступ к месту {a.LocationId} отключён сервером ({e.Code}/{reason}) — ПК вышел из места");
        Notify(new PlaceLoss(a.OwnerId, a.LocationId, a.LocationName, reason));
        return true;
    }

    private bool Withdraw(PhoneDeviceAccount a)
    {
        // The active line is replaced via DropView; held off if nothing remains.
        if (IsView(a)) { DropView(); if (Account is null) _store.SetHeldOff(true); return true; }
        lock (_linesLock)
        {
            // Zero removed means the line was not among the others.
            if (_others.RemoveAll(o => LineKey(o) == LineKey(a)) == 0) return false;
            _revokedOthers.Remove(LineKey(a));
            _othersIceCheck.Remove(LineKey(a));
            _store.SaveOthers(_others);
        }
        return true;
    }

    private void Notify(PlaceLoss loss)
    {
        // Persisted before the event fires, so PendingLosses contains it even if a handler throws.
        _store.AddLoss(loss);
        PlaceLost?.Invoke(loss);
    }

    /// <summary>Вливает транспорт из status в ходовое место.</summary>
    private bool Apply(PhoneDeviceStatus st)
    {
        // Merges into the active line at call time; callers have checked it is the line they
        // fetched for.
        if (Account is not { } a) return false;
        var merged = a.Transport.Merge(st, _now());
        // Equal transport means nothing is saved.
        if (merged == a.Transport) return false;
        var next = a with { Transport = merged };
        PhoneDeviceAccount cur;
        lock (_linesLock)
        {
            cur = Account!;
            // The active line changed during the merge: nothing is written.
            if (cur is null || LineKey(cur) != LineKey(a)) return false;
            _store.Save(next); Account = next;
        }
        // A change in call log settings alone is saved but returns false; any other difference
        // returns true.
        if (merged with { Calllog = a.Transport.Calllog } == a.Transport)
        {
            _log("журнал по SIP: " + (merged.Calllog?.Push == true ? "АТС шлёт" : "нет признака"));
            return false;
        }
        _log($"транспорт обновлён: ice={merged.IceServers.Count}, tls={(merged.Tls is null ? "нет" : "пин")}, политика={merged.Policy?.Id ?? "—"}");
        return true;
    }

    public event Action<PhoneDiagRequest>? DiagRequested;

    public event Action<PhoneDeviceStatus>? StatusRead;

}
