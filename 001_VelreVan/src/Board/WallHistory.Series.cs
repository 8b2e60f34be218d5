namespace VelreVan.Board;

/// <summary>One wall-history series as the host resolved it: a scope crossed with a metric.</summary>
public sealed record WallHistoryTarget(WallHistoryScope Scope, WallHistoryMetric Metric)
{
    /// <summary>
    /// The series' stable id: the scope's discriminant, then the metric's id —
    /// <c>t.queue-calls</c>, <c>qMARKETING.queue-sla</c>,
    /// <c>a5001.agent-talk-seconds</c>. It keys the cached history file, so
    /// every scope and every metric gets its own, and two series never
    /// overwrite one another.
    /// </summary>
    public string Id => (Scope switch
    {
        WallHistoryScope.Total => "t",
        WallHistoryScope.Queue queue => "q" + queue.GroupExtension,
        WallHistoryScope.Agent agent => "a" + agent.Extension,
        _ => "t",
    }) + "." + WallHistory.MetricId(Metric);
}

/// <summary>
/// One cached day of a wall-history series. <c>Known</c> is what separates a
/// day *nobody measured* (gap-fill — the cache predates it, or the gap is
/// longer than the history) from a day that was <i>measured as zero</i> — and
/// a gap has to break a line where a measured dip does not.
/// </summary>
public sealed record WallHistoryPoint(string Day, bool Known, double? Value);

/// <summary>
/// The vocabulary of a period: one slice of a series' timeline, already
/// reduced to the gap-filled points, amount and scale the board
/// paints — so the extension module only draws; the shaping is Core's.
/// </summary>
/// <param name="Points">The slice's days, oldest first, gap-filled — unmeasured days present with a null value; <see cref="Board.WallHistoryView.KnownDays"/> counts the measured ones, so the state keys off that, not off this list's length.</param>
/// <param name="Period">The number of periods since the anchor period; <c>0</c> is the period ending on today.</param>
/// <param name="PerDay">The sum divided by the days the period spans, when present.</param>
/// <param name="KnownDays">The number of measured days in the slice.</param>
/// <param name="Max">The largest measured value in the slice (<c>0</c> when none) — the strip's percentage reference.</param>
/// <param name="IsCount">Whether the metric counts things (so the amount reads <c>4 calls</c> and the scale <c>5.2/day</c>).</param>
/// <param name="FirstKnownDay">The oldest measured day anywhere in the series, unframed.</param>
public sealed record WallHistoryView(
    IReadOnlyList<WallHistoryPoint> Points,
    double? Period,
    double? PerDay,
    int KnownDays,
    double Max,
    bool IsCount,
    string? FirstKnownDay)
{
    /// <summary>The newest measured day's index into <see cref="Points"/>, or <c>null</c> for an all-gap slice.</summary>
    public int? LastKnownIndex
    {
        // The scan runs newest to oldest and stops at the first measured day, so a trailing run of
        // gaps is skipped without walking the whole slice.
        get
        {
            for (var i = Points.Count - 1; i >= 0; i--)
            {
                // Known decides it rather than the value, so a day measured as zero still counts
                // as the last measured day while a gap never does.
                if (Points[i].Known)
                {
                    return i;
                }
            }

            // Null means every point is a gap, for an empty list as well; with Points of three
            // gaps and none known, the loop ends with no index and the caller sees null rather
            // than zero.
            return null;
        }
    }
}
