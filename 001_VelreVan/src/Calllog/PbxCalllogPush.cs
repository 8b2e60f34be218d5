/*
 * Keeps a per-place call-log book filled from two sources: SIP MESSAGE envelopes, and, while the
 * Pa port reports Live, paged fetches through that port. A SIP request registers a Pending under a
 * generated req_id and sends a since body carrying the book's cursor through Sender. The request
 * is closed by Finish on one of these: a since batch with More false, an error envelope, a
 * rejected send code, or a reply timeout. Incoming envelopes pass through Dispatch and Accept into
 * the book, and Pa sync stores its pages into the same book. Shared state is guarded by one lock;
 * each book change marks the place dirty and bumps a version that invalidates the cached Entries
 * list, and Flush writes dirty books to the store outside the lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VelreVan.Api;
using Garvora.Voip;

namespace VelreVan.Calllog;

/// <summary>
/// Служебные сообщения «журнала АТС» по SIP. Запрос по локальному курсору шлёт короткое
/// <c>MESSAGE</c> $Garvora/1 через <see cref="Sender"/> и превращает ответ в исход. Пачки
/// <c>since</c> склеиваются по <c>req_id</c>, одиночные <c>call</c> сразу ложатся в книгу.
/// Пока доступен Командный Пост (<see cref="Pa"/>), журнал догоняется его страницами.
/// </summary>
public sealed class PbxCalllogPush
{
    /// <summary>Исход одного запроса: <c>Ok == false</c> — журнал не получен, причина в
    /// <c>Failure</c>.</summary>
    public sealed record Outcome(bool Ok, long AtMs, string? Failure = null);

    /// <summary>
    /// Guards every mutable field below; store saves and deletes, Changed, and completing a Pending
    /// happen after the lock is released.
    /// </summary>
    private readonly Lock _lock = new();
    private readonly IPbxCalllogStore _store;
    private readonly Func<PbxCalllogBinding?> _binding;
    private readonly Func<long> _now;
    /// <summary>
    /// Limits the wait for the first since batch of a request, counted from Pending.LastAt in
    /// AwaitAsync.
    /// </summary>
    private long _firstReplyMs;
    /// <summary>
    /// Limits the wait between later since batches, also counted from Pending.LastAt.
    /// </summary>
    private long _batchGapMs;
    private readonly Action<string> _log;
    private int _saveDelayMs;
    /// <summary>
    /// Books keyed by place key and loaded lazily in Book.
    /// </summary>
    private readonly Dictionary<string, PbxCalllogBook> _books = new(StringComparer.Ordinal);
    /// <summary>
    /// Keeps the place object for each book key, so Flush can hand it to the store.
    /// </summary>
    private readonly Dictionary<string, PbxCalllogPlace> _places = new(StringComparer.Ordinal);
    /// <summary>
    /// Open SIP requests by req_id; Accept matches since and error envelopes against these.
    /// </summary>
    private readonly Dictionary<string, Pending> _pending = new(StringComparer.Ordinal);
    /// <summary>
    /// Place keys whose book changed since the last Flush.
    /// </summary>
    private readonly HashSet<string> _dirty = new(StringComparer.Ordinal);
    /// <summary>
    /// The single SIP request that RequestAsync and EnsureFreshAsync join instead of sending
    /// another.
    /// </summary>
    private Pending? _inflight;
    private long _lastRequestAt;
    private Outcome? _last;
    private int _seq;
    private bool _saveScheduled;
    /// <summary>
    /// Cached Entries result tagged with place key and _version; Touch and Clear bump _version, so
    /// the next Entries call rebuilds.
    /// </summary>
    private (string Key, int Version, IReadOnlyList<PhonePbxLogEntry> List)? _entries;
    private int _version;
    /// <summary>
    /// Running Pa sync task shared by concurrent callers of PaSyncAsync.
    /// </summary>
    private Task<bool>? _paInflight;
    /// <summary>
    /// Time the last Pa sync was started by OnPaChanged; _paChangedQueued is set while one delayed
    /// retry waits.
    /// </summary>
    private long _paChangedAt;
    private PbxCalllogCoverage? _coverage;
    private bool _paChangedQueued;

    public PbxCalllogPush(IPbxCalllogStore store, Func<PbxCalllogBinding?> binding, Func<long>? now = null,
        long firstReplyMs = 5000, long batchGapMs = 10_000, Action<string>? log = null, int saveDelayMs = 500)
    {
        _store = store;
        _binding = binding;
        _firstReplyMs = firstReplyMs;
        _batchGapMs = batchGapMs;
        _saveDelayMs = saveDelayMs;
        // Default clock is UTC Unix milliseconds; every timestamp here (AtMs, LastAt,
        // _lastRequestAt) comes from this one clock.
        _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _log = log ?? (_ => { });
    }

    public event Action? Changed;

    /// <summary>Посыл MESSAGE: тело и колбэк с СИП-кодом ответа. Исключение при посыле
    /// считается неудачей запроса.</summary>
    public Action<string, Action<int>>? Sender { get; set; }

    /// <summary>Порт Командного Поста; пока он доступен, журнал догоняется его страницами.</summary>
    public VelreVan.Api.IPaCallsPort? Pa { get; set; }

    public CalllogStats Stats { get; } = new();

    /// <summary>Разрешён ли приём данных. Неизвестно — разрешаем.</summary>
    public Func<bool>? DataAllowed { get; set; }

    /// <summary>Покрытие, присланное Командным Постом при последнем догоне.</summary>
    public PbxCalllogCoverage? PaCoverage
    {
        get { using (_lock.EnterScope()) return _coverage; }
    }

    /// <summary>Исход последнего полного запроса; <c>null</c> — не запускался.</summary>
    public Outcome? LastOutcome
    {
        get { using (_lock.EnterScope()) return _last; }
    }

    /// <summary>Входящее сообщение $Garvora/1 своего канала SIP.</summary>
    public void OnEngineMessage(string body) => Dispatch(null, body);

    /// <summary>Сообщение $Garvora/1 другой точки: принимается только <c>call</c>, а книга
    /// приёма — этой точки.</summary>
    public void OnPlaceMessage(PbxCalllogBinding place, string body) => Dispatch(place, body);

    private void Dispatch(PbxCalllogBinding? dest, string body)
    {
        // Counted before parsing, so rejected and foreign envelopes are included.
        Stats.Inc(ref Stats.Messages);
        bool changed;
        // IO and access errors escaping Accept end the dispatch without Changed; other exceptions
        // reach the caller.
        try { changed = Accept(body, dest); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { _log($"журнал АТС {(dest is null ? "" : "другого места ")}по SIP: не записался — {e.GetType().Name}"); return; }
        // Changed fires only when Accept reports the envelope was taken.
        if (changed) Changed?.Invoke();
    }

    /// <summary>Конверт не разобран ядром: СИП-код и подробность в журнал.</summary>
    public void OnRejected(int code, string detail)
    {
        Stats.Inc(ref Stats.Rejected);
        _log($"журнал АТС по SIP: MESSAGE отвергнут {code} ({detail})");
    }

    /// <summary>Свежая регистрация — тихий дозапрос, не чаще раза в 10 с и не поверх
    /// идущего запроса.</summary>
    public void OnFreshRegistration()
    {
        if (!Hinted) return;
        using (_lock.EnterScope())
            if (_now() - _lastRequestAt < 10_000 || _inflight is not null) return;
        // RequestAsync itself returns false when Sender is unset or the binding has Push off.
        _ = RequestAsync();
    }

    /// <summary>Есть привязка, путь к журналу (SIP или Командный Пост) и разрешение на данные.</summary>
    public bool Hinted
    {
        // True when a binding exists, either SIP push is on or Pa is live, and data is allowed.
        get { var b = _binding(); return b is not null && (b.Push || PaLive) && Allowed; }
    }

    private bool PaLive
    {
        get
        {
            // Any failure of Live except out-of-memory counts as not live, so callers fall back to
            // the SIP path.
            try { return Pa?.Live() ?? false; }
            catch (Exception e) when (e is not OutOfMemoryException) { return false; }
        }
    }

    /// <summary>
    /// An unset DataAllowed means allowed.
    /// </summary>
    private bool Allowed => DataAllowed?.Invoke() ?? true;

    /// <summary>Книга собрана, не устарела, и последний запрос не провалился.</summary>
    public bool Ready()
    {
        var b = _binding();
        if (b is null || (!b.Push && !PaLive) || !Allowed) return false;
        using (_lock.EnterScope())
        {
            // Book may load the book from the store here on first access.
            var s = Book(b.Place).State;
            // A book never synced (SyncedAt 0 or less) or past its window by PbxCalllogSync.Stale
            // is not ready.
            if (s.SyncedAt <= 0 || PbxCalllogSync.Stale(s, _now())) return false;
            // With no outcome yet, a book loaded from the store with a valid sync time counts as
            // ready.
            return _last?.Ok ?? true;
        }
    }

    /// <summary>Обновить при необходимости: через Командный Пост, если он доступен, иначе по SIP.
    /// Идущий запрос переиспользуется, исход моложе минуты — тоже.</summary>
    public async Task<bool> EnsureFreshAsync()
    {
        if (!Hinted) return false;
        if (PaLive)
        {
            Task<bool>? running;
            Outcome? seen;
            using (_lock.EnterScope())
            {
                running = _paInflight;
                seen = _last;
            }

            // An unfinished Pa sync is joined rather than started twice.
            if (running is { IsCompleted: false }) return await running.ConfigureAwait(false);
            // _last is shared with the SIP path: with AtMs=100000, a call at 150000 reuses it, one
            // at 160000 starts a new sync.
            if (seen is not null && _now() - seen.AtMs < 60_000) return seen.Ok && Ready();
            return await PaSyncAsync().ConfigureAwait(false);
        }
        Pending? p;
        Outcome? res;
        using (_lock.EnterScope())
        {
            p = _inflight;
            res = _last;
        }

        // Joins the in-flight SIP request instead of sending a second since.
        if (p is not null) return await AwaitAsync(p).ConfigureAwait(false);
        if (res is not null && _now() - res.AtMs < 60_000) return res.Ok && Ready();
        return await RequestAsync().ConfigureAwait(false);
    }

    /// <summary>Журнал для вкладки «Мои»; кэшируется до изменения книги.</summary>
    public IReadOnlyList<PhonePbxLogEntry> Entries()
    {
        var b = _binding();
        if (b is null) return [];
        using (_lock.EnterScope())
        {
            var key = b.Place.Key;
            // A hit needs the same place key and an unchanged version; switching the binding to
            // another place rebuilds.
            if (_entries is { } e && e.Key == key && e.Version == _version) return e.List;
            // At most 1000 rows; rows whose Json fails to parse turn into null in EntryOf and are
            // dropped by OfType.
            var list = Book(b.Place).Ordered(1000)
                .Select(EntryOf).OfType<PhonePbxLogEntry>().ToList();
            _entries = (key, _version, list);
            return list;
        }
    }

    public PbxCalllogState? State()
    {
        var b = _binding();
        if (b is null) return null;
        using (_lock.EnterScope()) return Book(b.Place).State;
    }

    public PhonePbxLogEntry? Find(string callId)
    {
        var b = _binding();
        if (b is null) return null;
        using (_lock.EnterScope())
        {
            var row = Book(b.Place).Find(callId);
            return row is null ? null : EntryOf(row);
        }
    }

    /// <summary>Ссылка Командного Поста на звонок по строке локальной книги.</summary>
    public string? PaRef(string callId)
    {
        var b = _binding();
        if (b is null) return null;
        PbxCalllogRow? row;
        // The row is looked up under the lock; PaRef is built from it after release.
        using (_lock.EnterScope()) row = Book(b.Place).Find(callId);
        return PbxCalllogSync.PaRef(row);
    }

    /// <summary>«Очистить журнал»: книга пустеет, курсор и состояние в исходном виде —
    /// следующий запрос идёт с начала.</summary>
    public void Purge()
    {
        var b = _binding();
        if (b is null) return;
        using (_lock.EnterScope())
        {
            var book = Book(b.Place);
            book.Rows.Clear();
            // Window days are kept; an empty cursor and SyncedAt 0 make Ready false until the next
            // successful sync.
            book.State = new PbxCalllogState("", 0, false, null, book.State.WindowDays);
            // Without a last outcome, EnsureFreshAsync fetches at once instead of reusing a recent
            // result.
            _last = null;
            _coverage = null;
            Touch(b.Place.Key);
        }
        // Writes the emptied book after the lock is released.
        Flush();
        Changed?.Invoke();
    }

    /// <summary>Изменение журнала в Командном Посте: догон не чаще раза в 2 с, лишние
    /// уведомления за это время схлопываются в одно.</summary>
    public void OnPaChanged()
    {
        if (!PaLive) return;
        long wait;
        using (_lock.EnterScope())
        {
            // Milliseconds left in the 2-second window: _paChangedAt=10000 and now=10500 give
            // 1500, so one delayed retry is queued and later calls in that window return.
            wait = _paChangedAt + 2000 - _now();
            if (wait > 0)
            {
                if (_paChangedQueued) return;
                _paChangedQueued = true;
            }
            else _paChangedAt = _now();
        }

        // The retry clears the flag, then re-enters OnPaChanged to re-check the window.
        if (wait > 0) _ = Task.Delay(TimeSpan.FromMilliseconds(wait)).ContinueWith(_ =>
        { using (_lock.EnterScope()) _paChangedQueued = false; OnPaChanged(); }, TaskScheduler.Default);
        else _ = PaSyncAsync();
    }

    /// <summary>Полный сброс: книги, ожидающие запросы и хранилище.</summary>
    public void Clear()
    {
        List<Pending> dying;
        using (_lock.EnterScope())
        {
            _coverage = null;
            _books.Clear();
            _dirty.Clear();
            _last = null;
            _lastRequestAt = 0;
            _entries = null;
            _version++;
            // Open requests are copied so they can be completed as "cleared" after the lock is
            // released.
            dying = [.. _pending.Values];
            _pending.Clear();
            _inflight = null;
        }
        _store.DeleteAll();
        // Awaiters get false directly, without the logging, Stats or Flush that Finish does.
        foreach (var p in dying) p.Result.TrySetResult(new Outcome(false, _now(), "cleared"));
        Changed?.Invoke();
    }

    /// <summary>Сохранить изменённые книги снимком, снятым под локом.</summary>
    public void Flush()
    {
        List<(PbxCalllogPlace Place, string Body)> snaps;
        using (_lock.EnterScope())
        {
            // Reset first, so a ScheduleSave arriving after this snapshot schedules another save.
            _saveScheduled = false;
            snaps = [];
            foreach (var k in _dirty)
            {
                if (!_books.TryGetValue(k, out var book)) continue;
                // A dirty key with no known place is skipped and still dropped from _dirty.
                var p = PlaceOf(k); if (p is null) continue;
                // Encode runs under the lock, so each body is a consistent snapshot even while
                // batches keep arriving.
                snaps.Add((p, book.Encode()));
            }
            _dirty.Clear();
        }

        foreach (var (place, body) in snaps)
        {
            // A failed save is only logged; the key has already left _dirty, so it is written
            // again only after the next Touch.
            try { _store.Save(place, body); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { _log("журнал АТС по SIP: книга не сохранена — " + e.GetType().Name); }
        }
    }

    /// <summary>Один запрос <c>since</c> по SIP; идущий запрос переиспользуется. Устаревшая
    /// книга перед запросом собирается заново.</summary>
    public async Task<bool> RequestAsync()
    {
        Pending? p;
        // Returns false without recording an outcome, so LastOutcome is unchanged.
        if (Sender is not { } send) return false;
        var b = _binding();
        if (b is null || !b.Push) return false;
        string? body = null;
        using (_lock.EnterScope())
        {
            // Joining a running request leaves body null, so nothing is sent again.
            if (_inflight is { } running) p = running;
            else
            {
                var book = Book(b.Place);
                // курсор Командного Поста для SIP не годится — запрос идёт с начала
                if (book.State.Cursor == "pa:1") book.State = book.State with { Cursor = "" };
                // A stale book is emptied first, so the request asks from an empty cursor.
                if (PbxCalllogSync.Stale(book.State, _now()))
                {
                    _log("журнал АТС по SIP: хранилище старше окна — собираем заново");
                    book.Rows.Clear();
                    book.State = new PbxCalllogState("", 0, false, null, book.State.WindowDays);
                    Touch(b.Place.Key);
                }
                // "w" plus the current milliseconds in hex, a dash and a counter: now=255 and _seq
                // 2 give "wff-3"; the counter keeps ids distinct within one millisecond.
                var id = "w" + _now().ToString("x") + "-" + (++_seq);
                p = new Pending(id, b.Place.Key, _now());
                _pending[id] = p;
                _inflight = p;
                _lastRequestAt = _now();
                // The since body carries the cursor, the req_id and the value 500 for
                // PbxCalllogSync.SinceBody.
                body = PbxCalllogSync.SinceBody(book.State.Cursor, id, 500);
                Stats.Inc(ref Stats.SinceSent);
            }
        }

        if (body is not null)
        {
            try
            {
                // Sent outside the lock; an accepted code leaves the request open until its
                // batches or the timeout close it.
                send(body, code =>
                {
                    if (!PbxCalllogSync.Accepted(code))
                        Finish(p, new Outcome(false, _now(), "sip_" + code));
                });
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            { Finish(p, new Outcome(false, _now(), "send")); }
        }

        // Both the starter and a joining caller wait through AwaitAsync on the same Pending.
        return await AwaitAsync(p).ConfigureAwait(false);
    }

    /// <summary>Догон журнала через Командный Пост страницами; повторный вызов во время
    /// догона получает уже идущую задачу.</summary>
    public Task<bool> PaSyncAsync()
    {
        using var _ = _lock.EnterScope();
        // A completed task is replaced; Task.Run runs the paging off the caller's thread.
        return _paInflight is { IsCompleted: false } t
            ? t : _paInflight = Task.Run(PaSyncOnceAsync);
    }

    private async Task<bool> PaSyncOnceAsync()
    {
        var pa = Pa;
        var binding = _binding();
        if (pa is null || binding is null) return false;
        PbxCalllogState written;
        // Snapshot before paging; it also decides later whether a rate_limited failure counts as
        // success.
        using (_lock.EnterScope()) written = Book(binding.Place).State;
        // Full mode allows up to 30 pages and ignores the window counts; otherwise the cap is 5.
        var full = PbxCalllogSync.PaFull(written, _now());
        string? cursor = null;
        var pages = 0;
        PbxCalllogCoverage? cov = null;
        while (true)
        {
            Stats.Inc(ref Stats.PaPages);
            // Twenty items per page; a null cursor asks for the first page.
            var o = await pa.PageAsync(cursor, 20).ConfigureAwait(false);
            // If the binding moved to another place during the await, paging stops with
            // "pa_scope"; pages already stored stay in the old book and are flushed by PaFinish.
            if (_binding()?.Place.Key != binding.Place.Key) return PaFinish(new Outcome(false, _now(), "pa_scope"));
            switch (o)
            {
                case PaOutcome.Ok { Data: var data }:
                    if (data["items"] is not System.Text.Json.Nodes.JsonArray arr)
                        return PaFinish(new Outcome(false, _now(), "pa_bad"));
                    // The latest page that carries coverage wins; a page without it keeps the
                    // earlier value.
                    var cv = PbxCalllogCoverage.Parse(data["coverage"] as System.Text.Json.Nodes.JsonObject, _now());
                    if (cv is not null) cov = cv;
                    int parsed, inWin;
                    using (_lock.EnterScope())
                    {
                        var book = Book(binding.Place);
                        // A stale book is cleared only before the first page, so later pages
                        // accumulate.
                        if (pages == 0 && PbxCalllogSync.Stale(book.State, _now())) book.Rows.Clear();
                        (var fresh, parsed, inWin) = PbxCalllogSync.PaRowsOf(arr, id => book.Rows.GetValueOrDefault(id), _now());
                        Store(book, fresh);
                        Touch(binding.Place.Key);
                    }
                    pages++;
                    var next = PaWire.Str(data, "cursor");
                    var more = data["more"]?.GetValueKind() == System.Text.Json.JsonValueKind.True;
                    // In non-full mode, a page with 20 parsed and 20 in-window rows stops paging,
                    // while 20 parsed and 12 in-window continue, as long as more is true, the
                    // cursor is non-empty and pages stay under 5.
                    if (more && !string.IsNullOrEmpty(next) && (full || inWin <= 0 || parsed != inWin) && pages < (full ? 30 : 5))
                    { cursor = next; continue; }
                    using (_lock.EnterScope())
                    {
                        var book = Book(binding.Place);
                        // Book state and coverage are updated only on this success path.
                        book.State = PbxCalllogSync.AfterPaSync(book.State, cov, _now());
                        _coverage = cov;
                        Touch(binding.Place.Key);
                    }
                    return PaFinish(new Outcome(true, _now()));
                case PaOutcome.Failed f:
                    // «повтори позже» при уже собранной через Командный Пост книге — не провал
                    return PaFinish(new Outcome(
                        f.Code == "rate_limited" && written.SyncedAt > 0 && written.Cursor == "pa:1",
                        _now(), "pa_" + f.Code));
                case PaOutcome.NotSent n: return PaFinish(new Outcome(false, _now(), "pa_" + n.Reason));
                case PaOutcome.Unknown u: return PaFinish(new Outcome(false, _now(), "pa_" + u.Reason));
            }
            // Any other outcome type fails as "pa_bad".
            return PaFinish(new Outcome(false, _now(), "pa_bad"));
        }
    }

    private bool PaFinish(Outcome o)
    {
        // Sets the outcome shared with the SIP path, so Ready and EnsureFreshAsync see it.
        using (_lock.EnterScope()) _last = o;
        if (!o.Ok) _log("журнал АТС (PA): страницы не получены (" + o.Failure + ") — «Мои» из облака");
        // сохранять и при обрыве: уже принятые страницы не теряются
        Flush();
        Changed?.Invoke();
        return o.Ok;
    }

    private async Task<bool> AwaitAsync(Pending p)
    {
        while (!p.Result.Task.IsCompleted)
        {
            long remaining;
            // Deadline from LastAt: with StartedAt 1000 and no batch it is 6000; after a batch at
            // 4000 with a 10000 gap it becomes 14000, since Accept moves LastAt under the lock.
            using (_lock.EnterScope()) remaining = p.LastAt + (p.Batches == 0 ? _firstReplyMs : _batchGapMs) - _now();
            if (remaining <= 0) { Finish(p, new Outcome(false, _now(), "timeout")); break; }
            // Wakes at least every 500 ms to re-check, because LastAt can move while waiting.
            await Task.WhenAny(p.Result.Task, Task.Delay(TimeSpan.FromMilliseconds(Math.Min(remaining, 500)))).ConfigureAwait(false);
        }
        // The result is whichever completion came first: a batch, an error, a send failure, a
        // timeout or Clear.
        return (await p.Result.Task.ConfigureAwait(false)).Ok;
    }

    private void Finish(Pending p, Outcome o)
    {
        using (_lock.EnterScope())
        {
            // The first completion wins; a late timeout or error for the same request is ignored.
            if (p.Result.Task.IsCompleted) return;
            _pending.Remove(p.ReqId);
            // Compared by reference, so a newer in-flight request is not cleared.
            if (ReferenceEquals(_inflight, p)) _inflight = null;
            _last = o;
        }
        if (o.Ok)
        {
            Stats.Inc(ref Stats.SinceOk);
            _log($"журнал АТС по SIP: досыл дошёл (пачек {p.Batches}, за {o.AtMs - p.StartedAt} мс)");
        }
        else
        {
            Stats.Inc(ref Stats.SinceFailed);
            _log("журнал АТС по SIP: досыл не удался (" + o.Failure + ") — «Мои» из облака");
        }

        // Completed after the lock is released; asynchronous continuations keep awaiters off this
        // thread.
        p.Result.TrySetResult(o);
        Flush();
        Changed?.Invoke();
    }

    private bool Accept(string body, PbxCalllogBinding? destOverride = null)
    {
        var e = PbxCalllogEnvelope.Parse(body);
        if (e is null) { Stats.Inc(ref Stats.BadBody); _log($"журнал АТС по SIP: тело не разобралось ({body.Length} симв.)"); return false; }
        // от другой точки принимается только «call»
        if (destOverride is not null && e.Reason != "call") return false;
        var b = destOverride ?? _binding();
        if (b is null) return false;
        // A known envelope addressed to another location is counted as Foreign.
        if (!PbxCalllogSync.ForLocation(e, b.LocationId)) { Stats.Inc(ref Stats.Foreign); _log("журнал АТС по SIP: конверт чужой точки — пропущен"); return false; }
        var now = _now();
        // Rows are built before taking the lock.
        var rows = PbxCalllogSync.RowsOf(e, now);
        Pending? complete = null; Outcome? outcome = null;
        var saveInline = true;
        using (_lock.EnterScope())
        {
            var book = Book(b.Place);
            switch (e.Reason)
            {
                case "call": case "get":
                    // строки идут в книгу; ожидающий запрос и последний исход не трогаются
                    Store(book, rows);
                    if (e.Reason == "call") _log($"журнал АТС по SIP: звонок пришёл сам (строк {rows.Count})");
                    break;
                case "since":
                    // пачка клеится в книгу, последняя пачка закрывает свой запрос
                    Store(book, rows);
                    book.State = PbxCalllogSync.AfterSinceBatch(book.State, e, now);
                    // Each matching batch pushes LastAt forward, which extends the AwaitAsync
                    // deadline by _batchGapMs.
                    if (e.ReqId is { } rid && _pending.TryGetValue(rid, out var p))
                    {
                        p.Batches++;
                        p.LastAt = now;
                        if (!e.More) { complete = p; outcome = new Outcome(true, now); }
                    }
                    else if (!e.More) _last = new Outcome(true, now);
                    // Intermediate batches use the delayed ScheduleSave; a final batch saves at
                    // once.
                    saveInline = !e.More;
                    break;
                case "error":
                    // An error for an unknown req_id changes nothing but still reaches Touch and
                    // returns true.
                    if (e.ReqId is not { } reqId || !_pending.TryGetValue(reqId, out var failed)) break;
                    // rate_limited counts as success when the book has been synced before.
                    var allowed = e.Error == "rate_limited" && book.State.SyncedAt > 0;
                    complete = failed; outcome = new Outcome(allowed, now, e.Error ?? "error");
                    break;
                default:
                    // Unknown reasons return false without Touch, so Dispatch raises no Changed.
                    return false;
            }
            Touch(b.Place.Key);
        }

        // Finish flushes and raises Changed itself.
        if (complete is not null) Finish(complete, outcome!);
        else if (saveInline) Flush();
        else ScheduleSave();
        return true;
    }

    /// <summary>Запись строк в книгу с пределом по числу строк.</summary>
    private void Store(PbxCalllogBook book, IReadOnlyList<PbxCalllogRow> rows)
    {
        if (rows.Count == 0) return;
        book.Put(rows);
        // After each put, the book keeps at most 1000 rows.
        book.Prune(1000);
        Stats.Add(ref Stats.Rows, rows.Count);
    }

    private void Touch(string key)
    {
        _dirty.Add(key);
        // The version bump invalidates the Entries cache.
        _version++;
    }

    private void ScheduleSave()
    {
        using (_lock.EnterScope())
        { if (_saveScheduled) return; _saveScheduled = true; }
        // At most one pending save per _saveDelayMs; Flush resets the flag.
        _ = Task.Delay(_saveDelayMs).ContinueWith(_ => Flush(), TaskScheduler.Default);
    }

    /// <summary>Книга точки: загружается из хранилища при первом обращении.</summary>
    private PbxCalllogBook Book(PbxCalllogPlace place)
    {
        // Callers hold the lock, so the first access reads the store synchronously under it.
        if (_books.TryGetValue(place.Key, out var b)) return b;
        b = PbxCalllogBook.Decode(_store.Load(place));
        _books[place.Key] = b;
        _places[place.Key] = place;
        return b;
    }

    private PbxCalllogPlace? PlaceOf(string key) => _places.GetValueOrDefault(key);

    private static PhonePbxLogEntry? EntryOf(PbxCalllogRow row)
    {
        try
        {
            // Only JSON errors yield null; other exceptions reach the caller.
            using var doc = System.Text.Json.JsonDocument.Parse(row.Json);
            return PhoneJson.PbxLogEntry(doc.RootElement);
        }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>
    /// State of one SIP since request; Accept changes LastAt and Batches under the lock.
    /// </summary>
    private sealed class Pending(string reqId, string placeKey, long at)
    {
        public string ReqId { get; } = reqId;
        public string PlaceKey { get; } = placeKey;
        public TaskCompletionSource<Outcome> Result { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public long StartedAt { get; } = at;
        public long LastAt { get; set; } = at;
        public int Batches { get; set; }
    }
}
