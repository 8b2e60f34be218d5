using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Windows;
using Garvora.Core.Net;
using Garvora.Core.Support;
using VelreVan.UiModel;
using Garvora.UiPersonalization;

namespace VelreVan.Ui;

/// <summary>
/// Синхронизация вида телефона с аккаунтом через платформенную сессию
/// (<see cref="PresetSyncSession"/>).
/// </summary>
internal sealed class PhoneViewSync
{
    /// <summary>
    /// One sync object per host. The weak table does not keep a host alive after it is released.
    /// </summary>
    private static readonly ConditionalWeakTable<PhoneHost, PhoneViewSync> All = new();

    // Вид — маленький JSON; таймаут конечный. Один клиент на процесс: SyncNow
    // вызывается на каждую активацию окна — новый HttpClient на каждый вызов копил
    // бы сокеты.
    private static readonly HttpClient SyncHttp = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>Минимальный промежуток между сверками по активации окна.</summary>
    private static readonly TimeSpan ActivationGap = TimeSpan.FromSeconds(30);

    /// <summary>Хранилище персонализации.</summary>
    public Garvora.UiPersonalization.PersonalizationStore Store { get; }

    /// <summary>Облачная сверка включена.</summary>
    public bool Cloud { get; }

    /// <summary>Последняя проблема сессии сверки.</summary>
    public UiProblem? LastProblem => _session?.LastProblem;

    private readonly PhoneHost _host;
    private readonly PresetSyncSession? _session;   // null, пока облачная сверка выключена
    private string? _lastSub;
    private string? _lastPreset;
    private readonly object _lock = new();
    private DateTime _lastRun = DateTime.MinValue;

    /// <summary>Сессия платформы завершила сверку.</summary>
    public event Action? Settled;

    public static PhoneViewSync? For(PhoneHost host)
    {
        if (!UiPersonalizationAdapter.Enabled(host, out var store) || store is null) return null;
        // Created once per host. Later calls return the same instance, built with the store from
        // the first call.
        return All.GetValue(host, h => new PhoneViewSync(h, store));
    }

    /// <summary>
    /// Вид телефона сверяется с аккаунтом при старте и при активации окна, без таймера.
    /// </summary>
    public static void Start(PhoneHost host, Window window)
    {
        var sync = For(host);
        if (sync is null || !sync.Cloud) return;
        // This handler is never removed, so it lives as long as the window.
        window.Activated += (_, _) => sync.SyncNow(activation: true);
        // Старт — полный круг, без промежутка активации.
        sync.SyncNow(activation: false);
    }

    private PhoneViewSync(PhoneHost host, PersonalizationStore store)
    {
        _host = host;
        Store = store;

        // The environment variable turns cloud sync on even when the store flag is off.
        Cloud = Environment.GetEnvironmentVariable("GARVORA_UI_HARNESS_VIEW_SYNC") == "1" || store.Flag("viewSync");

        if (Cloud)
        {
            var transport = new HttpPreferencesTransport(
                SyncHttp,
                _ => Task.FromResult(_host.Api.ApiRoot),
                ct => _host.Auth.Sessions.CurrentIdTokenAsync(ct));
            _session = new PresetSyncSession(transport, store, "windows/native-sip-phone.settings");
            _session.Settled += () => Settled?.Invoke();
        }

        var current = host.Sub;
        var lastPreset = PhoneViewBridge.ViewPresetOf(host.View);
        // Records a baseline so that OnViewChanged only syncs when the account or the preset
        // actually differs from it.
        _lastSub = current;
        _lastPreset = lastPreset;
        _host.ViewChanged += OnViewChanged;
    }

    // Вид или учётка изменились — сверяем, иначе ничего не делаем.
    private void OnViewChanged()
    {
        var id = _host.Sub;
        var preset = PhoneViewBridge.ViewPresetOf(_host.View);
        // The compare and the update happen under one lock, so two change events with the same
        // pair lead to at most one sync.
        lock (_lock) { if (id == _lastSub && preset == _lastPreset) return; _lastSub = id; _lastPreset = preset; }
        SyncNow(activation: false);
    }

    /// <summary>Учётка общего устройства — по последнему известному токену.</summary>
    public bool SharedDevice() => PhoneViewBridge.IsSharedDevice(_host.Auth.Sessions.LastKnownIdToken);

    // Чья учётка: бренд, владелец и субъект из токена; владелец — из аккаунта,
    // из токена или сам субъект.
    private (string Brand, string Owner, string Sub) Who()
    {
        var id = _host.Auth.Sessions.LastKnownIdToken;
        var sub = _host.Sub;
        // If the token's sub does not match the host, every field is null. IdentityKey then gives
        // null, because the brand is empty.
        if (sub is null || Garvora.Core.Net.Jwt.Claim(id, "sub") != sub) return (null!, null!, null!);
        var retained = _host.Connector.Account?.OwnerId;
        // The owner comes from the account first, then the token claim, then the subject itself.
        var owner = retained ?? (Garvora.Core.Net.Jwt.Claim(id, "custom:ownerId") ?? sub);
        return (_host.Auth.Sessions.Brand.Domain, owner, sub);
    }

    /// <summary>
    /// Ключ документа записи; пусто, когда учётки нет или субъект не опознан.
    /// </summary>
    public string? IdentityKey()
    {
        var (brand, owner, sub) = Who();
        return PhoneViewBridge.IdentityKey(brand, owner, sub);
    }

    /// <summary>
    /// Решение «сверять с облаком»: согласие пользователя, учётка, сеть и флаг.
    /// </summary>
    public (bool OptedIn, SyncGate.State State) Evaluate(bool anonOptIn = false)
    {
        var (brand, owner, sub) = Who();
        var key = PhoneViewBridge.IdentityKey(brand, owner, sub);
        // Without an identity key, only the caller's anonymous opt-in decides.
        var opted = key is null ? anonOptIn : Store.OptedIn(key);
        PrefIdentity? identity = key is not null && opted
            ? new PrefIdentity(brand, PrefKeys.IsSubject(owner) ? owner : sub,
                sub, "native-sip-phone", Store.DeviceId())
            : null;
        // A shared device never counts as personal, even with an identity.
        var personal = identity is not null && !SharedDevice();
        return (opted, SyncGate.Evaluate(new SyncGate.Input(
            true, opted, identity, personal,
            NetworkInterface.GetIsNetworkAvailable(), "native-sip-phone",
            Cloud)));
    }

    /// <summary>
    /// Запускает сверку вида в фоне; по активации окна — не чаще <see cref="ActivationGap"/>.
    /// </summary>
    public void SyncNow(bool activation = false)
    {
        if (_session is null) return;
        var (_, state) = Evaluate();
        if (state is not SyncGate.State.Ready ready) return;
        lock (_lock)
        {
            // Only activation runs are throttled, but every run resets the clock. Example: a run
            // at 0 s means an activation at 20 s is skipped and one at 35 s runs.
            if (activation && DateTime.UtcNow - _lastRun < ActivationGap) return;
            _lastRun = DateTime.UtcNow;
        }

        // The dispatcher is taken on the calling thread, before the work moves to the thread pool.
        var ui = Application.Current?.Dispatcher;

        _ = Task.Run(async () =>
        {
        try
        {
            await _session!.RunAsync(
                ready.Identity,
                () => PhoneViewBridge.ViewPresetOf(_host.View),
                p =>
                {
                    var post = () =>
                    {
                        // Вид из облака → наш пресет → перестройка.
                        var next = PhoneViewBridge.MergePreset(_host.View, p);
                            // The remembered preset is set before SetView. The ViewChanged that
                            // SetView raises then matches it and does not start another sync.
                            lock (_lock) _lastPreset = PhoneViewBridge.ViewPresetOf(next);
                            _host.SetView(next);
                    };
                    if (ui is null)
                    {
                        // With no application dispatcher, the preset is applied directly on the
                        // background thread.
                        post();
                        return Task.CompletedTask;
                    }
                    // The session awaits the dispatcher task, so it continues only after the view
                    // has been applied.
                    return ui.InvokeAsync(post).Task;
                }).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        { _host.Log.Warn("uip", "сверка вида с аккаунтом: " + ex.Message); }
        });
    }
}
