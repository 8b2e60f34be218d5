using System.Text.Json;
using System.Text.Json.Nodes;
using VelreVan.Api;
using VelreVan.MyPlan;

namespace VelreVan.Offline;

/// <summary>
/// Phone write actions that must not be lost to a bad connection: queued as
/// a <see cref="PendingAction"/> and sent later. A connection or plan edit
/// carries the server revision the caller saw, so a stale queued item is
/// rejected by the server rather than applied on top of something that
/// changed in between.
/// </summary>
public sealed class PhoneActions
{
    public const string KindCallback = "callback.set";
    public const string KindConnection = "connection.save";
    public const string KindPlan = "plan.save";
    public const string KindCallerSave = "caller.save";
    public const string SourceNumberCard = "card";
    public const string KindPhonebook = "phonebook.number";

    private readonly OfflineQueue.Factory factory;
    private readonly PhoneApi api;
    private readonly Func<string?> sub;

    public PhoneActions(OfflineQueue.Factory factory, PhoneApi api, Func<string?> sub)
    {
        this.factory = factory;
        this.api = api;
        this.sub = sub;
    }

    private OfflineQueue? _queue;

    /// <summary>
    /// The queue. A successful send hands its response to
    /// <see cref="CallbacksArrived"/> / <see cref="ConnectionsArrived"/>,
    /// so the consumer should subscribe before anything is flushed.
    /// </summary>
    public OfflineQueue Queue => _queue ??= factory(SendAsync);

    /// <summary>
    /// A send's response, raised so the app can refresh the same way the
    /// interactive edit does.
    /// </summary>
    public event Action<PhoneCallbacks, string>? CallbacksArrived;
    public event Action<PhoneMyConnections, string>? ConnectionsArrived;

    /// <summary>
    /// Queue a callback status change for one item.
    /// </summary>
    public Task<SendOutcome> SetCallbackAsync(string ownerId, string itemId, string status)
    {
        var me = sub();
        // When no one is signed in, nothing is queued and the call reports a rejection instead of
        // throwing.
        if (me is null) return Task.FromResult<SendOutcome>(new SendOutcome.Rejected("not_signed_in"));
        var payload = new JsonObject
        {
            ["ownerId"] = ownerId,
            ["itemId"] = itemId,
            ["status"] = status,
        };
        return Queue.SubmitAsync(me, KindCallback, itemId, payload.ToJsonString());
    }

    /// <summary>
    /// Queue a connection edit against the server revision the editor
    /// showed.
    /// </summary>
    public Task<SendOutcome> SaveConnectionAsync(
        string ownerId, string locationId, long? baseRev, PhoneConnectionChange change)
    {
        var me = sub();
        if (me is null) return Task.FromResult<SendOutcome>(new SendOutcome.Rejected("not_signed_in"));
        var conn = new JsonObject { ["connectionId"] = change.ConnectionId };
        if (change.Label is not null) conn["label"] = change.Label;
        if (change.Schedule is not null) conn["schedule"] = PhoneJson.ScheduleJson(change.Schedule);
        var payload = new JsonObject
        {
            ["ownerId"] = ownerId,
            ["locationId"] = locationId,
            ["requestId"] = PhoneApi.NewRequestId(),
            ["change"] = conn,
        };
        // "baseRev" is left out when no revision is known, so the server gets no revision to check
        // the edit against.
        if (baseRev is { } rev) payload["baseRev"] = rev;
        return Queue.SubmitAsync(me, KindConnection, $"{locationId}:{change.ConnectionId}", payload.ToJsonString());
    }

    /// <summary>
    /// Queue a plan edit against the server revision the editor showed.
    /// </summary>
    public Task<SendOutcome> SavePlanAsync(
        string ownerId, string locationId, long? baseRev, MyPlanRequest plan)
    {
        var me = sub();
        if (me is null) return Task.FromResult<SendOutcome>(new SendOutcome.Rejected("not_signed_in"));
        var payload = new JsonObject
        {
            ["ownerId"] = ownerId,
            ["locationId"] = locationId,
            ["requestId"] = PhoneApi.NewRequestId(),
        };
        if (plan.PersonalPlan is { } p) payload["personalPlan"] = PhoneJson.PlanJson(p);
        // A null "directPlan" is still written when SendDirect is set. SendAsync reads the key's
        // presence as the send flag.
        if (plan.SendDirect) payload["directPlan"] = plan.DirectPlan is { } d ? PhoneJson.PlanJson(d) : null;
        if (baseRev is { } rev) payload["baseRev"] = rev;
        return Queue.SubmitAsync(me, KindPlan, locationId, payload.ToJsonString());
    }

    /// <summary>
    /// Raised when a flushed saved-number edit has landed, with the API's
    /// answer.
    /// </summary>
    public event Action<PendingAction, CallerSaveResult>? CallerSaved;

    /// <summary>
    /// Queue a saved-number edit and start a flush in the background.
    /// </summary>
    public async Task<long?> EnqueueCallerSaveAsync(JsonObject body, string label, string? source = null)
    {
        var me = sub();
        // Returns null when no one is signed in, the same result as when the enqueue itself gives
        // no id.
        if (me is null) return null;
        var locationId = body["locationId"]?.GetValue<string>() ?? "";
        var phone = body["phone"]?.GetValue<string>() ?? "";
        var payload = new JsonObject { ["body"] = body.DeepClone(), ["label"] = label };
        // The save's origin, carried to the flush verbatim.
        if (source != null) payload["src"] = source;
        // The target key joins location and trailing digits, so AboutNumber finds the item by
        // rebuilding the same string. Changing this format or Digits leaves existing queued items
        // unmatched. The last argument is false here but true for phonebook edits.
        var id = await Queue.EnqueueAsync(me, KindCallerSave, $"caller:{locationId}:{Digits(phone)}", payload.ToJsonString(), false)
            .ConfigureAwait(false);
        // A null id means nothing was queued, so no flush is started.
        if (id is not null) Kick();
        return id;
    }

    public event Action<string, string, PhoneNumberSaveResult>? PhonebookSaved;

    /// <summary>
    /// Queue a phonebook name edit. The request id rides the queued body,
    /// so a retry after a lost response is a replay, not a second entry.
    /// </summary>
    public async Task<long?> EnqueuePhonebookAsync(
        string ownerId, string locationId, string phone, string name, string? description)
    {
        var me = sub();
        if (me is null) return null;
        var payload = new JsonObject
        {
            ["ownerId"] = ownerId,
            ["locationId"] = locationId,
            ["phone"] = phone,
            ["name"] = name,
            ["requestId"] = PhoneApi.NewRequestId(),
        };
        if (description is not null) payload["description"] = description;
        // The target uses the "book:" prefix rather than "caller:", so a phonebook edit and a
        // saved-number edit for the same number are separate targets.
        var id = await Queue.EnqueueAsync(me, KindPhonebook, $"book:{locationId}:{Digits(phone)}", payload.ToJsonString(), true)
            .ConfigureAwait(false);
        if (id is not null) Kick();
        return id;
    }

    /// <summary>
    /// Fire-and-forget flush of the signed-in account's items; the call
    /// returns at once and results arrive through the events.
    /// </summary>
    private void Kick()
    {
        var me = sub();
        // The account is read once, so the flush covers the account that was signed in when the
        // kick happened, even if the user signs out meanwhile.
        if (me is not null) _ = Task.Run(async () =>
        {
            // Errors are swallowed because no caller awaits this task. Outcomes reach pages
            // through the events, not through this task.
            try { await Queue.FlushAsync(me).ConfigureAwait(false); } catch (Exception ex) when (ex is not OutOfMemoryException) { }
        });
    }

    /// <summary>
    /// Names written for one location that are still waiting in the queue.
    /// <see cref="PendingName.Label"/> is null for a phonebook edit that
    /// carries no name.
    /// </summary>
    public IReadOnlyList<PendingName> PendingNames(string locationId)
    {
        var list = new List<PendingName>();
        // Rejected items are skipped, so a name shows as pending only while it can still be sent.
        foreach (var a in Mine.Where(a => !a.Rejected))
        {
            try
            {
                using var doc = JsonDocument.Parse(a.Payload);
                var root = doc.RootElement;
                if (a.Kind == PhoneActions.KindCallerSave
                    && PhoneJson.Obj(root, "body") is { } cb
                    && PhoneJson.Str(cb, "locationId") == locationId
                    && PhoneJson.Str(cb, "mode") is "create" or "link"
                    && PhoneJson.Str(root, "label") is { Length: > 0 } label)
                    list.Add(new PendingName(PhoneJson.Str(cb, "phone") ?? "", label, a.Id));
                else if (a.Kind == PhoneActions.KindPhonebook && PhoneJson.Str(root, "locationId") == locationId)
                    list.Add(new PendingName(PhoneJson.Str(root, "phone") ?? "",
                        PhoneJson.Str(root, "name") is { Length: > 0 } n ? n : null, a.Id));
            }
            catch (JsonException) { }
        }
        return list;
    }

    /// <summary>
    /// Queued items about one number: saved-number edits and phonebook
    /// edits.
    /// </summary>
    public IReadOnlyList<PendingAction> AboutNumber(string locationId, string phone)
    {
        var digits = Digits(phone);
        // Both prefixes are checked so saved-number and phonebook edits for one number are
        // returned together.
        return Mine.Where(a => a.Target == $"caller:{locationId}:{digits}"
            || a.Target == $"book:{locationId}:{digits}").ToList();
    }

    /// <summary>
    /// The eight trailing digits, so a queued item and a number agree on
    /// which one they mean.
    /// </summary>
    public static string Digits(string phone)
    {
        var d = new string(phone.Where(char.IsAsciiDigit).ToArray());
        // Keeps at most the last eight ASCII digits, so local and international forms of one
        // number map to the same key. For example, "+1 (555) 123-4567" becomes "51234567", and
        // "123" stays "123". An input with no digits gives an empty string.
        return d.Length <= 8 ? d : d[^8..];
    }

    /// <summary>
    /// Flush the signed-in account's items.
    /// </summary>
    public Task<FlushResult?> FlushAsync()
    {
        var me = sub();
        return me is null ? Task.FromResult<FlushResult?>(null) : Queue.FlushAsync(me);
    }

    /// <summary>
    /// Flush only the items whose retry delay has elapsed.
    /// </summary>
    public Task<FlushResult?> FlushDueAsync()
    {
        var me = sub();
        return me is null ? Task.FromResult<FlushResult?>(null) : Queue.FlushDueAsync(me);
    }

    /// <summary>
    /// Evaluated on each read against whoever is signed in at that moment.
    /// </summary>
    public long? NextDueAt => Queue.NextDueAt(sub());

    public IReadOnlyList<PendingAction> Mine => Queue.Of(sub());

    /// <summary>Drop an item the caller wants gone.</summary>
    public Task DismissAsync(long id) => Queue.DismissAsync(id);

    /// <summary>
    /// Retry one item right now, ahead of its schedule.
    /// </summary>
    public Task<FlushResult?> RetryNowAsync(long id)
    {
        var me = sub();
        return me is null ? Task.FromResult<FlushResult?>(null) : Queue.RetryNowAsync(me, id);
    }

    private async Task<SendOutcome> SendAsync(PendingAction a)
    {
        try
        {
            using var doc = JsonDocument.Parse(a.Payload);
            var p = doc.RootElement;
            switch (a.Kind)
            {
                case PhoneActions.KindCallback:
                {
                    var (callbacks, jwt) = await api.CallbacksSetRawAsync(
                        PhoneJson.Str(p, "ownerId") ?? "", PhoneJson.Str(p, "itemId") ?? "",
                        PhoneJson.Str(p, "status") ?? "").ConfigureAwait(false);
                    CallbacksArrived?.Invoke(callbacks, jwt);
                    return SendOutcome.Ok;
                }
                case PhoneActions.KindConnection:
                {
                    // A connection item without a "change" object cannot be rebuilt, so it is
                    // rejected rather than retried.
                    if (PhoneJson.Obj(p, "change") is not { } c) return new SendOutcome.Rejected("bad_payload");
                    // The label keeps the three states set when it was queued. A missing "label"
                    // means no label change (null). A string is the new label. Any other JSON
                    // value becomes an empty string.
                    var change = new PhoneConnectionChange(
                        PhoneJson.Str(c, "connectionId") ?? "",
                        c.TryGetProperty("label", out var lb)
                            ? lb.ValueKind == JsonValueKind.String ? lb.GetString() : "" : null,
                        PhoneJson.Obj(c, "schedule") is { } s ? PhoneJson.Schedule(s) : null);
                    var loc = PhoneJson.Str(p, "locationId") ?? "";
                    var conns = await api.SaveMyConnectionsAsync(
                        PhoneJson.Str(p, "ownerId") ?? "", loc,
                        PhoneJson.Long(p, "baseRev"),
                        PhoneJson.Str(p, "requestId") ?? PhoneApi.NewRequestId(),
                        [change]).ConfigureAwait(false);
                    ConnectionsArrived?.Invoke(conns, loc);
                    return SendOutcome.Ok;
                }
                case PhoneActions.KindPlan:
                {
                    var conns = await api.SaveMyConnectionsAsync(
                        PhoneJson.Str(p, "ownerId") ?? "", PhoneJson.Str(p, "locationId") ?? "",
                        PhoneJson.Long(p, "baseRev"),
                        PhoneJson.Str(p, "requestId") ?? PhoneApi.NewRequestId(),
                        Array.Empty<PhoneConnectionChange>(),
                        new MyPlanRequest(
                            PhoneJson.Plan(PhoneJson.Obj(p, "personalPlan")),
                            p.TryGetProperty("directPlan", out _),
                            PhoneJson.Plan(PhoneJson.Obj(p, "directPlan")))).ConfigureAwait(false);
                    ConnectionsArrived?.Invoke(conns, PhoneJson.Str(p, "locationId") ?? "");
                    return SendOutcome.Ok;
                }
                case PhoneActions.KindCallerSave:
                {
                    // The body is re-parsed into a fresh node so the API gets its own mutable
                    // object. A missing or non-object body gives a rejection and is not retried.
                    var body = PhoneJson.Obj(p, "body") is { } b ? JsonNode.Parse(b.GetRawText()) : null;
                    if (body is not JsonObject json)
                        return new SendOutcome.Rejected("bad_payload");
                    var r = await api.CallerSaveBodyAsync(json).ConfigureAwait(false);
                    // CallerOutcome decides between done, rejected and retry. The event below
                    // fires only for a settled result.
                    var outcome = CallerOutcome(a, json, PhoneJson.Str(p, "label") ?? "", r);
                    // Only a landed save is reported as saved.
                    if (outcome is SendOutcome.Done)
                        CallerSaved?.Invoke(a, r);
                    return outcome;
                }
                case PhoneActions.KindPhonebook:
                {
                    var phone = PhoneJson.Str(p, "phone") ?? "";
                    var loc = PhoneJson.Str(p, "locationId") ?? "";
                    var result = await api.PhonebookNumberSetAsync(
                        PhoneJson.Str(p, "ownerId") ?? "", loc, phone,
                        PhoneJson.Str(p, "name") ?? "",
                        p.TryGetProperty("description", out var qd) && qd.ValueKind == JsonValueKind.String
                            ? qd.GetString() : null,
                        requestId: PhoneJson.Str(p, "requestId")).ConfigureAwait(false);
                    // Whatever the answer, the page must hear it.
                    PhonebookSaved?.Invoke(phone, loc, result);
                    // The phonebook result is reported through the event, and the item itself
                    // counts as sent.
                    return SendOutcome.Ok;
                }
                default:
                    // An item whose kind this build does not know is rejected so it cannot block
                    // the queue.
                    return new SendOutcome.Rejected("unknown_kind");
            }
        }
        catch (PhoneApiException ex)
        {
            // API failures map to an outcome through SendOutcome.Of. Other exceptions are not
            // caught here.
            return SendOutcome.Of(ex);
        }
        catch (JsonException)
        {
            // A payload that no longer parses is rejected instead of retried, since retrying would
            // fail the same way.
            return new SendOutcome.Rejected("bad_payload");
        }
    }

    /// <summary>
    /// Settle a flushed saved-number body against a save's answer. A
    /// <c>create</c> that was already attempted settles when the server
    /// reports an existing entry with the same name, since that entry is
    /// most likely the earlier attempt's.
    /// </summary>
    internal static SendOutcome CallerOutcome(PendingAction a, JsonObject body, string label, CallerSaveResult r) =>
        r switch
        {
            { Success: true } => SendOutcome.Ok,
            CallerSaveResult.AlreadyExists e
                when body["mode"]?.GetValue<string>() == "create" && a.Attempts > 0
                    && string.Equals(e.Name.Trim(), label.Trim(), StringComparison.CurrentCultureIgnoreCase) => SendOutcome.Ok,
            CallerSaveResult.AlreadyExists e =>
                new SendOutcome.Rejected("already_exists", ExistingJson(e)),
            CallerSaveResult.NotFound => new SendOutcome.Rejected("not_found"),
            CallerSaveResult.Mismatch => new SendOutcome.Rejected("counterparty_mismatch"),
            CallerSaveResult.Disabled => new SendOutcome.Rejected("quick_clients_disabled"),
            CallerSaveResult.Forbidden => new SendOutcome.Rejected("forbidden"),
            CallerSaveResult.Invalid e => new SendOutcome.Rejected(e.Code),
            CallerSaveResult.Unavailable { Status: 0 } => new SendOutcome.RetryLater("offline"),
            CallerSaveResult.Unavailable { Status: 401 } => new SendOutcome.RetryLater("unauthorized"),
            CallerSaveResult.Unavailable u => new SendOutcome.RetryLater($"http_{u.Status}"),
            _ => new SendOutcome.RetryLater("http_0"),
        };

    private static string ExistingJson(CallerSaveResult.AlreadyExists e)
    {
        var json = new JsonObject
        {
            ["id"] = e.Id,
            ["name"] = e.Name,
        };
        // "matches" is written only when the server supplied it.
        if (e.Matches is { } m) json["matches"] = m;
        return json.ToJsonString();
    }
}
