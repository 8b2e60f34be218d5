/*
 * Turns call pushes into wake decisions: whether to register, how long to wait for the INVITE,
 * whether to answer a ringing call at once, and whether the call counts as missed. OnPush opens
 * one wake trace per call id, stores an "answer" intent, and asks PushCallBook for a decision;
 * non-incoming pushes go through OnCancel. When the INVITE arrives, OnInvite consumes that intent
 * and starts tracking the call, and Observe then reports answered and ended calls back to the
 * book. The _answer and _seen maps are shared under _lock. Static helpers build a CallPush from
 * raw JSON, toast XML or launch arguments.
 */
using VelreVan.Calls;

namespace VelreVan.Push;

/// <summary>
/// Пробуждение телефона по push входящего вызова: решает, нужна ли регистрация,
/// сколько ждать INVITE, отвечать ли сразу из уведомления и когда вызов пропущен.
/// </summary>
public sealed class PhoneWakeFlow
{
    /// <summary>
    /// Age limit for an answer intent at INVITE time, e.g. stored at 1 000 and INVITE at 31 500
    /// gives 30 500 &gt; 30 000, so the call is shown rather than answered.
    /// </summary>
    public const long AnswerIntentMs = 30_000;

    private readonly Func<long> _now;
    private readonly Action<string> _log;

    /// <summary>
    /// Call id to the wall-clock millisecond when a push asked to answer; entries leave through
    /// TakeAnswer or Forget.
    /// </summary>
    private readonly Dictionary<string, long> _answer = new(StringComparer.Ordinal);
    /// <summary>
    /// Call ids whose INVITE was accepted; the value turns true once talking is seen, so
    /// Book.OnAnswered fires at most once per call.
    /// </summary>
    private readonly Dictionary<string, bool> _seen = new(StringComparer.Ordinal);
    private readonly Lock _lock = new();
    private readonly Func<long> _mono;
    public PhoneWakeFlow(PushCallBook book, Func<long>? now = null, Action<string>? log = null,
        WakeTraces? traces = null, Func<long>? mono = null)
    {
        Book = book;
        _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _log = log ?? (_ => { });
        Traces = traces ?? new WakeTraces();
        // Monotonic milliseconds since system start, kept in the trace next to the wall-clock
        // time.
        _mono = mono ?? (() => Environment.TickCount64);
    }

    public PushCallBook Book { get; }

    /// <summary>
    /// Телефонные замеры пробуждения — по одному на `call_id`, завершаются
    /// <see cref="EndAttempt"/>.
    /// </summary>
    public WakeTraces Traces { get; }

    public WakePushOutcome OnPush(CallPush push, bool answer, IReadOnlyList<PhoneCallView> calls,
        bool cold = false)
    {
        // A cancel or any other non-incoming push ends a pending call instead of waking.
        if (push.Type != CallPushType.Incoming)
        {
            OnCancel(push.CallId);
            return WakePushOutcome.Nothing;
        }

        var now = _now();
        // Only the first push for a call id creates a trace, so repeated pushes keep the original
        // start times.
        if (Traces.Get(push.CallId) is null)
            Traces.Put(new WakeTrace(push.CallId, push.ConnectionId, now, _mono(),
                push.SentAtMs, push.Attempt, cold));

        PushCallBook.PushDecision decision;
        lock (_lock)
        {
            // The intent is stored before the book decides, so a Show decision can still be
            // auto-answered when the INVITE arrives.
            if (answer)
                _answer[push.CallId] = now;
        }
        decision = Book.OnIncoming(push);
        _log($"push входящего: {decision}");

        switch (decision)
        {
            case PushCallBook.PushDecision.Show:
                // The wait comes from InviteWaitFor, given the push, the current time and the
                // book's default wait.
                return new WakePushOutcome(Register: true,
                    WaitMs: PushCallBook.InviteWaitFor(push, now, Book.InviteWaitMs),
                    AnswerNow: null, Missed: false);

            // Too late to take the call: nothing is registered, the intent is dropped and the
            // caller reports it missed.
            case PushCallBook.PushDecision.Ignore { Reason: "past_deadline" }:
                Forget(push.CallId);
                return new WakePushOutcome(Register: false, WaitMs: null, AnswerNow: null,
                    Missed: true);

            // The call already rings locally and the user chose answer, so the matching ringing
            // call is answered directly without registering.
            case PushCallBook.PushDecision.Ignore { Reason: "already_ringing" } when answer:
                var call = calls.FirstOrDefault(c => c.PbxCallId == push.CallId && c.IsRinging);
                Forget(push.CallId);
                return call is not null
                    ? new WakePushOutcome(Register: false, WaitMs: null, AnswerNow: call.Id,
                        Missed: false)
                    : WakePushOutcome.Nothing;
            default:
                return WakePushOutcome.Nothing;
        }
    }

    /// <summary>
    /// Финал попытки для телефонного замера (<c>invite_missing</c> — это <see cref="TimeoutOutcome"/>).
    /// Возвращает запись, изъятую из стола, или null, если исход уже задан.
    /// </summary>
    public WakeTrace? EndAttempt(string callId, string outcome)
    {
        var trace = Traces.Get(callId);
        // Only the first outcome counts; a later call for the same id returns null.
        if (trace is null || trace.Outcome is not null)
            return null;
        trace.Outcome = outcome;
        return Traces.Take(callId);
    }

    /// <summary>
    /// Исход тихого отбоя: регистрация была ⇒ <c>invite_missing</c>, иначе ⇒ <c>missed</c>.
    /// </summary>
    public string TimeoutOutcome(string callId)
        => Traces.Get(callId)?.RegisterOkAt is not null ? "invite_missing" : "missed";

    public bool OnCancel(string callId)
    {
        var decision = Book.OnCancel(callId);
        _log($"отмена вызова: {decision}");
        // Only EndPending ends anything; then the stored answer intent is dropped and true is
        // returned.
        if (decision is not PushCallBook.CancelDecision.EndPending)
            return false;
        Forget(callId);
        return true;
    }

    public bool OnInviteTimeout(string callId)
    {
        // True only when the book accepts the timeout, after which the caller treats the call as
        // missed.
        if (!Book.OnInviteTimeout(callId))
            return false;
        _log("INVITE после push не пришёл — пропущенный");
        return true;
    }

    public WakeInviteAction OnInvite(PhoneCallView call)
    {
        var decision = Book.OnInvite(call.PbxCallId);
        // A duplicate INVITE is rejected as busy, and a rejected one as declined (on every device
        // when the decline was for all).
        if (decision is PushCallBook.InviteDecision.Duplicate)
            return WakeInviteAction.RejectBusy;
        if (decision is PushCallBook.InviteDecision.Reject reject)
            return reject.All ? WakeInviteAction.RejectDeclineAll : WakeInviteAction.RejectDecline;

        // A call without a PBX id is never tracked and can't be auto-answered.
        if (call.PbxCallId is { } id)
            lock (_lock)
                _seen[id] = false;
        // TakeAnswer removes the intent even when it is too old, so it is used at most once.
        if (call.PbxCallId is { } answered && TakeAnswer(answered))
        {
            _log("INVITE по push — ответ из уведомления");
            return WakeInviteAction.Answer;
        }
        return WakeInviteAction.Show;
    }

    public void Observe(IReadOnlyList<PhoneCallView> calls)
    {
        List<string> removed;
        lock (_lock)
        {
            foreach (var call in calls)
            {
                var id = call.PbxCallId;
                if (id is null || !_seen.ContainsKey(id))
                    continue;
                // Only tracked calls that have just started talking are reported.
                if (call.IsTalking && !_seen[id])
                {
                    _seen[id] = true;
                    Book.OnAnswered(id);
                }
            }

            // Any tracked id missing from the active calls counts as ended.
            var live = calls.Where(c => c.PbxCallId is not null && c.IsActive)
                .Select(c => c.PbxCallId!).ToHashSet(StringComparer.Ordinal);
            removed = [.. _seen.Keys.Where(k => !live.Contains(k))];
            foreach (var id in removed)
                _seen.Remove(id);
        }

        // Ended calls are reported after the lock is released.
        foreach (var id in removed)
            Book.OnEnded(id);
    }

    private bool TakeAnswer(string callId)
    {
        lock (_lock)
        {
            if (!_answer.Remove(callId, out var at))
                return false;
            return _now() - at <= AnswerIntentMs;
        }
    }

    private void Forget(string callId)
    {
        lock (_lock) _answer.Remove(callId);
    }

    /// <summary>Разбор «сырого» push-канала (JSON).</summary>
    public static CallPush? FromRaw(string? json)
    {
        var data = PushData.FromJson(json);
        // Null unless the JSON parses and is a call push.
        return data is not null && CallPush.IsCallPush(data) ? CallPush.Parse(data) : null;
    }

    /// <summary>Разбор XML уведомления: push берётся из его атрибута <c>launch</c>.</summary>
    public static CallPush? FromToastXml(string? xml)
    {
        // Empty input and malformed XML both yield null.
        if (string.IsNullOrWhiteSpace(xml))
            return null;
        try
        {
            var launch = System.Xml.Linq.XDocument.Parse(xml).Root?.Attribute("launch")?.Value;
            return PhoneWakeActivation.Parse(launch)?.Push;
        }
        catch (System.Xml.XmlException)
        {
            return null;
        }
    }
}

public sealed record PhoneWakeActivation(CallPush Push, bool Answer)
{
    public const string Prefix = "garvora-phone:";
    public const string Host = "notify";

    public static PhoneWakeActivation? Parse(string? arg)
    {
        var data = PushData.FromLaunch(arg);
        // Only an incoming call push makes an activation; Answer is true when the "action" field
        // equals "answer".
        if (data is null ||
            !CallPush.IsCallPush(data) ||
            CallPush.Parse(data) is not { Type: CallPushType.Incoming } push)
            return null;

        return new PhoneWakeActivation(push, data.GetValueOrDefault("action") == "answer");
    }

    public static PhoneWakeActivation? FromArgs(IEnumerable<string> args)
        => args.Select(Parse).FirstOrDefault(a => a is not null);
}

/// <summary>Исход push: нужна ли регистрация, сколько ждать INVITE, какой вызов ответить сразу и пропущен ли он.</summary>
public sealed record WakePushOutcome(bool Register, long? WaitMs, string? AnswerNow, bool Missed)
{
    /// <summary>
    /// No registration, no wait, no call to answer, not missed.
    /// </summary>
    public static WakePushOutcome Nothing { get; } = new(false, null, null, false);
}
