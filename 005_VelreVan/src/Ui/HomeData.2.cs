using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Garvora.Core.Support;
using VelreVan.Api;
using VelreVan.Cache;
using VelreVan.Offline;
using VelreVan.Ui.Tasks;

namespace VelreVan.Ui;

public sealed class HomeData
{
    /// <summary>
    /// Одна лента на оболочку. Ссылка на оболочку живёт ровно как ссылка на окно:
    /// ровно столько, сколько смотрит само окно.
    /// </summary>
    static readonly ConditionalWeakTable<PhoneShell, HomeData> All = new();

    readonly PhoneShell _shell;
    bool _busy;
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(30) };

    public PhoneCallbacks? Callbacks { get; private set; }
    public PhoneMyQueues? Queues { get; private set; }
    public PhoneMyConnections? Connections { get; private set; }
    public FreshnessNote? QueuesNote { get; private set; }
    public event Action? Changed;

    public static HomeData For(PhoneShell shell) => All.GetValue(shell, s => new HomeData(s));

    HomeData(PhoneShell shell)
    {
        _shell = shell;
        _timer.Tick += async (_, _) => await RefreshAsync();
        shell.Host.Actions.CallbacksArrived += (list, _) => shell.Dispatcher.BeginInvoke(() =>
        {
            Callbacks = list;
            TaskHub.Of(_shell).Service.Put(list);
            Changed?.Invoke();
        });
        shell.Host.Actions.ConnectionsArrived += (c, loc) => shell.Dispatcher.BeginInvoke(() =>
        {
            // Мест два, и «Места» теперь держат оба. Чужое не перетирает открытое:
            // проверка места заверяет ровно то место, на котором стоишь.
            if ((Scope?.loc) != loc) return;
            Connections = c;
            Changed?.Invoke();
        });
    }

    // Чужое место ключу не владеет — родителю его не светят.
    (string owner, string loc)? Scope
        => _shell.Host.Connector.Account is { } acc ? (acc.OwnerId, acc.LocationId) : null;

    public void Start()
    {
        _timer.Start();
        _ = RefreshAsync();
    }

    public void Stop() => _timer.Stop();

    /// <summary>
    /// Всё сразу через <b>кэш</b>: кэшированное видно мгновенно, пока едет запрос,
    /// отпустившее уходит в ожидание. Лента стоит на том же приборе: новый приезжает
    /// во весь глаз поверх всего; повтор, что пришёл кэшем, так не пугает несколько раз.
    /// </summary>
    public async Task RefreshAsync()
    {
        // Scope is null when the connector has no account; the refresh then does nothing. A tick
        // that fires while a refresh is still awaiting is dropped, not queued, because _busy is
        // only cleared in the finally.
        if (Scope is not var (owner, loc) || _busy) return;
        _busy = true;
        try
        {
            var api = _shell.Host.Api;
            var cache = _shell.Host.Cache;
            var copied = false;
            // Each watch callback copies the cached value only into a still-empty slot, so a first
            // show gets data at once while later refreshes keep the current values until the
            // request ends.
            var cb = Load(() => cache.WatchAsync(PhoneCache.CallbacksKey(owner, loc),
                () => api.CallbacksListRawAsync(owner, loc),
                PhoneJson.Callbacks,
                c =>
                {
                    if (Callbacks is null) { Callbacks = c.Value; copied = true; }
                }), Callbacks);
            var q = Load(() => cache.WatchAsync(PhoneCache.QueuesKey(owner, loc),
                () => api.MyQueuesRawAsync(owner, loc), PhoneJson.MyQueues,
                c =>
                {
                    if (Queues is null) { Queues = c.Value; QueuesNote = FreshnessNote.Of(c); copied = true; }
                }), Queues);
            var c2 = Load(() => cache.WatchAsync(PhoneCache.ConnectionsKey(owner, loc),
                () => api.MyConnectionsRawAsync(owner, loc), PhoneJson.MyConnections,
                c =>
                {
                    if (Connections is null) { Connections = c.Value; copied = true; }
                }), Connections);
            // Raised once for all three slots, and only if some slot was filled from cache.
            if (copied) Changed?.Invoke();

            await Task.WhenAll(cb, q, c2);
            // Callbacks is replaced even with null, so a 403/404 empties the list.
            Callbacks = cb.Result.Value;
            // Не с кэша: задача не заводится из копии, которую сервис посчитал устаревшей.
            if (cb.Result.Value is { } cbList && !cb.Result.FromCache) TaskHub.Of(_shell).Service.Put(cbList);
            Queues = q.Result.Value;
            QueuesNote = q.Result.Note;
            Connections = c2.Result.Value;
            Changed?.Invoke();
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Отказ в 403/404 — «нет самой возможности видеть это»: это не недоступность,
    /// экран честно оставляем пустым. Иначе — кэшированная копия с пометкой свежести,
    /// а без неё прежнее значение.
    /// </summary>
    async Task<Loaded<T>> Load<T>(Func<Task<Cached<T>>> call, T? last) where T : class
    {
        // Returns the value with no freshness note on success; on a 403 or 404 the value is null
        // and the slot is emptied.
        var r = await call();
        if (r.Error is null) return new(r.Value);
        if (r.Error.Status is 403 or 404) return new(null);
        _shell.Host.Log.Warn("home", $"запрос: {r.Error.Status} {r.Error.Code}");
        // A failure with a cached copy keeps that copy and its note. A failure without one returns
        // the last value, so the screen does not go blank on a network error.
        return r.FromCache ? new(r.Value, FreshnessNote.Of(r), true) : new(last);
    }

    /// <summary>
    /// Отметка, отложенная до сети, сразу перерисовывает запись в списке без
    /// нового снимка: исполнение подтвердят позже.
    /// </summary>
    public async Task<SendOutcome> MarkCallbackAsync(PhoneCallback item, string status)
    {
        if (Scope is not var (owner, loc)) return new SendOutcome.Rejected("no_place");
        var r = await _shell.Host.Actions.SetCallbackAsync(owner, item.Id, status);
        // Only a deferred send patches the list locally; accepted and rejected outcomes leave it
        // to the next snapshot.
        if (r is SendOutcome.RetryLater && Callbacks is { } cb)
        {
            var items = cb.Items.Select(i => i.Id == item.Id ? i with { Status = status } : i).ToList();
            // Open is recounted from the patched items only when it was positive; a zero count
            // stays zero. Example: three items, two open, one marked closed gives Open 1.
            Callbacks = cb with { Items = items, Open = cb.Open > 0 ? items.Count(i => i.Open) : 0 };
            Changed?.Invoke();
        }
        return r;
    }

    public void Put(PhoneCallbacks list)
    {
        // Same instance means nothing changed, so no redraw is raised.
        if (ReferenceEquals(Callbacks, list)) return;
        Callbacks = list;
        Changed?.Invoke();
    }

    /// <summary>
    /// Запись справочника — единственный запись экрана, который не исчезает:
    /// это настройка места, и человек ждёт ответа («подтверждают исполнение»).
    /// «Rev устарел» — единственный
    /// конфликт, его перечитывают.
    /// </summary>
    public async Task<SendOutcome> SaveConnectionAsync(PhoneConnectionChange change)
    {
        if (Scope is not var (owner, loc)) return new SendOutcome.Rejected("no_place");
        // Connections?.Rev is sent as the base revision; after a rev_conflict the refresh fetches
        // a newer Rev for the next attempt.
        var r = await _shell.Host.Actions.SaveConnectionAsync(owner, loc, Connections?.Rev, change);
        if (r is SendOutcome.Rejected { Code: "rev_conflict" }) await RefreshAsync();
        return r;
    }

    /// <summary>
    /// Сохранение плана целиком. Класс записи тот же, что у справочника.
    /// </summary>
    public async Task<SendOutcome> SavePlanAsync(VelreVan.MyPlan.MyPlanRequest plan)
    {
        if (Scope is not var (owner, loc)) return new SendOutcome.Rejected("no_place");
        var actions = _shell.Host.Actions;
        // The plan is checked against the connections revision, so a rev_conflict refreshes
        // connections too.
        var r = await actions.SavePlanAsync(owner, loc, Connections?.Rev, plan);
        if (r is SendOutcome.Rejected)
        {
            // Отклонённые сохранения плана из очереди снимаются.
            foreach (var pending in actions.Mine.Where(a => a is { Kind: "plan.save", Rejected: true }).ToList())
                await actions.DismissAsync(pending.Id);
        }
        if (r is SendOutcome.Rejected { Code: "rev_conflict" }) await RefreshAsync();
        return r;
    }

    sealed record Loaded<T>(T Value, FreshnessNote? Note = null, bool FromCache = false);
}
