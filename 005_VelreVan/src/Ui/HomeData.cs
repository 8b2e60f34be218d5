using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using Garvora.Core.Support;
using VelreVan.Api;
using VelreVan.Cache;
using VelreVan.Device;
using VelreVan.Offline;
using VelreVan.Ui.Tasks;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelreVan.Ui;

/// <summary>The data the first screen shows. It is fetched when the page starts, then every 30 seconds, and again whenever the node reports a change.</summary>
public sealed class HomeData
{
    /// <summary>
    /// Each instance lives as long as its shell, and the instance holding its shell does not keep
    /// that shell alive.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<PhoneShell, HomeData> All = new();
    private readonly PhoneShell _shell;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(30) };
    private HomeData(PhoneShell shell)
    {
        _shell = shell;
        _timer.Tick += async (_, _) => await RefreshAsync();
        // The same round trip, repeated by request and after every result of our own acts — so an employee who read a case sees it already on this screen, not at the next timer tick.
        shell.Host.Actions.CallbacksArrived += (list, _) => shell.Dispatcher.BeginInvoke(() => { Callbacks = list; TaskHub.Of(_shell).Service.Put(list); Changed?.Invoke(); });
        shell.Host.Actions.CallbackMarkedOnPbx += (id, status) => shell.Dispatcher.BeginInvoke(() =>
        {
            var list = Callbacks;
            // A mark for a case not in the current list is ignored and raises no Changed.
            if (list is not null && list.Items.Any(i => i.Id == id))
            {
                var items = list.Items.Select(i => i.Id == id ? i with { Status = status } : i).ToList();
                // Unlike the queued-mark path, the count is always recounted here, since the node
                // has confirmed the status.
                Callbacks = list with { Items = items, Open = items.Count(i => i.Open) };
                Changed?.Invoke();
            }
        });
        // The case changed on the node — because the employee dispatched it — and that turns into a refresh of our own list. The marker is ours; the list shows what the node says now.
        shell.Host.PaData.CallbacksChanged += () => shell.Dispatcher.BeginInvoke(() => RefreshAsync());
        // The employee posted a change to a numbering area, and the node folded it into the table — so the screen does not wait for the next timer tick: the arrival of the saving's own result is the reload.
        shell.Host.Actions.ConnectionsArrived += (c, loc) => shell.Dispatcher.BeginInvoke(() =>
        {
            if (Scope?.Location != loc) return; // the place we are looking at has moved on
            Connections = c;
            Changed?.Invoke();
        });
    }

    /// <summary>One instance per shell — every caller shares the same copy of the lists.</summary>
    public static HomeData For(PhoneShell shell) => All.GetValue(shell, static s => new HomeData(s));

    /// <summary>Raised on the Dispatcher thread when a new list has been read — the screen copies it. <see cref="QueuesNote"/> has already been updated by then.</summary>
    public event Action? Changed;

    /// <summary>null — not asked for yet (there is no scope, or the node has refused us).</summary>
    public PhoneCallbacks? Callbacks { get; private set; }

    /// <summary>null — not asked for yet.</summary>
    public PhoneMyQueues? Queues { get; private set; }

    /// <summary>null — not asked for yet.</summary>
    public PhoneMyConnections? Connections { get; private set; }

    /// <summary>The freshness of the last-known queue picture — null once a read of its own has arrived ("fresh" is the absence of a line beneath). Only moves when <see cref="Queues"/> does, so it can change underneath a screen that is copying values out of <see cref="Changed"/>: no screen reads it asynchronously.</summary>
    public FreshnessNote? QueuesNote { get; private set; }

    private (string Owner, string Location)? Scope => _shell.Host.Connector.Account is { } a ? (a.OwnerId, a.LocationId) : null;

    /// <summary>Fetches everything now and then keeps fetching every 30 seconds, while the page stays open.</summary>
    public void Start()
    {
        // The timer starts first, but a tick during this first fetch is dropped by the busy flag.
        _timer.Start();
        _ = RefreshAsync();
    }

    public void Stop() => _timer.Stop();

    public async Task RefreshAsync()
    {
        // A refresh asked for while another is running is dropped, not queued, so a timer tick, a
        // node event or a conflict reload that lands mid-fetch relies on the running fetch's
        // results.
        if (Scope is not { } s || _busy) return;
        _busy = true;
        try
        {
            // Each list first, and separately.
            // The three fetches run at once and the screen appears when all three have arrived — sequentially they would be three round trips in a row, on exactly the screens an employee opens between calls.
            var api = _shell.Host.Api;
            var cache = _shell.Host.Cache;
            bool copied = false; // the Dispatcher callback and this continuation both run on the UI thread; no lock is needed for a copy
            // The cache callbacks fill a list only while it is still null, so cached rows show at
            // once on the first load; on later refreshes the rows already on screen stay until the
            // remote answer arrives.
            void TakePush(Cached<PhoneCallbacks> r) { if (Callbacks is null) { Callbacks = r.Value; copied = true; } }
            void TakeQueues(Cached<PhoneMyQueues> r) { if (Queues is null) { Queues = r.Value; QueuesNote = FreshnessNote.Of(r); copied = true; } }
            void Take(Cached<PhoneMyConnections> r) { if (Connections is null) { Connections = r.Value; copied = true; } }
            var cb = Load<PhoneCallbacks>(() => cache.WatchAsync(PhoneCache.CallbacksKey(s.Owner, s.Location),
                 () => CallbacksFetchAsync(s.Owner, s.Location), PhoneJson.Callbacks, TakePush), Callbacks);
            var q = Load(() => cache.WatchAsync(PhoneCache.QueuesKey(s.Owner, s.Location),
                 () => api.MyQueuesRawAsync(s.Owner, s.Location), PhoneJson.MyQueues, TakeQueues), Queues);
            var c = Load(() => cache.WatchAsync(PhoneCache.ConnectionsKey(s.Owner, s.Location),
                 () => api.MyConnectionsRawAsync(s.Owner, s.Location), PhoneJson.MyConnections, Take), Connections);
            // What arrived from the cache earlier — and not beyond, because these rows are already on the screen.
            if (copied) Changed?.Invoke();
            await Task.WhenAll(cb, q, c);
            Callbacks = cb.Result.Value;
            // Only a list fetched remotely with Pbx false goes to the task service; a cached copy
            // does not.
            if (Callbacks is { Pbx: false } got && !cb.Result.FromCache) TaskHub.Of(_shell).Service.Put(got);
            Queues = q.Result.Value;
            QueuesNote = q.Result.Note;
            Connections = c.Result.Value;
            // The account may change during the await; the Scope == s check keeps rows for an old
            // place from being written over the new one.
            if (Connections is null && await _shell.Host.PaMyAsync() is { } my && Scope == s) Connections = PaPbxReads.MyConnections(my);
            Changed?.Invoke();
        }
        finally { _busy = false; }
    }

    /// <summary>Signs a status change in on the employee's hand. When the change is queued for later, the list shows the new status at once, so the employee sees what she did; the next refresh brings the real rows.</summary>
    public async Task<SendOutcome> MarkCallbackAsync(PhoneCallback item, string status)
    {
        // Without an account nothing is sent and the list is left unchanged.
        if (Scope is not (var owner, var loc)) return new SendOutcome.Rejected("no_place");
        var change = await _shell.Host.Actions.SetCallbackAsync(owner, item.Id, status, item.PaCallRef, item.PaCaseRev);
        if (change is SendOutcome.RetryLater && Callbacks is { } cbs)
        {
            var items = cbs.Items.Select(i => i.Id == item.Id ? i with { Status = status } : i).ToList();
            // A list that reports zero open cases keeps zero; only a positive count is recounted
            // from the items.
            Callbacks = cbs with { Items = items, Open = cbs.Open > 0 ? items.Count(i => i.Open) : 0 };
            Changed?.Invoke();
        }
        return change;
    }

    private async Task<(PhoneCallbacks Value, string Raw)> CallbacksFetchAsync(string owner, string location)
    {
        var host = _shell.Host;
        // The node's own snapshot of the cases is read first; only when the node has no table yet do we ask the server.
        var body = await PaPbxReads.CallbacksJsonAsync(host.PaData, owner + ":" + location, location, host.Sub, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        if (body is not null)
        {
            using var doc = JsonDocument.Parse(body);
            return (PhoneJson.Callbacks(doc.RootElement), body);
        }
        return await host.Api.CallbacksListRawAsync(owner, location);
    }

    /// <summary>Takes a list and shows it now.</summary>
    public void Put(PhoneCallbacks list) { if (!ReferenceEquals(Callbacks, list)) { Callbacks = list; Changed?.Invoke(); } }

    /// <summary>Signs a numbering-area change in on the employee's hand — and reads again when the node refuses it with <c>rev_conflict</c>. <c>ConnectionsArrived</c> replaces <see cref="Connections"/> with the picture that won.</summary>
    public async Task<SendOutcome> SaveConnectionAsync(PhoneConnectionChange change)
    {
        if (Scope is not { } scope) return new SendOutcome.Rejected("no_place");
        var outcome = await _shell.Host.Actions.SaveConnectionAsync(scope.Owner, scope.Location, Connections?.Rev, change);
        // When a refresh is already running this reload is skipped, and the running one supplies
        // the rows.
        if (outcome is SendOutcome.Rejected { Code: "rev_conflict" }) await RefreshAsync();
        return outcome;
    }

    /// <summary>Signs an availability plan in on the employee's hand — and reads again when the node refuses it with <c>rev_conflict</c>. <c>ConnectionsArrived</c> replaces <see cref="Connections"/> with the picture that won.</summary>
    public async Task<SendOutcome> SavePlanAsync(VelreVan.MyPlan.MyPlanRequest plan)
    {
        if (Scope is not { } scope) return new SendOutcome.Rejected("no_place");
        var actions = _shell.Host.Actions;
        var outcome = await actions.SavePlanAsync(scope.Owner, scope.Location, Connections?.Rev, plan);
        // Only a rejected save clears the queue; an accepted or queued save leaves earlier entries
        // as they are.
        if (outcome is not SendOutcome.Rejected) return outcome;
        // A rejected plan clears the earlier rejected plan saves from the queue; every other pending action stays untouched.
        foreach (var rejected in actions.Mine.Where(a => a is { Kind: "plan.save", Rejected: true }).ToList())
            await actions.DismissAsync(rejected.Id);
        if (outcome is SendOutcome.Rejected { Code: "rev_conflict" }) await RefreshAsync();
        return outcome;
    }

    private bool _busy;

    private async Task<Loaded<T>> Load<T>(Func<Task<Cached<T>>> call, T? last) where T : class
    {
        var r = await call();
        // A successful read carries no note: a null note is what marks it fresh.
        if (r.Error is null) return new(r.Value, null);
        // The node refuses us or does not know this place — there is nothing to show.
        if (r.Error.Status is 403 or 404) return new(null);
        _shell.Host.Log.Warn("home", $"запрос: {r.Error.Status} {r.Error.Code}");

        // The cached copy of this read, marked with how fresh it is, or else what the screen has already shown.
        return r.FromCache ? new(r.Value, FreshnessNote.Of(r), true) : new(last);
    }

    /// <summary>One completed answer of a remote read (null — nothing to show).</summary>
    private sealed record Loaded<T>(T? Value, FreshnessNote? Note = null, bool FromCache = false);
}

public static class HomeServices
{
    /// <summary>Attached to a page once its scope is known: the data, the shortcuts, the device reports, and the tasks — all for as long as the screen is open; they stop once it unloads.</summary>
    public static void Attach(PhoneShell shell)
    {
        var home = HomeData.For(shell);
        home.Start();
        var detachShortcuts = HomeShortcuts.Attach(shell);
        DeviceReports.Attach(shell);
        var tasks = TaskHub.Of(shell);
        tasks.Start();
        RoutedEventHandler? onUnloaded = null;
        // The handler removes itself, so one unload stops the timer, the tasks and the shortcuts
        // exactly once.
        onUnloaded = (_, _) => { shell.Unloaded -= onUnloaded; home.Stop(); tasks.Stop(); detachShortcuts(); };
        shell.Unloaded += onUnloaded;
    }
}
