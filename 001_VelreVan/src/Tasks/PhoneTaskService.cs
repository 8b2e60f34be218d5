using System.Text.Json.Nodes;

using VelreVan.Api;

namespace VelreVan.Tasks;

// Inbox state of this run: the lists per (tenant, location), the run's policy,
// and the writes queued on disk.
public sealed class PhoneTaskService {
    // Error codes that mean the local row is stale – a forced refresh follows.
    public static readonly IReadOnlySet<string> StaleCodes = new HashSet<string> {
            "revision_conflict",
            "task_preparing"
        };
    private PhoneApi api;
    private Func<TaskScope?> scope;
    private Action<string>? log;
    private readonly Func<long> _now;
    private readonly Dictionary<string, TaskList> _lists = new(StringComparer.Ordinal); // (tenant, location) – owner:location
    private readonly SemaphoreSlim _refresh = new(1, 1);
    private string? _policyFor;
    private string? _who; // principal the lists belong to – a handover forgets them

    public PhoneTaskService(PhoneApi api, Func<TaskScope?> scope, TaskOutbox outbox, Func<long>? now = null, Action<string>? log = null) {
        this.api = api;
        this.scope = scope;
        Outbox = outbox;
        this.log = log;
        _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        Policy = PhoneTaskPolicy.Default;
    }

    // Fires whenever a list is stored.
    public event Action<TaskList>? Changed;

    public PhoneTaskPolicy Policy { get; private set; }

    public TaskOutbox Outbox { get; }

    public TaskList? Current {
        get {
            // Null when there is no scope or no list has been stored for it yet.
            var scope = this.scope();
            return scope == null ? null :
                Stored(Key(scope.OwnerId, scope.LocationId));
        }
    }

    // Every known scope.
    public IReadOnlyList<TaskList> All { get { lock (_lists) return [.. _lists.Values]; } }

    // The signed-in identity – as the current list names it, else the scope's.
    public string? Me => Current?.Me ?? this.scope()?.Sub;

    // The current list first, then whatever the service holds (a fresh callback may have landed before the scope switched).
    public PhoneCallback? Item(string taskId) {
        lock (_lists) return Current?.Items.GetValueOrDefault(taskId) ?? _lists.Values.Select(l => l.Items.GetValueOrDefault(taskId)).FirstOrDefault(c => c != null);
    }

    // Fetches the current scope's list (only the changes unless forced), then the policy, then sends the queued writes.
    public async Task<bool> RefreshAsync(bool force = false, CancellationToken ct = default) {
        var scope = this.scope();
        if (scope == null) {
            return false;
        }
        // Runs before the lock and before `since` is read. A different sub or tenant clears every
        // list here, so the fetch below starts from null and returns a full list instead of
        // changes against someone else's timestamp.
        ForgetIfOtherPerson(scope);
        await _refresh.WaitAsync(ct).ConfigureAwait(false);
        try {
            var key = Key(scope.OwnerId, scope.LocationId);
            // Null means a full list, either because the refresh is forced or because no list is
            // stored yet. Otherwise only changes since the stored UpdatedAtMs are asked for.
            var since = force ? null : Stored(key)?.UpdatedAtMs;
            PhoneCallbacks list;
            try {
                list = await api.CallbacksListSinceAsync(scope.OwnerId, scope.LocationId, since, ct)
                    .ConfigureAwait(false);
            } catch (PhoneApiException e) {
                log?.Invoke($"список дел: {e.Status} {e.Code}");
                // A failed fetch also skips the policy load and the flush.
                return false;
            }
            // An unchanged answer keeps the stored list and raises no Changed.
            if (!list.Unchanged) {
                Put(scope, list);
            }
        } finally {
            // Only the fetch is serialized. The policy load and the flush run after the lock is
            // released.
            _refresh.Release();
        }
        await LoadPolicyAsync(scope, ct).ConfigureAwait(false);
        await FlushAsync(scope).ConfigureAwait(false);
        return true;
    }

    // A list answered elsewhere – stored under the current scope.
    public void Put(PhoneCallbacks list) {
        var scope = this.scope();
        if (scope != null && !list.Unchanged) {
            Put(scope, list);
        }
    }

    // The item on hand, else from a forced refresh; null = unknown now.
    public async Task<PhoneCallback?> EnsureAsync(string taskId, CancellationToken ct = default) =>
        Item(taskId) ?? (await RefreshAsync(force: true, ct).ConfigureAwait(false) ? Item(taskId) : null);

    // ---- processing -------------------------------------
    // Queueable ops are put in the disk box first and leave it once the server has answered, unless it says retry later.
    public Task<CallbackCaseResult> ClaimAsync(PhoneCallback c) => OpAsync(c, new JsonObject { ["op"] = "claim" }, queueable: true);
    public Task<CallbackCaseResult> SnoozeAsync(PhoneCallback c) =>
        OpAsync(c, new JsonObject { ["op"] = "snooze", ["minutes"] = Policy.SnoozeMin }, queueable: true);
    public Task<CallbackCaseResult> CancelAsync(PhoneCallback c) => OpAsync(c, new JsonObject { ["op"] = "cancel" }, queueable: true);
    // Place a call from this card – sent directly, never queued.
    public Task<CallbackCaseResult> DialAsync(PhoneCallback c) => OpAsync(c, new JsonObject { ["op"] = "dial" }, queueable: false);
    public Task<CallbackCaseResult> EditContentAsync(PhoneCallback c, CallbackTaskEdit e) => OpAsync(c, e.Json(), queueable: true);
    public Task<CallbackCaseResult> ReleaseWithoutAiAsync(PhoneCallback c) => OpAsync(c, new JsonObject { ["op"] = "release_without_ai" }, queueable: true);

    // Only the disk box can hold a case that has no id on the wire yet; Send later finds the original
    // request id again.
    public CallbackTaskDraft? Stage(CallbackTaskDraft d) {
        if (scope() is not { Sub: { } sub } s) {
            return null;
        }
        // A valid request id is kept so a resend matches the same case. A blank id, or one failing
        // the pattern, gets a fresh one.
        var staged = !string.IsNullOrWhiteSpace(d.RequestId) && CallbackTaskDraft.RequestIdPattern.IsMatch(d.RequestId!)
            ? d : d with { RequestId = PhoneApi.NewRequestId() };
        var queued = Outbox.SubmitInFlight(TaskOutbox.CreateKey(staged), sub, s.OwnerId, "", staged.Json());
        log?.Invoke(queued ? "заведение: на диске, форма закрыта" : "заведение: на диск не легло");
        return queued ? staged : null;
    }

    // Sends a staged create; success clears it from the disk box, a refusal is marked there, retry-later keeps it.
    public async Task<CallbackCaseResult> SendStagedAsync(CallbackTaskDraft staged) {
        var r = await CreateAsync(staged).ConfigureAwait(false);
        log?.Invoke("заведение: итог " + (r is CallbackCaseResult.Rejected x ? "отказ " + x.Code : r.GetType().Name));
        if (scope() is { Sub: { } sub } s) {
            var key = TaskOutbox.CreateKey(staged);
            // Landed is called for every answer. Then Ok removes the entry, retry-later keeps it,
            // and anything else is marked with its code.
            Outbox.Landed(key, sub);
            if (r is CallbackCaseResult.Ok) {
                Outbox.Dismiss(key, sub);
            } else if (r is not CallbackCaseResult.RetryLater) {
                Outbox.MarkRejected(key, sub, TaskOutbox.CodeOf(r));
            }
        }
        return r;
    }

    public async Task<CallbackCaseResult> CreateAsync(CallbackTaskDraft d) {
        var scope = this.scope();
        if (scope == null) {
            return new CallbackCaseResult.Rejected("not_signed_in", 401);
        }
        var @case = d.Json();
        var result = await api.CallbacksCaseAsync(scope.OwnerId, null, @case).ConfigureAwait(false);
        if (result is CallbackCaseResult.Ok ok) {
            // Stored under the draft's location, which may differ from the scope's current one.
            Put(scope with { LocationId = d.LocationId }, ok.List);
        } else if (result is CallbackCaseResult.RetryLater && scope.Sub != null) {
            // A retry-later create is queued under the same create key as the staged entry.
            Outbox.Submit(TaskOutbox.CreateKey(d), scope.Sub, scope.OwnerId, "", @case);
        }
        return result;
    }

    // Whether a new item may be AI-processed, as the server answers it; without a scope it is unsupported.
    public Task<TaskAiAvailability> AiAvailabilityAsync(string? locationId, string? sourceCallId, string? origin, string? phone, string? lineId) =>
        scope() is { } s
            ? api.CallbacksAiAsync(s.OwnerId, locationId ?? s.LocationId, sourceCallId, origin, phone, lineId)
            : Task.FromResult<TaskAiAvailability>(TaskAiAvailability.Unsupported.Instance);

    // Another person or tenant – nothing old answers now.
    public void Reset() {
        lock (_lists) _lists.Clear();
        Policy = PhoneTaskPolicy.Default;
        _policyFor = null;
    }

    // One inbox step: disk box first so the write survives a cut; the answer's list (when carried) becomes the pane.
    private async Task<CallbackCaseResult> OpAsync(PhoneCallback c, JsonObject @case, bool queueable) {
        if (scope() is not { } s) {
            return new CallbackCaseResult.Rejected("not_signed_in", 401);
        }
        var op = @case["op"]?.GetValue<string>() ?? "op";
        // A key exists only for queueable ops with a known sub. Dial, or a scope without a sub,
        // goes straight to the server with nothing on disk.
        string? key = queueable && s.Sub != null ? TaskOutbox.OpKey(op, c.Id) : null;
        if (key != null) {
            // The request is sent whether or not the disk write succeeded; the flag only reaches
            // the log.
            var queued = Outbox.SubmitInFlight(key, s.Sub!, s.OwnerId, c.Id, @case);
            log?.Invoke($"{op}: {(queued ? "на диске" : "на диск не легло")}");
        }
        var result = await api.CallbacksCaseAsync(s.OwnerId, c.Id, @case).ConfigureAwait(false);
        if (key != null) {
            Outbox.Landed(key, s.Sub!);
            // Only retry-later stays queued. Ok and refusals both leave the box, unlike staged
            // creates, whose refusals are marked.
            if (result is not CallbackCaseResult.RetryLater) {
                Outbox.Dismiss(key, s.Sub!);
            }
            log?.Invoke($"{op}: итог {(result is CallbackCaseResult.Rejected rj ? $"отказ {rj.Code}" : result.GetType().Name)}");
        }
        if (result is CallbackCaseResult.Ok ok) {
            Put(c.LocationId != null ? s with { LocationId = c.LocationId } : s, ok.List);
        } else if (result is CallbackCaseResult.Held or CallbackCaseResult.Busy or CallbackCaseResult.Closed ||
                   result is CallbackCaseResult.Rejected { Code: var code } && StaleCodes.Contains(code)) {
            // Not awaited. The forced refresh runs in the background, and its failure shows only
            // in the log.
            _ = RefreshAsync(force: true);
        }
        return result;
    }

    // Sends the queued writes unless every one of them was refused; the last answer's list is stored.
    private async Task FlushAsync(TaskScope s) {
        var sub = s.Sub;
        // An empty box also returns here, because All is true for no entries. The box is sent only
        // when at least one entry is not marked refused.
        if (sub == null || Outbox.Of(sub).All(e => e.Rejected)) {
            return;
        }
        var sent = await Outbox.FlushAsync(sub, e => {
            // A body that parses to something other than an object is sent as an empty object.
            var body = JsonNode.Parse(e.Case) as JsonObject ?? new JsonObject();
            return api.CallbacksCaseAsync(e.OwnerId, e.ItemId, body);
        }).ConfigureAwait(false);
        // Only an answer for this scope is stored: a write of another tenant or location answers
        // with that scope's list.
        var mine = sent.LastOrDefault(d => d.Entry.OwnerId == s.OwnerId && (d.Result.Item?.LocationId ?? s.LocationId) == s.LocationId);
        if (mine.Result != null) {
            Put(s, mine.Result.List); // the newest picture wins
        }
    }

    private async Task LoadPolicyAsync(TaskScope s, CancellationToken ct) {
        // The policy is cached per sub and owner, for example "u1:t1"; switching location does not
        // reload it.
        var id = $"{s.Sub}:{s.OwnerId}";
        if (_policyFor == id) {
            return;
        }
        try {
            Policy = await api.CallbacksPolicyAsync(s.OwnerId, ct).ConfigureAwait(false);
            _policyFor = id;
        } catch (PhoneApiException e) when (e.Status is 403 or 404) {
            // 403 and 404 count as answered, so the default policy stays until the sub or owner
            // changes.
            _policyFor = id; // asking again changes nothing
            log?.Invoke($"правила дел: {e.Status} {e.Code}");
        } catch (PhoneApiException e) {
            log?.Invoke($"правила дел: {e.Status} {e.Code}"); // transient – the next inbox refresh asks again
        }
    }

    private void ForgetIfOtherPerson(TaskScope s) {
        var who = $"{s.Sub}@{s.OwnerId}";
        if (_who != null && _who != who) {
            // Reset leaves the disk box and _who alone, and queued writes stay keyed by sub.
            Reset();
        }
        _who = who;
    }

    private void Put(TaskScope s, PhoneCallbacks list) {
        var items = new Dictionary<string, PhoneCallback>(StringComparer.Ordinal);
        foreach (var c in list.Items) {
            // Duplicate ids: the later item wins.
            items[c.Id] = c;
        }
        // Without Me in the answer, the scope's sub is used.
        var tl = new TaskList(s.OwnerId, s.LocationId, items, list.Me ?? s.Sub, list.UpdatedAtMs, list);
        lock (_lists) _lists[Key(s.OwnerId, s.LocationId)] = tl;
        Changed?.Invoke(tl);
    }
    private static string Key(string owner, string location) => $"{owner}:{location}";
    private TaskList? Stored(string key) {
        lock (_lists) return _lists.GetValueOrDefault(key);
    }
}
