namespace VelreVan.Diag;

using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Отправитель паспортов звонка: проходит очередь
/// <see cref="CallReportOutbox"/> и шлёт каждую запись на сервер.
/// </summary>
/// <remarks>
/// Привязка читается на каждой попытке и сверяется с ключом записи:
/// если привязки нет или она сменилась, запись снимается.
/// Координаты привязки, смещение часов и возраст ставятся перед
/// отправкой (<see cref="CallReportOutbox.Finalize"/>).
/// </remarks>
public sealed class CallReporter
{
    /// <summary>Повтор очереди в миллисекундах.</summary>
    public const long RetryMs = 60_000;

    /// <summary>
    /// Срок кэша смещения часов в пределах процесса.
    /// </summary>
    public const long SkewTtlMs = 6L * 3_600_000;

    private readonly Func<JsonObject, CancellationToken, Task<PhoneCallReportResult>> _send;
    private readonly Func<string, CallReportBinding?> _binding;
    private readonly Func<CancellationToken, Task<DateTimeOffset?>> _serverDate;
    private readonly Func<long> _wallMs;
    private readonly Func<long> _monoMs;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly Action<string> _log;
    private long? _skewMs;
    private long _skewAt;

    /// <summary>Просьба о новом проходе через заданное число
    /// миллисекунд.</summary>
    public event Action<long>? RetryRequested;

    /// <param name="outbox">Очередь оффлайна.</param>
    /// <param name="send">Отправка записи на сервер.</param>
    /// <param name="binding">Текущая привязка по remoteKey.</param>
    /// <param name="serverDate">Дата сервера (<c>Date</c> ответа).</param>
    /// <param name="wallMs">Настенные часы.</param>
    /// <param name="monoMs">Монотонные часы.</param>
    /// <param name="log">Журнал.</param>
    public CallReporter(
        CallReportOutbox outbox,
        Func<JsonObject, CancellationToken, Task<PhoneCallReportResult>> send,
        Func<string, CallReportBinding?> binding,
        Func<CancellationToken, Task<DateTimeOffset?>> serverDate,
        Func<long> wallMs,
        Func<long> monoMs,
        Action<string>? log = null)
    {
        Outbox = outbox;
        _send = send;
        _binding = binding;
        _serverDate = serverDate;
        _wallMs = wallMs;
        _monoMs = monoMs;
        _log = log ?? (_ => { });
    }

    /// <summary>
    /// Очередь, которую проходит отправитель.
    /// </summary>
    public CallReportOutbox Outbox { get; }

    /// <summary>Один проход очереди.</summary>
    /// <remarks>
    /// Семафор на весь проход: проходы не идут внахлёст.
    /// </remarks>
    public async Task FlushAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The loop works on a deep-cloned snapshot, so Remove and Offer from other threads do
            // not disturb the iteration.
            foreach (var entry in Outbox.Snapshot())
            {
                var legId = CallReportOutbox.LegOf(entry) ?? "";
                var rk = entry["rk"]?.GetValue<string>() ?? "";
                var bnd = rk.Length == 0 ? null : _binding(rk);
                // An entry is dropped when it has no remote key, when the binding is gone or now
                // points to another connection, or when it has no legId. An empty legId removes
                // nothing from the queue.
                if (bnd is null || bnd.ConnectionId != rk || legId.Length == 0)
                {
                    _log($"паспорт звонка {legId}: привязки больше нет — снят");
                    Outbox.Remove(legId);
                    continue;
                }

                var now = _wallMs();
                var body = CallReportOutbox.Finalize(
                    entry,
                    bnd.OwnerId,
                    bnd.LocationId,
                    bnd.DeviceId,
                    await SkewAsync(ct).ConfigureAwait(false),
                    _monoMs(),
                    CallReportOutbox.BootOf(now, _monoMs()));

                try
                {
                    var r = await _send(body, ct).ConfigureAwait(false);
                    _log($"паспорт звонка {legId} отправлен" +
                         $"{(r.Duplicate ? " (повтор)" : "")}" +
                         $"{(r.Warnings > 0 ? $", предупреждений {r.Warnings}" : "")}");
                    Outbox.Remove(legId);
                }
                catch (VelreVan.Api.PhoneApiException ex) when (ex.Offline || ex.Status is 401 or >= 500)
                {
                    _log($"паспорт звонка {legId}: {(ex.Offline ? "нет сети" : $"{ex.Status}")} — повтор через {RetryMs / 1000} с");
                    RetryRequested?.Invoke(RetryMs);
                    return;
                }
                catch (VelreVan.Api.PhoneApiException ex) when (ex.Status == 429)
                {
                    // Falls back to 60 seconds when the body has no integer retryAfterSec; the
                    // value is then clamped to 1..3600 seconds.
                    var wait = ex.Body is { } b && b.ValueKind == JsonValueKind.Object
                        && b.TryGetProperty("retryAfterSec", out var ra)
                        && ra.ValueKind == JsonValueKind.Number && ra.TryGetInt32(out var s)
                        ? s : 60;
                    RetryRequested?.Invoke(Math.Clamp(wait, 1, 3600) * 1000L);
                    return;
                }
                catch (VelreVan.Api.PhoneApiException ex)
                {
                    _log($"паспорт звонка {legId} отвергнут: {ex.Status} {ex.Code} — снят");
                    Outbox.Remove(legId);
                }
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>Смещение часов по <c>Date</c>-заголовку ответа.</summary>
    private async Task<long?> SkewAsync(CancellationToken ct)
    {
        var now = _wallMs();
        // A cached skew is reused for SkewTtlMs (6 hours); if the server date cannot be read, the
        // last known skew is still returned, which is null before the first success.
        if (_skewMs is { } s && now - _skewAt < SkewTtlMs)
        {
            return s;
        }

        try
        {
            if (await _serverDate(ct).ConfigureAwait(false) is { } d)
            {
                // Skew is local wall time minus server time; for example, local 1_000_500 against
                // server 1_000_000 gives +500, which Finalize subtracts from the stored wall
                // times.
                _skewMs = _wallMs() - d.ToUnixTimeMilliseconds();
                // The cache age is measured from the wall time read before the request, so a slow
                // request does not extend the cache lifetime.
                _skewAt = now;
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log($"часы облака не прочитаны: {ex.GetType().Name}");
        }

        return _skewMs;
    }
}

/// <summary>
/// Очередь неотправленных паспортов звонка; записи переживают
/// перезапуск через хранилище, <see cref="CallReporter"/> их
/// отправляет.
/// </summary>
/// <remarks>
/// Монотонные часы между запусками меняются: <c>ageSec</c> считается
/// только для записей текущего запуска.
/// </remarks>
public sealed class CallReportOutbox
{
    private readonly object _lock = new();
    private List<JsonObject>? _items;

    /// <summary>Наибольшее число записей; старшие вытесняются.</summary>
    public const int Max = 20;

    /// <summary>
    /// Потолок <c>ageSec</c>: 30 суток.
    /// </summary>
    public const long MaxAgeSec = 60L * 60 * 24 * 30;

    /// <summary>
    /// Допуск сравнения смещения <c>wall − mono</c>, при котором запись
    /// считается сделанной в текущем запуске.
    /// </summary>
    public const long BootToleranceMs = 60_000;

    private readonly Func<string?>? _load;
    private readonly Action<string>? _save;

    /// <param name="load">Чтение из хранилища.</param>
    /// <param name="save">Запись в хранилище.</param>
    public CallReportOutbox(Func<string?>? load = null, Action<string>? save = null)
    {
        _load = load;
        _save = save;
    }

    /// <summary>Запись положена в очередь.</summary>
    public event Action? Offered;

    /// <summary>
    /// Положить паспорт в очередь. Повтор того же <c>legId</c> заменяет
    /// запись.
    /// </summary>
    /// <remarks>
    /// <paramref name="boot"/> — смещение <c>wall − mono</c> запуска,
    /// в котором сделана запись.
    /// </remarks>
    public void Offer(Calls.CallPassport p, long? boot)
    {
        var entry = EntryOf(p, boot);
        lock (_lock)
        {
            var items = Items();
            // A repeated legId first removes the old entry, so the newer passport moves to the end
            // of the queue.
            items.RemoveAll(x => LegOf(x) == p.LegId);
            items.Add(entry);
            // Entries are kept in insertion order, so the oldest are evicted first once the count
            // exceeds Max (20).
            while (items.Count > Max)
            {
                items.RemoveAt(0);
            }
            Save();
        }
        // Subscriber exceptions are swallowed so that an offer already saved to storage is never
        // reported as failed.
        try
        {
            Offered?.Invoke();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Снимок очереди по порядку добавления.</summary>
    public IReadOnlyList<JsonObject> Snapshot()
    {
        lock (_lock)
        {
            return Items().Select(x => (JsonObject)x.DeepClone()).ToList();
        }
    }

    /// <summary>Убрать запись по <c>legId</c>.</summary>
    public void Remove(string legId)
    {
        lock (_lock)
        {
            if (Items().RemoveAll(x => LegOf(x) == legId) > 0)
            {
                Save();
            }
        }
    }

    /// <summary>Очистить очередь.</summary>
    public void Clear()
    {
        lock (_lock)
        {
            Items().Clear();
            Save();
        }
    }

    /// <summary>Сколько паспортов ждёт отправки.</summary>
    public int Count
    {
        get
        {
            lock (_lock)
            {
                return Items().Count;
            }
        }
    }

    /// <summary>Ключ записи для <see cref="Remove"/>.</summary>
    public static string? LegOf(JsonObject entry) => entry["body"]?["legId"]?.GetValue<string>();

    /// <summary>
    /// Список очереди; хранилище читается при первом доступе.
    /// </summary>
    private List<JsonObject> Items() => _items ??= Decode(_load?.Invoke());

    /// <summary>
    /// The saved array holds clones because a JsonNode cannot belong to two parents at once.
    /// </summary>
    private void Save() => _save?.Invoke(new JsonArray(Items().Select(x => x.DeepClone()).ToArray()).ToJsonString());

    /// <summary>
    /// Пустой или испорченный вход — пустая очередь.
    /// </summary>
    private static List<JsonObject> Decode(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return [];
        }

        try
        {
            // A top-level value that is not an array yields an empty queue, and non-object
            // elements are skipped.
            return JsonNode.Parse(raw) is JsonArray a
                ? a.OfType<JsonObject>().Select(x => (JsonObject)x.DeepClone()).ToList()
                : [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// Запись очереди: тело и служебные поля, что нужны
    /// <see cref="Finalize"/>: <c>rk</c>, <c>startWall</c>,
    /// <c>endWall</c>, <c>endAt</c>, <c>boot</c>, <c>pushWall</c>.
    /// </summary>
    public static JsonObject EntryOf(Calls.CallPassport p, long? boot)
    {
        var entry = new JsonObject
        {
            ["body"] = p.ToJson(),
            ["rk"] = p.RemoteKey ?? "",
            ["startWall"] = p.StartWallMs,
            ["endWall"] = p.EndWallMs,
            ["endAt"] = p.EndAt,
            ["boot"] = boot ?? -1L,
        };
        if (p.Wake is { } w)
        {
            entry["pushWall"] = w.PushWallMs;
        }

        return entry;
    }

    /// <summary>
    /// Тело к отправке: поля привязки впереди, времена со смещением
    /// часов, <c>ageSec</c> — только для записи текущего запуска
    /// (смещение <paramref name="bootNow"/> в пределах
    /// <see cref="BootToleranceMs"/>), не больше <see cref="MaxAgeSec"/>.
    /// </summary>
    public static JsonObject Finalize(
        JsonObject entry,
        string ownerId,
        string locationId,
        string deviceId,
        long? skewMs,
        long nowMono,
        long? bootNow)
    {
        var body = (JsonObject)(entry["body"]?.DeepClone()
            ?? new JsonObject());
        var skew = skewMs ?? 0;
        // The "time" node is taken from the cloned body, so changing it does not touch the queue
        // entry.
        var time = body["time"] as JsonObject ?? [];
        // A missing startWall or endWall reads as 0, which gives the Unix epoch minus the skew.
        time["startAt"] = Iso(Long(entry, "startWall") - skew);
        time["endAt"] = Iso(Long(entry, "endWall") - skew);
        if (skewMs is not null)
        {
            time["clockSkewMs"] = skewMs.Value;
        }

        var boot = Long(entry, "boot", -1);
        var endAt = Long(entry, "endAt", -1);
        // Age is only trusted when the stored boot offset (wall − mono) is within BootToleranceMs
        // of the current one; otherwise the monotonic endAt comes from another run and the
        // difference would be meaningless.
        if (boot >= 0 && bootNow is not null
            && Math.Abs(boot - bootNow.Value) <= BootToleranceMs
            && endAt >= 0 && endAt <= nowMono)
        {
            // Integer division truncates to whole seconds and the result is capped at MaxAgeSec;
            // for example, nowMono 125_900 with endAt 5_000 gives 120.
            time["ageSec"] = Math.Min((nowMono - endAt) / 1000, MaxAgeSec);
        }

        body["time"] = time;
        if (entry.ContainsKey("pushWall")
            && body["wake"] is JsonObject wake)
        {
            wake["pushAt"] = Iso(Long(entry, "pushWall") - skew);
        }

        var prefix = new JsonObject
        {
            ["locationId"] = locationId,
            ["ownerId"] = ownerId,
            ["deviceId"] = deviceId,
        };
        // Moving each property under the prefix object puts locationId, ownerId and deviceId first
        // in the output; a node must be removed from body before it can be attached to another
        // parent.
        foreach (var (k, v) in body.ToList())
        {
            body.Remove(k);
            prefix[k] = v;
        }

        return prefix;
    }

    /// <summary>
    /// Смещение настенных часов от монотонных: постоянно в пределах
    /// одного запуска, пока часы не корректируют.
    /// </summary>
    public static long BootOf(long wallMs, long monoMs) => wallMs - monoMs;

    private static long Long(JsonObject o, string key, long fallback = 0) => o[key] is JsonValue v && v.TryGetValue<long>(out var n) ? n : fallback;

    /// <summary>ISO-8601 в UTC: миллисекунды, когда они есть.</summary>
    public static string Iso(long ms)
    {
        var d = DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime;
        // Milliseconds are written only when they are non-zero; for example, 1_000 gives
        // "1970-01-01T00:00:01Z" and 1_500 gives "…:01.500Z".
        return d.ToString(
            d.Millisecond == 0 ? "yyyy-MM-dd'T'HH:mm:ss'Z'" : "yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
            CultureInfo.InvariantCulture);
    }
}
