using System;
using System.Collections.Generic;
using System.Linq;
using VelreVan.Api;
using VelreVan.SelfServe;

namespace VelreVan.Board;

/// <summary>
/// Holds at most one supervisor monitor session for a board. Calls return effects for the caller to
/// carry out instead of acting themselves; a stop whose target is not yet known is kept as an
/// orphan.
/// </summary>
public sealed class MonitorSessionBook(Func<string, string>? text = null)
{
	/// <summary>
	/// Used both as the wait for a monitor row and as the lifetime of an orphan record.
	/// </summary>
	public const long NoSessionMs = 30_000;
	public const long RingMs = 45_000;
	public const long ShowEndedMs = 8_000;

	public sealed record OrphanSession(string CallId, string ConnectionId, IReadOnlySet<string> Ignored, long UntilMs);

	public MonitorSessionState? Session { get; private set; }

	public OrphanSession? Orphan { get; private set; }

	public MonitorEffect? Begin(string callId, PhoneSsMonitorMode mode, MonitorTarget target, BoardView view,
		string idempotencyKey, long nowMs)
	{
		// A second start is refused while a session is still live; a final one is simply replaced.
		if (Session is { IsFinal: false }) { return null; }

		// Rows this connection already has are ignored, so an older monitor is never taken for the
		// new one.
		var ignored = view.Snapshot?.Monitors
			.Where(m => m.SupervisorConnectionId == target.ConnectionId)
			.Select(m => m.Id).ToHashSet() ?? [];
		var next = new MonitorSessionState(callId, target, mode, MonitorPhase.Requesting, idempotencyKey,
			view.Epoch, nowMs, nowMs, IgnoredMonitorIds: ignored);
		Session = next;
		return new MonitorEffect.SendStart(StartRequest(next));
	}

	public MonitorEffect? BeginRetry(long nowMs)
	{
		// Only a failure that never got a command id may be retried.
		if (Session is not { Phase: MonitorPhase.Failed, CommandId: null } s) { return null; }

		// The same idempotency key is kept, so a repeated start cannot create a second monitor.
		Session = s with { Phase = MonitorPhase.Requesting, ErrorCode = null, ErrorReason = null, ChangedAtMs = nowMs };
		return new MonitorEffect.SendStart(StartRequest(Session));
	}

	private static MonitorStartRequest StartRequest(MonitorSessionState s) => new(
		s.Target.OwnerId, s.Target.LocationId, s.CallId, s.Target.Extension, s.Target.ConnectionId, s.Mode,
		s.IdempotencyKey);

	public void StartResult(MonitorStartResult r, string key, long nowMs)
	{
		// Results for a replaced session or an earlier attempt are dropped by key and phase.
		if (Session is not { } s || s.IdempotencyKey != key || s.Phase != MonitorPhase.Requesting) { return; }

		Session = r switch
		{
			MonitorStartResult.Accepted a => s with
			{ CommandId = a.CommandId, Phase = s.SipCallId != null ? MonitorPhase.Ringing : MonitorPhase.WaitingCall,
				ChangedAtMs = nowMs },
			MonitorStartResult.Failed f => s with
			{ Phase = MonitorPhase.Failed, ErrorCode = f.Failure.Code, ErrorReason = f.Failure.Reason,
				ChangedAtMs = nowMs },
			_ => s,
		};
	}

	public IReadOnlyList<MonitorEffect> Observe(BoardView view, long nowMs)
	{
		// Orphans are reaped first, even when no session is held.
		var outbox = ReapOrphan(view, nowMs);
		if (Session is not { } s) { return outbox; }

		if (s.IsFinal)
		{
			// An ended or failed session stays visible for ShowEndedMs, e.g. until 8 s after its
			// last change, then clears.
			if (nowMs - s.ChangedAtMs >= ShowEndedMs) { Session = null; }
			return outbox;
		}

		// Target gone: whatever the monitor row still looks like, the supervisor lost authority.
		if (view.Epoch != s.Epoch || view.LocationId != s.Target.LocationId
			|| view.Status == BoardStatus.Denied
			|| view.Status == BoardStatus.Ready && !view.Rights.Monitor)
		{
			outbox.AddRange(End(s, "target_revoked", nowMs));
			return outbox;
		}

		if (view.Snapshot is not { } snap || view.Stale)
		{
			// Silence is not proof. A call that never produced a monitor row dies by itself.
			outbox.AddRange(Timeouts(s, nowMs));
			return outbox;
		}

		// Once the id is known only that row counts; before then, the first unignored row for this
		// call and target is adopted.
		var row = snap.Monitors.FirstOrDefault(m => s.MonitorId != null
			? m.Id == s.MonitorId
			: m.SupervisorConnectionId == s.Target.ConnectionId
				&& m.CallId == s.CallId
				&& !s.Ignored.Contains(m.Id));
		if (row is not null)
		{
			if (s.MonitorId is null)
			{
				s = s with { MonitorId = row.Id };
				// A stop that outran the callback: now that the id exists it cannot be lost.
				if (s.StopRequested && row.State != "ended")
				{
					outbox.Add(new MonitorEffect.SendStop(row.Id));
					s = s with { Phase = MonitorPhase.Stopping };
				}
			}

			if (row.State == "ended")
			{
				if (s.SipCallId != null) { outbox.Add(new MonitorEffect.HangUp(s.SipCallId)); }
				// An empty error string from the PBX is stored as no error.
				Session = s with { Phase = MonitorPhase.Ended, ErrorCode = string.IsNullOrEmpty(row.Error) ? null : row.Error,
					ChangedAtMs = nowMs };
				return outbox;
			}

			// Waiting means the PBX has not connected yet, nothing else. The call may already be
			// up by the time any snapshot sees it.
			s = s.Phase is MonitorPhase.Requesting or MonitorPhase.WaitingCall
				? row.State == "active"
					? s with { Phase = MonitorPhase.Active, ChangedAtMs = nowMs }
					: s.SipCallId == null
						? s with { ChangedAtMs = nowMs }
						: s with { Phase = MonitorPhase.Ringing, ChangedAtMs = nowMs }
				: s.Phase == MonitorPhase.Ringing && row.State == "active"
					? s with { Phase = MonitorPhase.Active, ChangedAtMs = nowMs }
					: s;

			// Mode is the PBX's to say.
			if (MonitorModes.Of(row.Mode) is { } mode)
			{
				if (mode != s.Mode)
				{
					s = s with { Mode = mode };
					if (s.SipCallId is { } same) { outbox.Add(new MonitorEffect.Relabel(same, mode)); }
				}
			}

			if (s.PendingMode is { } pending && pending == s.Mode) { s = s with { PendingMode = null }; }

			Session = s;
			outbox.AddRange(Timeouts(s, nowMs));
			return outbox;
		}

		// The row was known and has now vanished, so the session is ended and the stop is still
		// sent.
		if (s.MonitorId != null)
		{
			// Never remember a session we still have to end.
			outbox.AddRange(End(s, null, nowMs));
			return outbox;
		}

		// A call that does not exist any more cannot be waited for either.
		if (s.Phase is not MonitorPhase.Requesting
			&& snap.Calls.All(c => c.Id != s.CallId))
		{
			outbox.AddRange(End(s, "call_ended_before_answer", nowMs));
			return outbox;
		}

		Session = s;
		outbox.AddRange(Timeouts(s, nowMs));
		return outbox;
	}

	private List<MonitorEffect> Timeouts(MonitorSessionState s, long nowMs)
	{
		// Only a wait with no row and no peer call times out here; at 30 s it counts as a failure.
		if (s.Phase == MonitorPhase.WaitingCall && s.MonitorId is null && s.SipCallId is null
			&& nowMs - s.ChangedAtMs >= NoSessionMs)
		{
			return End(s, "pbx_timeout", nowMs, failed: true);
		}

		// The operator never answered: stop probing, do not leave a call phone ringing for ever.
		if (s.Phase == MonitorPhase.Ringing && nowMs - s.ChangedAtMs >= RingMs)
		{
			return End(s, "supervisor_no_answer", nowMs);
		}

		// Walking away from a wait that can end here is not a drop.
		if (s.Phase == MonitorPhase.Stopping && nowMs - s.ChangedAtMs >= NoSessionMs)
		{
			return End(s, null, nowMs);
		}

		// Writes the unchanged session back, which in Observe keeps the step's edits.
		Session = s;
		return [];
	}

	/// <summary>
	/// The stop that did not certainly reach the PBX: a row that appears later for the remembered
	/// call is stopped.
	/// </summary>
	private List<MonitorEffect> ReapOrphan(BoardView view, long nowMs)
	{
		if (Orphan is not { } o) { return []; }

		// The orphan expires on its deadline whether or not a row ever appeared.
		if (nowMs >= o.UntilMs) { Orphan = null; return []; }
		if (view.Snapshot is not { } snap || view.Stale) { return []; }

		var row = snap.Monitors.FirstOrDefault(x =>
			x.SupervisorConnectionId == o.ConnectionId && x.CallId == o.CallId && !o.Ignored.Contains(x.Id));
		if (row is null) { return []; }

		Orphan = null;
		// The record is used up by the first matching row; an ended row needs no stop.
		return row.State == "ended" ? [] : [new MonitorEffect.SendStop(row.Id)];
	}

	/// <summary>
	/// Only a monitor peer may ring, and only while the session still waits for its call.
	/// </summary>
	public bool Incoming(string sipCallId, string? remoteName, long nowMs)
	{
		if (Session is not { IsFinal: false, SipCallId: null } s || !MonitorText.IsMonitorName(remoteName, text)) { return false; }
		if (s.Phase is not (MonitorPhase.Requesting or MonitorPhase.WaitingCall)
			&& s.Phase != MonitorPhase.Stopping) { return false; }

		// Whichever side is slower must not be able to downgrade what the other side learned.
		var phase = s.Phase == MonitorPhase.WaitingCall ? MonitorPhase.Ringing : s.Phase;
		Session = s with { SipCallId = sipCallId, Phase = phase, ChangedAtMs = nowMs };
		return true;
	}

	public bool ShouldDecline(string sipCallId) => Session is { } s && s.SipCallId == sipCallId && (s.StopRequested || s.IsFinal);

	public void Answered(string sipCallId, long nowMs)
	{
		if (Session is not { } s || s.SipCallId != sipCallId || s.Phase is not (MonitorPhase.Ringing or MonitorPhase.WaitingCall)) { return; }

		Session = s with { Phase = MonitorPhase.Active, ChangedAtMs = nowMs };
	}

	public IReadOnlyList<MonitorEffect> CallEnded(string sipCallId, long nowMs)
	{
		if (Session is not { } s || s.SipCallId != sipCallId || s.IsFinal) { return []; }

		var outbox = new List<MonitorEffect>();
		// Without a monitor id the stop cannot be sent yet, so the target is remembered for a
		// later row.
		if (s.MonitorId is { } id) { outbox.Add(new MonitorEffect.SendStop(id)); } else { Remember(s, nowMs); }

		Session = s with { SipCallId = null, Phase = MonitorPhase.Ended, ChangedAtMs = nowMs };
		return outbox;
	}

	private void Remember(MonitorSessionState s, long nowMs) =>
		Orphan = new OrphanSession(s.CallId, s.Target.ConnectionId, s.Ignored, nowMs + NoSessionMs);

	public MonitorEffect? SwitchMode(PhoneSsMonitorMode mode, long nowMs)
	{
		// Only one mode change may be in flight, and only on an active monitor with a known id.
		if (Session is not { Phase: MonitorPhase.Active, MonitorId: { } id } s
			|| s.PendingMode != null || mode == s.Mode)
		{ return null; }

		Session = s with { PendingMode = mode, ModeErrorCode = null, ChangedAtMs = nowMs };
		return new MonitorEffect.SendMode(id, mode);
	}

	public void ModeResult(PhoneSsMonitorMode mode, MonitorFailure? failure)
	{
		// Success is left to the next snapshot, which clears PendingMode when the row shows the
		// mode.
		if (Session is not { } s || s.PendingMode != mode || failure is null) { return; }

		Session = s with { PendingMode = null, ModeErrorCode = failure.Code };
	}

	public IReadOnlyList<MonitorEffect> Stop(long nowMs)
	{
		if (Session is not { IsFinal: false } s) { return []; }

		var outbox = new List<MonitorEffect>();
		if (s.SipCallId is { } leg) { outbox.Add(new MonitorEffect.HangUp(leg)); }

		MonitorSessionState next;
		if (s.MonitorId is { } id)
		{
			outbox.Add(new MonitorEffect.SendStop(id));
			next = s with { Phase = MonitorPhase.Ended };
		}
		else if (s.Phase == MonitorPhase.Requesting)
		{
			// No row yet is not proof of absence: the start command may still have been queued.
			// Never answer such a call once the operator said stop. The call and the target are
			// remembered so that any row that appears later is stopped.
			Remember(s, nowMs);
			next = s with { StopRequested = true, Phase = MonitorPhase.Ended };
		}
		else if (s.Phase is MonitorPhase.Ringing or MonitorPhase.WaitingCall)
		{
			// Kept in Stopping so Observe can still learn the row id and stop it, and the peer
			// call is declined.
			next = s with { StopRequested = true, Phase = MonitorPhase.Stopping };
		}
		else
		{
			next = s with { Phase = MonitorPhase.Ended };
		}

		Session = next with { ChangedAtMs = nowMs };
		return outbox;
	}

	/// <summary>The location is going away; whatever this book still held must cease now.</summary>
	public IReadOnlyList<MonitorEffect> Terminate(long nowMs)
	{
		if (Session is not { IsFinal: false } s) { Session = null; return []; }

		return End(s, "target_revoked", nowMs);
	}

	public void Dismiss()
	{
		if (Session is { IsFinal: true }) { Session = null; }
	}

	private List<MonitorEffect> End(MonitorSessionState s, string? code, long nowMs, bool failed = false)
	{
		var outbox = new List<MonitorEffect>();
		if (s.SipCallId is { } same) { outbox.Add(new MonitorEffect.HangUp(same)); }
		if (s.MonitorId is { } remote) { outbox.Add(new MonitorEffect.SendStop(remote)); }
		else if (s.CommandId != null) { Remember(s, nowMs); }

		// A null code keeps any earlier error code.
		Session = s with { Phase = failed ? MonitorPhase.Failed : MonitorPhase.Ended, ErrorCode = code ?? s.ErrorCode,
			ChangedAtMs = nowMs };
		return outbox;
	}
}
