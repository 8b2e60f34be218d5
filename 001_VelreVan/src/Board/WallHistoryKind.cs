namespace VelreVan.Board;

/// <summary>Integer/percent/seconds/score — display condensation unique to wall cells.</summary>
public enum WallHistoryKind
{
    /// <summary>
    /// Selects how a wall cell shrinks its number for display.
    /// </summary>
    Count,
    Pct,
    Sec,
    Score,
}
