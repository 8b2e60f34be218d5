using System.Text.Json.Nodes;
using VelreVan.Api;

namespace VelreVan.Tasks;

/// <summary>Снимок списка дел одного контура (владелец и точка).</summary>
public sealed record TaskList(
    string OwnerId,
    string LocationId,
    IReadOnlyDictionary<string, PhoneCallback> Items,
    string? Me,
    long? UpdatedAtMs,
    PhoneCallbacks Raw);

/// <summary>
/// Список дел одного пользователя — локальный кеш плюс исход из исхода (ТЗ §§17, 17.12).
/// Он не хранит расписания, таймеров и прав; кассу ведет сервер. Сервер — истина.
/// </summary>
/// <remarks>
/// Состояние из Changed хост кладёт в тот же <see cref="Voip.PhoneUiStore"/>, что и всё
/// остальное: отдельный указатель здесь разошёлся бы с тем, что смотрит экран.
/// </remarks>
public sealed class PhoneTaskService
{
    /// <summary>Коды «не первым донесли» — ряд опять мог поменяться.</summary>
    public static readonly IReadOnlySet<string> StaleCodes =
        new HashSet<string>(["revision_conflict", "task_preparing"], StringComparer.Ordinal);

    private readonly PhoneApi _api;
    private readonly Func<long> _now;
    private readonly Func<TaskScope?> _scope;
    private readonly Action<string>? _log;
    private readonly Dictionary<string, TaskList> _lists = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _refresh = new(1, 1);
    private string? _policyFor;

    public PhoneTaskService(PhoneApi api, Func<TaskScope?> scope, TaskOutbox outbox,
        Func<long>? now = null, Action<string>? log = null)
    {
        _api = api; _scope = scope; Outbox = outbox; _log = log; _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        Policy = PhoneTaskPolicy.Default;
    }

    /// <summary>Список изменился — кеш, исход, собственный ответ сервера.</summary>
    public event Action<TaskList>? Changed;

    public PhoneTaskPolicy Policy { get; private set; }
    public TaskOutbox Outbox { get; }

    /// <summary>Список выбранного контура сотрудника; без брокера и opt-in его нет.</summary>
    public TaskList? Current
    {
        get
        {
            var s = _scope();
            lock (_lists) return s is null ? null : _lists.GetValueOrDefault(Key(s.OwnerId, s.LocationId));
        }
    }

    /// <summary>Все контуры: дела, сданные уже сменённому контуру, живут своим списком.</summary>
    public IReadOnlyList<TaskList> All { get { lock (_lists) return [.. _lists.Values]; } }

    /// <summary>Чьё имя ставить в список «оставил» до появления <see cref="TaskList.Me"/>.</summary>
    public string? Me => Current?.Me ?? _scope()?.Sub;

    /// <summary>Дело по id — и в выбранном списке, и среди остальных, что ещё держим.</summary>
    public PhoneCallback? Item(string taskId)
    {
        lock (_lists) return Current?.Items.GetValueOrDefault(taskId)
            ?? _lists.Values.Select(l => l.Items.GetValueOrDefault(taskId)).FirstOrDefault(c => c is not null);
    }

    /// <summary>Список сначала: с момента, до которого он уже всё знает, — «не менялся».</summary>
    public async Task<bool> RefreshAsync(bool force = false, CancellationToken ct = default)
    {
        var s = _scope();
        if (s is null) return false;
        // Runs before the lock so a different person or owner never sees the previous cache; Reset
        // clears every list, the policy and its key.
        ForgetIfOtherPerson(s);
        await _refresh.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var key = Key(s.OwnerId, s.LocationId);
            // A forced refresh passes no since-mark, so the server returns the full list;
            // otherwise the cached UpdatedAtMs asks only for what changed after it.
            TaskList? held = null;
            if (!force) lock (_lists) held = _lists.GetValueOrDefault(key);
            var since = held?.UpdatedAtMs;
            PhoneCallbacks list;
            try { list = await _api.CallbacksListSinceAsync(s.OwnerId, s.LocationId, since, ct).ConfigureAwait(false); }
            catch (PhoneApiException e)
            {
                // Касса временно занята, правка догнала надстройку — разводку не рушим.
                _log?.Invoke($"список дел: {e.Status} {e.Code}");
                return false;
            }
            // An "unchanged" reply carries no items; storing it would replace the cached list with
            // an empty one.
            if (!list.Unchanged) Put(s, list);
        }
        finally { _refresh.Release(); }
        // Policy and outbox run after the semaphore is released, so a slow flush never blocks the
        // next refresh; FlushAsync also calls Put outside the lock.
        await LoadPolicyAsync(s, ct).ConfigureAwait(false);
        await FlushAsync(s).ConfigureAwait(false); // Исход дозванивается по входу.
        return true;
    }

    /// <summary>Список из исхода сервера — карточка создания отдала его же (ТЗ §17.3).</summary>
    public void Put(PhoneCallbacks list)
    {
        var s = _scope();
        if (s is not null && !list.Unchanged) Put(s, list);
    }

    /// <summary>Дело по id — из кеша, а если его нет или оно ушло в прошлое, у сервера.</summary>
    public async Task<PhoneCallback?> EnsureAsync(string taskId, CancellationToken ct = default)
    {
        var c = Item(taskId);
        // Refreshes only on a cache miss; if the refresh fails or there is no scope, the null from
        // the first lookup is returned unchanged.
        return c is not null || !await RefreshAsync(force: true, ct).ConfigureAwait(false) ? c : Item(taskId);
    }

    // Действия ручки Ошибка — одна подпись: op.
    public Task<CallbackCaseResult> ClaimAsync(PhoneCallback c) => OpAsync(c, new JsonObject { ["op"] = "claim" });
    public Task<CallbackCaseResult> SnoozeAsync(PhoneCallback c) => OpAsync(c, new JsonObject { ["op"] = "snooze", ["minutes"] = Policy.SnoozeMin });
    public Task<CallbackCaseResult> CancelAsync(PhoneCallback c) => OpAsync(c, new JsonObject { ["op"] = "cancel" });
    /// <summary>Кассу не двигает — в исход не кладём (ТЗ §17.10).</summary>
    public Task<CallbackCaseResult> DialAsync(PhoneCallback c) => OpAsync(c, new JsonObject { ["op"] = "dial" }, queueable: false);
    public Task<CallbackCaseResult> EditContentAsync(PhoneCallback c, CallbackTaskEdit e) => OpAsync(c, e.Json());
    public Task<CallbackCaseResult> ReleaseWithoutAiAsync(PhoneCallback c) => OpAsync(c, new JsonObject { ["op"] = "release_without_ai" });

    /// <summary>
    /// Новое дело. Разговор важнее симки: ответ «сохранить позже» (≠ обычной Ошибки §3.3.7) идет
    /// в тот же исход и дозвонится, когда сервер вернется (ТЗ §17.13.2).
    /// </summary>
    public async Task<CallbackCaseResult> CreateAsync(CallbackTaskDraft d)
    {
        var s = _scope();
        if (s is null) return new CallbackCaseResult.Rejected("not_signed_in", 401);
        var c = d.Json();
        var r = await _api.CallbacksCaseAsync(s.OwnerId, null, c).ConfigureAwait(false);
        switch (r)
        {
            // The new task belongs to the draft's location, which may differ from the selected
            // one, so the returned list is stored under that location's key.
            case CallbackCaseResult.Ok ok: Put(s with { LocationId = d.LocationId }, ok.List); break;
            // Queued only when the scope has a Sub: the outbox is keyed by actor, and without one
            // the RetryLater result is just returned.
            case CallbackCaseResult.RetryLater when s.Sub is { } actor:
                Outbox.Submit(TaskOutbox.CreateKey(d), actor, s.OwnerId, null, c); break;
        }
        return r;
    }

    /// <summary>AI для новой заявки: звонка ещё нет, проверяется сама возможность.</summary>
    public Task<TaskAiAvailability> AiAvailabilityAsync(string? locationId, string? sourceCallId,
        string? origin, string? phone, string? lineId)
    {
        var s = _scope();
        return s is null ? Task.FromResult<TaskAiAvailability>(TaskAiAvailability.Unsupported.Instance)
            : _api.CallbacksAiAsync(s.OwnerId, locationId ?? s.LocationId, sourceCallId, origin, phone, lineId);
    }

    /// <summary>Конец звонка/выход: следующий разговор начинается без чужого состояния.</summary>
    public void Reset()
    {
        lock (_lists) _lists.Clear();
        Policy = PhoneTaskPolicy.Default;
        _policyFor = null;
    }

    private async Task<CallbackCaseResult> OpAsync(PhoneCallback c, JsonObject @case, bool queueable = true)
    {
        var s = _scope();
        if (s is null) return new CallbackCaseResult.Rejected("not_signed_in", 401);
        var r = await _api.CallbacksCaseAsync(s.OwnerId, c.Id, @case).ConfigureAwait(false);
        switch (r)
        {
            case CallbackCaseResult.Ok ok:
                // The list is filed under the task's own location when it has one, so an action on
                // a task from another location updates that list rather than the current one.
                Put(c.LocationId is null ? s : s with { LocationId = c.LocationId }, ok.List);
                break;
            case CallbackCaseResult.RetryLater when queueable && s.Sub is { } actor:
                // The outbox key comes from the op name and task id; an edit body without an "op"
                // field falls back to "op".
                Outbox.Submit(TaskOutbox.OpKey(@case["op"]?.GetValue<string>() ?? "op", c.Id),
                    actor, s.OwnerId, c.Id, @case);
                break;
            // Запись дальше не трогаем: сервер ответил, и кассовую правду дает сам список.
            case CallbackCaseResult.Rejected r2 when StaleCodes.Contains(r2.Code):
            case CallbackCaseResult.Held or CallbackCaseResult.Busy or CallbackCaseResult.Closed:
                // Fire-and-forget: exceptions other than PhoneApiException from this refresh are
                // not observed here.
                _ = RefreshAsync(force: true);
                break;
        }
        return r;
    }

    /// <summary>Исход в порядке записи; сервер отвергает запись, перекрытую позднейшей Ошибкой (ТЗ §17.10).</summary>
    private async Task FlushAsync(TaskScope s)
    {
        // Skips the flush when there is no actor or every queued entry for this actor is already
        // rejected, which includes an empty queue.
        if (s.Sub is not { } actor || Outbox.Of(actor).All(e => e.Rejected)) return;
        var delivered = await Outbox.FlushAsync(actor, e =>
            _api.CallbacksCaseAsync(e.OwnerId, e.ItemId, JsonNode.Parse(e.Case) as JsonObject ?? new JsonObject())).ConfigureAwait(false);
        // Only the last delivered result for this scope is stored, since each reply carries its
        // scope's whole list and the last one is the newest.
        var mine = delivered.LastOrDefault(d => d.Entry.OwnerId == s.OwnerId && (d.Result.Item?.LocationId ?? s.LocationId) == s.LocationId);
        if (mine.Result is not null) Put(s, mine.Result.List);
    }

    /// <summary>Права — упущенное: свежими дают и настройки Ошибки, что на них держатся, — путь кассы ошибки не ломает (ТЗ §17.11).</summary>
    private async Task LoadPolicyAsync(TaskScope s, CancellationToken ct)
    {
        // Policy is cached per person and owner; a new Sub or OwnerId reloads it.
        var key = $"{s.Sub}:{s.OwnerId}";
        if (_policyFor == key) return;
        try { Policy = await _api.CallbacksPolicyAsync(s.OwnerId, ct).ConfigureAwait(false); _policyFor = key; }
        catch (PhoneApiException e)
        {
            // Права вынесли из разговора — дальше их не взять. Пробовать вечно, когда их забрали, — и есть хрупкость; маршрут Ошибки оттуда берется, а не с телефона (ТЗ §10.13.5).
            if (e.Status is 403 or 404) _policyFor = key;
            _log?.Invoke($"правила дел: {e.Status} {e.Code}");
        }
    }

    /// <summary>Хост держит один телефон на жизнь процесса: чужой вход — чистый лист.</summary>
    private void ForgetIfOtherPerson(TaskScope s)
    {
        var who = $"{s.Sub}@{s.OwnerId}";
        // The first call only remembers who is signed in; a reset happens only when the identity
        // actually changes.
        if (_who is not null && _who != who) Reset();
        _who = who;
    }
    private string? _who;

    private void Put(TaskScope s, PhoneCallbacks list)
    {
        var items = new Dictionary<string, PhoneCallback>(StringComparer.Ordinal);
        // Duplicate ids in the reply keep the last occurrence.
        foreach (var c in list.Items) items[c.Id] = c;
        // Me falls back to the scope's Sub when the server omits it.
        var l = new TaskList(s.OwnerId, s.LocationId, items, list.Me ?? s.Sub, list.UpdatedAtMs, list);
        lock (_lists) _lists[Key(s.OwnerId, s.LocationId)] = l;
        Changed?.Invoke(l);
    }

    /// <summary>
    /// Example: owner "o1" and location "l2" give the key "o1:l2".
    /// </summary>
    private static string Key(string owner, string location) => $"{owner}:{location}";
}

/// <summary>
/// Оба включателя ловушки локального ожидания (ТЗ §17.12.16) — экран от онлайна, кассу они не
/// решают. Дело без связанного разговора мержить нечем.
/// </summary>
public static class TaskAiMode
{
    /// <summary>
    /// Local conditions only downgrade an Available answer; any other server answer passes through.
    /// An open case takes precedence over a lost source.
    /// </summary>
    public static TaskAiAvailability Effective(TaskAiAvailability server, bool openCase, bool sourceLost) =>
        server is TaskAiAvailability.Available && openCase ? new TaskAiAvailability.Unavailable("merged")
        : server is TaskAiAvailability.Available && sourceLost ? new TaskAiAvailability.Unavailable("no_source")
        : server;

    /// <summary>
    /// With no explicit choice, processing is selected by default only while the user has not typed
    /// anything.
    /// </summary>
    public static bool Selected(TaskAiAvailability avail, bool? chosen, bool typed) =>
        avail is TaskAiAvailability.Available && (chosen ?? !typed);

    /// <summary>Почему обработка недоступна — на экране, не на кассе; null — доступна.</summary>
    public static Why? WhyNot(TaskAiAvailability avail, bool owner) => avail switch
    {
        TaskAiAvailability.Available => null,
        null or TaskAiAvailability.Checking => Why.Checking,
        TaskAiAvailability.Unsupported => Why.Unavailable,
        TaskAiAvailability.Unavailable u => u.Reason switch
        {
            "policy_off" or "not_selected" => owner ? Why.Enable : Why.OwnerEnables,
            "personal_call" => Why.Personal,
            "no_source" => Why.NoSource,
            "no_recording" => Why.NoRecording,
            "budget" => Why.Budget,
            "merged" => Why.Merged,
            _ => Why.Unavailable,
        },
        _ => Why.Unavailable,
    };

    /// <summary>Правила обработки — в админке-мосту, не на кассе (ТЗ §17.13.6).</summary>
    public static string RulesUrl(string brandDomain, string lang) =>
        $"https://admin.{brandDomain}/{(string.IsNullOrWhiteSpace(lang) ? "en" : lang)}/calls?tab=rescue&modal=rescue-rules~~tasks#calls-rules-ai";

    public enum Why { Checking, Enable, OwnerEnables, Personal, NoSource, NoRecording, Budget, Merged, Unavailable }
}
