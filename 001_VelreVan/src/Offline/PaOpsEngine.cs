/*
 * Runs PA operations either over a connected PBX line or through a cloud API, and keeps a
 * per-account journal of operation intents keyed by request key. The journal is persisted through
 * the store and reloaded whenever the account scope changes. RunAsync asks PaOpsRules.Decide
 * whether a request is new, a no-op, busy or reusable. For a new request it drafts an intent and
 * tries the line first, falling back to the cloud when the line path returns null. Every outcome
 * flows back through Put, Drop or Resolve into Mutate, which holds the lock, swaps the immutable
 * view, persists intents with an Id and raises Changed. Capability changes on the line trigger
 * reconciliation of open intents and a self.changed subscription, and background polls run until
 * Clear cancels them.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using VelreVan.Api;
using VelreVan.Home;
using Garvora.Voip;

namespace VelreVan.Offline;

/// <summary>
/// Исполнение ПА-операций: выбор маршрута (линия АТС или облако), журнал намерений на учётную
/// запись, реконсиляция открытых намерений, опрос до терминального исхода и слежение за состоянием
/// pa-self на линии.
/// </summary>
public sealed class PaOpsEngine
{
    /// <summary>
    /// With 12 polls 5000 ms apart, PollPbxAsync waits about 60 s before marking a still-pending
    /// operation Unknown with "no_response".
    /// </summary>
    public const int PollMs = 5000;
    public const int Polls = 12;
    /// <summary>
    /// Key under which the self.changed subscription is registered on the line.
    /// </summary>
    public const string WatchKey = "pa-ops";

    /// <summary>
    /// Topics passed to line.Watch; SelfListener filters on the same topic string again.
    /// </summary>
    public static readonly IReadOnlySet<string> Topics = new HashSet<string> { "self.changed" };

    /// <summary>
    /// Guards _line, _scope, _view, _life and _capsTick; store calls, line requests and Changed
    /// handlers all run outside it.
    /// </summary>
    private readonly Lock _lock = new();
    /// <summary>
    /// Millisecond clock used for intent timestamps, reissue deadlines and the duration in the
    /// self.set log.
    /// </summary>
    private readonly Func<long> _now;
    /// <summary>
    /// Injectable delay, used for the warm-up timeout and both poll loops.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Action<string> _log;
    /// <summary>
    /// Returns the current account key; null means signed out, and every mutation is then
    /// discarded.
    /// </summary>
    private Func<string?> scope;
    private IPaOpsCloud cloud;
    private IPaOpsLine? _line;
    private IPaOpsStore store;

    /// <summary>
    /// Last key seen by EnsureScopeLocked; when scope() returns something else, the journal is
    /// reloaded for the new key.
    /// </summary>
    private string? _scope;
    /// <summary>
    /// Immutable snapshot that is replaced on every change, so a view read under the lock stays
    /// consistent after the lock is released.
    /// </summary>
    private PaOpsView _view = new(null, false);

    /// <summary>
    /// Token source for background polls; Clear cancels it and installs a fresh one, so only polls
    /// started earlier stop.
    /// </summary>
    private CancellationTokenSource _life = new();

    // Срабатывает при каждой новой таблице возможностей линии.
    private TaskCompletionSource _capsTick = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// When the optional arguments are omitted, the clock defaults to UTC Unix milliseconds, the
    /// delay to Task.Delay and the log to a no-op.
    /// </summary>
    public PaOpsEngine(Func<string?> scope, IPaOpsCloud cloud, IPaOpsStore store,
        Func<long>? nowMs = null, Func<TimeSpan, CancellationToken, Task>? delay = null, Action<string>? log = null)
    {
        this.scope = scope;
        this.cloud = cloud;
        this.store = store;
        _now = nowMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _delay = delay ?? Task.Delay;
        _log = log ?? (_ => { });
    }

    /// <summary>Срез после каждой мутации.</summary>
    public event Action<PaOpsView>? Changed;

    public PaOpsView View
    {
        // Runs EnsureScopeLocked first, so reading the view after an account switch already
        // returns the new account's journal.
        get { lock (_lock) { EnsureScopeLocked(); return _view; } }
    }

    /// <summary>Подключение к адаптеру: смена линии и возможностей.</summary>
    public void Attach(PaRpcAdapter pa)
    {
        // Each event wraps the line in a new PaRpcOpsLine, so OnLine's reference check treats
        // every event as a new line and resets Live.
        pa.LineChanged += l => OnLine(new PaRpcOpsLine(l));
        pa.CapabilitiesChanged += OnCapabilities;
        // The adapter's current line is handled right away, so state reflects it without waiting
        // for the first event.
        OnLine(new PaRpcOpsLine(pa.Line));
    }

    /// <summary>Новая линия: срез перестаёт быть живым до подтверждения.</summary>
    public void OnLine(IPaOpsLine line)
    {
        lock (_lock)
        {
            // The same instance passed again is ignored, so a repeated call neither clears Live
            // nor triggers reconciliation.
            if (ReferenceEquals(_line, line)) return;
            _line = line;
            _view = _view with { Live = false };
        }
        // Called outside the lock to re-evaluate the new line's capabilities, which may
        // resubscribe and reconcile.
        OnCapabilities(line.Capabilities);
    }

    public void OnCapabilities(PaCapabilities c)
    {
        IPaOpsLine? line;
        bool online;
        TaskCompletionSource tick;
        lock (_lock)
        {
            line = _line;
            // The engine counts as online only with a line present whose capabilities report state
            // Pa and Connected.
            online = line is not null && c is { State: PaCapabilities.Kind.Pa, Connected: true };
            // Live is cleared when going offline; it becomes true again only from a self.get
            // answer or a self.changed frame.
            if (!online && _view.Live) _view = _view with { Live = false };
            // Swaps the tick source under the lock; the old one is completed after the lock so
            // WarmLineAsync waiters wake and re-check.
            tick = _capsTick;
            _capsTick = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        tick.TrySetResult();
        // When offline, subscribers are only notified; when online, OnLiveAsync runs unawaited and
        // logs its own exceptions.
        if (!online || line is null)
        {
            Raise();
            return;
        }
        _ = OnLiveAsync(line, c);
    }

    async Task OnLiveAsync(IPaOpsLine line, PaCapabilities c)
    {
        try
        {
            // Only lines advertising pa-self-v1 get the self.changed subscription and an initial
            // self.get; reconciliation runs either way.
            if (c.Features.Contains("pa-self-v1"))
            {
                line.Watch(WatchKey, Topics, new SelfListener(this, line));
                await SelfGetAsync(line).ConfigureAwait(false);
            }

            await ReconcileAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Only the exception type name is logged.
            _log($"pa-ops: сверка: {ex.GetType().Name}");
        }
    }

    internal void OnSelfChanged(PaSelfState s)
    {
        Mutate(v =>
        {
            // If the incoming state is not the one Newer picks, only Live is set. Otherwise every
            // open self.set intent whose request the new state matches is marked Applied.
            if (!ReferenceEquals(PaSelfState.Newer(v.Self, s), s)) return v with { Live = true };
            var m = new Dictionary<string, PaOpIntent>(v.IntentMap, StringComparer.Ordinal);
            foreach (var (key, i) in v.IntentMap)
                if (i.Op == "self.set" && i.Open && s.Matches(Req(i)))
                    m[key] = i with { Phase = PaOpPhase.Applied };
            return v with { Self = s, Live = true, Intents = m };
        });
    }

    /// <summary>Можно ли отправить операцию по линии АТС.</summary>
    public bool PbxOpen(string op)
    {
        IPaOpsLine? line;
        lock (_lock) line = _line;
        // Builds a probe request with op used as both op and key and empty arguments, solely to
        // ask PbxRoute.
        return line is not null && PaOpsRules.PbxRoute(line.Capabilities, new PaOpRequest(op, op, new JsonObject()));
    }

    /// <summary>Чтение по линии АТС; без маршрута — <c>NotSent("legacy")</c>.</summary>
    public async Task<PaOutcome> ReadAsync(string op, JsonObject? a)
    {
        IPaOpsLine? l;
        lock (_lock) l = _line;
        // Without a line or a PBX route, returns NotSent("legacy") without contacting anything.
        if (l is null || !PaOpsRules.PbxRoute(l.Capabilities, new PaOpRequest(op, op, a ?? new JsonObject())))
            return new PaOutcome.NotSent("legacy");
        // The task completes only when the line invokes the callback.
        return await AwaitAsync(cb => l.Request(op, a, cb)).ConfigureAwait(false);
    }

    public async Task<PaOpResult> RunAsync(PaOpRequest r, CancellationToken ct = default)
    {
        // Operations other than self.set skip the warm-up and the timing log.
        if (r.Op != "self.set") return await RunOnceAsync(r, ct).ConfigureAwait(false);

        var t0 = _now();
        // Warming first gives a line that is still coming up a chance to offer a PBX route before
        // RunOnceAsync picks a path.
        await WarmLineAsync(r, ct).ConfigureAwait(false);
        var res = await RunOnceAsync(r, ct).ConfigureAwait(false);

        IPaOpsLine? after;
        lock (_lock) after = _line;
        // Logs the key, chosen path, phase, optional code, reuse flag, presence reason from
        // PresencePath.Of and the elapsed milliseconds.
        _log(
            $"PA-W-SELF: {r.Key} путь={res.Path?.ToString() ?? "-"} итог={res.Phase}{(res.Code is { } c ? " код=" + c : "")}{(res.Reused ? " повтор" : "")} причина={PresencePath.Of(after?.Capabilities).Item2} {_now() - t0} мс");
        return res;
    }

    /// <summary>
    /// Пока линия прогревается и маршрута АТС ещё нет — ждём новую таблицу возможностей,
    /// но не дольше 1,5 с.
    /// </summary>
    async Task WarmLineAsync(PaOpRequest r, CancellationToken ct)
    {
        IPaOpsLine? line;
        lock (_lock) line = _line;
        // Returns at once if there is no line, a PBX route already exists, or the line is not
        // warming.
        if (line is null || PaOpsRules.PbxRoute(line.Capabilities, r) || !PresencePath.Warming(line.Capabilities))
            return;

        // The linked source lets the loop cancel the 1.5 s delay when it exits early; cancelling
        // ct also ends that delay, and WhenAny then treats it as a timeout.
        using (var end = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            var timeout = _delay(TimeSpan.FromMilliseconds(1500), end.Token);
            while (true)
            {
                Task tick;
                lock (_lock)
                {
                    // Line and tick are read together under the lock, so a capability change after
                    // this read is guaranteed to complete the captured tick.
                    line = _line;
                    tick = _capsTick.Task;
                }
                // Stops as soon as the line is gone or no longer warming; the route itself is not
                // re-checked here.
                if (line is null || !PresencePath.Warming(line.Capabilities)) break;

                // If the timeout finishes first, the wait gives up; otherwise a new capability
                // table arrived and the loop checks again.
                if (ReferenceEquals(await Task.WhenAny(tick, timeout).ConfigureAwait(false), timeout)) break;
            }

            // Cancels the pending delay so it does not outlive the wait.
            end.Cancel();
            _log("PA-W-SELF: ждали прогрева линии — "
                 + (line is null || !PresencePath.Warming(line.Capabilities)
                     ? line?.Capabilities.State.ToString() ?? "линии нет"
                     : "не дождались"));
        }
    }

    async Task<PaOpResult> RunOnceAsync(PaOpRequest r, CancellationToken ct)
    {
        IPaOpsLine? route;
        PaOpsRules.Decision decision;
        lock (_lock)
        {
            // A signed-out caller gets Failed with "not_signed_in" and nothing is drafted.
            if (!EnsureScopeLocked()) return new PaOpResult(PaOpPhase.Failed, null, "not_signed_in");
            var line = _line;
            // The line counts as a route only when PbxRoute accepts this request on its
            // capabilities.
            route = line is not null && PaOpsRules.PbxRoute(line.Capabilities, r) ? line : null;
            // Decide sees Live as true only with a route, a live view and a line advertising
            // pa-self-v1.
            var live = route is not null && _view.Live && route.Capabilities.Has("pa-self-v1");
            decision = PaOpsRules.Decide(_view with { Live = live }, r);
            // A new request gets a Sending draft under its key, written directly under the lock;
            // Raise below then notifies subscribers.
            if (decision is PaOpsRules.Decision.New)
                _view = _view with { Intents = With(_view.IntentMap, r.Key, Draft(r, route is not null ? PaOpPath.Pbx : PaOpPath.Cloud)) };
        }

        switch (decision)
        {
            case PaOpsRules.Decision.Noop:
                // A no-op is reported as already applied over the PBX, flagged as reused.
                return new PaOpResult(PaOpPhase.Applied, PaOpPath.Pbx, Reused: true);
            case PaOpsRules.Decision.Busy busy:
                return new PaOpResult(busy.Intent.Phase, busy.Intent.Path, OpId: NonEmpty(busy.Intent.Id), Reused: true);
            // A reused intent in Unknown phase is re-queried on the PBX when a route exists,
            // rather than returning its stale phase.
            case PaOpsRules.Decision.Reuse { Intent.Phase: PaOpPhase.Unknown } ru when route is not null:
                return await ReconcileOneAsync(route, ru.Intent).ConfigureAwait(false);
            case PaOpsRules.Decision.Reuse ru:
                return new PaOpResult(ru.Intent.Phase, ru.Intent.Path, OpId: NonEmpty(ru.Intent.Id), Reused: true);
        }

        Raise();
        if (route is not null)
        {
            // A null result means the line could not take the request, and control falls through
            // to the cloud.
            if (await ViaPbxAsync(route, r).ConfigureAwait(false) is { } done) return done;
        }

        if (r.Cloud is null)
        {
            // The draft has an empty Id and no RequestId, so Drop removes the entry under this key
            // only if its Id is still empty.
            Drop(Draft(r, PaOpPath.Cloud));
            return new PaOpResult(PaOpPhase.Failed, null, "needs_cloud");
        }

        return await ViaCloudAsync(r, ct).ConfigureAwait(false);
    }

    PaOpIntent Draft(PaOpRequest r, PaOpPath path) =>
        new(r.Key, r.Op, r.ArgsJson, r.Field, path, PaOpPhase.Sending, _now(), "", null, null, r.SafeStop, r.Live);

    /// <summary>
    /// Отправка по линии АТС. Для self.set нужен базис pa.self: без него — <c>null</c>
    /// (вызывающий уходит в облако); совпадение с базисом — уже применено.
    /// </summary>
    async Task<PaOpResult?> ViaPbxAsync(IPaOpsLine line, PaOpRequest r)
    {
        PaSelfState? self = null;
        // self.set sends base revisions, taken from the view's Fact or, when that is null, fetched
        // with self.get.
        if (r.Op == "self.set")
        {
            self = View.Fact;
            if (self is null)
            {
                switch (await SelfGetAsync(line).ConfigureAwait(false))
                {
                    // A parsable self.get answer becomes the base state.
                    case PaOutcome.Ok { Data: var d } when PaSelfState.Of(d) is { } s:
                        self = s;
                        break;
                    // A definite self.get failure ends the operation on the PBX path.
                    case PaOutcome.Failed f when !IsUnknown(f.Code):
                        Drop(Draft(r, PaOpPath.Pbx));
                        return Fail(PaOpPath.Pbx, f);
                    // Indeterminate or unparsable answers drop the draft and return null, sending
                    // the caller to the cloud.
                    default:
                        Drop(Draft(r, PaOpPath.Pbx));
                        return null;
                }
            }

            // When the base state already matches the request, nothing is sent and Applied is
            // reported as reused.
            if (self.Matches(r))
            {
                Drop(Draft(r, PaOpPath.Pbx));
                return new PaOpResult(PaOpPhase.Applied, PaOpPath.Pbx, Reused: true);
            }
        }

        var intent = Draft(r, PaOpPath.Pbx);
        // The intent is stored before sending; it is persisted only once the id callback below
        // gives it an Id.
        Put(intent);
        // The request carries the base Rev and AdminRev. The id callback records the line's
        // operation id as soon as it is assigned, so ReconcileAsync can find the operation even if
        // no outcome ever arrives.
        var o = await AwaitAsync(cb => line.Request(r.Op, r.Args, cb, self?.Rev, self?.AdminRev,
            id =>
            {
                intent = intent with { Id = id };
                Put(intent);
            })).ConfigureAwait(false);
        return await FinishPbxAsync(line, intent, o, self).ConfigureAwait(false);
    }

    async Task<PaOpResult?> FinishPbxAsync(IPaOpsLine line, PaOpIntent intent, PaOutcome o, PaSelfState? baseState)
    {
        switch (o)
        {
            case PaOutcome.Ok { Data: var d }:
                // The wire "state" string is mapped to a phase by PaOpsRules.PhaseOfState.
                var phase = PaOpsRules.PhaseOfState(PaWire.Str(d, "state"));
                // rev is kept only when it matches PaWire.Counter; otherwise the new self state
                // carries a null rev.
                var rev = PaWire.Str(d, "rev") is { } rv && PaWire.Counter.IsMatch(rv) ? rv : null;
                // Uses the "result" object when present, else the whole answer.
                var result = d["result"] as JsonObject ?? d;
                switch (phase)
                {
                    case PaOpPhase.Applied:
                        // The new self state is built from the view's current Self, or from the
                        // base state if Self is null, with the request and rev applied.
                        var cur = View.Self ?? baseState;
                        var self = intent.Op == "self.set" ? cur?.With(Req(intent), rev) : null;
                        Resolve(intent, PaOpPhase.Applied, self: self);
                        return new PaOpResult(PaOpPhase.Applied, PaOpPath.Pbx, Data: result, OpId: NonEmpty(intent.Id));
                    case PaOpPhase.Pending:
                        Resolve(intent, PaOpPhase.Pending);
                        // Polling runs in the background; the caller gets Pending right away.
                        _ = PollPbxAsync(intent);
                        return new PaOpResult(PaOpPhase.Pending, PaOpPath.Pbx, OpId: NonEmpty(intent.Id));
                    case PaOpPhase.Conflict:
                        return await ConflictAsync(line, intent, "policy_changed").ConfigureAwait(false);
                    case PaOpPhase.Unknown:
                        Resolve(intent, PaOpPhase.Unknown, "indeterminate");
                        return new PaOpResult(PaOpPhase.Unknown, PaOpPath.Pbx, "indeterminate", OpId: NonEmpty(intent.Id));
                    default:
                        // Other phases read err.code, and conflict codes are routed to
                        // ConflictAsync.
                        var err = d["err"] as JsonObject;
                        var code = PaWire.Str(err, "code");
                        if (PaOpsRules.IsConflict(code))
                            return await ConflictAsync(line, intent, code!).ConfigureAwait(false);
                        Resolve(intent, PaOpPhase.Failed, code);
                        // A missing code is reported to the caller as "unavailable", while the
                        // intent is stored with a null code.
                        return new PaOpResult(PaOpPhase.Failed, PaOpPath.Pbx, code ?? "unavailable",
                            Detail: PaWire.Str(err?["details"] as JsonObject, "reason"),
                            OpId: NonEmpty(intent.Id));
                }
            // Indeterminate failures keep the intent as Unknown, so Persist keeps it and
            // reconciliation can query it later.
            case PaOutcome.Failed f when IsUnknown(f.Code):
                Resolve(intent, PaOpPhase.Unknown, f.Code);
                return new PaOpResult(PaOpPhase.Unknown, PaOpPath.Pbx, f.Code, OpId: NonEmpty(intent.Id));
            case PaOutcome.Failed f when PaOpsRules.IsConflict(f.Code):
                return await ConflictAsync(line, intent, f.Code).ConfigureAwait(false);
            case PaOutcome.Failed f:
                Resolve(intent, PaOpPhase.Failed, f.Code);
                return Fail(PaOpPath.Pbx, f) with { OpId = NonEmpty(intent.Id) };
            case PaOutcome.Unknown u:
                Resolve(intent, PaOpPhase.Unknown, "indeterminate");
                return new PaOpResult(PaOpPhase.Unknown, PaOpPath.Pbx, "indeterminate", Detail: u.Reason, OpId: NonEmpty(intent.Id));
            default:
                // Запрос не ушёл: черновик снимается, вызывающий идёт в облако.
                Mutate(v => v.IntentMap.TryGetValue(intent.Key, out var kept) && kept.Id == intent.Id
                    ? v with { Intents = Without(v.IntentMap, intent.Key) }
                    : v);
                return null;
        }
    }

    static bool IsUnknown(string? code) => code == "indeterminate";

    static PaOpResult Fail(PaOpPath path, PaOutcome.Failed f) =>
        new(PaOpPhase.Failed, path, f.Code, PaWire.Str(f.Details, "reason"), RetryAfterMs: f.RetryAfterMs);

    async Task<PaOpResult> ConflictAsync(IPaOpsLine line, PaOpIntent intent, string code)
    {
        // При конфликте self.set перечитываем факт: если он уже совпадает с желаемым — операция применена.
        PaSelfState? fresh = null;
        if (intent.Op == "self.set" && await SelfGetAsync(line).ConfigureAwait(false) is PaOutcome.Ok { Data: var d })
            fresh = PaSelfState.Of(d);
        // The re-read fact already matches the request, so the conflict is reported as Applied.
        if (fresh is not null && fresh.Matches(Req(intent)))
        {
            Resolve(intent, PaOpPhase.Applied, self: fresh);
            return new PaOpResult(PaOpPhase.Applied, intent.Path, OpId: NonEmpty(intent.Id));
        }

        // Otherwise the conflict is recorded; a fresh state, if read, is still merged into the
        // view through Newer.
        Resolve(intent, PaOpPhase.Conflict, code, self: fresh);
        return new PaOpResult(PaOpPhase.Conflict, intent.Path, code, OpId: NonEmpty(intent.Id));
    }

    /// <summary>pa.self.get: обновляет факт и делает срез живым.</summary>
    async Task<PaOutcome> SelfGetAsync(IPaOpsLine line)
    {
        var o = await AwaitAsync(cb => line.Request("self.get", null, cb)).ConfigureAwait(false);
        // Only a parsable state is merged, through Newer so an older answer cannot replace a newer
        // self, and it marks the view live; the raw outcome is returned for the caller to
        // interpret.
        if (o is PaOutcome.Ok { Data: var d } && PaSelfState.Of(d) is { } s)
            Mutate(v => v with { Self = PaSelfState.Newer(v.Self, s), Live = true });
        return o;
    }

    async Task<PaOpResult> ViaCloudAsync(PaOpRequest r, CancellationToken ct)
    {
        // Base revisions are sent only when the cloud request asks for them.
        var baseState = r.Cloud!.SendsRevs ? View.Fact : null;
        // A new request id; PollCloudAsync resends these same arguments, so every poll carries the
        // same request id.
        var pa = new PhonePaArgs(PhoneApi.NewRequestId(), baseState?.Rev, baseState?.AdminRev);
        // RequestId tags the intent so Drop, Resolve and the poll loop can tell it apart from a
        // newer intent under the same key.
        var intent = Draft(r, PaOpPath.Cloud) with { RequestId = pa.RequestId };
        Put(intent);
        PhonePaAnswer a;
        // API errors go to CloudFailed; other errors drop the intent and return "error", and
        // cancellation reaches the caller.
        try { a = await cloud.SendAsync(r.Cloud, pa, ct).ConfigureAwait(false); }
        catch (PhoneApiException ex) { return CloudFailed(intent, ex); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Drop(intent);
            return new PaOpResult(PaOpPhase.Failed, PaOpPath.Cloud, "error", Error: ex);
        }

        // The operation Id comes from the answer, or stays empty when the answer has none.
        var res = FinishCloud(r, intent with { Id = a.Pa?.OpId ?? "" }, a, pa, poll: true);
        // After a PA answer for self.set, the line may be asked to refresh its hello.
        if (a.Pa is not null && r.Op == "self.set") RefreshStaleLine();
        return res;
    }

    void RefreshStaleLine()
    {
        IPaOpsLine? line;
        lock (_lock) line = _line;
        // Returns unless PresencePath.ShouldRefreshHello accepts the line's capabilities.
        if (line is null || !PresencePath.ShouldRefreshHello(line.Capabilities, true)) return;
        _log("PA-W-SELF: облако отдало команду АТС-писателю, а линия без pa-self-v1 — переспрашиваем hello");
        line.RefreshHello();
    }

    PaOpResult CloudFailed(PaOpIntent intent, PhoneApiException e)
    {
        // reason is read only when the error body is a JSON object with a string "reason"
        // property.
        var reason = e.Body is { ValueKind: JsonValueKind.Object } b
                     && b.TryGetProperty("reason", out var rn) && rn.ValueKind == JsonValueKind.String
            ? rn.GetString() : null;
        switch (e.Code)
        {
            case "spend_limit":
                Resolve(intent, PaOpPhase.Failed, e.Code);
                return new PaOpResult(PaOpPhase.Failed, PaOpPath.Cloud, e.Code, Detail: reason, Error: e);
            case "policy_changed":
                Resolve(intent, PaOpPhase.Conflict, e.Code);
                return new PaOpResult(PaOpPhase.Conflict, PaOpPath.Cloud, e.Code, Error: e);
            // id_conflict keeps the intent as Unknown.
            case "id_conflict":
                Resolve(intent, PaOpPhase.Unknown, e.Code);
                return new PaOpResult(PaOpPhase.Unknown, PaOpPath.Cloud, e.Code, Error: e);
            // Other errors drop the intent. Their code is "offline", else the server code, else
            // "http_" plus the status, so an empty code with status 503 gives "http_503".
            default:
                Drop(intent);
                return new PaOpResult(PaOpPhase.Failed, PaOpPath.Cloud,
                    e.Offline ? "offline" : e.Code.Length > 0 ? e.Code : "http_" + e.Status,
                    Detail: reason, Offline: e.Offline, Error: e);
        }
    }

    PaOpResult FinishCloud(PaOpRequest r, PaOpIntent intent, PhonePaAnswer a, PhonePaArgs pa, bool poll)
    {
        // An answer without a PA payload drops the intent and reports Applied along with the raw
        // answer.
        if (a.Pa is not { } p)
        {
            Drop(intent);
            return new PaOpResult(PaOpPhase.Applied, PaOpPath.Cloud, Cloud: a);
        }

        var phase = PaOpsRules.PhaseOfState(p.State);
        // The reported OpId comes from the first listed operation, or is null when none is listed.
        var op = p.Operations.FirstOrDefault();
        var code = p.Code;
        // A failure carrying a conflict code is reclassified as Conflict.
        if (phase == PaOpPhase.Failed && PaOpsRules.IsConflict(code)) phase = PaOpPhase.Conflict;
        // Applied and Pending carry no code; other phases carry the answer's code, falling back to
        // its state string.
        Resolve(intent, phase, phase is PaOpPhase.Applied or PaOpPhase.Pending ? null : code ?? p.State);
        // Only the first answer for a self.set starts polling; PollCloudAsync passes poll false,
        // so polls never start nested polls.
        if (poll && phase == PaOpPhase.Pending && r.Op == "self.set") _ = PollCloudAsync(r, intent, pa);
        return new PaOpResult(phase, PaOpPath.Cloud, phase is PaOpPhase.Applied or PaOpPhase.Pending ? null : code ?? p.State,
            Cloud: a, OpId: op?.Id);
    }

    /// <summary>Сверка всех открытых намерений с АТС на подключённой линии.</summary>
    public async Task ReconcileAsync()
    {
        IPaOpsLine? line;
        List<PaOpIntent> open;
        lock (_lock)
        {
            if (!EnsureScopeLocked()) return;
            line = _line;
            // Same filter as Persist: intents with an Id that are open or Unknown.
            open = _view.IntentMap.Values.Where(i => i.Id.Length > 0 && (i.Open || i.Phase == PaOpPhase.Unknown)).ToList();
        }

        // Reconciliation needs a line in state Pa and connected; otherwise open intents wait for
        // the next capability change.
        if (line is not { Capabilities: { State: PaCapabilities.Kind.Pa, Connected: true } })
            return;

        // Intents are checked one at a time, in the order the map yields them.
        foreach (var i in open) await ReconcileOneAsync(line, i).ConfigureAwait(false);
    }

    /// <summary>Запрос состояния одной операции по её идентификатору на АТС.</summary>
    async Task<PaOpResult> ReconcileOneAsync(IPaOpsLine line, PaOpIntent i)
    {
        // Asks the PBX for the operation by its Id.
        var o = await AwaitAsync(cb => line.OpGet(i.Id, cb)).ConfigureAwait(false);
        switch (o)
        {
            case PaOutcome.Failed { Code: "not_found" }:
                return await NotFoundAsync(line, i).ConfigureAwait(false);
            case PaOutcome.Failed { Code: "policy_changed" }:
                return await ConflictAsync(line, i, "policy_changed").ConfigureAwait(false);
            // Any other failure keeps the intent as Unknown with that code, so a later
            // reconciliation retries.
            case PaOutcome.Failed f:
                Resolve(i, PaOpPhase.Unknown, f.Code);
                return new PaOpResult(PaOpPhase.Unknown, i.Path, f.Code, OpId: i.Id);
            // Only answers with a non-empty state are interpreted; anything else falls to the
            // default branch and returns the stored phase.
            case PaOutcome.Ok { Data: var d } when PaWire.Str(d, "state") is { Length: > 0 } os:
                var phase = PaOpsRules.PhaseOfState(os);
                if (phase == PaOpPhase.Failed)
                {
                    var err = d["err"] as JsonObject;
                    var code = PaWire.Str(err, "code");
                    if (PaOpsRules.IsConflict(code))
                        return await ConflictAsync(line, i, code!).ConfigureAwait(false);
                    Resolve(i, PaOpPhase.Failed, code);
                    return new PaOpResult(PaOpPhase.Failed, i.Path, code ?? "unavailable",
                        Detail: PaWire.Str(err?["details"] as JsonObject, "reason"), OpId: i.Id);
                }

                if (phase == PaOpPhase.Conflict)
                    return await ConflictAsync(line, i, "policy_changed").ConfigureAwait(false);

                var rev = PaWire.Str(d, "rev");
                // An applied self.set derives the new self from the view's current Self; if Self
                // is null, no self state is merged.
                var self = phase == PaOpPhase.Applied && i.Op == "self.set" ? View.Self?.With(Req(i), rev) : null;
                Resolve(i, phase, phase == PaOpPhase.Unknown ? "indeterminate" : null, self);
                return new PaOpResult(phase, i.Path, phase == PaOpPhase.Unknown ? "indeterminate" : null,
                    Data: d["result"] as JsonObject, OpId: i.Id);
            default:
                return new PaOpResult(i.Phase, i.Path, i.Code, OpId: i.Id, Reused: true);
        }
    }

    /// <summary>
    /// АТС не знает операцию: если перевыпуск ещё допустим — намерение снимается и операция
    /// отправляется заново, иначе исход фиксируется.
    /// </summary>
    async Task<PaOpResult> NotFoundAsync(IPaOpsLine line, PaOpIntent i)
    {
        // PaOpsRules.MayReissue decides from the intent and the current time whether a resend is
        // still allowed.
        if (!PaOpsRules.MayReissue(i, _now()))
        {
            // Live intents end as Failed with "deadline_expired"; others stay Unknown with
            // "expired_id".
            var code = i.Live ? "deadline_expired" : "expired_id";
            Resolve(i, i.Live ? PaOpPhase.Failed : PaOpPhase.Unknown, code);
            return new PaOpResult(i.Live ? PaOpPhase.Failed : PaOpPhase.Unknown, i.Path, code, OpId: i.Id);
        }

        var r = Req(i);
        // The old intent is dropped first so the reissued draft can take its key.
        Drop(i);
        // Without a PBX route, nothing is reissued and the result is Unknown with "expired_id".
        if (!PaOpsRules.PbxRoute(line.Capabilities, r))
            return new PaOpResult(PaOpPhase.Unknown, i.Path, "expired_id", OpId: i.Id);

        // There is no cloud fallback here: a null from ViaPbxAsync becomes Unknown with
        // "expired_id".
        return await ViaPbxAsync(line, r).ConfigureAwait(false)
               ?? new PaOpResult(PaOpPhase.Unknown, PaOpPath.Pbx, "expired_id", OpId: i.Id);
    }

    /// <summary>Опрос отложенной операции на АТС каждые <see cref="PollMs"/> мс, не более <see cref="Polls"/> раз.</summary>
    async Task PollPbxAsync(PaOpIntent intent)
    {
        // The token is captured once, so only a Clear after this point cancels the loop.
        var ct = _life.Token;
        try
        {
            for (var n = 0; n < Polls; n++)
            {
                await _delay(TimeSpan.FromMilliseconds(PollMs), ct).ConfigureAwait(false);
                IPaOpsLine? line;
                lock (_lock) line = _line;
                // Stops without resolving when the line or its route is gone, leaving the intent
                // for later reconciliation.
                if (line is null || !PaOpsRules.PbxRoute(line.Capabilities, Req(intent))) return;
                var cur = View.IntentMap.GetValueOrDefault(intent.Key);
                // Stops when the intent closed or was replaced by one with a different Id.
                if (cur is not { Open: true } || cur.Id != intent.Id) return;

                // Keeps polling only while the PBX still reports Pending.
                if ((await ReconcileOneAsync(line, cur).ConfigureAwait(false)).Phase != PaOpPhase.Pending) return;
            }

            // After Polls Pending answers, the intent is marked Unknown with "no_response".
            Resolve(intent, PaOpPhase.Unknown, "no_response");
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log("pa-ops: опрос АТС: " + ex.GetType().Name);
        }
    }

    /// <summary>Опрос отложенной облачной операции по расписанию <see cref="PresencePath.CloudPollMs"/>.</summary>
    async Task PollCloudAsync(PaOpRequest r, PaOpIntent intent, PhonePaArgs pa)
    {
        var ct = _life.Token;
        try
        {
            // Waits follow the PresencePath.CloudPollMs schedule, one resend per entry.
            foreach (var ms in PresencePath.CloudPollMs)
            {
                await _delay(TimeSpan.FromMilliseconds(ms), ct).ConfigureAwait(false);
                var cur = View.IntentMap.GetValueOrDefault(intent.Key);
                // Stops if the intent closed or now belongs to another request id.
                if (cur is not { Open: true } || cur.RequestId != intent.RequestId) return;

                PhonePaAnswer a;
                // Resending the same arguments asks the cloud for the operation's current state.
                try { a = await cloud.SendAsync(r.Cloud!, pa, ct).ConfigureAwait(false); }
                catch (PhoneApiException ex) when (ex.Offline) { continue; }
                catch (PhoneApiException ex) { CloudFailed(cur, ex); return; }

                // The stored intent takes the answer's OpId when one is given, and polling
                // continues only while the result is Pending.
                if (FinishCloud(r, cur with { Id = a.Pa?.OpId ?? cur.Id }, a, pa, poll: false).Phase != PaOpPhase.Pending) return;
            }

            // After the schedule runs out, the intent is marked Unknown with "no_response".
            Resolve(intent, PaOpPhase.Unknown, "no_response");
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log("pa-ops: опрос облака: " + ex.GetType().Name);
        }
    }

    public void Clear()
    {
        string? key;
        lock (_lock)
        {
            key = _scope;
            _scope = null;
            // Self and intents are cleared while Live keeps its value; the next EnsureScopeLocked
            // reloads a journal for whatever scope() then returns.
            _view = _view with { Self = null, Intents = null };
            _life.Cancel();
            _life = new CancellationTokenSource();
        }

        // Saving null under the old key erases that account's persisted journal, outside the lock.
        if (key is not null) store.Save(StoreKey(key), null);
        Raise();
    }

    static string StoreKey(string scopeKey) => "paops:" + scopeKey;

    /// <summary>При смене учётной записи загружает её журнал намерений.</summary>
    bool EnsureScopeLocked()
    {
        // Must run under _lock; it returns true only when an account is signed in.
        var key = scope();
        if (key == _scope) return key is not null;
        _scope = key;
        // A null key gives an empty journal, and the decoded list is grouped by key with the last
        // entry winning for duplicates.
        var list = key is not null ? PaOpsRules.Decode(store.Load(StoreKey(key))) : [];
        // A scope change resets Self to null and Live to false.
        _view = new PaOpsView(null, false,
            list.GroupBy(i => i.Key).ToDictionary(g => g.Key, g => g.Last(), StringComparer.Ordinal));
        return key is not null;
    }

    void Put(PaOpIntent i) => Mutate(v => v with { Intents = With(v.IntentMap, i.Key, i) });

    /// <summary>
    /// Removes the entry only if it has the same Id and, when the argument carries one, the same
    /// RequestId.
    /// </summary>
    void Drop(PaOpIntent i) => Mutate(v =>
        v.IntentMap.TryGetValue(i.Key, out var cur) && cur.Id == i.Id
        && (i.RequestId is null || cur.RequestId == i.RequestId)
            ? v with { Intents = Without(v.IntentMap, i.Key) }
            : v);

    void Resolve(PaOpIntent i, PaOpPhase phase, string? code = null, PaSelfState? self = null) =>
        Mutate(v =>
        {
            // Чужое намерение под тем же ключом не перезаписывается.
            var cur = v.IntentMap.GetValueOrDefault(i.Key);
            // Skips the write when the stored entry has a different non-empty Id and no matching
            // RequestId. Otherwise it updates the stored entry, or i if none is stored, keeping
            // the stored Id when i has none: a stored draft with Id "" resolved with Id "op7"
            // becomes "op7".
            var intents = cur is not null && cur.Id != i.Id && cur.Id is { Length: > 0 }
                          && (i.RequestId is null || cur.RequestId != i.RequestId)
                ? v.IntentMap
                : With(v.IntentMap, i.Key, (cur ?? i) with { Id = i.Id.Length > 0 ? i.Id : cur?.Id ?? "", Phase = phase, Code = code });
            // The self state is merged through Newer so it never regresses.
            return v with { Intents = intents, Self = PaSelfState.Newer(v.Self, self) };
        });

    /// <summary>
    /// Единственный вход мутации среза: под замком, с сохранением журнала при смене намерений
    /// и уведомлением подписчиков.
    /// </summary>
    void Mutate(Func<PaOpsView, PaOpsView> f)
    {
        string? key;
        PaOpsView cur, next;
        lock (_lock)
        {
            // While signed out, mutations are discarded without notification.
            if (!EnsureScopeLocked()) return;
            cur = _view;
            next = f(cur);
            // An unchanged view skips persisting and notifying.
            if (ReferenceEquals(next, cur) || next == cur) return;
            _view = next;
            key = _scope;
        }

        // Only changes to the intents are persisted; Live-only or Self-only changes just notify.
        if (key is not null && !ReferenceEquals(cur.Intents, next.Intents)) Persist(key, next);
        Raise();
    }

    void Persist(string key, PaOpsView v)
    {
        // Drafts without an Id and closed, non-Unknown intents are not stored.
        var open = v.IntentMap.Values.Where(i => i.Id.Length > 0 && (i.Open || i.Phase == PaOpPhase.Unknown)).ToList();
        try
        {
            // An empty journal is saved as null.
            store.Save(StoreKey(key), open.Count == 0 ? null : PaOpsRules.Encode(open));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log("pa-ops: намерения не сохранены: " + ex.GetType().Name);
        }
    }

    void Raise()
    {
        PaOpsView v;
        // Reads the latest view, which may already include later mutations than the one that
        // triggered this call.
        lock (_lock) v = _view;
        try { Changed?.Invoke(v); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { _log("pa-ops: подписчик: " + ex.GetType().Name); }
    }

    /// <summary>
    /// Rebuilds a request from an intent with only op, key, args and field.
    /// </summary>
    static PaOpRequest Req(PaOpIntent i) => new(i.Op, i.Key, i.ArgsNode, Field: i.Field);

    /// <summary>
    /// Copies the map with the key set, so earlier view snapshots are never modified.
    /// </summary>
    static IReadOnlyDictionary<string, PaOpIntent> With(IReadOnlyDictionary<string, PaOpIntent> m, string k, PaOpIntent i) =>
        new Dictionary<string, PaOpIntent>(m, StringComparer.Ordinal) { [k] = i };

    static IReadOnlyDictionary<string, PaOpIntent> Without(IReadOnlyDictionary<string, PaOpIntent> m, string k)
    {
        var d = new Dictionary<string, PaOpIntent>(m, StringComparer.Ordinal);
        d.Remove(k);
        return d;
    }

    /// <summary>
    /// Turns the empty Ids used for drafts into null in results.
    /// </summary>
    static string? NonEmpty(string? s) => string.IsNullOrEmpty(s) ? null : s;

    static Task<PaOutcome> AwaitAsync(Action<Action<PaOutcome>> start)
    {
        // Continuations run asynchronously so awaiting code does not run inline on the line's
        // callback thread, and TrySetResult ignores any callback after the first.
        var tcs = new TaskCompletionSource<PaOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);
        start(o => tcs.TrySetResult(o));
        return tcs.Task;
    }

    /// <summary>Подписка на self.changed текущей линии.</summary>
    sealed class SelfListener(PaOpsEngine e, IPaOpsLine line) : IPaTopicListener
    {
        public void OnFrame(string topic, string epoch, string seq, string rev, JsonObject data, bool snapshot)
        {
            // Frames from a line that has since been replaced are ignored.
            if (topic != "self.changed" || !ReferenceEquals(e._line, line)) return;
            var s = PaSelfState.Of(data);
            if (s is not null) e.OnSelfChanged(s);
        }

        public void OnWatch(string status)
        {
            // A "legacy" or "lost" watch status on the current line clears Live.
            if (status is "legacy" or "lost" && ReferenceEquals(e._line, line))
                e.Mutate(v => v with { Live = false });
        }
    }
}
