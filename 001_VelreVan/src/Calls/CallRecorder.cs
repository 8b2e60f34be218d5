using System.Text.Json;
using VelreVan.Api;

namespace VelreVan.Calls;

public sealed record CallRecordState(
    RecordSession Session,
    PhoneRecordPolicy? Policy = null
) {
    /// <summary>
    /// The last session argument, 15, is the poll interval used once a call has been seen.
    /// </summary>
    public static readonly CallRecordState Empty = new(new RecordSession(RecordPhase.Idle, null, null, null, null, null, null, 15), null);
    public bool CanStart => Policy != null && Session.Phase == RecordPhase.Idle;
}

public sealed partial class CallRecorder {
    public const long UnseenWaitMs = 3000L;
    private readonly IRecordBackend   _backend;
    private readonly Func<long>       _now;
    private sealed record Entry(CallRecordState Ui, PhoneRecordCall? Server = null, long LastPollMs = long.MinValue, bool InFlight = false);
    private readonly Dictionary<string, Entry> _calls = new(StringComparer.Ordinal);
    public CallRecorder(IRecordBackend backend, Func<long>? nowMs = null) {
        _backend = backend;
        _now     = nowMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    public event Action?                      Changed;
    public event Action<string, RecordEvent>? Event;
    public CallRecordState State(string callId) => _calls.TryGetValue(callId, out var e) ? e.Ui : CallRecordState.Empty;
    // CallId the server/native layer can identify the file by — from our own Start response, or the call record once observed
    public string? ServerCallId(string callId) {
        if (!_calls.TryGetValue(callId, out var e)) {
            return null;
        }
        return e.Ui.Session.CallId ?? e.Server?.CallId;
    }

    public async Task TickAsync(
        string callId,
        string? remoteNumber,
        bool   talking,
        int    localTalking
    ) {
        // Forget calls that already ended
        foreach (var k in _calls.Keys.Where(k => k != callId).ToList()) {
            _calls.Remove(k);
        }
        if (!talking) {
            return;
        }
        // An unknown call starts as an Empty entry with no server record.
        var e = _calls.TryGetValue(callId, out var existing) ? existing : new Entry(CallRecordState.Empty);
        // The window opening zeroes `talking`, so the loop only runs once it closes: for a call we've never seen, don't wait a whole interval to learn nothing is being recorded
        var interval = e.Server == null && e.Ui.Session.Phase == RecordPhase.Idle ? UnseenWaitMs : e.Ui.Session.PollIntervalMs;
        var now      = _now();
        // A reading in flight always blocks a second poll; otherwise the poll waits for the
        // interval. With interval 3000 and a last poll at 10000, a tick at 12500 returns and a
        // tick at 13000 polls.
        if (e.InFlight || (e.LastPollMs != long.MinValue && now - e.LastPollMs < interval)) {
            return;
        }
        // LastPollMs and InFlight are stored before the await, so a tick arriving while PollAsync
        // runs finds InFlight set and returns instead of starting a second request.
        _calls[callId] = e with {
            LastPollMs = now,
            InFlight   = true
        };
        await PollAsync(callId, remoteNumber, localTalking);
    }

    public async Task StartAsync(string callId) {
        // Start needs an observed server call and a policy, and is only allowed from Idle.
        if (!_calls.TryGetValue(callId, out var e) || e.Server is not { } c || !e.Ui.CanStart) {
            return;
        }
        var sent = e.Ui.Session.StartSent(c, null, _now());
        // The optimistic phase and a fresh LastPollMs are stored before the command goes out, so
        // the next poll waits a full interval instead of overwriting the optimistic phase at once.
        Put(callId, x => x with { Ui = x.Ui with { Session = sent }, LastPollMs = _now() });
        // Start/Stop replies carry no record policy (only talking_updated push events do), so once the command is out the optimistic
        // phase stays put until the next reading
        try {
            var cmd = await _backend.SetAsync(c.CallId, true, CancellationToken.None);
            Put(callId, x => x with { Ui = x.Ui with { Session = x.Ui.Session with { CommandId = cmd.CommandId } } });
        } catch (Exception ex) when (ex is not OperationCanceledException) {
            // Same wire reasons the talking-command path reports — a server outage vs a bad phone-number mapping have nothing to do with each other
            var reason = ex is PhoneApiException { Body: JsonElement b } && b.ValueKind == JsonValueKind.Object && b.TryGetProperty("reason", out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            var step   = sent.StartRejected(ex is PhoneApiException { Code.Length: > 0 } a ? a.Code : "network", string.IsNullOrEmpty(reason) ? null : reason);
            // Put applies its change to whatever entry is current, so a rollback keeps other
            // fields that changed while the command was in flight.
            Put(callId, y => y with { Ui = y.Ui with { Session = step.Session } });
            if (step.Event is { } evo) {
                Event?.Invoke(callId, evo);
            }
        }
    }

    public async Task StopAsync(string callId) {
        // Starting included: a call ending mid-start must put an optimistic recording back down, or the widget keeps showing it
        if (!_calls.TryGetValue(callId, out var e) || e.Ui.Session.Phase is not (RecordPhase.Starting or RecordPhase.Recording)) {
            return;
        }
        // Our own Start response id comes first; the observed call record is only the fallback.
        var id   = e.Ui.Session.CallId ?? e.Server?.CallId;
        var sent = e.Ui.Session.StopSent(e.Server, null, _now());
        Put(callId, x => x with { Ui = x.Ui with { Session = sent }, LastPollMs = _now() });
        try {
            var cmd = await _backend.SetAsync(id, false, CancellationToken.None);
            Put(callId, x => x with { Ui = x.Ui with { Session = x.Ui.Session with { CommandId = cmd.CommandId } } });
        } catch (Exception ex) when (ex is not OperationCanceledException) {
            // Codes that are null or empty count as "network", the same as failures that are not
            // PhoneApiException.
            var step = sent.StopRejected(ex is PhoneApiException { Code.Length: > 0 } a ? a.Code : "network");
            Put(callId, y => y with { Ui = y.Ui with { Session = step.Session } });
            if (step.Event is { } evo) {
                Event?.Invoke(callId, evo);
            }
        }
    }

    public int? Seconds(string callId) => State(callId).Session.Seconds(_now());

    // One reading: the server's calls and the pending command's outcome, matched to this call and folded into the session
    private async Task PollAsync(string callId, string? remoteNumber, int localTalking) {
        PhoneMyRecord my;
        try {
            my = await _backend.MyRecordAsync(State(callId).Session.CommandId!, CancellationToken.None);
        } catch (Exception ex) when (ex is not OperationCanceledException) {
            Put(callId, x => x with { InFlight = false });
            return;
        }
        var e    = _calls.TryGetValue(callId, out var cur) ? cur : new Entry(CallRecordState.Empty);
        var id   = e.Ui.Session.CallId ?? e.Server?.CallId;
        var call = (id is null ? null : my.CallList.FirstOrDefault(c => c.CallId == id))
                   ?? RecordMatch.Call(remoteNumber ?? "", localTalking, my.CallList);
        var step = e.Ui.Session.Observe(call, my.Command, _now());
        Put(callId, x => x with { Ui = new CallRecordState(step.Session, call?.Policy ?? my.Policy), Server = call, InFlight = false });
        if (step.Event is { } ev) {
            Event?.Invoke(callId, ev);
        }
    }

    private void Put(string callId, Func<Entry, Entry> f) {
        // A missing entry, for example one removed by a tick for another call, is recreated from
        // Empty, so a late reply can bring back an entry for a call that has been forgotten.
        _calls[callId] = f(_calls.TryGetValue(callId, out var e) ? e : new Entry(CallRecordState.Empty));
        Changed?.Invoke();
    }
}
