using System.Collections.Generic;

namespace VelreVan.Coach;

/// A search over every tip the company has written, apart from the daily three.
public sealed record TipSearchUi(
    bool Busy = false,
    IReadOnlyList<CoachCard>? Cards = null,
    bool Failed = false);
