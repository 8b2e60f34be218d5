using System.Text.Json.Serialization;
namespace Garvora.Voip;

/// <summary>One event in a call's life, carried on the media lane.</summary>
public abstract record CallMetric
{
    /// <summary>The runner's gather phase resolved. The report itself - how it terminated, the
    /// words transcribed during it, what cleaning did - is the point of <c>Gather</c>; the
    /// call's timeline is where correlating it with the RTC metrics around it is natural.
    /// <para>
    /// Multiple of these per call is routine: a conversational turn is usually two gathers (one
    /// <c>asr_event</c> arms endpointing, the second fires on speech start), and a gather that
    /// never heard enough speech re-arms on a timer (<c>noinput_rearm</c>) - attempt N
    /// terminating in <c>silence_attempts_exhausted</c> means N speech-start cycles came to
    /// nothing (music, wind, a hot mic).
    /// </para></summary>
    public sealed record Gather(GatherReport Report) : CallMetric;

    /// <summary>ICE restart ATTEMPT (not outcome): the runner kicked off recovery after losing
    /// the media path. <c>Attempt</c> counts from 1 within this call (the cap is the runner's
    /// <c>maxIceRestarts</c>); <c>Reason</c> is the stopIcePump abort reason (<c>path_lost</c>)
    /// or the inbound half-dead branch that triggered it. Recovery SUCCESS is not separately
    /// emitted - it is the PathUp <c>Established</c> event that follows on the RTC lane, carrying
    /// <c>recovery_ms</c>. Never emitted on a cold start - only resuming after a verified path.
    /// </summary>
    public sealed record IceRestart(int Attempt, string Reason) : CallMetric;

    /// <summary>ICE restart GAVE UP: the attempt budget that <c>IceRestart</c> counted is
    /// spent and this run continues WITHOUT audio (the call stays alive on its input channel).
    /// One per run, emitted once, the moment the cap is hit - <c>Attempts</c> is that cap (the
    /// runner's <c>maxIceRestarts</c>), <c>Reason</c> the FINAL attempt's stopIcePump abort
    /// reason (what kept it from recovering) or the same half-dead reason family the sibling
    /// <c>IceRestart</c> events carry when that is what triggered it.
    /// </summary>
    public sealed record IceRestartGaveUp(int Attempts, string Reason) : CallMetric;

    /// <summary>The running session's TURN credentials expired without being refreshed (kind
    /// <c>Credentials</c> on the RTC lane): <c>Recovered = true</c> is the replaced session
    /// winning the offer/answer, <c>false</c> is the credentials arriving too late or the
    /// attempt failing - the latter always paired with the surrounding <c>Failed</c>
    /// (kind <c>TurnExpired</c>).</summary>
    public sealed record TurnExpiredAtCall(bool Recovered) : CallMetric;

    /// <summary>The selected candidate pair's local candidate type + relay protocol changed
    /// mid-call (kind <c>MediaPath</c> on the RTC lane) - a failover to TURN over TLS/443 looks
    /// identical to a healthy direct path without this. <c>Path</c>'s
    /// <see cref="MediaPaths.Wire" /> token rides the event for aggregation; <c>TurnsOnly</c> is
    /// THIS SESSION's ICE policy, not a measurement.
    /// </summary>
    public sealed record MediaPathChanged(System.Nullable<MediaPath> Path, bool TurnsOnly) : CallMetric;

    /// <summary>An audio-source switch landed - the proof a recovery fired.
    /// <c>From</c>/<c>To</c> carry the switch-protocol source IDENTIFIERS rather than a mode
    /// enum: source selection is config-driven, so a fixed enum vocabulary would break
    /// telemetry the moment a third source appears. <c>Result</c> is which ladder rung won
    /// (<c>applied</c>/<c>fire_and_forget</c>/<c>renegotiation_needed</c>/<c>failed</c>);
    /// <c>RecoveryMs</c> the request→land time. Kind <c>SourceSwitch</c> on the wire.
    /// <para>
    /// <c>PolicyId</c> is the <see cref="MediaTransportPolicy.Id"/> of the policy in force for
    /// the call. It is a dimension for longitudinal aggregation so a switch-failure rate can be
    /// compared across policies; it is never the sole predicate for behavior. Nullable for
    /// compatibility with historical events that predate the field.
    /// </para></summary>
    public sealed record MediaSwitch(
        string From,
        string To,
        string Reason,
        string Result,
        int? RecoveryMs,
        string? PolicyId) : CallMetric;
}
