using System.Globalization;
using System.Text.Json;
using Garvora.Core.Net;
using VelreVan.Api;
using Garvora.Voip.Cloud;
using Garvora.Voip.Intercom;
using Garvora.Voip.Rtc;
using ic = Garvora.Voip.Intercom;

namespace VelreVan.Intercom;

/// <summary>
/// Шов UI и API для интеркома: пункт «Интерком» в кнопках-действиях и стойки подтверждения (<see cref="Garvora.Voip.Intercom.IcomRole"/>),
/// открытая сессия выбранной стойки (<see cref="IntercomSession"/>, часть 1). Провод складывается в
/// <see cref="IntercomSettingsAdapter"/> и <see cref="IntercomCallPaneAdapter"/>.
///
/// Вердикт пункта подтягивается снимком: снимок, presence стоек и subscribe после (<see cref="RefreshEntryAsync"/>) —
/// отсюда <see cref="Entry"/> и <see cref="Changed"/>; отрисовка по <see cref="EntryView"/> — кнопка действия и
/// настройки согласований. Сессия одна: <see cref="OpenPairAsync"/> открывает пару с выбранной стойки (открывает
/// /settings?tab=security&amp;panel=intercom&amp;device= и кнопка вызова), повторное открытие той же стойки — ту же
/// сессию; другая стойка — закрывает текущую и открывает эту; <see cref="Close"/> уходит при закрытии сампочта и панели
/// и при таске со стойки — соединение стойка↔вебхан одно и без операторского таска; кнопку «Таск со стойки»
/// страница внизу закрывает тем же событием (`close-talk`), геометрия col-contacts именно это и обещает — ручку
/// шевронов она не передаёт, закрывать пару по ней нельзя (5.45.252: «Закрывается вместе с таском»); в открытую
/// сессию целятся тестовые треки файла ещё не открытой, чужая сессия и away не принимают. Режим видео
/// сессии — общий на эти панели и формы одного коллера, передача на Web клиента и в служебку —
/// <see cref="IntercomMode"/>.
/// </summary>
public sealed class IntercomHub : IDisposable
{
    /// <summary>
    /// Tick period of the QR clock.
    /// </summary>
    public static readonly TimeSpan GuestTickEvery = TimeSpan.FromSeconds(1);

    private readonly PhoneApi _api;
    private readonly Func<CancellationToken, Task<IntercomPlace?>> _placeOf;
    private readonly Func<RtcMediaFactory?> _media;
    private readonly Func<CancellationToken, Task<string>> _idToken;
    private readonly IIntercomSecrets _secrets;
    private readonly ICloudSocketFactory? _sockets;
    private readonly TimeProvider? _timeArg;
    private readonly Action<string> _log;
    private readonly TimeProvider _time;
    private IcomMedia? _bridge;
    private RtcMediaFactory? _bridgeOf;
    private readonly SemaphoreSlim _gate;
    private int _gen;
    private IntercomPlace? _standsPlace;
    private ITimer? _guestTimer;
    private int _guestGen;
    private int _guestTicking;
    private long _guestErrAt;
    private string? _guestDeviceOverride;

    public IntercomHub(
        PhoneApi api,
        Func<CancellationToken, Task<IntercomPlace?>> placeOf,
        Func<RtcMediaFactory?> media,
        Func<CancellationToken, Task<string>> idToken,
        IIntercomSecrets secrets,
        Action<string>? log = null,
        ICloudSocketFactory? sockets = null,
        TimeProvider? time = null)
    {
        _api = api;
        _placeOf = placeOf;
        _media = media;
        _idToken = idToken;
        _secrets = secrets;
        _sockets = sockets;
        _timeArg = time;
        _log = log ?? (_ => {});
        // Sessions receive the supplied TimeProvider as given, possibly null, while the hub itself
        // falls back to the system clock.
        _time = _timeArg ?? TimeProvider.System;
        _gate = new SemaphoreSlim(1, 1);
        Entry = new IntercomEntry(false, null, IntercomPairState.None, null);
        Stands = TalkStands.None;
    }

    /// <summary>Текущий мост с готовым текущим местом, стоечная пара idle не открыта).</summary>
    public IntercomSession? Session { get; private set; }

    /// <summary>Вердикт пункта. Состояние стойки в snapshot — подписка; событие слетает, если вердикт сменился.</summary>
    public IntercomEntry Entry { get; private set; }

    /// <summary>Любое изменение состояния: вердикт, сессия пары, клавиши озвучки, медиа.</summary>
    public event Action? Changed;

    /// <summary>Протянуть вердикт пункта из снимка (подписки страха). Вызывать после каждого снимка и смены свойства.</summary>
    public async Task RefreshEntryAsync(CancellationToken ct = default)
    {
        var place = await _placeOf(ct).ConfigureAwait(false);
        Place = place;
        if (place is null)
        {
            Overview = null;
            SetEntry(new IntercomEntry(false, null, IntercomPairState.None, null));
            return;
        }
        try
        {
            var o = await _api.IntercomOverviewAsync(place.OwnerId, place.LocationId, ct).ConfigureAwait(false);
            Overview = o;
            var dev = o.Devices.FirstOrDefault(d => d.Paired && d.Mine);
            var explain = o.Available ? null : IntercomKeys.ExplainKey(o.Reason);
            var open = Session;
            // A live staff session's shown pair state wins over the snapshot, which may lag behind
            // it.
            var pair = open is { Role: ic.IcomRole.Staff }
                ? open.View.PairShown
                : dev is null ? IntercomPairState.None : IntercomPairState.Paired;
            var uid = Jwt.Claim(await _idToken(ct).ConfigureAwait(false), "sub");
            // The entry is offered when the intercom is available or when there is a key to
            // explain why not.
            var next = new IntercomEntry(o.Available || explain is not null, explain, pair, dev?.Label)
            {
                PointEnabled = o.Policy.Enabled,
                Guest = o.Policy.Guest,
                Owner = uid is not null && uid == place.OwnerId,
            };
            // SetEntry ignores an equal entry, but Overview was just replaced. Changed is raised
            // here so views reading Overview still redraw.
            if (next == Entry) Changed?.Invoke();
            else SetEntry(next);
        }
        catch (PhoneApiException e)
        {
            _log($"интерком: вердикт — {e.Status} {e.Code}");
            Overview = null;
            SetEntry(new IntercomEntry(false, null, IntercomPairState.None, null));
        }
    }

    /// <summary>Вердикт оператора (здоровье, исключены, стоечные пары); null до первого <see cref="RefreshEntryAsync"/> и без места.</summary>
    public IntercomOverview? Overview { get; private set; }

    /// <summary>Место интеркома (<see cref="IntercomPlace"/>), null до первого <see cref="RefreshEntryAsync"/> и без места.</summary>
    public IntercomPlace? Place { get; private set; }

    /// <summary>Последняя подтверждённая стойка с этого хаба — выбранный пункт меню и ячейка настроек.</summary>
    public string? LastDeviceId { get; private set; }

    /// <summary>
    /// Меню талка всех стоек. Строки и выбор пункта (кого прятать) — чистое правило <see cref="IntercomEntryRules.State"/>;
    /// состояние активного прихода — живая сессия (<see cref="IntercomView.PairShown"/>), снимок догоняет позже.
    /// Отдельный провод без этого меню не пересобирает состояние пункта, поэтому оно замыкает пересборку на каждый
    /// <see cref="Changed"/>. null — превью без хаба: имена маскируются в строки меню, как в настройках.
    /// </summary>
    public IntercomEntryView EntryView(IReadOnlyList<IntercomEntryTalk>? talks = null)
    {
        var o = Overview;
        if (o is null) return IntercomEntryView.Hidden;
        var s = Session;
        var live = s is { Role: ic.IcomRole.Staff } ? s : null;
        var liveId = live?.DeviceId;
        var pairs = o.Devices.Where(d => d.Paired && d.Mine)
            .Select(d => new IntercomEntryPair(d.DeviceId, d.Label, d.Guest, Online(d)))
            .ToList();
        return IntercomEntryRules.State(new IntercomEntryInput(
            o.Available, o.Reason,
            o.Enable is not null, o.Policy.Guest is not null, o.Policy.Guest?.Available ?? false,
            pairs, LastDeviceId, talks ?? Array.Empty<IntercomEntryTalk>()));

        bool? Online(IntercomDevice d)
        {
            var on = d.Online;
            // Only the live session's device has its online flag overridden, and only for Paired
            // or PeerOffline. Other states keep the snapshot value.
            if (live is not null && d.DeviceId == liveId)
                on = live.View.PairShown switch
                {
                    IntercomPairState.Paired => true,
                    IntercomPairState.PeerOffline => false,
                    _ => on,
                };
            return on;
        }
    }

    /// <summary>Стойки: список, роль, наличие предзаны (снимок, <see cref="LoadStandsAsync"/>); ленивый гейт стойки, до первой загрузки нет.</summary>
    public TalkStands Stands { get; private set; }

    /// <summary>Снимок стоек загружен (отличает «нет стоек» от «ещё не грузили»).</summary>
    public bool StandsLoaded { get; private set; }

    /// <summary>Стойки под выбором: <see cref="TalkStands"/> и presence стоек — общими retained-событиями (cap 0). Для карт стоек и пикера стойки на странице компоновок.</summary>
    public async Task LoadStandsAsync(CancellationToken ct = default)
    {
        var place = await _placeOf(ct).ConfigureAwait(false);
        if (place is null) return;
        try
        {
            Stands = await _api.IntercomStandsAsync(place.OwnerId, place.LocationId, ct).ConfigureAwait(false);
            _standsPlace = place;
        }
        catch (PhoneApiException e) { _log($"интерком: стойки — {e.Status} {e.Code}"); }
        // Marked loaded even after a failed request, so the UI stops waiting. The stands place is
        // set only on success.
        StandsLoaded = true;
        Changed?.Invoke();
    }

    /// <summary>Карты стоек для ячейки «Интерком» (<see cref="IntercomStandView"/>); до загрузки места пусто.</summary>
    public IntercomStandRows StandRows() => IntercomStandRules.Rows(Stands.Stands, Stands.CanHost, _standsPlace is { } p ? PointBinding(p) : null, true);

    /// <summary>
    /// Подключить стойку (<see cref="ic.IcomRole.Stand"/>): занятость — точный exclusive-claim трафика стойки
    /// (позже заявивший взлетел с ответным кодом), без докзова; боль и кнопка — пикер панели.
    /// Кнопку и пикер гейтит вердикт в <see cref="IntercomStandRows"/>: свою ячейку, выбранную секунду назад,
    /// исключённую владельцем или из-под другого сампочта эта кнопка не электризует. Защита me —
    /// строго на каждое событие талка (<c>fromMe</c>); свой claim другой сампочт вернёт точным <c>own_stand</c>.
    /// Соперник не боится claim’а: тот же сампочт переживает ракету отдельной сборки (<see cref="PointBinding"/>).
    /// </summary>
    public async Task<IcText?> ConnectStandAsync(string deviceId, CancellationToken ct = default)
    {
        var place = await _placeOf(ct).ConfigureAwait(false);
        if (place is null) return new IcText("ctrUnavailable");
        try
        {
            // An empty binding is sent when nothing is saved for the place.
            await _api.IntercomStandClaimAsync(place.OwnerId, place.LocationId, deviceId, ct, PointBinding(place) ?? "").ConfigureAwait(false);
        }
        catch (PhoneApiException e)
        {
            var e1 = e.Body is { } b ? IntercomDevice.Str(b, "error") : null;
            // The body's error field wins over the exception code, and an empty one falls back to
            // the code.
            var code = e1 is { Length: > 0 } ? e1 : e.Code;
            _log($"интерком: подключить стойку — {e.Status} {code}");
            // Reload the stands after any failure so the rows reflect who holds them now. The
            // result is not awaited.
            _ = LoadStandsAsync(ct);
            return code switch
            {
                "stand_busy" when e.Body is { } b1
                    && b1.TryGetProperty("busyBy", out var by)
                    && IntercomDevice.Str(by, "label") is { } name1 && (name1 = name1.Trim()).Length > 0
                    => new IcText("ctrIsStandBusy", "name", name1),
                "stand_busy" => new IcText("ctrIsStandBusyAnon"),
                "own_stand" => new IcText("ctrIsStandThis"),
                "intercom_unavailable" when e.Body is { } b2
                    && IntercomEntryRules.IssueKey(IntercomDevice.Str(b2, "reason")) is { } key => new IcText(key),
                _ => new IcText("ctrUnavailable"),
            };
        }
        LastDeviceId = deviceId;
        // The new stand becomes the staff session's device. The stands and entry refreshes run
        // unawaited afterwards.
        await OpenStaff(ct, deviceId).ConfigureAwait(false);
        _ = LoadStandsAsync(ct);
        _ = RefreshEntryAsync(ct);
        return null;
    }

    /// <summary>
    /// Сессия выбранной стойки (<see cref="ic.IcomRole.Stand"/>), одна за мостом: та же — та же сессия, другая —
    /// закрыть текущую и открыть эту (<see cref="Close"/>); эпоха считает с текущей и отменяет зависшие открытия,
    /// экран состояния виден сразу. null — хаб тушит экран и звонка не будет.
    /// </summary>
    public Task<IntercomSession?> OpenPairAsync(string deviceId, CancellationToken ct = default)
    {
        // An empty id leaves LastDeviceId as it was but is still passed on, so the current session
        // is kept.
        if (deviceId is { Length: > 0 }) LastDeviceId = deviceId;
        return OpenStaff(ct, deviceId);
    }

    /// <summary>
    /// Включить пункт (<see cref="IntercomEnableOffer"/>): согласия приходят телом в момент включения, не через
    /// paired. Провалы приходят кодом статуса HTTP; ретрай включения — первый e-mail подтверждения
    /// (<c>email_verification_required</c>) уходит оператору уже при первом подключении, включение повторяется
    /// после подтверждения. Возвращает ключ текста ошибки или null. Боевого сброса нет — выключение только через
    /// выключение POINT на settings-доске.
    /// </summary>
    public async Task<string?> EnableAsync(bool ruConsent = false, CancellationToken ct = default)
    {
        var place = await _placeOf(ct).ConfigureAwait(false);
        var offer = place is not null ? Overview?.Enable : null;
        // Missing place, missing offer, or consent that the offer cannot accept all fail locally
        // without a request.
        if (place is null || offer is null || !IntercomEnable.CanSubmit(offer, ruConsent))
            return "ctrIsEnableFailed";
        try
        {
            await _api.IntercomEnableAsync(place.OwnerId, place.LocationId, IntercomEnable.Body(offer.Needs, ruConsent), ct).ConfigureAwait(false);
        }
        catch (PhoneApiException e)
        {
            _log($"интерком: включить — {e.Status} {e.Code}");
            return IntercomEnable.ErrorKey(e.Status, e.Code);
        }
        await RefreshEntryAsync(ct).ConfigureAwait(false);
        return null;
    }

    /// <summary>Место страницы интеркома; null — без интернет-аккаунта (отдаёт <c>placeOf</c> при постройке хаба).</summary>
    public Task<IntercomPlace?> PlaceAsync(CancellationToken ct = default) => _placeOf(ct);

    /// <summary>
    /// Привязка сампочта к месту: первый claim ставит фразу сервера, дальше проверка против неё; стойка боится
    /// только соперника (<c>stand_busy</c>), а меняет фразу только продлённая пара той же сборки. Под хаб читают
    /// и <see cref="OpenPairAsync"/>.
    /// </summary>
    public string? PointBinding(IntercomPlace p) => _secrets.Load(p.OwnerId, p.LocationId)?.DeviceId;

    /// <summary>Не приходят claim’ы с этой сборки под место — старая фраза не заменится новой.</summary>
    public void ForgetPointBinding(IntercomPlace p)
    {
        // Only the secret is dropped. The saved device id stays as the binding.
        if (_secrets.Load(p.OwnerId, p.LocationId) is { } s) _secrets.Save(p.OwnerId, p.LocationId, s.DeviceId, null);
    }

    /// <summary>
    /// Сессия для звонка: пара <see cref="ic.IcomRole.Staff"/> по <see cref="LastDeviceId"/> — озвучка, таск, скрин,
    /// viewer трека стойки. Открывается в фоне. Активный prepare file-сессии того же звонка переиспользуется —
    /// его реестр тестовых треков (окно открыто до разговора), UID-присваивания, озвучка расширения и гейт place
    /// переживают переход в соединение (5.45.222: трек HELLO после STOP указывал в фоновый prepare и уезжал в
    /// служебку); чужой выбор клиента едет повторным claim’ом. null — хаб тушит экран и звонка не будет.
    /// </summary>
    public async Task<IntercomSession?> OpenStaff(CancellationToken ct = default, string? preferDevice = null)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var cur = Session;
            if (cur is { Role: ic.IcomRole.Staff })
            {
                if (preferDevice is { } pd && cur.DeviceId != pd)
                {
                    // Video mode is switched off before the session moves to another device.
                    if (cur.View.Mode) await cur.SetModeAsync(false).ConfigureAwait(false);
                    await cur.RefreshAsync(ct, pd).ConfigureAwait(false);
                }
                if (cur.DeviceId is { } lid) LastDeviceId = lid;
                return cur;
            }
            var s = await Open(ic.IcomRole.Staff, ct).ConfigureAwait(false);
            if (s is not null) await s.RefreshAsync(ct, preferDevice).ConfigureAwait(false);
            if (s?.DeviceId is { } did) LastDeviceId = did;
            // The session may have been replaced or closed during the awaited refresh, because
            // Close does not take the gate. The caller gets null in that case, never a session
            // that is no longer current.
            return s is not null && ReferenceEquals(Session, s) ? s : null;
        }
        finally { _gate.Release(); }
    }

    /// <summary>Привязка фразы file-сессии к паре (5.45.217): службовый звонок на тот же POINT сохраняет её, код не показывается ни в какой форме.</summary>
    public void BindFromCall(IntercomPlace p, string deviceId, string secret, IReadOnlyList<string> disclose)
    {
        var cur = Session;
        // A running point session is closed before the new secret is saved.
        if (cur is { Role: ic.IcomRole.Point }) Close();
        _secrets.Save(p.OwnerId, p.LocationId, deviceId, secret);
        // An empty list is stored as null. A non-empty one is consumed by the next point session
        // opened and then cleared.
        _fromCallDisclose = disclose.Count > 0 ? disclose : null;
        Changed?.Invoke();
    }

    /// <summary>
    /// Сессия точки (<see cref="ic.IcomRole.Point"/>): knock-парк с найденной фразой, service/calgooks-раскладка,
    /// heartbeat, поллинг ожидания подтверждения. Повторный вызов — та же сессия. <paramref name="open"/> — тянуть
    /// мост и трансмит при старте (голосовой служебный звонок читает этот источник; неудача не рвёт прощание).
    /// </summary>
    public async Task<IntercomSession?> OpenPoint(string label, CancellationToken ct = default, bool open = false, IntercomPlace? place = null)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var cur = Session;
            // A point session is reused unless the caller now wants the stand opened and the
            // current one did not open it. A reused session that has not started yet gets its
            // start retried.
            if (cur is { Role: ic.IcomRole.Point } && (cur.OpenStand || !open)) { if (!cur.PointStarted) cur.RetryStart(); return cur; }
            var s = await Open(ic.IcomRole.Point, ct, place).ConfigureAwait(false);
            if (s is not null) await s.StartPointAsync(label, ct, open).ConfigureAwait(false);
            // Same rule as the staff open: a point session that stopped being current while
            // starting is not handed back.
            return s is not null && ReferenceEquals(Session, s) ? s : null;
        }
        finally { _gate.Release(); }
    }

    /// <summary>Снять интерком с этого компьютера (5.45.121-гейт для клиентов и ТГ-бота): при живой сессии PAIR.* со стоечной сессии, иначе стоечная попытка PAIR.STOP по сохранённой паре — бот без прощания, без PAIR.SAID, сессии нет.</summary>
    public async Task StopStandAsync(CancellationToken ct = default)
    {
        var s = Session;
        if (s is { Role: ic.IcomRole.Point })
        {
            await s.UnpairAsync(ct).ConfigureAwait(false);
            Close();
            return;
        }
        var p = await _placeOf(ct).ConfigureAwait(false);
        if (p is null || _secrets.Load(p.OwnerId, p.LocationId) is not { } saved) return;
        try
        {
            await _api.IntercomPairStopAsync(p.OwnerId, p.LocationId, saved.DeviceId, saved.Secret, ct).ConfigureAwait(false);
        }
        catch (PhoneApiException e) { _log($"интерком: снять стойку — {e.Status} {e.Code}"); }
        // The secret is cleared even when the stop request failed. The device id is kept.
        _secrets.Save(p.OwnerId, p.LocationId, saved.DeviceId, null);
        Changed?.Invoke();
    }

    private async Task<IntercomSession?> Open(ic.IcomRole role, CancellationToken ct, IntercomPlace? place = null)
    {
        Close();
        // Every open takes a fresh generation after Close has bumped it too. If another Close or
        // Open runs while the place is being awaited, the numbers no longer match and this open
        // returns null rather than installing a stale session.
        var gen = Interlocked.Increment(ref _gen);
        var p = await _placeOf(ct).ConfigureAwait(false) ?? place;
        var media = _media();
        if (p is null || media is null) return null;
        // Re-check after the only await here. A Close that ran in between has already moved the
        // generation on.
        if (gen != Volatile.Read(ref _gen)) return null;
        // The media bridge outlives sessions. It is rebuilt only when the factory returns a
        // different instance, and the old bridge is disposed first.
        if (_bridge is null || !ReferenceEquals(_bridgeOf, media))
        {
            _bridge?.Dispose();
            _bridge = new IcomMedia(media, _log);
            _bridgeOf = media;
        }
        var s = new IntercomSession(_api, p, role, _bridge, _idToken, _secrets, _sockets, _timeArg, _log);
        if (role == ic.IcomRole.Point && _fromCallDisclose is { } disclose)
        {
            s.SeedDisclose(disclose);
            _fromCallDisclose = null;
        }
        s.Changed += OnSessionChanged;
        Session = s;
        Changed?.Invoke();
        return s;
    }

    private void OnSessionChanged(IntercomView v)
    {
        // The label keeps its old value when the view has none.
        if (v.Role == ic.IcomRole.Staff && Entry.Pair != v.PairShown)
            SetEntry(Entry with { Pair = v.PairShown, Label = v.DeviceLabel ?? Entry.Label });
        if (v.Role == ic.IcomRole.Staff) GuestFromSession(v);
    }

    /// <summary>Закрыть текущую сессию: отменяет зависшие открытия, гасит видеорежим и освобождает сессию.</summary>
    public void Close()
    {
        // The generation moves on even with no session, which cancels any open still in progress.
        Interlocked.Increment(ref _gen);
        var s = Session;
        if (s is null) return;
        Session = null;
        s.Changed -= OnSessionChanged;
        // Video mode is switched off without waiting, before the session is disposed.
        if (s.Role == ic.IcomRole.Staff && s.View.Mode) _ = s.SetModeAsync(false);
        s.Dispose();
        Changed?.Invoke();
    }

    private void SetEntry(IntercomEntry e)
    {
        if (e == Entry) return;
        Entry = e;
        Changed?.Invoke();
    }

    private IReadOnlyList<string>? _fromCallDisclose;
    private string? _guestLive;

    /// <summary>QR-код визитора (<see cref="IntercomGuestCode"/>); null — показа нет. Сессия гостевая уже есть (переиспользуемая или повторный клик), ydetaka и toast уже на месте.</summary>
    public IntercomGuestCode? GuestCode { get; private set; }

    /// <summary>Гость принял и ещё не увиден раскладкой: одноразовый сигнал открыть экран «пересчитываю» прямо поверх визита (ydЬ, 5.45.250): визит не копит путь из ярлыков приёма, ярлыков пары (работник видит оба: визитку и «подключаешься»), ни тостов — переход Подключенности, и отсюда — по виднейшему <see cref="IntercomView.PairShown"/>. «Дальше» визит этот сигнал не покидает. Принята по UID стойки (страница focus=stant→panel=intercom, 5.45.251) и по гостевой сессии: единственная нога коммита полноэкрана вывода и переключения камер — на странице.</summary>
    public long? GuestJoinedAt { get; private set; }

    /// <summary>QR был, и его сессия ушла из Подключенности (гость ушёл / протухла): одноразовый сигнал показать «визит окончен» над раздачей. Регенерация («Дальше», 5.45.256) — без этого сигнала: подключенность не уходит мимоходом.</summary>
    public bool GuestEnded { get; private set; }

    /// <summary>Выдать новый QR-код посетителя: гостевое устройство места, сброс прежних сигналов визита и запуск часов QR.</summary>
    public async Task StartGuestAsync(
        bool fromEntry,
        bool next = false,
        CancellationToken ct = default)
    {
        var p = await _placeOf(ct).ConfigureAwait(false);
        if (p is null) return;
        var uid = Jwt.Claim(await _idToken(ct).ConfigureAwait(false), "sub");
        // The visitor device is derived from install, owner, location and user unless a
        // device_taken retry replaced it.
        var dev = _guestDeviceOverride ?? IntercomGuest.DeviceIdFor(p.InstallId, p.OwnerId, p.LocationId, uid);
        // Bumping the generation invalidates results of any issue or renew still running.
        var gen = Interlocked.Increment(ref _guestGen);
        var wasEntry = GuestCode?.FromEntry ?? false;
        _guestLive = null;
        // The staff session lets go of the guest device before it is issued anew.
        if (Session is { Role: ic.IcomRole.Staff } s) s.ReleaseDevice(dev);
        GuestEnded = false;
        GuestJoinedAt = null;
        // A code from Next keeps the entry origin of the code it replaces.
        GuestCode = new IntercomGuestCode(dev, null, 0, 0, true, null, fromEntry || (next && wasEntry));
        Changed?.Invoke();
        StartGuestTimer();
        await GuestIssueAsync(p, dev, gen, true, ct).ConfigureAwait(false);
    }

    private async Task GuestIssueAsync(IntercomPlace p, string dev, int gen, bool retryTaken, CancellationToken ct)
    {
        try
        {
            var pair = await _api.IntercomGuestStartAsync(p.OwnerId, p.LocationId, dev, false, p.UiLang, ct, null).ConfigureAwait(false);
            // The code was closed while the request was in flight, so the server has a pair nobody
            // will show. Stop it. This check comes before the generation check because the close
            // also bumps the generation.
            if (GuestCode is null)
            {
                await StopGuestPairAsync(p, dev).ConfigureAwait(false);
                return;
            }
            // A newer Start or a close moved the generation on, or the device was swapped. This
            // result belongs to an earlier code and is dropped.
            if (gen != Volatile.Read(ref _guestGen) || GuestCode.DeviceId != dev) return;
            GuestCode = IntercomGuest.CodeOf(pair, GuestCode);
            _log($"интерком: QR для посетителя — сессия {pair.DeviceId} эпоха {pair.Epoch}");
            Changed?.Invoke();
            // With no staff session yet, one is opened on the new guest device.
            var s = Session is { Role: ic.IcomRole.Staff } cur ? cur : await OpenStaff(ct, pair.DeviceId).ConfigureAwait(false);
            s?.UseDevice(pair with { Guest = true });
        }
        catch (PhoneApiException e)
        {
            var reason = GuestReason(e);
            _log($"интерком: guest/start — {e.Status} {reason}");
            if (gen != Volatile.Read(ref _guestGen) || GuestCode?.DeviceId != dev) return;
            // The device id is retried once with a fresh id, and retryTaken is false on that call.
            // The generation is kept so the retried result is still accepted.
            if (reason == "device_taken" && retryTaken)
            {
                var fresh = IntercomGuest.NewDeviceId();
                // The override persists for the hub's lifetime. Every later QR and knock accept
                // reuses the fresh id instead of the derived one.
                _guestDeviceOverride = fresh;
                GuestCode = GuestCode! with { DeviceId = fresh };
                await GuestIssueAsync(p, fresh, gen, false, ct).ConfigureAwait(false);
                return;
            }
            GuestError(reason);
        }
    }

    public async Task RenewGuestAsync(CancellationToken ct = default)
    {
        var c = GuestCode;
        if (c is null) return;
        var p = await _placeOf(ct).ConfigureAwait(false);
        if (p is null) return;
        // Renew reads the generation without bumping it. A Start or Close during the call makes
        // its result stale.
        var gen = Volatile.Read(ref _guestGen);
        GuestCode = c with { Busy = true, Error = null };
        Changed?.Invoke();
        // No URL means no issue has succeeded yet, so there is nothing to renew and the code is
        // issued again under the same generation.
        if (c.Url is null)
        {
            await GuestIssueAsync(p, c.DeviceId, gen, true, ct).ConfigureAwait(false);
            return;
        }
        try
        {
            var pair = await _api.IntercomGuestStartAsync(p.OwnerId, p.LocationId, c.DeviceId, true, p.UiLang, ct, null).ConfigureAwait(false);
            if (gen != Volatile.Read(ref _guestGen) || GuestCode?.DeviceId != c.DeviceId) return;
            GuestCode = IntercomGuest.CodeOf(pair, GuestCode);
            Changed?.Invoke();
        }
        catch (PhoneApiException e)
        {
            if (gen != Volatile.Read(ref _guestGen) || GuestCode?.DeviceId != c.DeviceId) return;
            var reason = GuestReason(e);
            switch (reason)
            {
                // The code was already redeemed. It stays on screen with Busy cleared, and the
                // join itself is picked up from the session in GuestFromSession.
                case "redeemed":
                    GuestCode = GuestCode! with { Busy = false };
                    Changed?.Invoke();
                    break;
                // The server no longer knows the pair, so the whole issue restarts. That resets
                // the visit signals and the generation.
                case "not_paired":
                    await StartGuestAsync(c.FromEntry, false, ct).ConfigureAwait(false);
                    break;
                default:
                    GuestError(reason);
                    break;
            }
        }
    }

    public async Task CloseGuestCodeAsync(CancellationToken ct = default)
    {
        var c = GuestCode;
        if (c is null) return;
        // Bump before clearing so an in-flight issue or renew drops its result.
        Interlocked.Increment(ref _guestGen);
        GuestCode = null;
        StopGuestTimer();
        Changed?.Invoke();

        // Without a URL nothing was issued yet. An issue still in flight stops its own pair when
        // it sees the code is gone.
        if (c.Url is null) return;
        var p = await _placeOf(ct).ConfigureAwait(false); if (p is null) return;
        _guestLive = null;
        var s = Session is { Role: ic.IcomRole.Staff } cur ? cur : null;
        s?.ReleaseDevice(c.DeviceId);
        await StopGuestPairAsync(p, c.DeviceId).ConfigureAwait(false);
        if (s is not null && !s.Disposed) await s.RefreshAsync(ct, null).ConfigureAwait(false);
    }

    /// <summary>«Закончил»: гостевая сессия снимается пользователем, не таймером; сессия после снятия пары обновляется.</summary>
    public async Task EndGuestAsync(CancellationToken ct = default)
    {
        var s = Session;
        if (s is null || s.Role != ic.IcomRole.Staff || !IntercomGuest.IsGuestDevice(s.DeviceId)) return;
        _guestLive = null;
        GuestJoinedAt = null;
        await s.UnpairAsync(ct).ConfigureAwait(false);
        GuestEnded = true;
        Changed?.Invoke();
        if (!s.Disposed) await s.RefreshAsync(ct, null).ConfigureAwait(false);
    }

    /// <summary>«Дальше»: выдать новый QR-код посетителя.</summary>
    public Task NextGuestAsync(CancellationToken ct = default) => StartGuestAsync(false, true, ct);

    /// <summary>Экран «пересчитываю» показан — сигнал погашен (<see cref="GuestJoinedAt"/>).</summary>
    public void GuestJoinedShown()
    {
        if (GuestJoinedAt is null) return;
        GuestJoinedAt = null;
        Changed?.Invoke();
    }

    /// <summary>Окно «визит окончен» перекрыто другим кадром выбора (ошибка свежего вызова, запрос с реле) — тост на другом кадре визиту уже не нужен.</summary>
    public void DismissGuestEnded()
    {
        if (!GuestEnded) return;
        GuestEnded = false;
        Changed?.Invoke();
    }

    /// <summary>Один тик часов QR: обновление (<see cref="RenewGuestAsync"/>), повторный вызов запрошенной прежде QR (5.45.255, внутренний статус кода) и реакция на вход гостевой сессии в Подключенность (под таймер <see cref="StartGuestTimer"/> и в тестах).</summary>
    public async Task GuestTickAsync()
    {
        // Timer ticks can overlap a slow renew. A tick that finds another running returns at once,
        // and the flag is reset in finally.
        if (Interlocked.Exchange(ref _guestTicking, 1) == 1) return;
        try
        {
            var c = GuestCode;
            if (c is null) { StopGuestTimer(); return; }
            if (Session?.View is { Role: ic.IcomRole.Staff } view) GuestFromSession(view);
            // GuestFromSession may have just cleared the code on a join, so nothing is left to
            // renew.
            if (GuestCode is null) return;
            // The hub clock is the supplied TimeProvider or the system one.
            var now = _time!.GetUtcNow().ToUnixTimeMilliseconds();
            if (IntercomGuest.NeedsRenew(c, now)) await RenewGuestAsync().ConfigureAwait(false);
            else if (c is { Busy: false } && c.Error is { } err && IntercomGuest.Retryable(err) && now - _guestErrAt >= IntercomGuest.RetryMs)
                await RenewGuestAsync().ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OutOfMemoryException) { _log("интерком: QR для посетителя — " + e.GetType().Name); }
        finally { Volatile.Write(ref _guestTicking, 0); }
    }

    private void GuestFromSession(IntercomView v)
    {
        var own = Session?.DeviceId;
        // The device watched for a join is the shown code's device once it has a URL, and nothing
        // while the code is still pending. With no code shown, it is the device of the last
        // accepted knock.
        var mine = GuestCode is { } gc ? (gc.Url is not null ? gc.DeviceId : null) : _knockGuest;
        // A join counts only when the staff session is on that device and reports Paired. The code
        // and knock marker are then cleared and the device is remembered as the live guest.
        if (mine is not null && own == mine && v.Pair == IntercomPairState.Paired)
        {
            GuestCode = null;
            _knockGuest = null;
            StopGuestTimer();
            _guestLive = mine;
            GuestJoinedAt = _time!.GetUtcNow().ToUnixTimeMilliseconds();
            _log("интерком: посетитель подключился");
            Changed?.Invoke();
            return;
        }
        // The visit ends only after a join was seen, with no new code shown, once the session has
        // left that device and shows no pair. A fresh code from Next therefore never raises
        // GuestEnded.
        if (_guestLive is { } live && GuestCode is null && own != live && v.Pair == IntercomPairState.None)
        {
            _guestLive = null;
            GuestJoinedAt = null;
            GuestEnded = true;
            Changed?.Invoke();
        }
    }

    private void GuestError(string reason)
    {
        // The error time feeds the five-second retry spacing in GuestTickAsync.
        _guestErrAt = _time!.GetUtcNow().ToUnixTimeMilliseconds();
        var c = GuestCode; if (c is not null) GuestCode = c with { Busy = false, Error = reason };
        Changed?.Invoke();
    }

    /// <summary>Снять гостевую пару. Ошибку в окно не отдаём, только в журнал.</summary>
    private async Task StopGuestPairAsync(IntercomPlace p, string dev)
    {
        try { await _api.IntercomPairStopAsync(p.OwnerId, p.LocationId, dev, null, default).ConfigureAwait(false); }
        catch (PhoneApiException e) { _log($"интерком: снять гостевую пару — {e.Status} {e.Code}"); }
    }

    private void StartGuestTimer()
    {
        // Only one timer runs; a second Start keeps the existing one.
        if (_guestTimer is not null) return;
        // The callback discards the task; overlapping ticks are stopped by the flag in
        // GuestTickAsync.
        _guestTimer = _time!.CreateTimer(_ => _ = GuestTickAsync(), null, GuestTickEvery, GuestTickEvery); // реентрантность — Interlocked в GuestTickAsync
    }

    /// <summary>
    /// Exchange makes a double stop dispose the timer once.
    /// </summary>
    private void StopGuestTimer() => Interlocked.Exchange(ref _guestTimer, null)?.Dispose();

    /// <summary>Причина сбоя для QR: body.reason или body.error, иначе статус; оффлайн — phone-кодом PhoneApi.</summary>
    internal static string GuestReason(PhoneApiException e)
    {
        // Offline wins over any body. Then the body reason, then the body error. Then http_ plus
        // the status for 5xx, for example http_503, else the exception code, else error.
        if (e.Offline) return "offline";
        if (e.Body is { } b && (IntercomDevice.Str(b, "reason") ?? IntercomDevice.Str(b, "error")) is { Length: > 0 } reason) return reason;
        return e.Status >= 500 ? "http_" + e.Status.ToString(CultureInfo.InvariantCulture) : e.Code is { Length: > 0 } c ? c : "error";
    }

    public void Dispose()
    {
        // The timer stops first so no tick runs against a closing session.
        StopGuestTimer();
        GuestCode = null;
        Close();
        _bridge?.Dispose();
        _bridge = null;
    }

    private string? _knockGuest;

    /// <summary>Принятие запроса посетителя: гостевая пара на устройстве места; QR-показ закрывается, сессия для звонка переходит на гостевую пару.</summary>
    public async Task<IntercomDevice> AcceptKnockAsync(string knockId, CancellationToken ct = default)
    {
        // Having no place is reported as an offline PhoneApiException with status 0.
        var p = await _placeOf(ct).ConfigureAwait(false)
            ?? throw new PhoneApiException(0, "offline", "нет места интеркома");
        var uid = Jwt.Claim(await _idToken(ct).ConfigureAwait(false), "sub");
        var dev = _guestDeviceOverride ?? IntercomGuest.DeviceIdFor(p.InstallId, p.OwnerId, p.LocationId, uid);
        IntercomDevice pair;
        try { pair = await _api.IntercomKnockAcceptAsync(p.OwnerId, p.LocationId, knockId, dev, p.UiLang, ct).ConfigureAwait(false); }
        catch (PhoneApiException e) when (GuestReason(e) == "device_taken")
        { dev = IntercomGuest.NewDeviceId(); _guestDeviceOverride = dev; pair = await _api.IntercomKnockAcceptAsync(p.OwnerId, p.LocationId, knockId, dev, p.UiLang, ct).ConfigureAwait(false); }
        // The device id returned by the server wins; the requested id is used only when it is
        // empty.
        var id = pair.DeviceId is { Length: > 0 } pid ? pid : dev;
        // Accepting a knock replaces any QR code. The generation bump drops an issue still in
        // flight.
        Interlocked.Increment(ref _guestGen); GuestCode = null; StopGuestTimer();
        _guestLive = null; GuestEnded = false; GuestJoinedAt = null;
        // The knock device is watched for a join in GuestFromSession.
        _knockGuest = id;
        _log($"интерком: запрос посетителя принят — гостевая пара {id} эпоха {pair.Epoch}");
        IntercomSession? s;
        if (Session is { Role: ic.IcomRole.Staff } cur)
        {
            // An existing staff session drops video mode and the guest device before switching to
            // it.
            if (cur.View.Mode) await cur.SetModeAsync(false).ConfigureAwait(false);
            cur.ReleaseDevice(id);
            s = cur;
        }
        else s = await OpenStaff(ct, id).ConfigureAwait(false);
        s?.UseDevice(pair with { DeviceId = id, Guest = true });
        Changed?.Invoke();
        return pair with { DeviceId = id, Guest = true };
    }
}
