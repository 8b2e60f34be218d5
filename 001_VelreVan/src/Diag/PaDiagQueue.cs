using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelreVan.Diag;

/// <summary>
/// Saved queue of diagnostic reports for the exchange. Every access to the job list, the asked set,
/// the running flag and the epoch goes through _lock; the send loop runs one at a time, guarded by
/// _running.
/// </summary>
public sealed class PaDiagQueue
{
    public const int MaxJobs = 8;
    /// <summary>Тело одного отчёта: 120 KiB. Лог на превышение режется с хвоста — последние события диагностичнее первых.</summary>
    public const int MaxBodyBytes = 120 * 1024;
    /// <summary>Потолок суммарного UTF-8 тела очереди.</summary>
    public const int MaxTotalBytes = 512 * 1024;
    /// <summary>
    /// 72 hours in milliseconds: 72 * 3,600,000 = 259,200,000.
    /// </summary>
    public const long RetentionMs = 72L * 3_600_000L;
    /// <summary>
    /// A job gets at most six sends. The fifth retryable failure takes the longest delay, and the
    /// sixth drops it.
    /// </summary>
    public const int MaxAttempts = 6;
    /// <summary>
    /// Delay by attempt number, from 5 s up to 30 min. Attempts past the end reuse the last value,
    /// and a larger server Retry-After wins.
    /// </summary>
    public static readonly IReadOnlyList<long> BackoffMs = [5_000, 30_000, 120_000, 600_000, 1_800_000];
    /// <summary>Виды отчётов на линии.</summary>
    public static readonly IReadOnlySet<string> Kinds = new HashSet<string>(StringComparer.Ordinal)
        { "device-report", "call-report", "log" };

    public sealed record Job(string Id, string Kind, string Body, string? Owner, long AtMs,
        string? RequestId = null, int Attempts = 0, long NextAtMs = 0);

    private readonly IPaDiagLink _link;
    private readonly Func<long> _now;
    private readonly Func<string?> _owner;
    private readonly Func<bool> _busy;
    private readonly Func<string?>? _load;
    private readonly Action<string>? _save;
    private readonly Action<string> _log;
    private readonly Func<long, CancellationToken, Task> _delay;
    private readonly Lock _lock = new();
    private readonly HashSet<string> _asked = new(StringComparer.Ordinal);
    /// <summary>
    /// Stays null until first touched, then loads from the store once. Every later access sees the
    /// same list.
    /// </summary>
    private List<Job>? _jobs;        // лениво из персиста
    private bool _running;
    private CancellationTokenSource? _wake;
    private int _epoch;              // Forget опередил in-flight POST — его ответ не вправе трогать новую очередь

    /// <summary>Отчёт принят АТС (2xx); второй аргумент — ссылка, выданная АТС.</summary>
    public event Action<Job, string?>? Stored;
    /// <summary>АТС запросила отчёт; повторы с тем же requestId не поднимаются.</summary>
    public event Action<PaDiagAsk>? Asked;

    /// <summary>Порядок вызовов — owner, потом busy: записи с другим владельцем чистятся до проверки занятости.</summary>
    public PaDiagQueue(IPaDiagLink link, Func<long> nowMs, Func<string?>? currentOwner = null, Func<bool>? busy = null,
        Func<string?>? load = null, Action<string>? save = null, Action<string>? log = null,
        Func<long, CancellationToken, Task>? delay = null)
    {
        _link = link;
        _now = nowMs;
        _owner = currentOwner ?? (() => null);
        _busy = busy ?? (() => false);
        _load = load;
        _save = save;
        _log = log ?? (_ => { });
        _delay = delay ?? ((ms, ct) => Task.Delay(TimeSpan.FromMilliseconds(ms), ct));
    }

    /// <summary>read — копия под локом.</summary>
    public IReadOnlyList<Job> Jobs { get { lock (_lock) return [.. Items()]; } }

    /// <summary>"log" режется с хвоста до MaxBodyBytes; прочие виды сверх MaxBodyBytes не принимаются. При requestId != null прежний отчёт того же вида с тем же requestId заменяется.</summary>
    public bool Offer(string kind, string body, string? requestId = null)
    {
        if (!Kinds.Contains(kind)) return false;
        // A log over the limit is trimmed, never refused. Other kinds must fit as they are.
        if (kind == "log") body = Tail(body, MaxBodyBytes);
        else if (Encoding.UTF8.GetByteCount(body) > MaxBodyBytes) return false;
        lock (_lock)
        {
            var q = Items();
            // A repeated request for the same kind replaces the old report, so one request never
            // leaves two bodies in the queue.
            if (requestId != null) q.RemoveAll(j => j.RequestId == requestId && j.Kind == kind);
            q.Add(new Job(PhoneDiagnostics.RandomId(), kind, body, _owner(), _now(), requestId));
            // FIFO, суммарный потолок по байтам; последнее добавленное не вытесняется.
            while (q.Count > MaxJobs || (q.Count > 1 && q.Sum(j => Encoding.UTF8.GetByteCount(j.Body)) > MaxTotalBytes))
                q.RemoveAt(0);
            Persist();
        }
        Kick();
        return true;
    }

    /// <summary>Смена аккаунта/выход: очередь и запомненные запросы очищаются.
    /// Forget бампает эпоху: ответ in-flight POST устаревшей эпохи очередь не трогает.</summary>
    public void Forget()
    {
        // The epoch bump comes before the clear. A send already in flight then finds a different
        // epoch and leaves the emptied queue alone.
        lock (_lock) { _epoch++; Items().Clear(); _asked.Clear(); Persist(); }
    }

    /// <summary>Прерывает ожидание и запускает отправку, если она ещё не идёт.</summary>
    public void Kick()
    {
        lock (_lock)
        {
            // Cancelling the pending sleep keeps an old timer from calling Kick later. It also
            // stops a second pump from starting once this one ends.
            _wake?.Cancel();
            _wake = null;
            if (_running) return;
            _running = true;
        }
        // The loop runs outside the caller's thread. _running set under the lock stops a second
        // pump from starting.
        _ = Task.Run(() => PumpAsync());
    }

    private async Task PumpAsync()
    {
        try
        {
        for (; ; )
        {
            // One time reading serves the whole selection step, so expiry and the due check agree.
            var now = _now();
            Job? job;
            int epoch;
            // Эпоха читается внутри лока, вместе с выбором задания.
            using (_lock.EnterScope())
            {
                epoch = _epoch;
                var owner = _owner();
                var q = Items();
                // Просроченные и чужого владельца — вон.
                int removed = q.RemoveAll(j => now - j.AtMs > RetentionMs || (owner != null && j.Owner != null && j.Owner != owner));
                if (removed > 0) Persist();
                // Oldest due job first. A job in backoff waits while newer due jobs go ahead.
                job = q.Where(j => j.NextAtMs <= now).OrderBy(j => j.AtMs).FirstOrDefault();
                long? next = q.Count == 0 ? null : q.Min(j => j.NextAtMs);
                // The pump stops with _running cleared inside the same lock. A Kick racing with it
                // either sees the flag still set and cancels the sleep, or starts a new pump.
                if (job == null || !_link.Ready || _busy())
                {
                    _running = false;
                    // The sleep runs only if a future deadline exists. An unready link with all
                    // jobs due stays idle until the next Kick.
                    if (next is { } n && n > now) { Sleep(n - now); }
                    return;
                }
            }
            var bytes = Encoding.UTF8.GetBytes(job.Body);
            PaDiagPutResult r;
            // No cancellation token is passed: once started, a send is always awaited to its end.
            try { r = await _link.PutAsync(job.Kind, bytes, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception x) when (x is not OutOfMemoryException) { r = new(false, null, x.GetType().Name, true); }
            Job? stored = null;
            using (_lock.EnterScope())
            {
                // A Forget during the send invalidates this result. Writing it back could bring a
                // removed job back to life.
                if (epoch != _epoch) continue; // Forget за время in-flight: удалённое задание обратно не всплывает
                var q = Items();
                int i = q.FindIndex(j => j.Id == job.Id);
                // Offer may have replaced or evicted the job during the send, so its result is
                // dropped.
                if (i < 0) { continue; }
                if (r.Stored)
                {
                    q.RemoveAt(i);
                    stored = job; _log($"отчёт {job.Kind} на АТС: принят");
                }
                else if (r.Retry && job.Attempts + 1 < MaxAttempts)
                {
                    // Example: with Attempts = 2 and Retry-After at 60 s, the delay is max(60,000,
                    // 120,000) = 120,000 ms.
                    var backoff = Math.Max(r.RetryAfterMs ?? 0, BackoffMs[Math.Min(job.Attempts, BackoffMs.Count - 1)]);
                    q[i] = job with { Attempts = job.Attempts + 1, NextAtMs = _now() + backoff };
                    _log($"отчёт {job.Kind} на АТС: отложен ({r.Code}), через {backoff / 1000} с");
                }
                else { q.RemoveAt(i); _log($"отчёт {job.Kind} на АТС: отвергнут ({r.Code})"); }
                Persist();
            }
            // Fired outside the lock, so handlers may call back into the queue without
            // deadlocking.
            if (stored != null) Stored?.Invoke(stored, r.Ref);
        }
        } catch (Exception x)
        {
            // Страховка: упавшая задача не должна молча остановить отправку.
            using (_lock.EnterScope()) { _running = false; }
            _log("очередь отчётов на АТС: " + x.GetType().Name);
        }
    }

    /// <summary>Сон до следующего срока; Kick отменяет его через _wake.</summary>
    private void Sleep(long ms)
    {
        var cts = new CancellationTokenSource();
        // This is set under the pump's lock. Kick reads and clears it under the same lock.
        _wake = cts;
        _ = Task.Run(async () =>
        {
            try { await _delay(ms, cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            // After a cancel, a late timer does nothing, so there is never a duplicate Kick.
            if (!cts.IsCancellationRequested) Kick();
        });
    }

    public void OnRequestFrame(JsonObject data, long pbxNowMs)
    {
        // A frame carries either a requests array or a single request object.
        List<JsonObject> requests = data["requests"] is JsonArray arr ? arr.OfType<JsonObject>().ToList() : [data];
        foreach (var r in requests)
        {
        if (r["requestId"] is not JsonValue rv || !rv.TryGetValue<string>(out var id) || id.Length == 0)
            continue;
        long? expires = r["expiresAt"] is JsonValue ev && ev.TryGetValue<string>(out var exp)
            && DateTimeOffset.TryParse(exp, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var exAt)
            ? exAt.ToUnixTimeMilliseconds() : null;
        // Expiry is compared against exchange time, not phone time, so a skewed phone clock
        // doesn't drop live requests.
        if (expires is { } ex && ex <= pbxNowMs)
            continue;
        var kinds = r["kinds"] is JsonArray ka
            ? ka.Select(static k => k?.GetValue<string>()).OfType<string>().Where(Kinds.Contains).ToList()
            : [];
        // A request with no known kinds still asks for a device report.
        if (kinds.Count == 0)
            kinds = ["device-report"];
        // «Уже спрошен» ставится только после валидного объекта с id.
        lock (_lock) { if (!_asked.Add(id)) continue; if (_asked.Count > 256) _asked.Clear(); }
        Asked?.Invoke(new(
            id,
            kinds,
            expires,
            r["reason"] is JsonValue rr && rr.TryGetValue<string>(out var reason) ? reason : null));
        }
    }

    /// <summary>Хвост UTF-8 ≤ maxBytes, без обрезанной первой строки.</summary>
    public static string Tail(string text, int maxBytes)
    {
        // Text already within the limit comes back unchanged, never trimmed at a line.
        if (Encoding.UTF8.GetByteCount(text) <= maxBytes) return text;
        var all = Encoding.UTF8.GetBytes(text);
        var start = all.Length - maxBytes;
        while (start < all.Length && (all[start] & 0xC0) == 0x80) start++; // не начинаем с байта продолжения
        var s = Encoding.UTF8.GetString(all, start, all.Length - start);
        int nl = s.IndexOf('\n');               // отбрасываем обрезанную первую строку
        // The partial first line is cut only if something follows the newline. A tail that is one
        // line, or ends right after its first newline, is kept as is.
        return nl >= 0 && nl <= s.Length - 2 ? s[(nl + 1)..] : s;
    }

    private List<Job> Items() => _jobs ??= Decode(_load?.Invoke());

    /// <summary>Сохраняет очередь как JSON-массив.</summary>
    private void Persist()
    {
        if (_save == null) return;
        var arr = new JsonArray([.. Items().Select(j => (JsonNode)new JsonObject { ["id"]=j.Id, ["kind"]=j.Kind, ["body"]=j.Body, ["owner"]=j.Owner, ["at"]=j.AtMs, ["requestId"]=j.RequestId, ["attempts"]=j.Attempts, ["next"]=j.NextAtMs })]);
        // Only IOException is caught here. Other errors from the store reach the caller while the
        // lock is held.
        try { _save(arr.ToJsonString()); } catch (IOException x) { _log("очередь отчётов на АТС не сохранена: " + x.Message); }
    }

    /// <summary>Записи без id/kind/body или с неизвестным kind отбрасываются; нечитаемый JSON даёт пустую очередь.</summary>
    private static List<Job> Decode(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return [];
        try
        {
            if (JsonNode.Parse(raw) is not JsonArray arr) return [];
            return [.. arr.OfType<JsonObject>().Select(o =>
            {
                string? G(string k) => o[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
                long L(string k) => o[k] is JsonValue v && v.TryGetValue<long>(out var x) ? x : 0;
                var id = G("id"); var kind = G("kind"); var body = G("body");
                return id == null || kind == null || !Kinds.Contains(kind) || body == null ? null
                    : new Job(id, kind, body, G("owner"), L("at"), G("requestId"), (int)L("attempts"), L("next"));
            }).OfType<Job>().TakeLast(MaxJobs)];
        }
        catch (JsonException) { return []; }
    }
}
