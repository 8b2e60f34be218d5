namespace VelreVan.Ring;

/// <summary>
/// One evaluation of a missed ringing call's view. <paramref name="Done"/> is a settled answer
/// with no outcome.
/// </summary>
public sealed record RingOutcomeState(RingOutcome? Outcome = null, RingGridView? View = null, bool Done = false);
