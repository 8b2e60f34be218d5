using System.Collections.Generic;

namespace VelreVan.Ring;

/// <summary>
/// A compacted grid: the rows kept, how many are not listed, and the
/// fallback to use.
/// </summary>
public sealed record GridCompact(
    IReadOnlyList<GridRow> Rows, int More, GridFallback Fallback);
