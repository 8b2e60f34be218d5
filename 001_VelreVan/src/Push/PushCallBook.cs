using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace VelreVan.Push;

/// <summary>
/// Сводит push-уведомление о входящем звонке с SIP-звонком. Ключ - идентификатор
/// звонка, одинаковый в push и в SIP.
///
/// Состояния записи:
///
/// - Pending - push получен, placeholder показан, INVITE еще не пришел.
/// - Bound - пришел INVITE для этого звонка.
/// - Answered - трубку подняли.
/// - Declined - звонок отклонили через уведомление до прихода INVITE; INVITE в пределах
///   DeclineHoldMs получает отказ.
/// - Ended - звонок завершен, отменен или просрочен; повторный push игнорируется.
/// </summary>
public sealed class PushCallBook
{
	public enum State
	{
		Pending,
		Bound,
		Answered,
		Declined,
		Ended
	}

	public abstract record PushDecision
	{
		/// <summary>Показать placeholder с этим идентификатором.</summary>
		public sealed record Show(string PlaceholderId) : PushDecision;

		/// <summary>
		/// Push не показывается; Reason - причина (expired, duplicate, already_ringing,
		/// declined, ended, past_deadline).
		/// </summary>
		public sealed record Ignore(string Reason) : PushDecision;
	}

	public abstract record CancelDecision
	{
		/// <summary>
		/// Pending-запись отменена: показанный placeholder нужно завершить.
		/// </summary>
		public sealed record EndPending(string PlaceholderId) : CancelDecision;

		/// <summary>
		/// Завершать нечего: звонок закончен, отклонен, уже идет или неизвестен.
		/// </summary>
		public sealed record Ignore(string Reason) : CancelDecision;
	}

	public abstract record InviteDecision
	{
		/// <summary>
		/// INVITE для pending-записи: запись переходит в Bound, placeholder связывается со звонком.
		/// </summary>
		public sealed record Bind(string PlaceholderId) : InviteDecision;

		/// <summary>
		/// Обычный SIP-вызов без недавнего уведомления.
		/// </summary>
		public sealed record New : InviteDecision;

		/// <summary>Повторный INVITE после Bound/Answered, состояние не меняется.</summary>
		public sealed record Duplicate : InviteDecision;

		/// <summary>
		/// Звонок отклонен через уведомление; All - отклонение всех вызовов.
		/// </summary>
		public sealed record Reject(bool All = false) : InviteDecision;
	}

	/// <summary>
	/// For call id "abc" the placeholder id is "push:abc".
	/// </summary>
	public const string PlaceholderPrefix = "push:";

	/// <summary>Причина Ignore для push с уже прошедшим дедлайном.</summary>
	public const string PastDeadlineReason = "past_deadline";

	private sealed class Entry
	{
		public State State;
		public readonly string? PlaceholderId;
		public readonly long CreatedAt;
		public long ChangedAt;
		public readonly long? DeadlineMs;

		/// <summary>Для Declined: true, если отклонить нужно все вызовы пользователя.</summary>
		public bool All;

		public Entry(State state, string? placeholderId, long createdAt, long? deadlineMs = null)
		{
			State = state;
			PlaceholderId = placeholderId;
			CreatedAt = createdAt;
			ChangedAt = createdAt;
			DeadlineMs = deadlineMs;
		}
	}

	private readonly Func<long> _now;

	/// <summary>
	/// Call ids must match exactly, case included.
	/// </summary>
	private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);

	private readonly Lock _lock = new();

	public PushCallBook(
		Func<long>? now = null,
		long inviteWaitMs = 12000L,
		long memoryMs = 600000L,
		long declineHoldMs = 20000L)
	{
		// Deadlines and expiries are seconds times 1000, so an injected clock must return Unix
		// milliseconds.
		_now = now ?? (static () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
		InviteWaitMs = inviteWaitMs;
		MemoryMs = memoryMs;
		DeclineHoldMs = declineHoldMs;
	}

	/// <summary>Сколько ждать INVITE после показа push.</summary>
	public long InviteWaitMs { get; }

	public long MemoryMs { get; }

	public long DeclineHoldMs { get; }

	public static string PlaceholderIdOf(string callId)
	{
		return PlaceholderPrefix + callId;
	}

	/// <summary>Входящий push: показать placeholder или проигнорировать.</summary>
	public PushDecision OnIncoming(CallPush push)
	{
		lock (_lock)
		{
			long t = _now();
			Prune(t);
			// Expiry is checked before the lookup, so an expired repeat push reports "expired"
			// rather than "duplicate".
			if (push.Expired(t, CallPush.ExpiryGraceMs))
			{
				return new PushDecision.Ignore("expired");
			}

			bool hasEntry = this._entries.TryGetValue(push.CallId, out Entry? entry);
			if (hasEntry)
			{
				Entry existing = entry!;
				return new PushDecision.Ignore(
					existing.State switch
					{
						   State.Pending => "duplicate",
						   State.Bound or State.Answered => "already_ringing",
						   State.Declined => "declined",
						   State.Ended or _ => "ended"
					});
			}

			/*
			 * Дедлайн звонка уже прошел: показывать нечего, а запись Ended
			 * заставит повторный push игнорироваться.
			 */
			if (push.PastDeadline(t, CallPush.DeadlineGraceMs, CallPush.DeadlineImplausibleMs))
			{
				// A null placeholder is enough here, because this entry can never become Pending
				// again.
				_entries[push.CallId] = new Entry(State.Ended, null, t);
				return new PushDecision.Ignore(PastDeadlineReason);
			}

			string id = PlaceholderIdOf(push.CallId);
			_entries[push.CallId] = new Entry(
				State.Pending,
				id,
				t,
				push.DeadlineAtSec is { } dl ? dl * 1000L : null);
			return new PushDecision.Show(id);
		}
	}

	/// <summary>
	/// Отмена push. Pending переходит в Ended, показанный placeholder нужно закрыть.
	/// В остальных состояниях ничего не завершается; у Declined снимается флаг All.
	/// </summary>
	public CancelDecision OnCancel(string callId)
	{
		lock (_lock)
		{
			long t = _now();
			Prune(t);
			if (!this._entries.TryGetValue(callId, out Entry? entry))
			{
				// Отмена пришла раньше push: запись Ended заставит поздний push игнорироваться.
				this._entries[callId] = new Entry(State.Ended, null, t);
				return new CancelDecision.Ignore("unknown");
			}

			switch (entry.State)
			{
				case State.Pending:
					entry.State = State.Ended;
					entry.ChangedAt = t;
					// Pending entries are created only in OnIncoming, always with a placeholder
					// id.
					return new CancelDecision.EndPending(entry.PlaceholderId!);
				// Any state value not listed is treated like Ended.
				default:
				case State.Ended:
					return new CancelDecision.Ignore("ended");
				case State.Declined:
					// After a cancel, a later INVITE in the hold window is still rejected, but
					// only as a single call.
					entry.All = false;
					return new CancelDecision.Ignore("ended");
				case State.Bound:
					return new CancelDecision.Ignore("bound");
				case State.Answered:
					return new CancelDecision.Ignore("answered");
			}
		}
	}

	/// <summary>
	/// Входящий SIP INVITE. Пустой call-id - New. Pending переходит в Bound (Bind),
	/// Bound и Answered - Duplicate, Declined в пределах DeclineHoldMs - Reject.
	/// Во всех остальных случаях запись становится Bound и возвращается New.
	/// </summary>
	public InviteDecision OnInvite(string pbxCallId)
	{
		// A blank id is answered without the lock and leaves the book unchanged.
		if (string.IsNullOrWhiteSpace(pbxCallId))
		{
			return new InviteDecision.New();
		}
		lock (_lock)
		{
			long t = _now();
			Prune(t);
			_entries.TryGetValue(pbxCallId, out Entry? entry);
			State? state = entry?.State;
			if (state is not null)
			{
				switch (state)
				{
					case State.Pending:
						entry!.State = State.Bound;
						entry.ChangedAt = t;
						return new InviteDecision.Bind(entry.PlaceholderId!);
					case State.Bound or State.Answered:
						return new InviteDecision.Duplicate();
					case State.Declined:
						// The hold runs from the moment of the decline (ChangedAt), not from when
						// the push arrived. With DeclineHoldMs 20000, a decline at 50000 rejects
						// INVITEs up to 70000.
						if (t - entry!.ChangedAt <= DeclineHoldMs)
						{
							// Отклонение еще в силе. Флаг All действует только до дедлайна звонка.
						   return new InviteDecision.Reject(entry.All
								&& (entry.DeadlineMs is not { } decline || t <= decline + CallPush.DeadlineInviteSlackMs));
						}
						break;
				}
			}

			// Звонок без действующей push-записи: запоминаем его как Bound.
			this._entries[pbxCallId] = new Entry(State.Bound, null, t);
			return new InviteDecision.New();
		}
	}

	/// <summary>Трубку подняли. Только Bound переходит в Answered.</summary>
	public void OnAnswered(string pbxCallId)
	{
		// An answer that arrives before the INVITE (Pending) is ignored.
		Move(pbxCallId, s => s == State.Bound, State.Answered);
	}

	/// <summary>
	/// Завершение звонка: Bound и Answered переходят в Ended, остальные состояния не меняются.
	/// </summary>
	public void OnEnded(string pbxCallId)
	{
		Move(pbxCallId, static s => s is State.Bound or State.Answered, State.Ended);
	}

	/// <summary>
	/// Отклонение через уведомление. Только Pending переходит в Declined; all - отклонить
	/// все вызовы. Возвращает false, если записи нет или она уже не Pending.
	/// </summary>
	public bool OnDeclined(string callId, bool all = false)
	{
		lock (_lock)
		{
			if (!_entries.TryGetValue(callId, out Entry? entry) ||
				entry.State != State.Pending)
			{
				return false;
			}
			entry.State = State.Declined;
			// This path does not prune, so an entry older than MemoryMs can still be declined
			// until the next prune.
			entry.ChangedAt = _now();
			entry.All = all;
			return true;
		}
	}

	/// <summary>
	/// Истекло ожидание INVITE после показа push: Pending переходит в Ended.
	/// Возвращает false, если запись не Pending.
	/// </summary>
	public bool OnInviteTimeout(string callId)
	{
		return Move(callId, static s => s == State.Pending, State.Ended);
	}

	/// <summary>Текущее состояние записи или null, если ее нет.</summary>
	public State? StateOf(string callId)
	{
		lock (_lock)
		{
			return _entries.TryGetValue(callId, out Entry? entry) ? entry.State : null;
		}
	}

	/// <summary>
	/// Сколько ждать INVITE после показа push: по дедлайну уведомления, но не меньше 3 секунд;
	/// без дедлайна - по сроку действия уведомления с запасом graceMs.
	/// </summary>
	public static long InviteWaitFor(
		CallPush push,
		long nowMs,
		long inviteWaitMs,
		long graceMs = CallPush.ExpiryGraceMs)
	{
		// Example with a deadline: now 100000, deadline 110 s gives 110000 - 100000 + 2000 =
		// 12000, capped by inviteWaitMs and never below 3000, even past the deadline. Without a
		// deadline: expiry 100 s, now 150000 gives 100000 + 60000 - 150000 = 10000, floored at 0.
		return push.DeadlineAtSec is { } dl
			 ? Math.Max(Math.Min(inviteWaitMs, dl * 1000L - nowMs + CallPush.DeadlineInviteSlackMs), CallPush.MinInviteWaitMs)
			 : Math.Min(inviteWaitMs, Math.Max((push.ExpiresAtSec * 1000L) + graceMs - nowMs, 0L));
	}

	private bool Move(string callId, Func<State, bool> from, State to)
	{
		lock (_lock)
		{
			if (!_entries.TryGetValue(callId, out Entry? entry) ||
				!from(entry.State))
			{
				return false;
			}
			entry.State = to;
			entry.ChangedAt = _now();
			return true;
		}
	}

	/// <summary>
	/// Age is measured from CreatedAt, so a state change never extends an entry's life. Only
	/// OnIncoming, OnCancel and OnInvite prune.
	/// </summary>
	private void Prune(long t)
	{
		// Keys are collected first so the dictionary is not changed while it is being enumerated.
		foreach (string key in _entries
			.Where(p => t - p.Value.CreatedAt > MemoryMs)
			.Select(p => p.Key)
			.ToList())
		{
			_entries.Remove(key);
		}
	}
}
