using System.Security.Cryptography;
using System.Text;

namespace VelreVan.Intercom;

/// <summary>
/// Оболочка стойки (kiosk) внутренней связи: показывает код привязки, держит сессию точки,
/// громкость, режим прослушивания, языки гостя и блокировку экрана PIN-кодом.
/// </summary>
public sealed class IntercomKiosk : IDisposable
{
    private readonly IntercomHub _hub;
    private readonly KioskStore _store;
    private readonly TimeProvider _time;
    private readonly string _label;
    private readonly bool _open;
    private bool _autoStart;
    private bool _openCode;

    /// <summary>Параметры текущей точки (пусто — точка не известна либо умолчания).</summary>
    public KioskPrefs Prefs { get; private set; } = KioskPrefs.Empty;

    /// <param name="open">true — открытая стойка; по умолчанию — закрытая, вход по коду.</param>
    public IntercomKiosk(IntercomHub hub, KioskStore store, string label, bool open = false,
        TimeProvider? time = null, bool autoStart = false)
    {
        _hub = hub; _store = store; _label = label; _open = open; _autoStart = autoStart;
        _time = time ?? TimeProvider.System;
        _hub.Changed += OnHubChanged;
        if (store.LoadLast() is { } last)
            Prefs = store.Load(last.OwnerId, last.LocationId);
    }

    /// <summary>
    /// Хаб сменил сессию: если наша сессия закрыта или заменена — отцепляемся и встаём на паузу.
    /// На паузе, при свободном хабе и на переднем плане — возобновляем.
    /// </summary>
    private void OnHubChanged()
    {
        if (_disposed)
        {
            return;
        }

        var s = _s;
        // Detach only when the hub no longer holds our session and that session is disposed or was
        // replaced by another. Going to pause stops this handler from reconnecting on its own.
        if (s is not null && !ReferenceEquals(_hub.Session, s) && (s.Disposed || _hub.Session is not null))
        {
            Detach();
            _paused = true;
            Changed?.Invoke();
            return;
        }

        // Resume only when the hub is free, the screen is in front and no attach is running.
        // Otherwise this handler would race an attach already in flight.
        if (_paused && _hub.Session is null && _foreground && Volatile.Read(ref _attaching) == 0)
        {
            _ = ResumeAsync();
        }
    }

    /// <summary>Снять паузу: есть связка точки — переподключиться, иначе просто обновить экран.</summary>
    public async Task ResumeAsync(CancellationToken ct = default)
    {
        // Cleared before attaching, so the hub change caused by attaching does not start a second
        // resume.
        _paused = false;
        if (_place is { } place && _hub.PointBinding(place) is not null)
        {
            await AttachAsync(ct).ConfigureAwait(false);
        }
        else
        {
            Changed?.Invoke();
        }
    }

    /// <summary>Сессия закрыта снаружи, узел ждёт возобновления.</summary>
    public bool Paused => _paused;

    /// <summary>Идёт подключение к точке.</summary>
    public bool Attaching => Volatile.Read(ref _attaching) != 0;
    private bool _paused;

    /// <summary>Кэшированные ярлыки устройств стойки; <c>null</c> — их нет.</summary>
    public IReadOnlyList<string>? DeviceTags { get; set; }

    /// <summary>Текущая сессия точки.</summary>
    public IntercomSession? Session => _s;

    /// <summary>Первое открытие (<see cref="OpenAsync"/>) завершено.</summary>
    public bool Loaded { get; private set; }

    /// <summary>Хост должен показать уведомление, что точку отвязали при заблокированном экране.</summary>
    public bool UnpairedNotice { get; private set; }
    private IntercomSession? _s;
    private bool _disposed;
    private int _volumeNudge; // смещение от базовой громкости (±3 дБ за нажатие)
    private bool _lastMode;
    private bool _foreground = true;
    private int _attaching;
    private IntercomPlace? _place;

    /// <summary>Текущая точка: от хаба или последняя сохранённая.</summary>
    public IntercomPlace? Place => _place;

    /// <summary>Таймер повтора <see cref="OpenAsync"/>, пока точка не получена.</summary>
    private ITimer? _placeRetry;
    private int _placeAttempt;

    public event Action? Changed;

    public KioskPhase Phase
    {
        get
        {
            if (!Loaded)
            {
                return KioskPhase.Loading;
            }

            if (_paused)
            {
                return KioskPhase.Paused;
            }

            if (_s is not { } s)
            {
                return Attaching ? KioskPhase.Loading : KioskPhase.Unbound;
            }

            var v = s.View;

            if (v.Offline && !s.PointStarted)
            {
                return KioskPhase.Offline; // сеть недоступна, точка ещё не запущена
            }

            if (v.Loading)
            {
                return KioskPhase.Loading;
            }

            if (!v.Available)
            {
                // точка не может принять
                return KioskPhase.Unavailable;
            }

            if (v.Code is not null && (!v.OpenStand || _openCode))
            {
                return KioskPhase.Pairing;
            }

            if (v.Pair == IntercomPairState.None && !s.HasDevice)
            {
                return KioskPhase.Unbound;
            }

            return v.Mode ? KioskPhase.Live : KioskPhase.Idle;
        }
    }

    /// <summary>
    /// Можно показать код и в открытом режиме стойки.
    /// </summary>
    public bool CanShowOpenCode => _s?.View is { } v && v.OpenStand && v.Code is not null;

    /// <summary>Показан ли код (показ разрешён и включён).</summary>
    public bool OpenCodeShown => _openCode && CanShowOpenCode;

    /// <summary>Переключить показ кода и перечитать экран.</summary>
    public void ShowOpenCode(bool on)
    {
        if (_openCode == on)
        {
            return;
        }

        _openCode = on;
        Changed?.Invoke();
    }

    public bool Locked => Prefs.Locked;
    public bool NeedsPin => Prefs is { Locked: true, Pin: not null };

    /// <summary>Получить точку (от хаба или сохранённую), поднять её настройки и подключиться,
    /// если есть связка или задан автостарт.</summary>
    public async Task OpenAsync(CancellationToken ct = default)
    {
        IntercomPlace? place = null;
        try
        {
            place = await _hub.PlaceAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
        {
            place = null;
        }

        var prior = place is null ? _store.LoadLast() : null;
        _place = place ?? prior;

        if (_place is { } p)
        {
            _placeAttempt = 0;
            var point = _hub.PointBinding(p);
            var saved = _store.Load(p.OwnerId, p.LocationId);
            // If the binding is gone or now points to another device, history, PIN and lock are
            // dropped, so the new binding does not inherit the old lock.
            if (point is null || (saved.DeviceId is not null && saved.DeviceId != point))
            {
                saved = saved with { DeviceId = point, Recent = [], Pin = null, Locked = false };
            }
            // Open is what ShouldResumeAsync reads on the next start.
            Save(saved with { Open = true });

            // Only a place that came from the hub is stored as the last one. The stored fallback
            // is not written back.
            if (place is not null) // свежая от хаба
            {
                _store.SaveLast(place);
            }
            Loaded = true;
            var autoStart = _autoStart;
            // Consumed even when it is not used, so later OpenAsync calls never autostart.
            _autoStart = false; // разовый автостарт
            if (point is not null || autoStart)
            {
                await AttachAsync(ct).ConfigureAwait(false);
            }
        }
        else
        {
            // Set even without a place, so Phase moves from Loading to Unbound while the retry
            // waits.
            Loaded = true;
            RetryPlaceLater();
        }

        Changed?.Invoke();
    }

    /// <summary>Один фоновый повтор <see cref="OpenAsync"/>, пока точки нет; отменяется
    /// приходом точки или диспозицией. Один таймер — повторы не накладываются.</summary>
    private void RetryPlaceLater()
    {
        if (_disposed)
        {
            return;
        }

        // The backoff index stops at the last entry. It goes back to 0 once a place arrives.
        var delay = IntercomSession.OfflineBackoff[Math.Min(_placeAttempt++,
            IntercomSession.OfflineBackoff.Length - 1)];
        // Only one pending timer. Dispose clears the field first, so the callback can check _place
        // and _disposed.
        _placeRetry?.Dispose();
        _placeRetry = _time.CreateTimer(
            static o =>
            {
                var kiosk = (IntercomKiosk)o!;
                kiosk._placeRetry?.Dispose();
                kiosk._placeRetry = null;
                if (!kiosk._disposed && kiosk._place is null)
                {
                    _ = kiosk.OpenAsync();
                }
            },
            this, delay, Timeout.InfiniteTimeSpan);
    }

    /// <summary>Была ли точка открыта в прошлый раз и осталась ли связка — для решения хоста,
    /// открывать ли стойку сразу.</summary>
    public static async Task<bool> ShouldResumeAsync(IntercomHub hub, KioskStore store,
        CancellationToken ct = default)
    {
        IntercomPlace? place = null;
        try
        {
            place = await hub.PlaceAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
        {
            place = null;
        }
        place ??= store.LoadLast();
        return place is not null && store.Load(place.OwnerId, place.LocationId).Open
            && hub.PointBinding(place) is not null;
    }

    /// <summary>
    /// Показать код привязки. <paramref name="fresh"/> — закрыть сессию и забыть прежнюю связку,
    /// чтобы получить новый код. Во время подключения ничего не делает.
    /// </summary>
    public async Task ShowCodeAsync(bool fresh = false, CancellationToken ct = default)
    {
        if (Attaching)
        {
            return;
        }

        UnpairedNotice = false;

        _paused = false;
        if (fresh && _place is { } place)
        {
            // Detached before closing, so events from the session being closed no longer reach
            // this screen. Forgetting the binding makes the next attach ask for a new code.
            Detach();
            _hub.Close();
            _hub.ForgetPointBinding(place);
        }

        await AttachAsync(ct).ConfigureAwait(false);
    }

    private async Task AttachAsync(CancellationToken ct)
    {
        Detach();
        if (!_foreground || _disposed) // в фоне не подключаемся — отложено до возврата
        {
            Changed?.Invoke();
            return;
        }

        // Set after the foreground check, so a background call never holds the flag.
        if (Interlocked.Exchange(ref _attaching, 1) == 1)
        {
            return; // попытка уже идёт
        }

        IntercomSession? s;
        try
        {
            Changed?.Invoke();
            s = await _hub.OpenPoint(_label, ct, _open, _place).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
        {
            s = null;
        }
        finally
        {
            Volatile.Write(ref _attaching, 0);
        }

        // The screen went to the background or was disposed during the await. The new session is
        // closed only if the hub still holds it.
        if (s is not null && (!_foreground || _disposed))
        {
            if (ReferenceEquals(_hub.Session, s))
            {
                _hub.Close();
            }
            Changed?.Invoke();
            return;
        }

        if (s is null || _disposed)
        {
            Changed?.Invoke();
            return;
        }

        _s = s;
        s.GuestTalkButton = true;
        if (DeviceTags is { } tags)
        {
            s.StandDeviceTags = tags;
        }
        // Subscribe before applying the saved listen mode and volume, so their changes arrive here
        // too.
        s.Changed += OnSession;
        s.SetListenOverride(Prefs.Listen);
        _volumeNudge = 0;
        s.SetVolumeDb(Prefs.VolumeDb);

        // Process the current view at once, since it may already show stopped or an active mode.
        OnSession(s.View);
    }

    private void Detach()
    {
        if (_s is { } old)
        {
            old.Changed -= OnSession;
        }

        _s = null;
    }

    private void OnSession(IntercomView v)
    {
        if (v.Ended == "stopped")
        {
            // The notice is shown only if the screen was locked when the point was unbound.
            UnpairedNotice = Prefs.Locked;
            if (_place is { } sp)
            {
                _hub.ForgetPointBinding(sp); // связка забыта — экран снова даёт код
            }
            // Settings for the point are reset, but Open stays true.
            Save(KioskPrefs.Empty with { Open = true });

            Detach();
            // Close runs on the thread pool, not inside the session's own change handler.
            _ = Task.Run(() =>
            {
                _hub.Close();
                Changed?.Invoke();
            });
            return;
        }

        // The device binding is recorded once, after the first successful pairing.
        if (Prefs.DeviceId is null && _place is { } p && _hub.PointBinding(p) is { } bound)
        {
            Save(Prefs with { DeviceId = bound });
        }

        // Only when the mode starts, not on every view update.
        if (v.Mode && !_lastMode)
        {
            _volumeNudge = 0; // режим начался — старт от базовой громкости
            _s?.SetVolumeDb(Prefs.VolumeDb);
        }

        _lastMode = v.Mode;
        Changed?.Invoke();
    }

    /// <summary>
    /// Экран на переднем плане или в фоне. В фоне своя сессия (или сессия точки в хабе)
    /// закрывается; при возврате, если нет паузы и связка есть, узел тихо переподключается.
    /// </summary>
    public void SetForeground(bool on)
    {
        if (on == _foreground)
        {
            return;
        }

        _foreground = on;
        if (!on)
        {
            var own = _s;
            Detach();
            // With no own session, only a hub session in the Point role is closed. Other sessions
            // in the hub are left alone.
            var slot = own is not null
                ? ReferenceEquals(_hub.Session, own)
                : _hub.Session is { Role: Garvora.Voip.Intercom.IcomRole.Point };
            if (slot)
            {
                _hub.Close();
            }
            Changed?.Invoke();
            return;
        }

        // A paused point does not reconnect on return; it waits for ResumeAsync.
        if (!_paused && _place is { } pp && _hub.PointBinding(pp) is not null)
        {
            _ = AttachAsync(CancellationToken.None);
        }
        else
        {
            Changed?.Invoke();
        }
    }

    /// <summary>Выбрать язык гостя и запомнить его среди недавних.</summary>
    public void PickLang(string? code)
    {
        _s?.PickGuestLang(code);
        // Null clears the choice but is not kept among recent. The recent list holds at most 5.
        if (code is not null)
        {
            Save(Prefs with { Recent = IntercomGuestLangs.PushRecent(Prefs.Recent, code, IntercomGuestLangs.RecentKeep) });
        }

        Changed?.Invoke();
    }

    /// <summary>
    /// Кнопки быстрого выбора языка: язык точки по умолчанию первым,
    /// следом — недавно выбранные на этом узле.
    /// </summary>
    public IReadOnlyList<string> QuickLangs(int max, string? uiLang, string country) =>
        IntercomGuestLangs.Quick(_s?.PointDefaultLang, Prefs.Recent, country, uiLang,
            IntercomLang.Catalog, max);

    /// <summary>
    /// Язык, выбранный для гостя; <c>null</c> — пока не выбран.
    /// </summary>
    public string? ChosenLang
    {
        get
        {
            var v = _s?.View;
            return v is { PeerLangSource: "by_staff" or "picked" } ? v.PeerLang : null;
        }
    }

    /// <summary>
    /// Язык текста для гостя: ближайший из языков приложения, иначе английский.
    /// </summary>
    public string? TextLang(IReadOnlyList<string> uiLocales)
    {
        var v = _s?.View;
        return v?.PeerLang is null
            ? null
            : IntercomGuestLangs.UiLangFor(v.PeerLang, uiLocales) ?? IntercomLang.Match("en", uiLocales);
    }

    /// <summary>Языки приглашения: язык точки по умолчанию
    /// (<see cref="Session"/>.<see cref="IntercomSession.PointDefaultLang"/>) и языки страны.</summary>
    public IReadOnlyList<string> InviteLangs(string country, IReadOnlyList<string> uiLocales) =>
        IntercomGuestLangs.Invite(_s?.PointDefaultLang, country, uiLocales, IntercomGuestLangs.InviteMax);

    /// <summary>+/−3 дБ за нажатие; слышно сразу.</summary>
    public void NudgeVolume(int dir)
    {
        // Example: base −6, no nudge, one press up gives −3. The nudge is recomputed from the
        // clamped value, so presses past the limit do not build up.
        var v = KioskPrefs.ClampVolume(Prefs.VolumeDb + (_volumeNudge + Math.Sign(dir)) * 3);
        _volumeNudge = (v - Prefs.VolumeDb) / 3;
        _s?.SetVolumeDb(v);
        Changed?.Invoke();
    }

    /// <summary>
    /// Текущая громкость: базовая плюс поправка.
    /// </summary>
    public int VolumeDb => KioskPrefs.ClampVolume(Prefs.VolumeDb + _volumeNudge * 3);

    /// <summary>
    /// Сохранить новую базовую громкость точки и сбросить поправку.
    /// </summary>
    public void SetDefaultVolume(int db)
    {
        Save(Prefs with { VolumeDb = KioskPrefs.ClampVolume(db) });
        _volumeNudge = 0;
        _s?.SetVolumeDb(Prefs.VolumeDb);
        Changed?.Invoke();
    }

    /// <summary>Режим прослушивания: переопределение точки или политика сессии.</summary>
    public string ListenMode => Prefs.Listen ?? _s?.PolicyListenMode ?? "near";

    /// <summary>
    /// Переключить режим прослушивания и запомнить на точку. Совпадение с политикой сессии
    /// сбрасывает переопределение. Значения кроме трёх допустимых игнорируются.
    /// </summary>
    public void SetListen(string? mode)
    {
        if (mode is not ("all" or "near" or "touch"))
        {
            return;
        }

        // Matching the policy stores null, so a later policy change still applies. "near" is the
        // default when there is no session.
        var stored = mode == (_s?.PolicyListenMode ?? "near") ? null : mode;
        Save(Prefs with { Listen = stored });
        _s?.SetListenOverride(stored);
        Changed?.Invoke();
    }

    /// <summary>Проверить введённый PIN; после неудач растёт пауза.</summary>
    public KioskPinResult CheckPin(string? pin)
    {
        if (Prefs.Pin is not { } stored)
        {
            return new KioskPinResult(KioskPinOutcome.Ok, 0, 0); // PIN не задан — проверять нечего
        }

        var now = _time.GetUtcNow().ToUnixTimeMilliseconds();
        var (result, updated) = stored.Check(pin, now);
        // Saved on every check, so fails and pause survive a restart.
        Save(Prefs with { Pin = updated });
        return result;
    }

    /// <summary>Секунды до возможности проверить PIN или <c>0</c>. Хранится на точке
    /// и переживает перезапуск.</summary>
    public int PinPausedFor
    {
        get
        {
            if (Prefs.Pin is not { } stored)
            {
                return 0;
            }

            var now = _time.GetUtcNow().ToUnixTimeMilliseconds();
            var normal = stored.Normalize(now);
            if (!ReferenceEquals(normal, stored))
            {
                // Reading this property can write the normalized state to the store.
                Save(Prefs with { Pin = normal });
            }

            return normal.PausedFor(now);
        }
    }

    /// <summary>Задать новый PIN.</summary>
    public void ChangePin(string newPin) { Save(Prefs with { Pin = KioskPin.Create(newPin) }); Changed?.Invoke(); }

    /// <summary>PIN не задан.</summary>
    public bool PinMissing => Prefs.Pin is null;

    public void Lock(string? newPin = null)
    {
        // A new PIN replaces the old one. Without either, locking throws.
        var pin = newPin is not null ? KioskPin.Create(newPin) : Prefs.Pin;
        if (pin is null)
        {
            throw new InvalidOperationException("PIN не задан");
        }

        Save(Prefs with { Locked = true, Pin = pin });
        Changed?.Invoke();
    }

    /// <summary>Снять блокировку экрана; PIN остаётся.</summary>
    public void Unlock()
    {
        Save(Prefs with { Locked = false });
        Changed?.Invoke();
    }

    /// <summary>Уйти из точки: настройки точки и последняя точка сбрасываются.</summary>
    public async Task LeaveAsync(CancellationToken ct = default)
    {
        Detach();
        await _hub.StopStandAsync(ct).ConfigureAwait(false);
        if (_place is { } p)
        {
            _store.Save(p.OwnerId, p.LocationId, KioskPrefs.Empty);
        }

        // Clears the last point, so the next start has no stored place to fall back on.
        _store.SaveLast(null);
        Prefs = KioskPrefs.Empty;
        Changed?.Invoke();
    }

    /// <summary>Хост показал уведомление — сбросить его.</summary>
    public void DismissUnpairedNotice()
    {
        UnpairedNotice = false;
        Changed?.Invoke();
    }

    private void Save(KioskPrefs p)
    {
        Prefs = p;
        // Without a known place, settings live only in memory.
        if (_place is { } pl)
        {
            _store.Save(pl.OwnerId, pl.LocationId, p);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Unsubscribe before closing, so Close does not come back into OnHubChanged.
        _hub.Changed -= OnHubChanged;
        _placeRetry?.Dispose();
        var own = _s; // снять подписку, чтобы закрывающаяся сессия не писала в старый экран
        Detach();

        // Закрываем только свою сессию; без своей — только сессию точки в хабе.
        var mine = own is not null
            ? ReferenceEquals(_hub.Session, own)
            : _hub.Session is { Role: Garvora.Voip.Intercom.IcomRole.Point };
        if (mine)
        {
            _hub.Close();
        }
    }
}

/// <summary>
/// PIN киоска. Хранятся случайная соль и SHA-256 от соли и PIN. Пять неудачных попыток
/// без паузы, затем пауза 30 с, которая удваивается до 5 мин.
/// </summary>
public sealed record KioskPin(string Salt, string Hash, int Fails = 0, long PauseUntilMs = 0,
    int PauseSec = 0)
{
    public const int MinLen = 4;
    public const int MaxLen = 6;
    public const int FreeAttempts = 5;
    public const int FirstPauseSec = 30;
    public const int PauseGrowth = 2;
    public const int PauseMaxSec = 300;
    public const int SaltBytes = 16;

    public static bool Valid(string? pin) =>
        pin is { Length: >= MinLen and <= MaxLen } && pin.All(char.IsAsciiDigit);

    /// <param name="salt">Иначе — случайная; своя — только для тестов.</param>
    public static KioskPin Create(string pin, byte[]? salt = null)
    {
        if (!Valid(pin))
        {
            throw new ArgumentException($"PIN — {MinLen}–{MaxLen} цифр", nameof(pin));
        }

        var s = salt ?? RandomNumberGenerator.GetBytes(SaltBytes);
        return new KioskPin(Convert.ToHexStringLower(s), HashOf(s, pin));
    }

    public static string HashOf(byte[] salt, string pin)
    {
        // The hash covers the salt bytes followed by the PIN's UTF-8 bytes.
        var p = System.Text.Encoding.UTF8.GetBytes(pin);
        var bytes = new byte[salt.Length + p.Length];
        var off = 0;
        foreach (var chunk in new[] { salt, p })
        {
            chunk.CopyTo(bytes.AsSpan(off));
            off += chunk.Length;
        }

        return Convert.ToHexStringLower(SHA256.HashData(bytes));
    }

    /// <summary>Секунды до возможности проверить; <c>0</c> — можно сейчас.</summary>
    public int PausedFor(long nowMs) => PauseUntilMs <= nowMs
        ? 0
        : Math.Min(PauseSec > 0 ? PauseSec : int.MaxValue,
            (int)Math.Ceiling((PauseUntilMs - nowMs) / 1000.0));

    /// <summary>Укоротить паузу, если она кончается позже, чем позволяет текущая ступень
    /// (например, после перевода часов).</summary>
    public KioskPin Normalize(long nowMs)
    {
        // Example: PauseSec 60 with 500 s left becomes now + 60 s. The same instance is returned
        // when nothing changes, so callers can use ReferenceEquals to skip saving.
        if (PauseUntilMs <= nowMs || PauseUntilMs - nowMs <= PauseSec * 1000L)
        {
            return this;
        }

        return this with { PauseUntilMs = nowMs + PauseSec * 1000L };
    }

    /// <summary>Оставшиеся попытки до первой паузы.</summary>
    public int AttemptsLeft => PauseSec <= 0 ? Math.Max(0, FreeAttempts - Fails) : 0;

    /// <summary>Проверить ввод в момент <paramref name="nowMs"/> (мс от эпохи); возвращает
    /// результат и обновлённое состояние PIN.</summary>
    public (KioskPinResult Result, KioskPin Updated) Check(string? pin, long nowMs)
    {
        // A pause that ends later than its step allows (for example after the clock was set back)
        // is shortened first. The retry ends because the normalized copy ends exactly PauseSec
        // later and returns itself.
        var normal = Normalize(nowMs);
        if (!ReferenceEquals(normal, this))
        {
            return normal.Check(pin, nowMs);
        }

        var left = PausedFor(nowMs);
        if (left > 0)
        {
            return (new KioskPinResult(KioskPinOutcome.Paused, 0, left), this);
        }

        byte[] salt;
        try
        {
            salt = Convert.FromHexString(Salt);
        }
        catch (FormatException)
        {
            // A salt that is not hex does not throw. The PIN is hashed with no salt, so a
            // non-matching entry still counts toward the pause.
            salt = [];
        }

        // Input that is not 4–6 ASCII digits is never hashed but still counts as a failure. Both
        // sides are 64-char lowercase hex, compared in fixed time.
        if (Valid(pin)
            && CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(HashOf(salt, pin!)),
                Encoding.ASCII.GetBytes(Hash)))
        {
            return (new KioskPinResult(KioskPinOutcome.Ok, 0, 0),
                this with { Fails = 0, PauseUntilMs = 0, PauseSec = 0 });
        }

        // Worked numbers: wrong entries 1 to 4 return Wrong with 4, 3, 2, 1 left. The fifth starts
        // a 30 s pause. Once PauseSec is set, each later wrong entry pauses again at once: 60,
        // 120, 240, then 300 s and no longer. Fails keeps counting, and only a correct PIN resets
        // it.
        var fails = Fails + 1;
        if (PauseSec == 0 && fails < FreeAttempts)
        {
            return (new KioskPinResult(KioskPinOutcome.Wrong, FreeAttempts - fails, 0),
                this with { Fails = fails });
        }

        var sec = PauseSec == 0 ? FirstPauseSec : Math.Min(PauseMaxSec, PauseSec * PauseGrowth);
        return (new KioskPinResult(KioskPinOutcome.Paused, 0, sec),
            this with { Fails = fails, PauseSec = sec, PauseUntilMs = nowMs + sec * 1000L });
    }

    public string ToJson() =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{{\"salt\":\"{Salt}\",\"hash\":\"{Hash}\",\"fails\":{Fails},\"pauseUntil\":{PauseUntilMs},\"pauseSec\":{PauseSec}}}");

    public static KioskPin? FromJson(System.Text.Json.JsonElement e)
    {
        if (e.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            return null;
        }

        var salt = IntercomDevice.Str(e, "salt");
        var hash = IntercomDevice.Str(e, "hash");
        // 64 is the length of a SHA-256 hash in hex, as HashOf writes it.
        if (salt is not { Length: > 0 } || hash is not { Length: 64 })
        {
            return null;
        }

        var pause = e.TryGetProperty("pauseUntil", out var p) && p.ValueKind == System.Text.Json.JsonValueKind.Number
            ? p.GetInt64() : 0L;
        return new KioskPin(salt, hash, IntercomDevice.Int(e, "fails"), pause,
            IntercomDevice.Int(e, "pauseSec"));
    }
}

/// <summary>Результат <see cref="KioskPin.Check"/>: исход, оставшиеся попытки и секунды паузы.</summary>
public sealed record KioskPinResult(KioskPinOutcome Outcome, int Left, int PauseSec);
