/*
 * Bundles a call's replaceable hooks with defaults: a millisecond tick clock, no network kind, no
 * stored media, a save that does nothing, and stats polling off.
 */
using System;
using VelreVan.Diag;
using Garvora.Voip;

namespace VelreVan.Calls;

public sealed record PhoneCallOptions
{
	/// <summary>
	/// Defaults to Environment.TickCount64, milliseconds since system start, which changes to the
	/// wall clock do not move.
	/// </summary>
	public Func<long> Mono { get; init; } = () => Environment.TickCount64;
	public Func<string?> NetKind { get; init; } = () => null;
	public CallReportOutbox? Outbox { get; init; }
	public TurnAtCallJournal? TurnJournal { get; init; }
	public WakeTraces Traces { get; init; } = new();
	public Func<string?> LoadMedia { get; init; } = () => null;
	public Action<string> SaveMedia { get; init; } = _ => { };
	/// <summary>Опрос статистики вызова (getStats); по умолчанию выключен.</summary>
	public bool PollStats { get; init; } = false;
}
