/*
 * Immutable state machine for on-demand call recording. The host calls StartSent or StopSent when
 * it sends a command, and StartRejected or StopRejected when the server refuses it at once. It
 * calls Observe on every poll with the call snapshot, the command outcome and the current time.
 * Each call returns a new session, or a RecordStep that carries the next session and an optional
 * event. The OnDemand snapshot saved as Baseline at send time is compared with later snapshots.
 * Every reset is a fresh default session: Idle, all fields null, ConsentSec 15.
 */
using VelreVan.Api;

namespace VelreVan.Calls;

/// <summary>Чистое состояние записи звонка: старт, фаза сервера, стоп, отказ, таймаут.
/// Без времени (now — параметр) и без IO: переходы детерминированно
/// проверяемы, хост подставляет время, снимки звонка и исходы команд.</summary>
public sealed record RecordSession(
    RecordPhase Phase = RecordPhase.Idle,
    String? CallId = null,
    Int64? SinceMs = null,
    String? CommandId = null,
    Int64? SentAtMs = null,
    PhoneOnDemandRecording? Baseline = null,
    Int64? ConsentDeadlineMs = null,
    Int32 ConsentSec = 15)
{
    /// <summary>
    /// Measured from SentAtMs while Starting; once Consent is entered, its own deadline applies
    /// instead.
    /// </summary>
    public const Int64 StartTimeoutMs = 15_000;
    public const Int64 StopTimeoutMs = 15_000;

    /// <summary>
    /// Busy only while a sent command waits for its outcome; Consent and Recording are not busy.
    /// </summary>
    public Boolean IsBusy => Phase is RecordPhase.Starting or RecordPhase.Stopping;

    /// <summary>Длительность записи в фазах записи и остановки, иначе null.</summary>
    public Int32? Seconds(Int64 nowMs) =>
        Phase is RecordPhase.Recording or RecordPhase.Stopping && SinceMs is { } s
            ? (Int32)Math.Max(0, (nowMs - s) / 1000)
            : null;

    /// <summary>Интервал опроса команды и консистентности, мс: быстрее в переходах,
    /// медленнее стационарно (idle — консистентность).</summary>
    public Int64 PollIntervalMs => Phase switch
    {
        RecordPhase.Idle => 10_000,
        RecordPhase.Recording => 5_000,
        _ => 2_000,
    };

    /// <summary>
    /// ConsentSec is the policy value when positive, otherwise 15: policy 0 or null gives 15,
    /// policy 30 gives 30. The old consent deadline is cleared so it cannot fire against this
    /// attempt.
    /// </summary>
    public RecordSession StartSent(PhoneRecordCall call, String commandId, Int64 nowMs) =>
        this with
        {
            Phase = RecordPhase.Starting, CallId = call.CallId, CommandId = commandId,
            Baseline = call.OnDemand, SentAtMs = nowMs,
            ConsentSec = Math.Max(1, call.Policy?.ConsentSec is { } ps and > 0 ? ps : 15),
            ConsentDeadlineMs = null,
        };

    /// <summary>Синхронный отказ сервера на start — терминал: сброс в покой
    /// с событием по коду ошибки.</summary>
    public RecordStep StartRejected(String? code, String? reason)
    {
        // Arm order matters: notice_audio_missing must precede the general record_unavailable arm.
        // An unlisted reason gives Failed(reason ?? code), so record_unavailable with a null
        // reason gives Failed("record_unavailable").
        RecordEvent? ev = code switch
        {
            "record_unavailable" when String.Equals(reason, "notice_audio_missing", StringComparison.Ordinal) => RecordEvent.Failed("notice_audio_missing"),
            "already_recorded" => RecordEvent.AlreadyRecorded,
            "record_unavailable" when reason is "forbidden" or "not_allowed_for_you" or "disabled"
                or "call_start_notice_required" => RecordEvent.NotAllowed,
            "record_unavailable" => RecordEvent.Failed(reason ?? code),
            _ => RecordEvent.Failed(code),
        };
        return new RecordStep(new RecordSession(), ev);
    }

    /// <summary>
    /// SinceMs is kept, so Seconds keeps counting while Stopping. Baseline becomes null when no
    /// call snapshot is given.
    /// </summary>
    public RecordSession StopSent(PhoneRecordCall? call, String commandId, Int64 nowMs) =>
        this with { Phase = RecordPhase.Stopping, CommandId = commandId, Baseline = call?.OnDemand, SentAtMs = nowMs };

    /// <summary>
    /// These codes mean there is nothing to stop, so the session resets with Stopped. Any other
    /// code returns to Recording without the command id, so its later outcome is ignored.
    /// </summary>
    public RecordStep StopRejected(String? code) => code is "not_recording" or "call_not_found" or "no_active_call"
        ? new RecordStep(new RecordSession(), RecordEvent.Stopped)
        : new RecordStep(this with { Phase = RecordPhase.Recording, CommandId = null }, RecordEvent.StopFailed);


    /// <summary>Один путь для start и stop — сравнением состояния снимка с бейзлайном.</summary>
    public RecordStep Observe(PhoneRecordCall? call, PhoneRecordCommandOutcome? command, Int64 nowMs)
    {
        // Only a failure of the command this session is waiting on counts. In Idle or Recording, a
        // matching failure falls through to snapshot handling.
        if (command is { State: "failed" } o && CommandId is { } co && o.Id == co)
        {
            if (Phase is RecordPhase.Starting or RecordPhase.Consent)
            {
                String error = o.Error ?? "failed";
                return new RecordStep(new RecordSession(), error == "already_recorded" ? RecordEvent.AlreadyRecorded : RecordEvent.Failed(error));
            }
            if (Phase == RecordPhase.Stopping)
                return new RecordStep(this with { Phase = RecordPhase.Recording, CommandId = null }, RecordEvent.StopFailed);
        }
        // A missing call or OnDemand yields an empty state, which matches no case below.
        String cos = call?.OnDemand?.State ?? "";
        var none = new RecordSession();

        switch (Phase)
        {
            case RecordPhase.Idle:
                // Idle adopts a recording or consent prompt that was started elsewhere, taking its
                // CallId.
                if (call is not null && cos == "recording")
                    return new RecordStep(EnterRecording(call.OnDemand!, nowMs) with { CallId = call.CallId });
                if (call is not null && cos == "consent")
                    return new RecordStep(EnterConsent(nowMs) with { CallId = call.CallId });
                return new RecordStep(this);

            case RecordPhase.Starting:
            {
                // Бейзлайн-сравнение: терминальное состояние прошлой попытки
                // не принимается за исход новой.
                if (call?.OnDemand != Baseline)
                    switch (cos)
                    {
                        case "consent": return new RecordStep(EnterConsent(nowMs));
                        case "recording": return new RecordStep(EnterRecording(call!.OnDemand!, nowMs));
                        case "declined": return new RecordStep(none, RecordEvent.Declined);
                        case "failed": return new RecordStep(none, RecordEvent.Failed(call!.OnDemand!.Error ?? "failed"));
                    }
                // Example: sent at 1000, now 16000 keeps waiting; now 16001 exceeds 15000 and
                // fails with timeout.
                return SentAtMs is { } st && nowMs - st > StartTimeoutMs ? new RecordStep(none, RecordEvent.Failed("timeout")) : new RecordStep(this);
            }

            case RecordPhase.Consent:
                switch (cos)
                {
                    case "recording": return new RecordStep(EnterRecording(call!.OnDemand!, nowMs));
                    case "declined": return new RecordStep(none, RecordEvent.Declined);
                    case "failed": return new RecordStep(none, RecordEvent.Failed(call!.OnDemand!.Error ?? "failed"));
                    default:
                        // A call that is gone, stopped or ended returns to Idle silently, with no
                        // event.
                        if (call is null || cos is "stopped" or "ended")
                            return new RecordStep(none);
                        // The deadline is ConsentSec plus 15 s of grace from entering Consent:
                        // with ConsentSec 15 and entry at 0, timeout comes after 30000.
                        return ConsentDeadlineMs is { } d && nowMs > d ? new RecordStep(none, RecordEvent.Failed("timeout")) : new RecordStep(this);
                }

            case RecordPhase.Recording:
                if (call is null)
                    return new RecordStep(none);
                if (cos is "stopped" or "ended")
                    return new RecordStep(none, RecordEvent.Stopped);
                if (cos == "failed")
                    return new RecordStep(none, RecordEvent.Failed(call.OnDemand?.Error ?? "failed"));
                // The server start time is adopted only if it is positive and not in the future,
                // keeping Seconds aligned with the server.
                if (cos is "recording" && Positive(call.OnDemand?.SinceMs) is { } recSince && recSince <= nowMs)
                    return new RecordStep(this with { SinceMs = recSince });
                return new RecordStep(this);

            // Reached only in Stopping.
            default:
                if (call is null)
                    return new RecordStep(none, RecordEvent.Stopped);
                // A snapshot that changed since the stop was sent and is no longer recording or
                // consent means the stop took effect.
                if (call.OnDemand != Baseline && cos is not ("recording" or "consent"))
                    return new RecordStep(none, RecordEvent.Stopped);
                // On timeout, recording is assumed still active: SinceMs is kept and StopFailed is
                // reported.
                if (SentAtMs is { } t && nowMs - t > StopTimeoutMs)
                    return new RecordStep(this with { Phase = RecordPhase.Recording, CommandId = null }, RecordEvent.StopFailed);
                return new RecordStep(this);
        }
    }


    private RecordSession EnterConsent(Int64 nowMs) => this with
    {
        Phase = RecordPhase.Consent,
        ConsentDeadlineMs = nowMs + ConsentSec * 1000L + 15_000,
    };

    /// <summary>
    /// Start time is clamped to now. A server value of 0 becomes nowMs, and nowMs+500 also becomes
    /// nowMs.
    /// </summary>
    private RecordSession EnterRecording(PhoneOnDemandRecording od, Int64 nowMs) => this with
    {
        Phase = RecordPhase.Recording,
        CommandId = null,
        SinceMs = Math.Min(Positive(od.SinceMs) ?? nowMs, nowMs),
    };

    /// <summary>
    /// Maps zero, negative and null to null, so unset server timestamps fall back to local time.
    /// </summary>
    private static Int64? Positive(Int64? v) => v is > 0 ? v : null;
}
