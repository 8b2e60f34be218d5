using System;
using System.Collections.Generic;

namespace Garvora.Voip;

/// <summary>
/// Capability-discovery classifier.
///
/// A pure step function over the operation-outcome stream — <c>(state, input) → (state', verdict)</c> —
/// holding no state of its own. It tells a <c>pa_capabilities:1</c> registrar from a
/// <c>pa_capabilities:0</c> one.
///
/// <list type="bullet">
///   <item><b>STABLE</b> A SIP code in <see cref="StableHelloSip"/> / <see cref="StableRequestSip"/> or an
///     envelope code in <see cref="StableErr"/> — the registrar settled it immediately (state reset,
///     <c>Legacy</c>, no scheduled retry).</item>
///   <item><b>BEFORE PA</b> No-Response, an envelope error or a SIP <c>501</c> before any
///     <c>pa_capabilities:1</c> is seen also means <c>Legacy</c>; any other SIP code gives <c>Unknown</c>
///     for a HELLO and <c>Keep</c> otherwise.</item>
///   <item><b>AFTER PA</b> Once <c>pa_capabilities:1</c> has been seen, a failing HELLO (or any SIP
///     <c>501</c>) retries on a 1-2-4-8-s capped backoff.</item>
/// </list>
/// Exhausted (no <c>pa_capabilities:1</c> within a sustained window), it falls back to legacy. Other
/// failing operations after PA give <c>Keep</c>, so the client never flaps between PA and non-PA mid-session.
/// </summary>
public static class PaDiscovery
{
    /// <summary>Backoff base (1 s, doubling, capped at <see cref="BackoffMaxMs"/>).</summary>
    public const long BackoffBaseMs = 1_000;
    /// <summary>Backoff cap (30 s).</summary>
    public const long BackoffMaxMs = 30_000;
    /// <summary>Sustained transient window before falling back to legacy (15 min).</summary>
    public const long SustainedMs = 900_000;

    /// <summary>
    /// Status codes the registrar returns for every request-form (HELLO and direct REQUEST)
    /// method it does not serve. Used for every exchange that is not a direct REQUEST.
    /// 403 covers proxy/policy rejection; 404/405/415 cover stricter legacy
    /// response shapes — Kamailio 5.4.5 live evidence.</summary>
    public static readonly IReadOnlySet<int> StableHelloSip = new HashSet<int> { 403, 404, 405, 415 };

    /// <summary>
    /// Status codes a direct SIP REQUEST gets back from a registrar that does not
    /// expose the MAAT operation family. A direct REQUEST to a Garvora route point that
    /// vanishes is <em>404 Not Found</em>; <em>405</em> covers a stricter method policy;
    /// <em>415</em> an unsupported body type. The registrar replies deterministically (no
    /// retry needed), so these are treated as <see cref="Verdict.Legacy"/> immediately. This excludes
    /// transient server errors such as 5xx / 503 — those are not classified as legacy here.</summary>
    public static readonly IReadOnlySet<int> StableRequestSip = new HashSet<int> { 404, 405, 415 };

    /// <summary>
    /// MAAT envelope error codes that mean &quot;the registrar answered and will
    /// keep answering the same way&quot; — a deterministic legacy classify. Affirmative
    /// unsupported / policy outcomes of a well-formed REQUEST → <c>Legacy</c> immediately: the
    /// registrar parsed the body, declined typed processing, and is not coming back as
    /// PA-ready (it has no PA runtime). Retrying those would only spin the keepalive
    /// loop. Kamailio does not currently emit <c>unsupported_op</c> for non-MAAT REQUESTs;
    /// the structural 404/405/415 row above is the wire-backed Kamailio proof.</summary>
    public static readonly IReadOnlySet<string> StableErr = new HashSet<string>(StringComparer.Ordinal)
    {
        "unsupported_version",
        "policy_required",
        "unsupported_op",
    };

    /// <summary>Which MAAT exchange produced the observation — driving the stable/transient table pick.</summary>
    public enum Of
    {
        Hello,
        Refresh,
        Request,
    }

    /// <summary>Classifier state, threaded across successive evaluations. Starts as <c>new State()</c>.</summary>
    public sealed record State(bool PaSeen = false, long? TransientSinceMs = null, int Attempt = 0);

    /// <summary>Observed outcome of one MAAT operation as an input to <see cref="Step"/>.</summary>
    public abstract record Input
    {
        /// <summary>A typed result — <c>capabilities</c> or <c>route_result</c>. <c>OK</c> marks the registrar as PA.</summary>
        public sealed record Ok : Input;
        /// <summary>A SIP rejection of the MAAT request.</summary>
        public sealed record Sip(Of Of, int Code, long AtMs) : Input;
        /// <summary>A MAAT envelope error the front decoded (e.g. <c>unsupported_version</c> /
        /// <c>policy_required</c> / <c>unsupported_op</c>) — checked against <see cref="StableErr"/>.</summary>
        public sealed record Err(Of Of, string Code, long AtMs) : Input;
        /// <summary>No response at all — timeout, reset, connect refused.</summary>
        public sealed record NoResponse(Of Of, long AtMs) : Input;
        /// <summary>The DNS-resolved registrar endpoint changed — a FAILOVER. Re-discover then.</summary>
        public sealed record RegistrarChanged : Input;
    }

    /// <summary>The stepper's system verdict to the Kernel — <c>CapabilityVerdict</c> is a <b>verdict</b>, never authority for pinning/egress/posture.</summary>
    public abstract record Verdict
    {
        /// <summary>Affirmative <c>pa_capabilities:1</c>.</summary>
        public sealed record Pa : Verdict;
        /// <summary>Stable legacy answer → known non-PA.</summary>
        public sealed record Legacy(string Reason) : Verdict;
        /// <summary>Transient failure → retry after <paramref name="AfterMs"/> (must NOT be treated as legacy).</summary>
        public sealed record Retry(string Reason, long AfterMs) : Verdict;
        /// <summary>No opinion yet.</summary>
        public sealed record Unknown : Verdict;
        /// <summary>Unclassified (neither PA nor definitively legacy) — keep the current commitment.</summary>
        public sealed record Keep : Verdict;
    }

    /// <summary>One step: fold one observed outcome into the classifier state. Pure.</summary>
    public static (State State, Verdict Verdict) Step(State s, Input x)
    {
        // An OK wins over everything else. It replaces any transient window and attempt count, so
        // backoff starts again at 1 s after the next failure.
        if (x is Input.Ok)
        {
            return (new State(PaSeen: true), new Verdict.Pa());
        }

        // Failover clears PaSeen as well, so the first failures at a new registrar are judged by
        // the before-PA rules.
        if (x is Input.RegistrarChanged)
        {
            return (new State(), new Verdict.Unknown());
        }

        switch (x)
        {
            // The stable set depends on the exchange: 403 is stable only for HELLO and Refresh. A
            // 403 on a direct Request falls through to the transient rules below.
            case Input.Sip(var cof, var sipCode, _) when (cof == Of.Request ? StableRequestSip : StableHelloSip).Contains(sipCode):
                return (new State(), new Verdict.Legacy($"sip_{sipCode}"));
            // Comparison is ordinal and case-sensitive, so codes that differ only in case are not
            // treated as stable.
            case Input.Err(_, var codeText, _) when StableErr.Contains(codeText):
                return (new State(), new Verdict.Legacy(codeText));
        }

        // Only Sip, Err and NoResponse can reach this point, because Ok and RegistrarChanged have
        // already returned. Any other Input subtype throws.
        var (of, at, reason) = x switch
        {
            Input.Sip(var o, var c, var a) => (o, a, $"sip_{c}"),
            Input.Err(var o, var c, var a) => (o, a, c),
            Input.NoResponse(var o, var a) => (o, a, "no_response"),
            _ => throw new ArgumentOutOfRangeException(nameof(x)),
        };

        // A 501 is singled out: before PA it counts as legacy, and after PA it enters the retry
        // path even when it comes from a Refresh or Request.
        var is501 = x is Input.Sip(_, 501, _);
        if (!s.PaSeen)
        {
            // Before any PA sighting, silence, any envelope error and 501 are all taken as legacy.
            // Returning a fresh State drops any stale transient window or attempt count.
            if (x is Input.NoResponse || x is Input.Err || is501)
            {
                return (new State(), new Verdict.Legacy(reason));
            }
            // State is returned unchanged, so repeated unclassified SIP codes before PA never
            // build up attempts.
            return (s, of != Of.Hello ? new Verdict.Keep() : (Verdict)new Verdict.Unknown());
        }
        // After PA, only HELLO failures and 501 count toward backoff. Other failing operations
        // keep the PA commitment and leave the window and attempt count untouched.
        if (of != Of.Hello && !is501)
        {
            return (s, new Verdict.Keep());
        }

        // The window is anchored at the first failure after PA and kept across retries. It is
        // never reset here, so later failures only push toward the sustained fallback.
        var since = s.TransientSinceMs ?? at;
        // Uses the caller's clock values. With the first failure at 0, a HELLO failing at 900000
        // ms or later gives Legacy with a "_sustained" reason and resets the state, so PA must be
        // rediscovered.
        if (at - since >= SustainedMs)
        {
            return (new State(), new Verdict.Legacy(reason + "_sustained"));
        }

        // Exponent capped at 16 so the shift cannot overflow however long retries run; the 30 s
        // cap then applies. Attempt 0,1,2,3,4,5 gives 1000, 2000, 4000, 8000, 16000, then 30000 ms
        // from there on.
        var backoff = Math.Min(BackoffBaseMs << Math.Min(s.Attempt, 16), BackoffMaxMs);
        // PaSeen stays true so later non-HELLO failures still give Keep rather than Legacy.
        return (new State(PaSeen: true, TransientSinceMs: since, Attempt: s.Attempt + 1), new Verdict.Retry(reason, backoff));
    }
}
