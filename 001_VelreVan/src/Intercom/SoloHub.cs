using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using VelreVan.Api;
using VelreVan.CallTranslate;
using Garvora.Voip.Rtc;

namespace VelreVan.Intercom;

/// Аудиоцентр «слушать и говорить»: устройства, проба второй колонки, сессия в комнате локации,
/// токены и учёт секунд — через сервер.
public sealed class SoloHub : IDisposable
{
    private readonly PhoneApi _api;
    private readonly Func<CancellationToken, Task<IntercomPlace?>> _placeOf;
    private readonly Func<RtcMediaFactory?> _media;
    private readonly Func<SoloDeviceChoice> _devices;
    private readonly Func<string> _uiLang;
    private readonly Action<string> _log;
    private readonly Lock _lock = new();

    private SoloMedia? _bridge;
    private RtcMediaFactory? _bridgeOf;
    private RtcMediaFactory? _watched;
    private IntercomPlace? _place;
    /// id сессии, пока «слушаем»; каждое включение — новый.
    private string? _soloId;

    // Итог пробы второй колонки; кешируется по выбору устройств: выбор тот же — и итог тот же.
    private SoloProbe? _probe;
    private SoloDeviceChoice? _probedFor;

    public SoloHub(
        PhoneApi api,
        Func<CancellationToken, Task<IntercomPlace?>> placeOf,
        Func<RtcMediaFactory?> media,
        Func<SoloDeviceChoice> devices,
        Func<string> uiLang,
        Action<string>? log = null)
    {
        _api = api;
        _placeOf = placeOf;
        _media = media;
        _devices = devices;
        _uiLang = uiLang;
        _log = log ?? (_ => { });

        Ui = new SoloUi(false, null, null, null, null, null, null,
            Probing: false, null, GuestFacing: true, Plan: null);
        Devices = [];
    }

    public SoloUi Ui { get; private set; }

    public SoloView? View { get; private set; }

    /// Идёт ли «слушать»: сессия включена и мост работает.
    public bool On => View is { On: true } && _bridge is { Running: true };

    public string? SoloId => _soloId;

    public IReadOnlyList<AudioDevice> Devices { get; private set; }

    public event Action? Changed;

    /// Экран открыли: срез от сервера и устройства идут параллельно, чтобы медленный ответ сервера
    /// не задерживал устройства.
    public async Task OpenAsync(CancellationToken ct = default)
    {
        Set(Ui with { ErrorKey = null });
        Watch();
        // Watch comes before the device check, so a device change during the check still triggers
        // a recheck.
        await Task.WhenAll(RefreshAsync(ct), CheckDevicesAsync(probe: true)).ConfigureAwait(false);
    }

    /// Закрыли экран. Если «слушали» — уходим и из комнаты.
    public void Close()
    {
        // Stop comes first so the room is left before the view is cleared.
        Stop();
        View = null;
        Unwatch();
        Changed?.Invoke();
    }

    /// Срез доступности от сервера для места: нет места — недоступно; ошибка сервера — недоступно
    /// с причиной.
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        var place = await _placeOf(ct).ConfigureAwait(false);
        if (place is null)
        {
            Set(Ui with { Available = false, Reason = "location", Loading = false });
            return;
        }

        _place = place;
        Set(Ui with { Loading = true });
        try
        {
            var info = await _api.IntercomSoloAsync(
                place.OwnerId, place.LocationId, _uiLang(), ct).ConfigureAwait(false);
            Set(Ui with
            {
                Loading = false,
                Available = info.Available,
                Reason = info.Reason,
                StaffLang = info.StaffLang ?? Ui.StaffLang,
                DefaultGuestLang = info.DefaultGuestLang,
            });
        }
        catch (PhoneApiException ex)
        {
            _log($"наушники: вердикт — {ex.Status} {ex.Code}");
            Set(Ui with
            {
                Loading = false,
                Available = false,
                Reason = (ex.Body is { } b ? IntercomDevice.Str(b, "reason") : null) ?? (ex.Status == 0 ? "offline" : ex.Code),
            });
        }
    }

    /// Перечитать устройства и решить, что доступно: гарнитура, вторая колонка, двойной захват и
    /// вывод. Вызывается и при открытии, и когда ОС поменяла список.
    public async Task CheckDevicesAsync(bool probe = true)
    {
        var media = _media();
        if (media is null)
        {
            Set(Ui with { Caps = SoloCaps.None });
            return;
        }

        IReadOnlyList<AudioDevice> devices;
        // A failed device listing counts as an empty list, so caps then report no headset and no
        // speaker. OutOfMemoryException is not caught.
        try { devices = await media.DevicesAsync().ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log($"наушники: устройства — {ex.Message}");
            devices = [];
        }
        Devices = devices;

        var choice = _devices();
        var (headset, hasSpeaker) = SoloRules.Presence(devices, choice);
        var media_ = Bridge();

        SoloCaps caps;
        // While listening, the probe is not rerun; caps come from the cached result. Dual capture
        // still needs a second speaker, and dual output still needs the headset.
        if (On && media_ is not null)
        {
            // Идёт «слушать»: заново не пробуем, берём прежний итог пробы и отдаём возможности мосту.
            caps = new SoloCaps(headset, hasSpeaker, _probe?.DualCapture == true && hasSpeaker, _probe?.DualOutput == true && headset);
            Set(Ui with { Caps = caps });
            media_.Caps(caps, choice);
            return;
        }

        if (!probe)
        {
            Set(Ui with { Caps = new SoloCaps(headset, hasSpeaker, false, false) });
            return;
        }

        // Гарнитура есть, а пробы ещё не было (или выбор устройств другой) — спросить ядро,
        // поднимается ли вторая колонка; ответ кешируется по выбору.
        if (headset && media_ is not null && (_probe is null || _probedFor != choice))
        {
            Set(Ui with { Probing = true, Caps = new SoloCaps(headset, hasSpeaker, false, false) });
            var fresh = await media_.ProbeAsync(choice).ConfigureAwait(false);
            _probe = fresh;
            _probedFor = choice;
        }

        var caps_ = new SoloCaps(
            headset,
            hasSpeaker,
            DualCapture: headset && hasSpeaker && _probe?.DualCapture == true,
            DualOutput: headset && _probe?.DualOutput == true);

        var plan = media_ is null ? null : await media_.PlanAsync(caps_, Ui.Talk).ConfigureAwait(false);
        Set(Ui with { Probing = false, Caps = caps_, Plan = plan });
    }

    /// Включить «слушать»: новая сессия, язык сотрудника (или по языку интерфейса) и запуск моста.
    /// Токены мост запрашивает сам, их выдаёт сервер.
    public async Task<bool> StartAsync()
    {
        var ui = Ui;
        var media = Bridge();
        // Available must be exactly true; null, which means no verdict yet, also refuses to start.
        if (On || media is null || _place is null || ui.Available != true)
        {
            return false;
        }

        // Без гарнитуры не заходим: «наушники» значит «воткнуты».
        if (!ui.HardCaps.Headset)
        {
            Set(ui with { ErrorKey = null });
            return false;
        }

        // The id is set before the bridge starts, because token and usage callbacks are dropped
        // while it is null. Each start gets a fresh id, so usage never mixes sessions.
        _soloId = NewSoloId();
        Set(ui with { ErrorKey = null });

        var lang = ui.StaffLang ?? LangOfUi(_uiLang());
        var ok = await media.StartAsync(
            lang,
            ui.PeerChosen,
            ui.DefaultGuestLang,
            ui.Talk,
            ui.GuestFacing,
            CallTranslateLanguages.All.Select(l => l.Code),
            ui.HardCaps,
            _devices()).ConfigureAwait(false);
        if (!ok)
        {
            _log("наушники: ядро не стартовало");
        }

        // Raised even when the start failed, so listeners re-read On.
        Changed?.Invoke();
        return ok;
    }

    /// Уйти из комнаты.
    public void Stop()
    {
        var b = _bridge;
        if (b is { Running: true })
        {
            b.Stop();
        }
    }

    /// Кнопка «нажми и говори» — передаётся мосту.
    public void Ptt(bool down) => _bridge?.Ptt(down);

    /// Режим разговора: запоминаем, передаём мосту и пересчитываем план.
    public void SetTalk(string want)
    {
        Set(Ui with { Talk = want });
        _bridge?.Talk(want);
        RePlanAsync();
    }

    /// Язык сотрудника.
    public void SetMyLang(string lang)
    {
        Set(Ui with { StaffLang = lang });
        _bridge?.MyLang(lang);
    }

    /// Язык собеседника, выбранный вручную.
    public void SetPeerLang(string? lang)
    {
        Set(Ui with { PeerChosen = lang });
        _bridge?.PeerLang(lang);
    }

    public void AnswerOffer(string id, bool accept) => _bridge?.Offer(id, accept);

    /// Убрать плашку-уведомление.
    public void DismissNotice() => _bridge?.Dismiss();

    /// Гость на связи или нет — передаётся мосту.
    public void SetGuestFacing(bool on)
    {
        Set(Ui with { GuestFacing = on });
        _bridge?.Facing(on);
    }

    private async Task RePlanAsync()
    {
        var media = Bridge();
        if (media is null)
        {
            return;
        }

        var plan = await media.PlanAsync(Ui.HardCaps, Ui.Talk).ConfigureAwait(false);
        Set(Ui with { Plan = plan });
    }

    /// Мост к ядру: сделан, когда фабрика уже есть, и пересделан вместе с ней.
    private SoloMedia? Bridge()
    {
        var factory = _media();
        if (factory is null)
        {
            return null;
        }

        // The bridge belongs to one factory instance. When the factory returns a different object,
        // the old bridge is unhooked before disposal so its late events no longer reach this hub.
        if (_bridge is not null && ReferenceEquals(_bridgeOf, factory))
        {
            return _bridge;
        }

        if (_bridge is not null)
        {
            Unhook(_bridge);
            _bridge.Dispose();
        }

        _bridge = new SoloMedia(factory, _log);
        _bridgeOf = factory;
        _bridge.TokenRequested += OnTokenRequested;
        _bridge.Usage += OnUsage;
        _bridge.View += OnView;
        _bridge.MicError += OnMicError;
        _bridge.Lost += OnLost;
        return _bridge;
    }

    private void Unhook(SoloMedia b)
    {
        b.TokenRequested -= OnTokenRequested;
        b.Usage -= OnUsage;
        b.View -= OnView;
        b.MicError -= OnMicError;
        b.Lost -= OnLost;
    }

    private void Watch()
    {
        var media = _media();
        if (media is null || ReferenceEquals(_watched, media))
        {
            return;
        }

        Unwatch();
        _watched = media;
        media.DevicesChanged += OnDevicesChanged;
    }

    private void Unwatch()
    {
        if (_watched is null)
        {
            return;
        }

        _watched.DevicesChanged -= OnDevicesChanged;
        _watched = null;
    }

    private void OnDevicesChanged() => CheckDevicesAsync(probe: true);

    private void OnView(SoloView v)
    {
        View = v;
        Changed?.Invoke();
    }

    private void OnMicError(string who, string error)
    {
        _log($"наушники: микрофон {who} — {error}");
        // "ended" means the device disappeared, which is handled as a device change instead of a
        // busy microphone.
        if (error == "ended")
        {
            // Устройство пропало — пересчитать устройства.
            CheckDevicesAsync(probe: true);
            return;
        }

        Set(Ui with { ErrorKey = "CtrErrMicBusy" });
    }

    private void OnLost(string why)
    {
        // The view is kept, but On is cleared, so the On property turns false even if the bridge
        // still reports Running.
        View = View is null ? null : View with { On = false };
        Changed?.Invoke();
    }

    /// Мост просит токен: берём у сервера. Отказ 403 с причиной закрывает доступ; 402, 403 и 409 —
    /// окончательные, прочие сбои — нет.
    private async void OnTokenRequested(int req, string target, string dir)
    {
        // Bridge, place and session id are copied before the await, so the answer goes to the
        // bridge that asked and the request carries the session it was made for. With no session
        // id (not yet started) the request gets no answer at all.
        var media = _bridge;
        var place = _place;
        var id = _soloId;
        if (media is null || place is null || id is null)
        {
            return;
        }

        try
        {
            var product = await _api.IntercomSoloTokenAsync(
                place.OwnerId, place.LocationId, id, dir, target, _uiLang()).ConfigureAwait(false);
            media.AnswerToken(req, product, false);
        }
        catch (PhoneApiException ex)
        {
            _log($"наушники: токен {dir} {target} — {ex.Status} {ex.Code}");
            var code = ex.Body is { } b ? IntercomDevice.Str(b, "reason") : null;
            // Only a 403 that names a reason closes the mode in the UI; a 403 without a body
            // reason is final for the bridge but leaves Available untouched.
            if (code is not null && ex.Status == 403)
            {
                Set(Ui with { Available = false, Reason = code });
            }
            // 402, 403 and 409 are passed to the bridge as final; any other server status, and any
            // non-server failure below, is passed as not final.
            media.AnswerToken(req, null, ex.Status is 402 or 403 or 409);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log($"наушники: токен — {ex.Message}");
            media.AnswerToken(req, null, false);
        }
    }

    /// Учёт секунд — на сервер; сбой только в журнал.
    private async void OnUsage(SoloUsage u)
    {
        var place = _place;
        var id = _soloId;
        if (place is null || id is null)
        {
            return;
        }

        try
        {
            await _api.IntercomSoloUsageAsync(place.OwnerId, place.LocationId, id, u).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log($"наушники: учёт — {ex.Message}");
        }
    }

    private void Set(SoloUi next)
    {
        lock (_lock)
        {
            Ui = next;
        }
        Changed?.Invoke();
    }

    /// Язык по языку интерфейса: сперва точное совпадение тега, затем по его основной части;
    /// не нашлось — сам тег.
    public static string LangOfUi(string tag) =>
        (CallTranslateLanguages.All.FirstOrDefault(l => l.Ui.Contains(tag, StringComparer.OrdinalIgnoreCase))
            ?? CallTranslateLanguages.All.FirstOrDefault(l => l.Ui.Contains(tag.Split('-')[0], StringComparer.OrdinalIgnoreCase)))
            ?.Code
            ?? tag;

    /// id сессии: `so-` и 16 символов из строчных латинских букв и цифр.
    public static string NewSoloId() =>
        "so-" + string.Create(16, 0, static (span, _) =>
        {
            const string Chars = "abcdefghijklmnopqrstuvwxyz0123456789";
            for (var i = 0; i < span.Length; i++)
            {
                // GetInt32 picks uniformly from the 36 characters, so 16 positions give 36^16,
                // about 7.96e24, ids. The whole id is 19 characters long.
                span[i] = Chars[RandomNumberGenerator.GetInt32(Chars.Length)];
            }
        });

    public void Dispose()
    {
        // Stop runs while the handlers are still attached, so events raised by stopping still
        // reach the hub.
        Stop();
        Unwatch();
        if (_bridge is not null)
        {
            Unhook(_bridge);
            _bridge.Dispose();
            _bridge = null;
        }
    }
}
