using System.Collections.Generic;

namespace VelreVan.Api;

/// <summary>
/// Minimal view the board reducer needs from a history period.
/// </summary>
public interface IBoardHistorySet
{
    /// <summary>
    /// Figures for the whole period across all queues.
    /// </summary>
    BoardHistoryDigits Total { get; }
    IReadOnlyDictionary<string, BoardHistoryDigits> Queues { get; }
    /// <summary>
    /// Per-agent integers keyed by agent id.
    /// </summary>
    IReadOnlyDictionary<string, int> Agents { get; }
}
