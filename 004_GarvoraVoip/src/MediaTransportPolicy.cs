namespace Garvora.Voip;

/// <summary>The typed media transport policy — the planner's one input, fixed at
/// call start and on the trace grid (media metrics are only filterable/groupable where
/// the policy is typed — not free text, not an isolation host config). Never derived from AIS, the number string,
/// or the currently successful path.</summary>
/// <param name="Id">The low-cardinality policy id — <c>legacy</c>, <c>ais_preferred</c>,
/// <c>ais_required</c>, <c>local_fallback</c> per the frozen vocabulary, or a <c>x_</c>-prefixed
/// experimental one.</param>
public sealed record MediaTransportPolicy(
	string Id,
	bool TurnsOnlyMode,
	bool TurnsOnlyFallback)
{
	/// <summary>Legacy: today's gathering backoff.</summary>
	public static readonly MediaTransportPolicy Legacy = new("legacy", false, false);
}
