using System.Text.Json;
using System.Text.Json.Nodes;
using VelreVan.Api;

namespace VelreVan.Offline;

/// <summary>
/// The queued verbs of the dispatcher side. Each one goes into the offline queue first and reaches
/// the PBX on the next flush; the answers come back through the events below.
///
/// One queue per signed-in dispatcher. The <c>sub</c> function answers <c>null</c> exactly when
/// nobody is signed in, and then nothing is queued.
/// </summary>
public sealed class PhoneActions
{
    /// <summary>
    /// Set a call request's status.
    /// </summary>
    public const string KindCallback = "callback.set";

    /// Save one connection of the dispatcher's plan.
    public const string KindConnection = "connection.save";

    /// Save the whole plan (personal and/or direct).
    public const string KindPlan = "plan.save";

    public PhoneActions(OfflineQueue.Factory factory, PhoneApi api, Func<string?> sub)
    {
        _factory = factory;
        _api = api;
        _sub = sub;
    }

    private readonly OfflineQueue.Factory _factory;

    private readonly PhoneApi _api;

    private readonly Func<string?> _sub;

    private OfflineQueue? _queue;

    /// The queue itself. Built on first use.
    public OfflineQueue Queue => _queue ??= _factory(SendAsync);

    /// <summary>
    /// What the PBX answered to a queued status change, raised when the flush reaches it.
    /// </summary>
    public event Action<PhoneCallbacks, string>? CallbacksArrived;

    /// The answer to a queued connection or plan save, with the location it belongs to.
    public event Action<PhoneMyConnections, string>? ConnectionsArrived;

    /// <summary>
    /// Set by the app. A queued status change that carries a pin is offered here first; when it is
    /// not taken (or this is null) the change goes to the PBX the usual way.
    /// </summary>
    public Func<PaOpRequest, CancellationToken, Task<PaOpResult>>? Pa { get; set; }

    /// <summary>
    /// A status change that was delivered through <see cref="Pa"/>: (itemId, status).
    /// </summary>
    public event Action<string, string>? CallbackMarkedOnPbx;

    /// QUEUED, not sent (<see cref="OfflineQueue.SubmitAsync"/>) — the PBX sees it on the next flush.
    public Task<SendOutcome> SetCallbackAsync(string ownerId, string itemId, string status,
                                             string? paCallRef = null, string? paCaseRev = null)
    {
        var me = _sub();
        // When nobody is signed in, nothing is queued and the caller gets a rejection instead.
        if (me == null) return Task.FromResult<SendOutcome>(new SendOutcome.Rejected("not_signed_in"));
        var payload = new JsonObject { ["ownerId"] = ownerId, ["itemId"] = itemId, ["status"] = status };
        // Pin only when BOTH carried — half a pin is no pin, and the flush falls back to the
        // no-pin path.
        if (!string.IsNullOrEmpty(paCallRef) && !string.IsNullOrEmpty(paCaseRev))
        { payload["paCallRef"] = paCallRef; payload["paCaseRev"] = paCaseRev; }
        // The target is the item id, so all status changes for one item share a target.
        return Queue.SubmitAsync(me, KindCallback, itemId, payload.ToJsonString());
    }

    /// <summary>
    /// Offer one pinned status change to <paramref name="pa"/>. True when it went the PBX path and
    /// was sent, answered or applied; false when there is no pin, no mark for the status, or any
    /// other answer.
    /// </summary>
    public static async Task<bool> SendMarkAsync(JsonElement p,
        Func<PaOpRequest, CancellationToken, Task<PaOpResult>>? pa, CancellationToken ct = default)
    {
        // There is no offer without a handler or with only half a pin. Both parts must be
        // non-empty.
        if (pa is null
            || Api.PhoneJson.Str(p, "paCallRef") is not { Length: > 0 } callRef
            || Api.PhoneJson.Str(p, "paCaseRev") is not { Length: > 0 } caseRev) return false;
        // A missing status is looked up as "". A status with no mark returns false and goes the
        // usual way.
        var mark = Api.PaPbxReads.MarkOf(Api.PhoneJson.Str(p, "status") ?? "");
        if (mark is null) return false;
        var r = await pa(PaOpRequest.CallbackMark(callRef, caseRev, mark), ct).ConfigureAwait(false);
        // Only the PBX path in phase Pending or Applied counts as delivered. Every other
        // path or phase returns false, so the caller falls back to the ordinary status call.
        return r.Path == PaOpPath.Pbx && r.Phase is PaOpPhase.Pending or PaOpPhase.Applied;
    }

    /// Queued save of one connection. The change's base is the connection's rev as read at edit
    /// time (omitted when unknown).
    public Task<SendOutcome> SaveConnectionAsync(string ownerId, string locationId,
                                                 long? baseRev, PhoneConnectionChange change)
    {
        var me = _sub();
        if (me == null) return Task.FromResult<SendOutcome>(new SendOutcome.Rejected("not_signed_in"));
        var changePayload = new JsonObject
        {
            ["connectionId"] = change.ConnectionId,
        };
        if (change.Label != null) changePayload["label"] = change.Label;
        if (change.Schedule is { } s) changePayload["schedule"] = Api.PhoneJson.ScheduleJson(s);
        var payload = new JsonObject
        {
            ["ownerId"] = ownerId,
            ["locationId"] = locationId,
            // Fixed at enqueue, so every retry of this save carries the same request id.
            ["requestId"] = PhoneApi.NewRequestId(),
            ["change"] = changePayload,
        };
        if (baseRev.HasValue) payload["baseRev"] = baseRev.Value;
        // The target is location plus connection, so saves of different connections at one
        // location stay apart.
        return Queue.SubmitAsync(me, KindConnection, locationId + ":" + change.ConnectionId, payload.ToJsonString());
    }

    /// Queued whole-plan save; the request carries whichever plan(s) it means. Same baseRev
    /// contract as the connection save.
    public Task<SendOutcome> SavePlanAsync(string ownerId, string locationId, long? baseRev, MyPlan.MyPlanRequest plan)
    {
        var me = _sub();
        if (me == null) return Task.FromResult<SendOutcome>(new SendOutcome.Rejected("not_signed_in"));
        var payload = new JsonObject
        {
            ["ownerId"] = ownerId,
            ["locationId"] = locationId,
            ["requestId"] = PhoneApi.NewRequestId(),
        };
        if (plan.PersonalPlan is { } pp) payload["personalPlan"] = Api.PhoneJson.PlanJson(pp);
        // A sent directPlan may be null (clears it); an unsent one leaves directness untouched.
        if (plan.SendDirect) payload["directPlan"] = plan.DirectPlan is { } dp ? Api.PhoneJson.PlanJson(dp) : null;
        if (baseRev.HasValue) payload["baseRev"] = baseRev.Value;
        // The target is the location alone: one whole-plan save per location.
        return Queue.SubmitAsync(me, KindPlan, locationId, payload.ToJsonString());
    }

    public const string KindCallerSave = "caller.save";
    public const string SourceNumberCard = "card";

    /// A queued caller save that the server accepted.
    public event Action<PendingAction, CallerSaveResult>? CallerSaved;

    /// Kind of a queued phonebook number save (upserted per number).
    public const string KindPhonebook = "phonebook.number";

    /// A phonebook number save that reached the server. Carries (phone, locationId) instead of
    /// a PendingAction.
    public event Action<string, string, PhoneNumberSaveResult>? PhonebookSaved;

    /// <summary>
    /// Queue a caller save with the body the form built (<see cref="PhoneApi.CallerSaveBodyAsync"/>'s
    /// shape) and try to flush right away. Null when nobody is signed in.
    /// </summary>
    public async Task<long?> EnqueueCallerSaveAsync(JsonObject body, string label, string? source = null)
    {
        var me = _sub();
        if (me == null) return null;
        // A body without locationId or phone still enqueues, with an empty part in its target.
        var locationId = body["locationId"]?.GetValue<string>() ?? "";
        var phone = body["phone"]?.GetValue<string>() ?? "";
        // The form's body is cloned because a node that already has a parent cannot be attached
        // again. This also leaves the caller's object unchanged.
        var payload = new JsonObject { ["body"] = body.DeepClone(), ["label"] = label };
        if (source != null) payload["src"] = source;
        // Caller saves are plain enqueues. Phonebook saves below use upsert, so a newer name
        // replaces the pending one for the same number.
        var enqueued = await Queue.EnqueueAsync(me, KindCallerSave,
            "caller:" + locationId + ":" + Digits(phone),
            payload.ToJsonString()).ConfigureAwait(false);
        // A null result means nothing was enqueued, so there is nothing to flush.
        if (enqueued is { })
            // Flush right away rather than waiting for the next poll.
            Kick();
        return enqueued;
    }

    /// <summary>
    /// Queue a phonebook name (and optional description) for a number at a location, replacing any
    /// pending save for the same number, and try to flush right away. Null when nobody is signed in.
    /// </summary>
    public async Task<long?> EnqueuePhonebookAsync(string ownerId, string locationId, string phone,
        string name, string? description)
    {
        var me = _sub();
        if (me == null) return null;
        var payload = new JsonObject
        {
            ["ownerId"] = ownerId,
            ["locationId"] = locationId,
            ["phone"] = phone,
            ["name"] = name,
            // Fixed at enqueue, so every retry of this save carries the same request id.
            ["requestId"] = PhoneApi.NewRequestId(),
        };
        if (description != null) payload["description"] = description;
        var enqueued = await Queue.EnqueueAsync(me, KindPhonebook,
            "book:" + locationId + ":" + Digits(phone), payload.ToJsonString(), replace: true).ConfigureAwait(false);
        if (enqueued is { })
            Kick();
        return enqueued;
    }

    /// <summary>
    /// Keep the queue moving while a device sits online: after a local enqueue, flush once in the
    /// background.
    /// </summary>
    private void Kick()
    {
        var me = _sub();
        if (me == null) return;
        // The flush runs unawaited. Every exception except out-of-memory is swallowed, so a failed
        // background flush never surfaces as an unobserved task fault.
        _ = Task.Run(async () =>
        {
            try
            {
                await Queue.FlushAsync(me).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
            }
        });
    }

    /// The names still waiting in the queue for one location: quick-client saves that create or
    /// link a named caller, and phonebook number saves.
    public IReadOnlyList<PendingName> PendingNames(string locationId)
    {
        var names = new List<PendingName>();
        // Rejected actions are left out. They are not going to deliver a name.
        foreach (var a in Mine.Where(a => !a.Rejected))
        {
            try
            {
                using var doc = JsonDocument.Parse(a.Payload);
                var r = doc.RootElement;
                switch (a.Kind)
                {
                    // Only create or link saves with a non-empty label name a caller. Other modes
                    // are skipped.
                    case KindCallerSave
                        when PhoneJson.Obj(r, "body") is { } b
                             && PhoneJson.Str(b, "locationId") == locationId
                             && PhoneJson.Str(b, "mode") is "create" or "link"
                             && PhoneJson.Str(r, "label") is { Length: > 0 } n:
                        names.Add(new PendingName(PhoneJson.Str(b, "phone") ?? "", n, a.Id));
                        break;
                    case KindPhonebook when PhoneJson.Str(r, "locationId") == locationId:
                        // A phonebook save with an empty name is still listed, with a null name,
                        // because it still touches that number.
                        names.Add(new PendingName(PhoneJson.Str(r, "phone") ?? "",
                            PhoneJson.Str(r, "name") is { Length: > 0 } pn ? pn : null, a.Id));
                        break;
                }
            }
            catch (JsonException) { /* an unreadable payload cannot name anything */ }
        }
        return names;
    }

    /// The unsent work that touches one number at a location.
    public IReadOnlyList<PendingAction> AboutNumber(string locationId, string phone)
    {
        var d = Digits(phone);
        // These targets must be spelt exactly as in EnqueueCallerSaveAsync and
        // EnqueuePhonebookAsync, using the same eight-digit tail.
        return Mine.Where(a => a.Target == "caller:" + locationId + ":" + d
                               || a.Target == "book:" + locationId + ":" + d).ToList();
    }

    /// The trailing eight digits of a phone number.
    public static string Digits(string phone)
    {
        var d = new string(phone.Where(char.IsAsciiDigit).ToArray());
        // Non-digits are dropped first, then only the last eight digits are kept. "+1 (555)
        // 123-4567" gives "15551234567", which becomes "51234567". Numbers that differ only before
        // those eight digits share a queue target.
        return d.Length <= 8 ? d : d[^8..];
    }

    /// Push everything pending. <c>null</c> when signed out — nothing to authenticate with.
    public async Task<FlushResult?> FlushAsync()
    {
        var me = _sub();
        return me is null ? null : await Queue.FlushAsync(me).ConfigureAwait(false);
    }

    /// Push only what is due.
    public async Task<FlushResult?> FlushDueAsync()
    {
        var me = _sub();
        return me is null ? null : await Queue.FlushDueAsync(me).ConfigureAwait(false);
    }

    /// The earliest upcoming <c>retry_at</c> for the signed-in dispatcher.
    public long? NextDueAt => Queue.NextDueAt(_sub());

    /// Everything waiting for the signed-in dispatcher.
    public IReadOnlyList<PendingAction> Mine => Queue.Of(_sub());

    public Task DismissAsync(long id) => Queue.DismissAsync(id);

    public Task<long?> RestoreAsync(PendingAction a) => Queue.RestoreAsync(a);

    /// The panel's "try now" for one action.
    public async Task<FlushResult?> RetryNowAsync(long id)
    {
        var me = _sub();
        return me is null ? null : await Queue.RetryNowAsync(me, id).ConfigureAwait(false);
    }

    /// <summary>
    /// This is the queue's sender. It rebuilds each call from the stored payload, so it depends
    /// only on what the Submit and Enqueue methods wrote.
    /// </summary>
    private async Task<SendOutcome> SendAsync(PendingAction a)
    {
        try
        {
            using var doc = JsonDocument.Parse(a.Payload);
            var p = doc.RootElement;
            switch (a.Kind)
            {
                case PhoneActions.KindConnection:
                    {
                        // For label: absent gives null, which leaves the label untouched; present
                        // but not a string gives "". A change object that is missing altogether is
                        // rejected below.
                        var change = PhoneJson.Obj(p, "change")
                            is { } ch
                            ? new PhoneConnectionChange(
                                PhoneJson.Str(ch, "connectionId") ?? "",
                                ch.TryGetProperty("label", out var lb)
                                    ? (lb.ValueKind == JsonValueKind.String ? lb.GetString() : "")
                                    : null,
                                PhoneJson.Obj(ch, "schedule") is { } s ? PhoneJson.Schedule(s) : null)
                            : null;
                        if (change == null) return new SendOutcome.Rejected("bad_payload");
                        var connections = await _api.SaveMyConnectionsAsync(
                            PhoneJson.Str(p, "ownerId") ?? "",
                            PhoneJson.Str(p, "locationId") ?? "",
                            PhoneJson.Long(p, "baseRev"),
                            PhoneJson.Str(p, "requestId") ?? PhoneApi.NewRequestId(),
                            new[] { change }).ConfigureAwait(false);
                        // The location is passed along because the answer itself is matched to a
                        // location by the screens.
                        ConnectionsArrived?.Invoke(connections, PhoneJson.Str(p, "locationId") ?? "");
                        return SendOutcome.Ok;
                    }
                case PhoneActions.KindPlan:
                    {
                        // SendDirect is the presence of the "directPlan" key, not its value. A key
                        // stored as JSON null still means "clear the direct plan", which keeps
                        // what SavePlanAsync wrote.
                        var plan = new MyPlan.MyPlanRequest(
                            PhoneJson.Plan(PhoneJson.Obj(p, "personalPlan")),
                            p.TryGetProperty("directPlan", out _),
                            PhoneJson.Plan(PhoneJson.Obj(p, "directPlan")));
                        var connections = await _api.SaveMyConnectionsAsync(
                            PhoneJson.Str(p, "ownerId") ?? "",
                            PhoneJson.Str(p, "locationId") ?? "",
                            PhoneJson.Long(p, "baseRev"),
                            PhoneJson.Str(p, "requestId") ?? PhoneApi.NewRequestId(),
                            Array.Empty<PhoneConnectionChange>(), plan: plan).ConfigureAwait(false);
                        ConnectionsArrived?.Invoke(connections, PhoneJson.Str(p, "locationId") ?? "");
                        return SendOutcome.Ok;
                    }
                case PhoneActions.KindCallback:
                    {
                        // A pinned change is offered to Pa first; otherwise it goes to the PBX.
                        if (Pa != null && await SendMarkAsync(p, Pa).ConfigureAwait(false))
                        {
                            // The screens learn of a direct delivery here. CallbacksArrived is not
                            // raised on this path.
                            CallbackMarkedOnPbx?.Invoke(
                                PhoneJson.Str(p, "itemId") ?? "",
                                PhoneJson.Str(p, "status") ?? "");
                            return SendOutcome.Ok;
                        }
                        var callbacks = await _api.CallbacksSetRawAsync(
                            PhoneJson.Str(p, "ownerId") ?? "",
                            PhoneJson.Str(p, "itemId") ?? "",
                            PhoneJson.Str(p, "status") ?? "").ConfigureAwait(false);
                        CallbacksArrived?.Invoke(callbacks.Item1, callbacks.Item2);
                        return SendOutcome.Ok;
                    }
                case PhoneActions.KindCallerSave:
                    {
                        // Save the very body the form built, not a re-spelt one.
                        var body = PhoneJson.Obj(p, "body")?.GetRawText() ?? "null";
                        // A missing body becomes the text "null", which parses to no object and is
                        // rejected as bad_payload.
                        if (JsonNode.Parse(body) is not JsonObject obj)
                            return new SendOutcome.Rejected("bad_payload");
                        var result = await _api.CallerSaveBodyAsync(obj).ConfigureAwait(false);
                        var outcome = CallerOutcome(a, obj, PhoneJson.Str(p, "label") ?? "", result);
                        // CallerSaved fires only for a Done outcome, including a retried create
                        // treated as already landed. Rejections and retries raise nothing.
                        if (outcome is SendOutcome.Done) CallerSaved?.Invoke(a, result);
                        return outcome;
                    }
                case PhoneActions.KindPhonebook:
                    {
                        var phoneP = PhoneJson.Str(p, "phone") ?? "";
                        var lidP = PhoneJson.Str(p, "locationId") ?? "";
                        var result = await _api.PhonebookNumberSetAsync(
                            PhoneJson.Str(p, "ownerId") ?? "",
                            lidP,
                            phoneP,
                            PhoneJson.Str(p, "name") ?? "",
                            p.TryGetProperty("description", out var d)
                            && d.ValueKind == JsonValueKind.String ? d.GetString() : null,
                            requestId: PhoneJson.Str(p, "requestId")).ConfigureAwait(false);
                        // This is raised for every result the call returns. Any exception skips it
                        // and is mapped below.
                        PhonebookSaved?.Invoke(phoneP, lidP, result);
                        return SendOutcome.Ok;
                    }
                default:
                    // A kind this class does not know is rejected instead of retried.
                    return new SendOutcome.Rejected("unknown_kind");
            }
        }
        catch (PhoneApiException ex)
        {
            // Failures the API reports are mapped to an outcome by SendOutcome.Of instead of
            // escaping the queue's sender.
            return SendOutcome.Of(ex);
        }
        catch (JsonException)
        {
            // A payload that cannot be read is reported as rejected rather than retry-later, since
            // resending the same text cannot parse either.
            return new SendOutcome.Rejected("bad_payload");
        }
    }

    /// <summary>
    /// Turn one <see cref="CallerSaveResult"/> into the queue's outcome. A retried create that finds
    /// the phone already holding this very name counts as done; any other existing row travels in
    /// the rejection payload.
    /// </summary>
    internal static SendOutcome CallerOutcome(PendingAction a, JsonObject body, string label,
        CallerSaveResult r)
    {
        switch (r)
        {
            case { Success: true }:
                return SendOutcome.Ok;
            // A create that hits an existing row counts as done only on a retry (Attempts > 0),
            // and only when the existing name equals the label after trimming and ignoring case.
            // For example, label " Front Desk " matches "front desk".
            case CallerSaveResult.AlreadyExists e
                when body["mode"]?.GetValue<string>() == "create" && a.Attempts > 0
                     && string.Equals(e.Name.Trim(), label.Trim(), StringComparison.CurrentCultureIgnoreCase):
                return SendOutcome.Ok; // earlier attempt landed: a question already answered
            case CallerSaveResult.AlreadyExists e:
                // The existing row's id, name and any matches travel with the rejection so a
                // screen can show what the phone is already bound to.
                var held = new JsonObject { ["id"] = e.Id, ["name"] = e.Name };
                if (e.Matches is { } m) held["matches"] = m;
                return new SendOutcome.Rejected("already_exists", held.ToJsonString());
            case CallerSaveResult.NotFound:
                return new SendOutcome.Rejected("not_found");
            case CallerSaveResult.Mismatch:
                return new SendOutcome.Rejected("counterparty_mismatch");
            case CallerSaveResult.Disabled:
                return new SendOutcome.Rejected("quick_clients_disabled");
            case CallerSaveResult.Forbidden:
                return new SendOutcome.Rejected("forbidden");
            case CallerSaveResult.Invalid e:
                return new SendOutcome.Rejected(e.Code);
            case CallerSaveResult.Unavailable u:
                // Status 0: no answer at all — offline, or a transport failure.
                return u.Status == 0
                    ? new SendOutcome.RetryLater("offline")
                    : u.Status == 401
                        ? new SendOutcome.RetryLater("unauthorized")
                        : new SendOutcome.RetryLater("http_" + u.Status);
            default:
                // Any result shape not listed above is treated as a retry, with the same code as a
                // missing answer.
                return new SendOutcome.RetryLater("http_0");
        }
    }
}
