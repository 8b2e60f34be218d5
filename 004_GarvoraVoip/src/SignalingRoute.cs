using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvora.Voip;

/// <summary>
/// The signaling route state machine: the two-counter fallback, the return
/// probe and the call-started buffering of a switch. Every method returns
/// the decision it left behind; the host attempts and acts on it.
/// </summary>
/// <param name="primary">the configured primary</param>
/// <param name="policy">the host-built policy, the fallback part in the
/// host's vocabulary</param>
/// <param name="memory">the persisted remembered network from the last
/// process</param>
/// <param name="networkKey">null skips remembering entirely: relay must
/// NEVER be remembered for a network we cannot identify</param>
public sealed class SignalingRoute {
  /// <summary>
  /// Reports the block deadline only while a refusal is recorded; after SetPolicy clears
  /// RelayBlocked the stale field value is hidden.
  /// </summary>
  public long? RelayBlockedUntilMs =>
      RelayBlocked == null ? null : _relayBlockedUntilMs;

  public string? RelayBlocked { get; private set; }
  public long? HoldSinceMs { get; private set; }
  public int ProbeOk { get; private set; }
  public long? NextProbeAtMs { get; private set; }
  public string? ReturnWanted { get; private set; }

  public const int SwitchedOffPauseMs = 90000;
  public const int RefusedPauseMs = 600000;

  private readonly Func<int, int> _jitter;
  private readonly List<long> _failTimes = [];
  private long? _seriesStartMs;
  private int _relayFails;
  private int _attempt;
  private int _probeBackoffStep;
  private long _relayBlockedUntilMs;
  private Pending? _pending;

  public SignalingRoute(SignalingPath primary, SignalingPolicy policy,
      SignalingRouteMemory? memory = null, string? networkKey = null,
      long nowMs = 0, Func<int, int>? jitter = null) {
    Primary = primary;
    Policy = policy;
    Active = primary;
    NetworkKey = networkKey;
    Memory = memory;
    // Default jitter is uniform within plus or minus a tenth of the interval, e.g. 60000 ms gives
    // an offset in [-6000, 6000]; integer division makes intervals under 10 ms jitter-free.
    _jitter = jitter ?? (ms => Random.Shared.Next(-(ms / 10), (ms / 10) + 1));

    var remembered = RememberedPath(nowMs);
    if (remembered != null) {
      Active = remembered.Value;
      // A remembered relay starts as an open switch with no From, so the first register on it
      // emits a "known_network" record.
      _pending = new Pending(null, remembered.Value, "known_network", nowMs, false);
    }
  }

  private SignalingRoute(SignalingRoute o) {
    _jitter = o._jitter;
    // The failure list is copied so the clone's window counting never mutates the original;
    // Pending is an immutable record and is shared as is.
    _failTimes = o._failTimes.ToList();
    _seriesStartMs = o._seriesStartMs;
    _relayFails = o._relayFails;
    _attempt = o._attempt;
    _probeBackoffStep = o._probeBackoffStep;
    _relayBlockedUntilMs = o._relayBlockedUntilMs;
    _pending = o._pending;
    Policy = o.Policy;
    Primary = o.Primary;
    Active = o.Active;
    RegisteredPath = o.RegisteredPath;
    NetworkGeneration = o.NetworkGeneration;
    NetworkKey = o.NetworkKey;
    Memory = o.Memory;
    RelayBlocked = o.RelayBlocked;
    HoldSinceMs = o.HoldSinceMs;
    ProbeOk = o.ProbeOk;
    NextProbeAtMs = o.NextProbeAtMs;
    ReturnWanted = o.ReturnWanted;
  }

  public SignalingRoute Clone() => new SignalingRoute(this);

  public SignalingPolicy Policy { get; private set; }
  public SignalingPath Primary { get; private set; }
  public SignalingPath Active { get; private set; }
  public SignalingPath? RegisteredPath { get; private set; }
  public int NetworkGeneration { get; private set; }
  public string? NetworkKey { get; private set; }
  public SignalingRouteMemory? Memory { get; private set; }

  private TransportTimers Timers => Policy.Timers;

  /// <summary>Whether the active path is a fallback path.</summary>
  public bool OnFallback => SignalingPaths.IsFallback(Active);

  /// <summary>The policy's relay, but not while this path refuses with a reason
  /// that only resting can change.</summary>
  public SignalingPath? FallbackPathAt(long nowMs) =>
      RelayBlocked == null || nowMs >= _relayBlockedUntilMs ? Policy.FallbackPath : null;

  public abstract record Decision {
    public sealed record Retry(bool Immediate) : Decision;
    public sealed record SwitchTo(SignalingPath Path, string Reason) : Decision;
  }

  private sealed record Pending(SignalingPath? From, SignalingPath To, string Reason,
      long AtMs, bool CallAffected);

  private SignalingPath? RememberedPath(long nowMs) {
    if (Memory is not { } m || NetworkKey == null ||
        m.NetworkKey != NetworkKey || m.PolicyId != Policy.Id) {
      return null;
    }
    // Only a fallback path that is still the policy's current, unblocked relay is restored; a
    // replaced or resting relay is forgotten.
    var remembered = SignalingPaths.IsFallback(m.Path) && m.Path == FallbackPathAt(nowMs);
    if (!remembered) {
      return null;
    }
    var validForMs = nowMs - m.AtMs;
    // A negative age (clock moved back) counts as invalid, as does anything older than
    // NetworkCacheMs.
    return validForMs < 0 || validForMs > Timers.NetworkCacheMs ? null : m.Path;
  }

  /// <summary>The settings changed while this route is live. When the new
  /// fallback became empty while a fallback path is active, the relay comes
  /// home: the decision is ReturnWanted. A replaced fallback stays where it
  /// is until the probe says so.
  /// Returns true when the return is due right now.</summary>
  public bool SetPolicy(SignalingPolicy p, SignalingPath primary, long nowMs) {
    // A new fallback configuration gets a clean slate: the old block and relay failure count
    // described a different relay.
    if (p.Fallback != Policy.Fallback) {
      RelayBlocked = null;
      _relayBlockedUntilMs = 0;
      _relayFails = 0;
    }

    var primaryChanged = primary != Primary;
    Policy = p;
    Primary = primary;
    // This returns before the primary check below, so Active stays on the fallback until the host
    // acts on ReturnWanted.
    if (SignalingPaths.IsFallback(Active) && p.FallbackPath == null) {
      ReturnWanted = "policy_changed";
      return true;
    }
    // a fresh first attempt honours the new primary at once
    if (!SignalingPaths.IsFallback(Active) && primaryChanged) {
      // Only moved while off the fallback; on the fallback the new primary is picked up by the
      // next return or relay give-up.
      Active = primary;
    }
    return false;
  }

  /// <summary>Feeds one failure: decides retry or switch, counting failures in
  /// time windows, never by number alone. The second result is a finished
  /// switch record, if the failure ended one.</summary>
  public (Decision Decision, TransportSwitchEvent? Event) Failed(
      SignalingFailure f, SignalingPath path, long nowMs, bool liveCalls = false,
      string? relayClose = null) {
    if (SignalingPaths.IsFallback(path)) {
      return RelayFailed(f, path, nowMs, relayClose);
    }
    var fallback = FallbackPathAt(nowMs);
    var reason = f.SwitchReason;
    // Failures with no switch reason, or with no usable relay, always retry and are not counted
    // toward the window.
    if (fallback == null || reason == null) {
      return (new Decision.Retry(false), null);
    }
    _failTimes.Add(nowMs);
    // Sliding window: only failures within FailWindowMs of now count toward FailCount.
    _failTimes.RemoveAll(t => nowMs - t > Timers.FailWindowMs);
    _seriesStartMs ??= nowMs;
    // The connect budget runs from the first failure of the series, so slow steady failures still
    // switch once it is spent.
    var expired = nowMs - _seriesStartMs.Value >= Timers.ConnectBudgetMs;
    if (_failTimes.Count < Timers.FailCount && !expired &&
        f.Kind != SignalingFailureKind.ConnectTimeout) {
      var kind = f.Kind;
      var runtimeDrop = kind == SignalingFailureKind.DropNone ||
          kind == SignalingFailureKind.DropBeforeRegistered;
      // Drops of an established connection retry immediately; connect failures retry with the
      // host's normal delay.
      return (new Decision.Retry(runtimeDrop), null);
    }
    // the switch decision is buffered while still on the failed path
    return (SwitchTo((SignalingPath)fallback, reason, nowMs, liveCalls), null);
  }

  private (Decision Decision, TransportSwitchEvent? Event) RelayFailed(
      SignalingFailure f, SignalingPath path, long nowMs, string? relayClose) {
    var refused = f.Kind == SignalingFailureKind.Refused;
    if (refused) {
      // Any refusal blocks the relay at once: switchable refusals rest 90 s, all others 10 min.
      RelayBlocked = f.Refusal ?? "relay_unavailable";
      _relayBlockedUntilMs = nowMs +
          (TransportContract.RelaySwitchableRefusals.Contains(RelayBlocked)
              ? SwitchedOffPauseMs : RefusedPauseMs);
    }
    // Failures of a relay that has already registered and is being held do not count; they only
    // retry.
    var held = HoldSinceMs != null && RegisteredPath == path;
    if (!held) {
      _relayFails++;
    }
    // Math.Max keeps at least one failure required even if FailCount is configured as zero or
    // negative.
    if (!refused && (held || _relayFails < Math.Max(1, Timers.FailCount))) {
      return (new Decision.Retry(false), null);
    }
    // the relay gave up: back to the primary from scratch
    var ev = FinishPending(null, "failed", nowMs, relayClose);
    _relayFails = 0;
    Active = Primary;
    _failTimes.Clear();
    _seriesStartMs = null;
    HoldSinceMs = null;
    NextProbeAtMs = null;
    ProbeOk = 0;
    return (new Decision.Retry(false), ev);
  }

  private Decision SwitchTo(SignalingPath p, string reason, long nowMs, bool liveCalls) {
    // From prefers the path that actually registered, since Active may already point at a retry
    // target.
    _pending = new Pending(RegisteredPath ?? Active, p, reason, nowMs, liveCalls);
    Active = p;
    _failTimes.Clear();
    _seriesStartMs = null;
    // _attempt numbers every opened switch and is stamped into each record.
    _attempt++;
    return new Decision.SwitchTo(p, reason);
  }

  /// <summary>The push-prepare deadline while still on primary: the second
  /// attempt starts this long BEFORE the real deadline, one first try must
  /// not spend the whole window.</summary>
  public (SignalingMode Mode, int? AttemptMs) PushPlan(long nowMs) =>
      !OnFallback && FallbackPathAt(nowMs) != null
          ? (SignalingMode.VoipPush, Timers.PushPrepareMs) : (SignalingMode.Direct, null);

  /// <summary>VoipPush while on the primary path with a fallback to prepare; Direct otherwise.</summary>
  public SignalingMode Mode() => !OnFallback && Policy.FallbackPath != null ? SignalingMode.VoipPush : SignalingMode.Direct;

  /// <summary>The path that last registered, or null before any registration.</summary>
  public SignalingPath? Last => RegisteredPath;

  /// <summary>The real push deadline came and the first try did not
  /// register: step to the fallback now.</summary>
  public SignalingPath? PushDeadline(long nowMs) {
    // Also null when already on the fallback, so a repeated deadline never opens a second switch.
    if (FallbackPathAt(nowMs) is not { } p || OnFallback) {
      return null;
    }
    SwitchTo(p, "push_deadline", nowMs, false);
    return p;
  }

  /// <summary>A connect succeeded, only the warm-up register decides the
  /// counter.</summary>
  public void Connected(SignalingPath path) {
    if (!SignalingPaths.IsFallback(path)) {
      // A successful primary connect ends the budget series but keeps windowed failures until
      // register succeeds.
      _seriesStartMs = null;
    }
  }

  /// <summary>The register round-trip worked. Returns the switch record to
  /// emit, for a switch the call waited for its success, or null.</summary>
  public TransportSwitchEvent? Registered(SignalingPath path, long nowMs) {
    _failTimes.Clear();
    _seriesStartMs = null;
    _relayFails = 0;
    // Closes the pending switch only if it targeted this path; a register on another path leaves
    // it open.
    var ev = FinishPending((SignalingPath?)path, "ok", nowMs);
    RegisteredPath = path;
    Active = path;
    if (SignalingPaths.IsFallback(path)) {
      // The hold start is kept across re-registers on the relay so HoldFallbackMs counts from the
      // first one.
      if (HoldSinceMs == null) {
        HoldSinceMs = nowMs;
        ProbeOk = 0;
        _probeBackoffStep = 0;
        NextProbeAtMs = nowMs + Timers.ProbeEveryMs + _jitter(Timers.ProbeEveryMs);
      }
      if (NetworkKey != null) {
        // Relay is remembered only for an identified network, tagged with the policy id so a
        // changed policy invalidates it.
        Memory = new SignalingRouteMemory(path, NetworkKey, nowMs, Policy.Id);
      }
    } else {
      NextProbeAtMs = null;
      HoldSinceMs = null;
      ProbeOk = 0;
      ReturnWanted = null;
      // Memory is cleared only when it belongs to the current network; another network's relay
      // choice survives.
      if (Memory?.NetworkKey == NetworkKey) {
        Memory = null;
      }
    }
    return ev;
  }

  private TransportSwitchEvent? FinishPending(SignalingPath? to, string result, long nowMs,
      string? relayClose = null) {
    if (_pending is not { } p || (to != null && to != p.To)) {
      return null;
    }
    _pending = null;
    var ev = new TransportSwitchEvent(Policy.Id, "signaling",
        p.From != null ? SignalingPaths.Wire(p.From.Value) : null,
        SignalingPaths.Wire(p.To), p.Reason, NetworkGeneration, _attempt, result,
        result == "ok" ? (int)Math.Max(0, nowMs - p.AtMs) : null, p.CallAffected,
        relayClose, nowMs);
    return ev.IsValid ? ev : null;
  }

  /// <summary>The machine's network changed. Returns the aborted pending
  /// switch record, if there is one.</summary>
  public TransportSwitchEvent? NetworkChanged(string? key, long nowMs, bool keepRelay) {
    var ev = FinishPending(null, "aborted", nowMs);
    NetworkGeneration++;
    NetworkKey = key;
    _failTimes.Clear();
    _seriesStartMs = null;
    _relayFails = 0;
    ProbeOk = 0;
    // Keeping the relay reschedules the next probe from now, since the primary may behave
    // differently on the new network.
    if (keepRelay && SignalingPaths.IsFallback(Active)) {
      if (HoldSinceMs != null) {
        NextProbeAtMs = nowMs + Timers.ProbeEveryMs + _jitter(Timers.ProbeEveryMs);
      }
      return ev;
    }

    HoldSinceMs = null;
    NextProbeAtMs = null;
    ReturnWanted = null;
    var registered = RegisteredPath;
    if (RememberedPath(nowMs) is { } remembered) {
      Active = remembered;
      // The switch is opened with the last registered path as From so the record shows where the
      // route came from.
      _pending = new Pending(registered, remembered, "known_network", nowMs, false);
    } else {
      if (SignalingPaths.IsFallback(Active)) {
        // Leaving a relay opens a record; a plain primary reconnect after a network change opens
        // none.
        _pending = new Pending(registered, Primary, "network_changed", nowMs, false);
      }
      Active = Primary;
    }
    return ev;
  }

  /// <summary>One quiet probe is due on the fallback path.</summary>
  public bool ProbeDue(long nowMs) =>
      SignalingPaths.IsFallback(Active) && RegisteredPath == Active &&
      NextProbeAtMs is { } p && nowMs >= p;

  /// <summary>One probe finished, ok or not: updates the consecutive counter
  /// and plans the next probe. Posture only, the caller still checks for a
  /// call in flight. Returns true when the return is due right now.</summary>
  public bool ProbeResult(bool ok, long nowMs) {
    if (!SignalingPaths.IsFallback(Active)) {
      return false;
    }
    // ProbeOk counts consecutive successes; any failure restarts it at zero.
    ProbeOk = ok ? ProbeOk + 1 : 0;
    NextProbeAtMs = nowMs + Timers.ProbeEveryMs + _jitter(Timers.ProbeEveryMs);
    if (ok && ProbeOk >= Timers.ProbeOkNeeded &&
        (HoldSinceMs is not { } h || nowMs - h >= Timers.HoldFallbackMs)) {
      ReturnWanted = "probe_ok";
      return true;
    }
    return false;
  }

  /// <summary>The backup is idle, so the return to the primary happens now,
  /// honestly from scratch. The switch record is opened here: it belongs to
  /// the attempt itself, and the attempt does not always reach
  /// Registered.</summary>
  public SignalingPath BeginReturn(long nowMs) {
    // Falls back to "probe_ok" when BeginReturn is called without a recorded reason.
    var reason = ReturnWanted ?? "probe_ok";
    ReturnWanted = null;
    _pending = new Pending(Active, Primary, reason, nowMs, false);
    Active = Primary;
    _attempt++;
    return Primary;
  }

  /// <summary>The return attempt to the primary failed: the fallback stays,
  /// the failed switch record is returned, the consecutive counter resets,
  /// the next probe is pushed out by the return backoff.</summary>
  public TransportSwitchEvent? ReturnFailed(SignalingPath fallback, long nowMs) {
    // With no open return switch nothing changes, not even Active or the probe plan.
    if (_pending is not { } p) {
      return null;
    }
    _pending = null;
    var ev = new TransportSwitchEvent(Policy.Id, "signaling",
        p.From != null ? SignalingPaths.Wire(p.From.Value) : null,
        SignalingPaths.Wire(p.To), "return_failed", NetworkGeneration, _attempt,
        "failed", null, false, null, nowMs);
    Active = fallback;
    ProbeOk = 0;
    // An empty backoff list falls back to the normal probe interval.
    var backoff = Timers.ProbeBackoffMs.Count > 0
        ? Timers.ProbeBackoffMs
        : [Timers.ProbeEveryMs];
    // The backoff index saturates at the last entry, e.g. [60000, 300000] gives 60 s, then 300 s
    // for every later failure; the step resets only when a new hold starts.
    var ms = backoff[Math.Min(_probeBackoffStep, backoff.Count - 1)];
    _probeBackoffStep++;
    NextProbeAtMs = nowMs + ms + _jitter(ms);
    return ev.IsValid ? ev : null;
  }
}
