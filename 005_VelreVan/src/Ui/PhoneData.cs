/*
 * Holds the telephony state the UI shows: the user's own extension, the colleague directory, the
 * call log or an open search feed, pause and do-not-disturb availability, and auto-answer. The
 * constructor subscribes to host events and marshals them onto the creating thread's dispatcher
 * through OnUi, then seeds the shelves from cached copies via PeekCopies. Start turns on the
 * polling timers and a first refresh. The refresh methods read through the host cache or API, set
 * a shelf and its FreshnessNote, and report through Ok or Fail, which set Offline and LastError
 * and raise Changed. Availability changes go through Ops and fall back to the host's availability
 * queue when offline; FlushWaitingAsync resends, driven by _retry, _due and network recovery.
 */
using System.Globalization;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Threading;
using Garvora.Core.Support;
using VelreVan.Api;
using VelreVan.Cache;
using VelreVan.Calllog;
using VelreVan.Calls;
using VelreVan.Contacts;
using VelreVan.Device;
using VelreVan.Home;
using VelreVan.NumberCard;
using VelreVan.Offline;
using VelreVan.Ring;
using VelreVan.Strings;

namespace VelreVan.Ui;

/// <summary>
/// Средства телефонии, подключённые к облаку: внутренний номер, каталог коллег, лог звонков и моя доступность.
/// Сначала показ того, что уже есть в копиях, потом попытка обновить.
/// </summary>
public sealed class PhoneData
{
    /// <summary>
    /// Every handler and timer below reads accounts, cache and API through this host; PhoneData
    /// keeps no connection of its own.
    /// </summary>
    private readonly PhoneHost _host;
    /// <summary>
    /// Captured once at construction, so OnUi marshals onto the thread that created this object,
    /// and the timers below tick on that same thread.
    /// </summary>
    private readonly Dispatcher _ui = Dispatcher.CurrentDispatcher;
    /// <summary>
    /// Polls the directory every 10 s while started; RefreshDirectoryAsync drops a tick if the
    /// previous pass is still running.
    /// </summary>
    private readonly DispatcherTimer _fast = new() { Interval = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Polls the extension every 30 s; overlapping calls are folded into one rerun by _extAgain.
    /// </summary>
    private readonly DispatcherTimer _slow = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Runs only while some queued availability intent does not need confirmation; OnWaitingChanged
    /// starts and stops it.
    /// </summary>
    private readonly DispatcherTimer _retry = new() { Interval = TimeSpan.FromMilliseconds(15_000) };
    /// <summary>
    /// One-shot timer aimed at the pending actions' NextDueAt; ScheduleDue sets its interval.
    /// </summary>
    private readonly DispatcherTimer _due = new();

    public PhoneData(PhoneHost host)
    {
        _host = host;
        _fast.Tick += async (_, _) => await RefreshDirectoryAsync();
        _slow.Tick += async (_, _) => await RefreshExtensionAsync();
        _retry.Tick += async (_, _) => await FlushWaitingAsync();
        // Stopping before the flush makes this a one-shot; FlushWaitingAsync ends in
        // OnWaitingChanged, which calls ScheduleDue to re-arm it for the next due action.
        _due.Tick += async (_, _) =>
        {
            _due.Stop();
            await FlushWaitingAsync();
        };
        // Host components may raise events off the UI thread, so each subscription goes through
        // OnUi before touching shelves or raising Changed.
        host.Calllog.Changed += () => OnUi(OnCalllogChanged);
        host.PaData.Changed += () => OnUi(() => Changed?.Invoke());
        host.PaData.Purged += () => OnUi(OnDataPurged);
        // A self auto-answer-absent report in the ops view goes to OnAaAbsent, whose gate drops
        // repeats, before the general redraw.
        host.Ops.Changed += view => OnUi(() =>
        {
            if (view.Self?.AaAbsent is { } absent) OnAaAbsent(absent);
            Changed?.Invoke();
        });
        // Автоответ могли включить из «Устройства» (ПКМ по значку): без отдельного события строка на главной
        // так и остаётся со вчерашним положением и говорит неправду.
        host.Prefs.AutoAnswerChanged += () => OnUi(() => Changed?.Invoke());
        // Subscribing to our own event makes every Changed also re-check the auto-answer state, so
        // AnswerChanged can fire only after some redraw.
        Changed += NotePresence;
        host.Availability.Changed += () => OnUi(OnWaitingChanged);
        // Once a queued intent is applied, the extension is re-read so the shelf reflects the
        // telephony's actual state rather than the queued wish.
        host.Availability.Applied += i => OnUi(() => _ = RefreshExtensionAsync());
        // A Pause intent failure is shown on the on-site field and any other on the DND field; the
        // message and retryability come from the exception status and code.
        host.Availability.Failed += (i, e) => OnUi(() =>
        {
            Row.OnQueueFailed(i.Kind == AvailabilityKind.Pause ? PresenceField.OnSite : PresenceField.Dnd,
                ReasonText(e), Retryable(e));
            LastError = $"{e.Status} {e.Code}";
            AvailabilityFailed?.Invoke(e);
            Changed?.Invoke();
        });
        host.Actions.Queue.Changed += () => OnUi(OnWaitingChanged);
        // Only caller-name saves and phonebook-number rejections are surfaced to the user; other
        // rejected rows get no notice here.
        host.Actions.Queue.RejectedRow += a =>
        {
            if (a.Kind is "caller.save" or "phonebook.number")
                OnUi(() => Attention.Notify(host, a));
        };
        // Callback lists are cached raw under the current owner and location; with no account they
        // are not stored.
        host.Actions.CallbacksArrived += (list, raw) =>
        {
            if (Scope is { } s) host.Cache.Put(PhoneCache.CallbacksKey(s.Owner, s.Location), raw);
        };
        // Regaining network forces a full flush of both availability intents and all queued
        // actions, not only those already due.
        NetworkChange.NetworkAvailabilityChanged += (_, e) =>
        {
            if (e.IsAvailable) OnUi(() => _ = FlushWaitingAsync(force: true));
        };
        // Cached copies are shown before any network request, so the UI has something to draw
        // before Start runs.
        PeekCopies();
    }

    public event Action? Changed;
    public event Action<PhoneApiException?>? AvailabilityFailed;

    private PhoneMyExtension? _extension;

    /// <summary>
    /// Заявка, ещё не дошедшая до телефонии, считается сильнее сервера: он ответил до нажатия и вернул бы назад то,
    /// что мы только что поставили.
    /// </summary>
    public PhoneMyExtension? Extension
    {
        // _extension holds the last shelf from the cloud or telephony; every read goes through
        // PaSelfProjection with the current ops view, while SetPauseAsync and SetDndAsync patch
        // _extension directly.
        get => PaSelfProjection.Ext(_extension, _host.Ops.View);
        private set => _extension = value;
    }

    public PhoneDirectory? Directory => Composed().Dir;

    /// <summary>Откуда <see cref="Directory"/>.</summary>
    public string? DirectorySource => Composed().Source;

    public PhoneDirectory? CloudDirectory { get; private set; }

    /// <summary>
    /// Memo for Composed: the inputs compared by reference plus the freshness flag, and the outcome
    /// they produced.
    /// </summary>
    private (PaDirectoryView? View, PhoneDirectory? Book, bool Fresh, PhoneDirectory? Outcome, string? Source) _composed;

    /// <summary>
    /// CloudFresh depends on the current time, so it is evaluated on every call; PbxFirst is
    /// recomputed only if the PaData directory object, the cloud directory object or that flag has
    /// changed since the last call.
    /// </summary>
    private (PhoneDirectory? Dir, string? Source) Composed()
    {
        var view = _host.PaData.Directory;
        var cloud = CloudDirectory;
        var fresh = SipPresence.CloudFresh(cloud, DirectoryNote, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        if (ReferenceEquals(_composed.View, view) && ReferenceEquals(_composed.Book, cloud) && _composed.Fresh == fresh)
            return (_composed.Outcome, _composed.Source);
        var (dir, src) = SipPresence.PbxFirst(view, cloud, fresh);
        _composed = (view, cloud, fresh, dir, src);
        return (dir, src);
    }

    public PhonePbxLogPage? Log { get; private set; }

    public bool Offline { get; private set; }

    public string? LastError { get; private set; }

    /// <summary>Свежесть каждой полки.</summary>
    public FreshnessNote? DirectoryNote { get; private set; }
    public FreshnessNote? LogNote { get; private set; }
    public FreshnessNote? ExtensionNote { get; private set; }

    /// <summary>Журнал показан из копии телефонии.</summary>
    public bool LogFromPbx { get; private set; }

    /// <summary>Открытая лента журнала: поиск или звонки с одного номера, страницами.</summary>
    public PaJournalFeed? Feed { get; private set; }
    public string? SearchText { get; private set; }
    public long? LogOfflineFromMs => Feed?.OfflineFromMs;
    public string? LogCloudFromCallId => Feed?.CloudFromCallId;
    /// <summary>«Звонки с этого номера»: номер, по которому отфильтрован журнал.</summary>
    public string? FeedNumber { get; private set; }

    /// <summary>
    /// Queued actions belonging to this user, passed straight through from the host.
    /// </summary>
    public IReadOnlyList<PendingAction> Pending =>
        _host.Actions.Mine;

    /// <summary>Намерения про доступность, ещё не дошедшие, — только этой точки.</summary>
    public IReadOnlyList<AvailabilityIntent> Waiting
    {
        get
        {
            // With no account there is nothing to show; otherwise intents are filtered by location
            // only, not by owner.
            if (Scope is not { } s) return new List<AvailabilityIntent>();
            return _host.Availability.Items.Where(i => i.LocationId == s.Location).ToList();
        }
    }

    /// <summary>
    /// Null while no account is connected; almost every public method returns early on null, so the
    /// object is inert until an account appears.
    /// </summary>
    private (string Owner, string Location)? Scope
    {
        get
        {
            var account = _host.Connector.Account;
            return account is null ? null : (account.OwnerId, account.LocationId);
        }
    }

    /// <summary>
    /// _retry and _due are not started here; OnWaitingChanged and ScheduleDue drive them once the
    /// forced flush finishes.
    /// </summary>
    public void Start()
    {
        _host.PaData.SetActive(true);
        _fast.Start();
        _slow.Start();
        _ = FlushWaitingAsync(force: true);
        _ = RefreshAllAsync();
    }

    /// <summary>
    /// Only the two polling timers stop; _retry, _due and _rowWake keep their current schedule.
    /// </summary>
    public void Stop()
    {
        _host.PaData.SetActive(false);
        _fast.Stop();
        _slow.Stop();
    }

    public async Task RefreshAllAsync()
    {
        var tasks = new[] { RefreshExtensionAsync(), RefreshDirectoryAsync(), RefreshLogAsync() };
        await Task.WhenAll(tasks);
    }

    public async Task RefreshExtensionAsync()
    {
        if (Scope is not { } s) return;
        // Calls made while a pass is running set _extAgain and return; any number of them
        // collapses into one extra pass after the current one.
        if (_busyExt) { _extAgain = true; return; }
        _busyExt = true;
        // With no shelf yet, a telephony read runs alongside the cloud request and is applied only
        // if the cloud has not filled _extension by the time it returns.
        if (_extension is null) _ = ExtensionFromPbxAsync(s);
        try
        {
            var c = await _host.Cache.GetAsync(PhoneCache.ExtensionKey(s.Owner, s.Location), () =>
                               _host.Api.MyExtensionRawAsync(s.Owner, s.Location),
                               PhoneJson.MyExtension);
            ExtensionNote = FreshnessNote.Of(c);
            if (c.Error is null)
            {
                Extension = c.Value!;
                Ok();
                _ = FlushWaitingAsync();
            }
            else
            {
                // On error the old shelf is kept unless the cache produced a value or reported
                // Forbidden; in the Forbidden case with no value the shelf is cleared to null.
                if (c.Value is not null || c.Forbidden) Extension = c.Value;
                Fail(c.Error);
            }
        }
        finally { _busyExt = false; }
        // The rerun starts after finally has cleared _busyExt, otherwise it would only set
        // _extAgain again and stop.
        if (_extAgain) { _extAgain = false; await RefreshExtensionAsync(); }
    }

    private async Task ExtensionFromPbxAsync((string Owner, string Location) s)
    {
        var pbx = await _host.PaMyAsync();
        // The null check is repeated after the await: a cloud answer that arrived meanwhile wins
        // over this one.
        if (pbx is null || this._extension is not null) return;
        // Пришло с машины телефонии и устарело, пока ехало: учётная запись могла смениться.
        if (Scope is not { } cur || cur.Owner != s.Owner || cur.Location != s.Location) return;
        if (PaPbxReads.MyExtension(pbx) is { } fresh)
        {
            Extension = fresh;
            Changed?.Invoke();
        }
    }

    public async Task RefreshDirectoryAsync()
    {
        // Unlike the extension refresh, a call made while busy is simply dropped.
        if (Scope is not { } s || _busyDir) return;
        // Телефония на связи — её каталог и есть каталог: не ходим к облаку.
        if (_host.PaData.State.PbxHealthy) { await _host.PaData.RefreshAsync(force: false); return; }
        _busyDir = true;
        try
        {
            var c = await _host.Cache.GetAsync(PhoneCache.DirectoryKey(s.Owner, s.Location), () =>
                               _host.Api.MyDirectoryRawAsync(s.Owner, s.Location),
                               PhoneJson.Directory);
            DirectoryNote = FreshnessNote.Of(c);
            // The same keep-unless-value-or-Forbidden rule as for the extension shelf.
            if (c.Value is not null || c.Forbidden) CloudDirectory = c.Value;
            if (c.Error is null) Ok();
            else Fail(c.Error);
        }
        finally { _busyDir = false; }
    }

    public async Task RefreshLogAsync(string? scope = null)
    {
        if (Scope is not { } s) return;
        // A null argument keeps the current scope; the scope is changed before the search check,
        // so it also applies to the feed query.
        if (scope is not null && scope != LogScope) LogScope = scope;
        // An active search or number filter replaces the plain list, and RefreshFeedAsync builds
        // the query with the scope just set.
        if (SearchText is not null || FeedNumber is not null) { await RefreshFeedAsync(); return; }
        var want = LogScope;
        // The previous feed is dropped so that MoreLogAsync pages the plain list by its NextBefore
        // cursor.
        Feed = null;
        // Only the "location" scope tries the telephony feed first; if that is refused or
        // unanswered, control falls through to the cloud request below.
        if (want == "location")
        {
            var feed = NewFeed(PaCallsQuery.Feed(want), s);
            if (await feed.TryPbxAsync())
            {
                // Выбор переменился, пока ехало с телефонии (вкладки переключают без очереди): уже не этот список.
                if (want != LogScope || SearchText is not null || FeedNumber is not null) return;
                ShowFeed(feed);
                Ok(); _ = FlushWaitingAsync();
                return;
            }
            // After this logged refusal, the method bails out if the scope changed while waiting,
            // since the cloud request below would be for the old scope.
            if (feed.PbxRefusal is { } why) _host.Log.Info("calllog", $"журнал точки — из облака (АТС: {why})");
            // Ответа телефонии нет (или отказалась): идём к облаку ниже.
            if (want != LogScope) return;
        }
        var phone = _host.Calllog;
        // For "mine" with a local call-log copy, a ready copy is shown at once and then brought up
        // to date; only if that fails does the cloud list load.
        if (want == "mine" && phone.Hinted)
        {
            // The previous note's time is passed so a possibly old copy is not labelled as just
            // updated.
            if (phone.Ready()) ShowStore(LogNote?.AtMs);
            var fresh = await phone.EnsureFreshAsync();
            if (want != LogScope) return;
            if (fresh) { ShowStore(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()); Ok(); _ = FlushWaitingAsync(); return; }
            _host.Log.Info("calllog", $"«Мои» — из облака ({phone.LastOutcome?.Failure ?? "нет книги"}) · {phone.Stats.Snapshot()}");
        }
        LogFromPbx = false;
        phone.Stats.CountCloud(want);
        // WatchAsync may first hand over a cached copy; it is shown only if the scope is still
        // current and the log is not already an Updated page of the same scope, so a late copy
        // cannot cover fresh data.
        var c = await _host.Cache.WatchAsync(PhoneCache.LogKey(want, s.Owner, s.Location), () => _host.Api.PbxLogListRawAsync(s.Owner, s.Location, want, 50), PhoneJson.PbxLogPage,
            copy => { if (want == LogScope && !(Log?.Scope == want && LogNote is { Kind: FreshnessKind.Updated })) { Log = copy.Value; LogNote = FreshnessNote.Of(copy); Changed?.Invoke(); } });
        // The scope may have changed during the request; the stale answer is then discarded
        // without touching Log or the note.
        if (want != LogScope) return;
        LogNote = FreshnessNote.Of(c);
        if (c.Value is not null || c.Forbidden) Log = c.Value;
        if (c.Error is null) { Ok(); _ = FlushWaitingAsync(); }
        else Fail(c.Error);
    }

    public async Task SearchAsync(string? text)
    {
        // Whitespace-only text clears the search and other text is trimmed, so "  42 " becomes
        // "42"; setting the same value again does not reload.
        var t = string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        if (t == SearchText) return;
        SearchText = t;
        await RefreshFeedAsync();
    }

    public async Task FilterNumberAsync(string? number)
    {
        var n = string.IsNullOrWhiteSpace(number) ? null : number;
        // A number filter is kept only when the telephony can search by number; otherwise it
        // becomes null and the filter is cleared. The number is not trimmed.
        if (n is not null && !PaJournalRoutes.SearchOnPbx(_host.PaData.Capabilities, _host.PaData.Live())) n = null;
        if (n == FeedNumber) return;
        FeedNumber = n;
        await RefreshFeedAsync();
    }

    private async Task RefreshFeedAsync()
    {
        if (Scope is not { } s) return;
        // Search text takes precedence over the number filter; BookPhones adds numbers of personal
        // contacts whose names match the text.
        var query = SearchText is { } t ? PaCallsQuery.FromText(t, LogScope, BookPhones(t))
            : FeedNumber is { } n ? PaCallsQuery.ForNumber(n, LogScope)
            : null;
        // No query: the feed closes. A search text that still yields no query only redraws;
        // otherwise, if a feed was open, the plain list of the current scope is reloaded.
        if (query is null)
        {
            var had = Feed is not null;
            Feed = null;
            if (SearchText is not null) { Changed?.Invoke(); return; }
            if (had) await RefreshLogAsync(LogScope);
            return;
        }
        var feed = NewFeed(query, s);
        // Log is emptied at once so the previous list is not shown under the new query while it
        // loads.
        Feed = feed; Log = null; Changed?.Invoke();
        try
        {
            await feed.StartAsync();
            if (Feed != feed) return; // выбор сменился — устаревшее не выводим
            if (feed.PbxRefusal is { } why) _host.Log.Info("calllog", $"поиск — из облака (АТС: {why})");
            ShowFeed(feed);
            Ok();
        }
        catch (PhoneApiException e)
        {
            if (Feed != feed) return;
            // On failure the feed stays open and an empty page of the query's scope is shown, with
            // the error reported by Fail.
            Log = new PhonePbxLogPage([], null, query.Scope);
            Fail(e);
        }
    }

    /// <summary>
    /// Only a plain-text query with a list part is matched against contact names, each contact
    /// contributing its main and secondary number; other queries get an empty list.
    /// </summary>
    private IReadOnlyList<string> BookPhones(string text) =>
        CallSearch.Parse(text) is CallSearch.Parsed.Text { ListQ: { } n } && _host.Sub is { } sub
        ? CallSearch.NamePhones(n, _host.Prefs.MyContactsOf(sub).Select(c => (c.Name, (IEnumerable<string>)[c.Number, c.SecondaryNumber])))
        : [];

    /// <summary>
    /// The cloud fetcher counts each cloud page in the call-log stats and asks for 50 entries
    /// before the cursor; the online check reads Offline at call time, not at creation.
    /// </summary>
    private PaJournalFeed NewFeed(PaCallsQuery query, (string Owner, string Location) s) =>
        new(query, _host.PaData,
            (q, before) => { _host.Calllog.Stats.CountCloud(q.Scope); return _host.Api.PbxLogListAsync(s.Owner, s.Location, q.Scope, before, 50); },
            () => !Offline);

    /// <summary>
    /// Builds the visible page from all feed items loaded so far; the "feed" cursor only flags that
    /// more exist, since MoreLogAsync takes the Feed branch while a feed is open.
    /// </summary>
    private void ShowFeed(PaJournalFeed feed)
    {
        Feed = feed;
        LogFromPbx = false;
        // Pages added on top of the local store copy do not belong to a feed view, so they are
        // dropped.
        _older = [];
        var cloud = feed.CloudPage;
        Log = new PhonePbxLogPage(feed.Items.ToList(), feed.CanMore ? "feed" : null, feed.Query.Scope,
            Extensions: cloud?.Extensions, NoExtension: cloud?.NoExtension ?? false, AtMs: DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        LogNote = new FreshnessNote(FreshnessKind.Updated, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), null);
        Changed?.Invoke();
    }

    public async Task MoreLogAsync()
    {
        // Paging an open feed; the page is redrawn only if that feed is still the current one when
        // the load completes.
        if (Feed is { } feed)
        {
            try { await feed.MoreAsync(); if (Feed == feed) ShowFeed(feed); Ok(); }
            catch (PhoneApiException e) { Fail(e); }
            return;
        }
        // The plain list can page back only with a cursor from the last page.
        if (Scope is not { } s || Log?.NextBefore is not { } before) return;
        try
        {
            var want = LogScope;
            _host.Calllog.Stats.CountCloud(want);
            var more = await _host.Api.PbxLogListAsync(s.Owner, s.Location, want, before, 50);
            // The list may have changed while the page was loading: another scope or a search.
            if (want != LogScope || Feed is not null || Log is null) return;
            // HashSet.Add returns false for ids already seen, which also drops duplicates within
            // the new page: with A,B shown and B,C loaded, the result is A,B,C. Existing extension
            // info is kept in preference to the new page's.
            var seen = Log.Items.Select(i => i.CallId).ToHashSet(StringComparer.Ordinal);
            Log = more with { Items = [.. Log.Items, .. more.Items.Where(i => seen.Add(i.CallId))], Extensions = Log.Extensions ?? more.Extensions };
            // When the list comes from the local copy, entries loaded from the cloud that are not
            // in the copy are remembered in _older so ShowStore can keep them as a tail.
            if (LogFromPbx) { var book = _host.Calllog.Entries().Select(i => i.CallId).ToHashSet(StringComparer.Ordinal); _older = Log.Items.Where(i => !book.Contains(i.CallId)).ToList(); }
            Ok();
        }
        catch (PhoneApiException e) { Fail(e); }
    }

    /// <summary>Недавние разговоры из копии телефонии.</summary>
    private void ShowStore(long? fetchedAt)
    {
        // Entering store mode from a cloud or feed list discards tails that belonged to that list.
        if (!LogFromPbx) _older = [];
        LogFromPbx = true;
        var book = _host.Calllog.Entries();
        var st = _host.Calllog.State();
        // Догруженное страницами назад — в один список, хвостом после недавнего.
        var seen = book.Select(i => i.CallId).ToHashSet(StringComparer.Ordinal);
        // The local copy comes first and _older is appended as a tail, skipping any call id
        // already present.
        var items = book.Concat(_older.Where(o => seen.Add(o.CallId))).ToList();
        // Without older pages the cursor is derived from the last local entry; once pages have
        // been added, the current cursor is kept so paging continues where it stopped.
        Log = new PhonePbxLogPage(items,
            _older.Count == 0 ? PbxCalllogSync.CloudBefore(book.LastOrDefault()) : Log?.NextBefore,
            "mine", st?.Extensions, AtMs: fetchedAt);
        // A null time (the peek at construction) keeps the previous note instead of claiming an
        // update.
        LogNote = fetchedAt is { } t ? new FreshnessNote(FreshnessKind.Updated, t, null) : LogNote;
        Changed?.Invoke();
    }

    /// <summary>Данные телефонии погашены: каталог облака и журнал из её копии больше не показываем.</summary>
    private void OnDataPurged()
    {
        CloudDirectory = null; DirectoryNote = null;
        // Only the "mine" list and feeds sourced from the telephony are cleared; other cloud lists
        // stay on screen.
        if (LogScope == "mine" || Feed?.FromPbx == true) { Log = null; LogNote = null; LogFromPbx = false; _older = []; Feed = null; }
        Changed?.Invoke();
    }

    /// <summary>Копия журнала телефонии переменилась — «Мои» показываются из неё.</summary>
    private void OnCalllogChanged()
    {
        // Ignored while another scope or a feed is shown, so a local update cannot replace that
        // list.
        if (LogScope == "mine" && Feed is null && _host.Calllog.Ready()) ShowStore(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    /// <summary>
    /// A queued intent wins over the shelf, which wins over false: queued On=true with the shelf
    /// showing not paused gives true.
    /// </summary>
    public bool EffectivePaused =>
        (Scope is { } s ? _host.Availability.Of(AvailabilityKind.Pause, s.Location)?.On : null)
                         ?? Extension?.SelfPause?.Paused ?? false;

    /// <summary>
    /// Order: queued intent, then the DND control, then the plain Dnd flag, then false.
    /// </summary>
    public bool EffectiveDnd =>
        (Scope is { } s ? _host.Availability.Of(AvailabilityKind.Dnd, s.Location)?.On : null)
                         ?? Extension?.DndControl?.On ?? Extension?.Dnd ?? false;

    public async Task<PhoneSelfPause?> SetPauseAsync(bool paused)
    {
        if (Scope is not { } s) return null;
        // Факт до доставки — по снятой полке, не по тому, что лежит поверх неё.
        var fact = Extension?.SelfPause?.Paused;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // An intent already queued for this location is rewritten in place instead of sending a
        // second request; NeedsConfirm is cleared because the user just chose. Null tells the
        // caller it was queued.
        if (_host.Availability.Of(AvailabilityKind.Pause, s.Location) is { } queued)
        {
            _host.Availability.Put(queued with { On = paused, At = now, NeedsConfirm = false }, fact);
            return null;
        }
        // When Ops reports offline, the wish is queued with the pre-delivery fact and null is
        // returned, which RowPort reports as Offline.
        var result = await _host.Ops.RunAsync(PaOpRequest.Pause(paused));
        if (result.Offline)
        {
            _host.Availability.Put(new(AvailabilityKind.Pause, paused, now, s.Owner, s.Location, false), fact);
            return null;
        }
        // Error results are thrown as PaOpException; RowPort turns them into Failed or Unknown
        // outcomes.
        if (PaOpException.Of(result) is { } bad) throw bad;
        // The raw shelf is patched from the cloud response body when both exist; without a
        // selfPause member, a value built from the requested state stands in.
        if (result.Cloud?.Body is { ValueKind: JsonValueKind.Object } self && _extension is { } ext)
            _extension = ext with { SelfPause = self.TryGetProperty("selfPause", out var p) ? PhoneJson.SelfPause(p) : new(paused, null, null, 0, true, true) };
        Changed?.Invoke();
        // The projected shelf is returned when present; otherwise a value built from the requested
        // state and the op phase.
        return Extension?.SelfPause ?? new(paused, null, null, 0, result.Phase is not PaOpPhase.Applied, true);
    }

    public async Task<PhoneDndControl?> SetDndAsync(bool on)
    {
        if (Scope is not { } s) return null;
        var fact = Extension?.DndControl?.On ?? Extension?.Dnd;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        if (_host.Availability.Of(AvailabilityKind.Dnd, s.Location) is { } queued)
        {
            _host.Availability.Put(queued with { On = on, At = now, NeedsConfirm = false }, fact);
            return null;
        }
        var result = await _host.Ops.RunAsync(PaOpRequest.Dnd(on));
        if (result.Offline)
        {
            _host.Availability.Put(new(AvailabilityKind.Dnd, on, now, s.Owner, s.Location, false), fact);
            return null;
        }
        if (PaOpException.Of(result) is { } bad) throw bad;
        if (result.Cloud?.Body is { ValueKind: JsonValueKind.Object } body && _extension is { } ext)
        {
            var dnd = body.TryGetProperty("dndControl", out var p) ? PhoneJson.DndControl(p) : new PhoneDndControl(!on, on, null, true, true);
            // The plain Dnd flag follows the control only when the control is not pending, so a
            // pending change does not flip it early.
            _extension = ext with { DndControl = dnd, Dnd = dnd.Pending ? ext.Dnd : dnd.On };
        }
        Changed?.Invoke();
        return Extension?.DndControl ?? new PhoneDndControl(on, null, null, result.Phase is not PaOpPhase.Applied, true);
    }

    public PresenceState? Presence
    {
        get
        {
            if (Scope is not { } s) return null;
            var ext = Extension;
            var pause = ext?.SelfPause;
            var dnd = ext?.DndControl;
            var queuedPause = _host.Availability.Of(AvailabilityKind.Pause, s.Location);
            var queuedDnd = _host.Availability.Of(AvailabilityKind.Dnd, s.Location);
            // On-site is the inverse of pause; an unsupported pause gives null, meaning unknown
            // rather than present.
            bool? onSite = queuedPause is not null ? !queuedPause.On
                : pause is { Supported: true } ? !pause.Paused : null;
            bool? dndOn = queuedDnd is not null ? queuedDnd.On
                : dnd is not null ? dnd.On : ext?.Dnd;
            // Auto-answer counts as active only in All mode; other modes count as off for
            // presence.
            return new PresenceState(onSite, dndOn, _host.Prefs.AutoAnswer.Mode == AutoAnswerMode.All,
                pause?.Supported ?? true, dnd?.Supported ?? true, pause?.Pending ?? false, dnd?.Pending ?? false, ext?.PresenceAllow);
        }
    }

    public JsonObject? AnswerBlock()
    {
        var st = Presence;
        if (st is null) return null;
        // The time of the last auto-answer change is used so the block keeps the same timestamp
        // across redraws; before any change, the current time.
        return PresenceButtons.AnswerBlock(st, _answerAtMs > 0 ? _answerAtMs : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    private (bool On, bool Raw)? _lastAnswer;
    private long _answerAtMs;

    public event Action<JsonObject>? AnswerChanged;

    /// <summary>
    /// Raises AnswerChanged only when the auto-answer pair (active, armed) differs from the last
    /// one seen; the first observation just sets the baseline and raises nothing.
    /// </summary>
    private void NotePresence()
    {
        var st = Presence; if (st is null) return;
        var v = PresenceButtons.View(st);
        var decl = (v.AutoAnswerActive, st.AaArmed);
        if (_lastAnswer is { } prev && prev.On == decl.AutoAnswerActive && prev.Raw == decl.AaArmed) return;
        var first = _lastAnswer is null;
        _lastAnswer = decl;
        _answerAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (!first && AnswerBlock() is { } answer) AnswerChanged?.Invoke(answer);
    }

    /// <summary>
    /// Created on first access; until then ScheduleRowWake does nothing and _rowWake never ticks.
    /// </summary>
    public PresenceRow Row
    {
        get
        {
            if (_row is not null) return _row;
            _row = new(new RowPort(this));
            _row.Changed += () => OnUi(() => Changed?.Invoke());
            _rowWake.Tick += (_, _) => OnRowWake();
            return _row;
        }
    }

    private PresenceRow? _row;
    private long _rowPollAt;
    private string? _rowPollOp;
    private int _rowPollN;
    private readonly DispatcherTimer _rowWake = new();

    public Action<string>? ServiceDial { get; set; }

    public AaAbsentEvent? AaAbsentShown { get; private set; }

    public PresentationInput? PresenceRowInput()
    {
        if (Scope is not { } s || Presence is not { } st) return null;
        var ext = Extension;
        var pause = ext?.SelfPause;
        var dnd = ext?.DndControl;
        // Row facts come from the shelf only, not from queued intents as Presence does; Stale
        // holds when offline, the ops view is not live and a shelf exists; the service-call step
        // reports InCall while the engine has any call.
        var input = Row.Update(
            $"{s.Owner}/{s.Location}",
            new(
                OnSite: pause is { Supported: true } ? !pause.Paused : null,
                Dnd: ext is null ? null : dnd?.On ?? ext.Dnd,
                PausePending: pause?.Pending == true,
                DndPending: dnd?.Pending == true,
                Stale: Offline && !_host.Ops.View.Live && ext is not null,
                ObservedAt: ExtensionNote?.AtMs is { } kn ? LocalTime(kn) : null),
            st.AaArmed,
            PresenceButtons.View(st).AutoAnswerActive,
            new(pause?.Supported != false, dnd?.Supported != false, true,
                _host.Engine?.Calls.Count > 0 ? PresenceServiceCall.InCall : PresenceServiceCall.Ready),
            ExecOf(AvailabilityKind.Pause, "self:pause", pause?.Pending == true),
            ExecOf(AvailabilityKind.Dnd, "self:dnd", dnd?.Pending == true),
            st.Allowed);
        ScheduleRowWake();
        return input;
    }

    public IReadOnlyList<AvailabilityIntent> WaitingOutsideRow()
    {
        var op = _row?.Operation;
        // Leaves out intents already shown as a queued step of the current row operation, matched
        // by field and target; for on-site the step target is inverted, so a step OnSite To=false
        // matches a Pause intent with On=true.
        return Waiting.Where(i => op is null || !op.Steps.Any(st => st.State == PresenceStepState.Queued
            && st.Field == PresenceField.OnSite == (i.Kind == AvailabilityKind.Pause)
            && (st.Field == PresenceField.OnSite ? !st.To : st.To) == i.On)).ToList();
    }

    private PresenceExec ExecOf(AvailabilityKind kind, string key, bool legacyPending)
    {
        // Precedence: a queued intent, then the ops intent map phase, then the legacy pending
        // flag, else None.
        if (Scope is { } s && _host.Availability.Of(kind, s.Location) is { } i)
            return new(i.NeedsConfirm ? PresenceExecKind.NeedsConfirm : PresenceExecKind.Queued);
        if (_host.Ops.View.IntentMap.TryGetValue(key, out var it)) switch (it.Phase)
        {
            case PaOpPhase.Sending or PaOpPhase.Pending:
                return new(PresenceExecKind.Pending);
            case PaOpPhase.Unknown:
                return new(PresenceExecKind.Unknown);
            case PaOpPhase.Failed:
                // A failed result is assembled from the intent's path and code so the PaOpResult
                // overload of ReasonText can produce the message.
                var reason = new PaOpResult(PaOpPhase.Failed, it.Path, it.Code, null, null, null, null, null, false, false, null);
                return new(PresenceExecKind.Failed, ReasonText(reason), RetryableCode(it.Code));
        }
        return legacyPending ? new(PresenceExecKind.Pending) : PresenceExec.None;
    }

    private static string LocalTime(long atMs) =>
        DateTimeOffset.FromUnixTimeMilliseconds(atMs).ToLocalTime().ToString("t", CultureInfo.CurrentCulture);

    /// <summary>
    /// A new operation awaiting facts resets polling, with the first poll at FactPollDelayMs(0).
    /// While awaiting facts without a live ops view, the wake is at least 500 ms away and no later
    /// than the poll.
    /// </summary>
    private void ScheduleRowWake()
    {
        if (_row is null) return;
        if (_row.AwaitingFacts && _row.Operation?.Id is { } id && id != _rowPollOp)
        {
            _rowPollOp = id;
            _rowPollN = 1;
            _rowPollAt = _row.NowMs + PresencePath.FactPollDelayMs(0);
        }
        var due = _row.NextWakeMs();
        if (_row.AwaitingFacts && !_host.Ops.View.Live)
            due = Math.Min(due ?? long.MaxValue, Math.Max(500, _rowPollAt - _row.NowMs));
        if (due is not { } dueAt) { _rowWake.Stop(); return; }
        // Delays are clamped to 50 ms–60 s. A running timer that fires no later is kept: running
        // at 2 s with a new due of 5 s stays; a due of 1 s restarts it.
        var span = TimeSpan.FromMilliseconds(Math.Clamp(dueAt, 50, 60_000));
        if (_rowWake.IsEnabled && _rowWake.Interval <= span) return;
        _rowWake.Stop();
        _rowWake.Interval = span;
        _rowWake.Start();
    }

    /// <summary>
    /// Each expired poll refreshes the extension and pushes the next poll out by FactPollDelayMs
    /// with a growing index; Changed is raised in every case so the row is redrawn.
    /// </summary>
    private void OnRowWake()
    {
        _rowWake.Stop();
        if (_row is { AwaitingFacts: true } && !_host.Ops.View.Live && _row.NowMs >= _rowPollAt)
        {
            _rowPollAt = _row.NowMs + PresencePath.FactPollDelayMs(_rowPollN++);
            _ = RefreshExtensionAsync();
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Operation codes that justify offering a retry.
    /// </summary>
    private static bool RetryableCode(string code) =>
        code is "rate_limited" or "unavailable" or "deadline_expired" or "lease_expired" or "storage_full";

    /// <summary>Повторять имеет смысл при 5xx, отсутствии связи (0), 408 и 429.</summary>
    private static bool Retryable(PhoneApiException e) => e.Status >= 500 || e.Status is 0 or 408 or 429;

    /// <summary>
    /// Admin-disabled codes get the admin hint, dnd_unsupported its own text; otherwise a generic
    /// message with the code, or the status when the code is empty.
    /// </summary>
    private static string ReasonText(PhoneApiException e) =>
        PresenceButtons.IsNotAllowed(e.Code, null) ? PhoneStrings.AaDisabledByAdminHint
        : e.Code == "dnd_unsupported" ? PhoneStrings.DndUnavailable
        : PhoneStrings.AppErrGeneric(e.Code.Length > 0 ? e.Code : e.Status.ToString());

    private static string ReasonText(PaOpResult r) =>
        PresenceButtons.IsNotAllowed(r.Code, r.Detail) ? PhoneStrings.AaDisabledByAdminHint
        : CallFeaturesHub.T(PhoneText.Of(r.StringKey ?? "PaReasonNeedsPbx"));

    public void OnAaAbsent(AaAbsentEvent e)
    {
        // The gate drops events it has already accepted, using the current line connection ids and
        // the time auto-answer was armed.
        if (!_aaGate.Take(e, _host.Connector.Lines.Select(a => a.ConnectionId).ToList(), _host.Prefs.AutoAnswerArmedAtMs)) return;
        _host.Log.Info("aa-absent", $"АТС вернула звонок {e.CallId}: {e.Route ?? "?"}/{e.Reason ?? "?"} — автоответ выключен");
        // Auto-answer is switched off only from All. Other modes stay.
        if (_host.Prefs.AutoAnswer.Mode is AutoAnswerMode.All)
            _host.Prefs.AutoAnswer = _host.Prefs.AutoAnswer with { Mode = AutoAnswerMode.Off };
        AaAbsentShown = e;
        Changed?.Invoke();
    }

    public void DismissAaAbsent() { AaAbsentShown = null; Changed?.Invoke(); }

    public void CancelWaiting(AvailabilityIntent i) => _host.Availability.Cancel(i);

    /// <summary>Подтвердить дождавшееся переключение: то же самое действие, что и прямой клик по лампе. Без него оно осталось
    /// бы в очереди навсегда — решения попросить не у кого, кроме человека перед экраном.</summary>
    public Task ConfirmWaitingAsync(AvailabilityIntent i, bool apply)
    {
        if (apply) return _host.Availability.ConfirmAsync(i);
        _host.Availability.Cancel(i);
        return Task.CompletedTask;
    }

    private bool _flushing;

    /// <summary>
    /// Sends queued availability intents first, then actions: all of them when forced, only those
    /// due otherwise.
    /// </summary>
    public async Task FlushWaitingAsync(bool force = false)
    {
        // A call made during a running flush returns at once, including a forced one; it is not
        // queued.
        if (_flushing) return;
        _flushing = true;
        try
        {
            await _host.Availability.FlushAsync();
            if (force) await _host.Actions.FlushAsync();
            else await _host.Actions.FlushDueAsync();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Errors are logged by type name only and swallowed; finally still recomputes timers
            // and redraws.
            _host.Log.Warn("offline", $"досылка: {ex.GetType().Name}");
        }
        finally
        {
            _flushing = false;
            OnWaitingChanged();
        }
    }

    private void OnWaitingChanged()
    {
        // Intents that need confirmation wait for the user, so only the others keep the retry
        // timer running.
        bool a = _host.Availability.Items.Any(i => !i.NeedsConfirm);
        if (a && !_retry.IsEnabled) _retry.Start();
        else if (!a && _retry.IsEnabled) _retry.Stop();
        ScheduleDue();
        Changed?.Invoke();
    }

    private void ScheduleDue()
    {
        if (_host.Actions.NextDueAt is not { } at) { _due.Stop(); return; }
        _due.Stop();
        // Clamped to 1 s–10 min: a due time already past gives 1 s, one two hours away gives 10
        // min, and the next flush re-arms it.
        _due.Interval = TimeSpan.FromMilliseconds(Math.Clamp(at - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), 1_000, 600_000));
        _due.Start();
    }

    public async Task<PhoneCallerCard> CallerCardAsync(string phone)
    {
        // Without an account an empty card is returned and no request is made.
        if (Scope is not { } s)
            return new(null, null, null, null, null, null, null, false, false, null, null, null, null, null, null, null, null, null, null, null, null);
        // A cache key exists only when the number gives a memo key; other numbers are fetched
        // without caching.
        string? key = NumberCard.NumberNameMemo.Key(phone) is { } n ? PhoneCache.CallerCardKey(s.Owner, s.Location, n) : null;
        try
        {
            var (card, raw) = await _host.Api.CallerCardRawAsync(s.Owner, s.Location, phone);
            if (key is not null) _host.Cache.Put(key, raw);
            return card;
        }
        catch (PhoneApiException e) when (e.Status == 403 && key is not null)
        {
            // A 403 removes the cached card before rethrowing; other errors propagate and leave
            // the cache as it is.
            _host.Cache.Forget(key);
            throw;
        }
    }

    /// <summary>
    /// The name of the first directory entry with exactly this extension; null when there is no
    /// directory or no match.
    /// </summary>
    public string? NameOf(string? extension)
        => extension is not null ? Directory?.Items.FirstOrDefault(i => i.Extension == extension)?.Name : null;

    private void PeekCopies()
    {
        if (Scope is not { } s) return;
        // Peek yields the value and its time, which becomes the note's time, so the label reflects
        // when the copy was made.
        if (_host.Cache.Peek(PhoneCache.ExtensionKey(s.Owner, s.Location), PhoneJson.MyExtension) is (var v1, var a1))
        { Extension = v1; ExtensionNote = new(FreshnessKind.Updated, a1, null); }
        if (_host.Cache.Peek(PhoneCache.DirectoryKey(s.Owner, s.Location), PhoneJson.Directory) is (var v2, var a2))
        { CloudDirectory = v2; DirectoryNote = new(FreshnessKind.Updated, a2, null); }
        // A ready local call log is preferred over the cached cloud "mine" page, matching the
        // initial LogScope.
        if (_host.Calllog.Ready()) ShowStore(null);
        else if (_host.Cache.Peek(PhoneCache.LogKey("mine", s.Owner, s.Location), PhoneJson.PbxLogPage) is (var v3, var a3))
        { Log = v3; LogNote = new(FreshnessKind.Updated, a3, null); }
    }

    private void OnUi(Action action)
    {
        // Runs inline on the UI thread; from any other thread it is queued and returns without
        // waiting.
        if (_ui.CheckAccess()) action();
        else _ui.BeginInvoke(action);
    }

    private void Ok()
    {
        Offline = false;
        LastError = null;
        Changed?.Invoke();
    }

    private void Fail(PhoneApiException e)
    {
        // Offline errors leave LastError empty and set Offline; other errors are shown as status
        // and code.
        Offline = e.Offline;
        LastError = e.Offline ? null : $"{e.Status} {e.Code}";
        _host.Log.Warn("data", $"запрос: {e.Status} {e.Code}");
        Changed?.Invoke();
    }

    private List<PhonePbxLogEntry> _older = [];

    private readonly AaAbsentGate _aaGate = new();

    public string LogScope { get; private set; } = "mine";

    private bool _busyDir, _busyExt, _extAgain;

    /// <summary>
    /// Adapts the presence row's requests to this class. An on-site request's To means present, so
    /// pause is its inverse, while DND uses To as given.
    /// </summary>
    private sealed class RowPort : IPresenceRowPort
    {
        private readonly PhoneData _data;

        public RowPort(PhoneData data)
        {
            _data = data;
        }

        public async Task<PresenceSendResult> SendAsync(PresenceRequest q)
        {
            try
            {
                if (q.OnSiteSet)
                {
                    var pause = await _data.SetPauseAsync(!q.To);
                    // Null means the wish was queued (Offline), a pending shelf means Accepted,
                    // anything else Applied.
                    return new(pause is null ? PresenceSendOutcome.Offline
                        : pause.Pending ? PresenceSendOutcome.Accepted : PresenceSendOutcome.Applied, null, false, null);
                }
                if (q.ViaServiceCall)
                {
                    if (_data.ServiceDial is not { } dial)
                        return new(PresenceSendOutcome.Failed, null, false, PhoneStrings.AaStatusAfterCall);
                    // The code is dialled through the host-supplied callback; zeroing _rowPollAt
                    // makes the next wake eligible to poll for the result at once.
                    dial(q.To ? "*78" : "*79");
                    _data._rowPollAt = 0;
                    return new(PresenceSendOutcome.Accepted, null, false, null);
                }
                var dnd = await _data.SetDndAsync(q.To);
                return new(dnd is null ? PresenceSendOutcome.Offline
                    : dnd.Pending ? PresenceSendOutcome.Accepted : PresenceSendOutcome.Applied, null, false, null);
            }
            catch (PaOpException e)
            {
                // Unknown is kept apart from Failed so CheckAsync can later ask for the outcome
                // again.
                return e.Result.Phase switch
                {
                    PaOpPhase.Unknown => new(PresenceSendOutcome.Unknown, e.Result.OpId, false, null),
                    _ => new(PresenceSendOutcome.Failed, e.Result.OpId, RetryableCode(e.Result.Code), ReasonText(e.Result)),
                };
            }
            catch (PhoneApiException e) when (!e.Offline)
            {
                // Offline exceptions are not caught here and propagate to the row.
                return new(PresenceSendOutcome.Failed, null, Retryable(e), ReasonText(e));
            }
        }

        /// <summary>
        /// Queues with the same mapping as SetPauseAsync and SetDndAsync, recording the shelf fact
        /// at queue time.
        /// </summary>
        public void Enqueue(PresenceRequest q)
        {
            if (_data.Scope is not { } s) return;
            var ext = _data.Extension;
            var kind = q.OnSiteSet ? AvailabilityKind.Pause : AvailabilityKind.Dnd;
            var on = q.OnSiteSet ? !q.To : q.To;
            var fact = q.OnSiteSet ? ext?.SelfPause?.Paused : ext?.DndControl?.On ?? ext?.Dnd;
            _data._host.Availability.Put(new AvailabilityIntent(kind, on, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), s.Owner, s.Location, false), fact);
        }

        public void Dequeue(PresenceRequest q)
        {
            if (_data.Scope is not { } s) return;
            var kind = q.OnSiteSet ? AvailabilityKind.Pause : AvailabilityKind.Dnd;
            // Cancels only an intent whose target matches this request, so a newer opposite wish
            // stays queued.
            if (_data._host.Availability.Of(kind, s.Location) is { } i && i.On == (q.OnSiteSet ? !q.To : q.To))
                _data._host.Availability.Cancel(i);
        }

        public async Task CheckAsync(PresenceRequest q)
        {
            var key = q.OnSiteSet ? "self:pause" : "self:dnd";
            // Only an op left Unknown with an id is re-run to learn its result; service-call
            // requests are not checked this way.
            if (q.ViaServiceCall || !_data._host.Ops.View.IntentMap.TryGetValue(key, out var intent)
                || intent.Phase != PaOpPhase.Unknown || intent.Id.Length == 0)
                return;
            try
            {
                await _data._host.Ops.RunAsync(q.OnSiteSet ? PaOpRequest.Pause(!q.To) : PaOpRequest.Dnd(q.To));
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                _data._host.Log.Warn("presence", $"проверка итога: {e.GetType().Name}");
            }
        }

        public Task RefreshAsync() => _data.RefreshExtensionAsync();

        /// <summary>
        /// Armed maps to All and anything else to Off; other auto-answer modes are overwritten.
        /// </summary>
        public void WriteAutoAnswer(bool armed) =>
            _data._host.Prefs.AutoAnswer = _data._host.Prefs.AutoAnswer with { Mode = armed ? AutoAnswerMode.All : AutoAnswerMode.Off };
    }
}
