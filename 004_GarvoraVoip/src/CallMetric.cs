namespace Garvora.Voip;

/// <summary>
/// The call layer's typed view of its observability stream — what
/// the runtime counters ("ICE restart 34 s after settle", "media re-routed", "turn leg
/// died with the call") are built out of, as data the host actually reads.
/// It is NOT a second metrics registry: the two fact channels feeding it —
/// <see cref="VoipCall.Media"/>'s path/stats state channels and the
/// <see cref="VoipCall.Events"/> stream — are already the authoritative
/// record, and the aggregation into "N% calls used path X" is downstream
/// observability work. The dependency rule this type serves: it lives in
/// Garvora.Voip, below Garvora.Observability.
/// </summary>
public abstract record CallMetric
{
	/// <summary>The call's ICE gather settled — the budget ran out or a usable relay candidate arrived.
	/// Exactly one per call, at the first offer/transport selection (gather is per-call, so this instant is
	/// the settled path). The costly outcomes are matched by the gather report's own <c>reason</c> string —
	/// not enumerated here, so the metric enum never mirrors the report's.</summary>
	public sealed record Gather(GatherReport Report) : CallMetric;

	/// <summary>
	/// An ICE restart was attempted — the `telephony.call.ice_restart` event, carried here
	/// typed with its reason so downstream reduction bucketing never parses renderer message text.
	/// </summary>
	public sealed record IceRestart(int Attempt, string Reason) : CallMetric;

	/// <summary>
	/// The restart cap was spent without recovery — the
	/// `telephony.call.ice_restart_exhausted` event, typed with its reason.
	/// </summary>
	public sealed record IceRestartGaveUp(int Attempts, string Reason) : CallMetric;

	/// <summary>
	/// A TURN allocation expired under a live call — the lifetime's account:
	/// <c>Recovered</c> says whether the bounded re-gather worked.
	/// </summary>
	public sealed record TurnExpiredAtCall(bool Recovered) : CallMetric;

	/// <summary>
	/// The negotiated media path changed mid-call — the live transition, distinct
	/// from the initial selection (`Gather` carries that). <c>Path</c> is the path now in use — direct
	/// when the restart found one — or <c>null</c> when the leg came up local-only.
	/// </summary>
	public sealed record MediaPathChanged(MediaPath? Path, bool TurnsOnly) : CallMetric;

	/// <summary>
	/// A live path switch or policy fallback. <c>From</c>=<c>(stuck path, feeding context)</c>,
	/// <c>To</c>=<c>(next path, policy)</c>. <c>RecoveryMs</c> is the switch→ICE-Connected time and set
	/// only on <c>Result</c> <c>Switched</c>; a <c>GaveUp</c> carries no recovery time (definite no-path
	/// comes from ICE's immediate failure, not a completion delay). Reports reduce these per aggregation
	/// unit.
	/// </summary>
	public sealed record MediaSwitch(
		string From,
		string To,
		string Reason,
		string Result,
		int? RecoveryMs,
		string? PolicyId) : CallMetric;
}

/// <summary>One candidate pair's transport, in the report vocabulary — the wire
/// strings a <c>GatherReport.via</c> carries (`"direct"`/`"turn_udp"`/…), so the field converts without a
/// switch at each use site.</summary>
public static class MediaPaths
{
	/// <summary>The report's wire name for this path — `"direct"` / `"turn_udp"` / `"turn_tcp"` /
	/// `"turn_tls"` — the strings a <c>GatherReport.via</c> carries, read here in one place instead of a
	/// switch at each report builder.</summary>
	public static string Wire(this MediaPath p) => p switch
	{
		MediaPath.Direct => "direct",
		MediaPath.TurnUdp => "turn_udp",
		MediaPath.TurnTcp => "turn_tcp",
		_ => "turn_tls",
	};

	/// <summary>Map an ICE candidate's (type, relay protocol) pair into the report's
	/// vocabulary: a relay candidate is TURN on its relay protocol, host/srflx/prflx are direct,
	/// anything unrecognized is silence.</summary>
	public static MediaPath? Of(string? localType, string? relayProtocol) => localType switch
	{
		"relay" => relayProtocol switch {
			"udp" => MediaPath.TurnUdp,
			"tcp" => MediaPath.TurnTcp,
			"tls" or "turns" => MediaPath.TurnTls,
			_ => null,
		},
		"host" or "srflx" or "prflx" => MediaPath.Direct,
		_ => null,
	};
}
