using System.Threading;
using System.Threading.Tasks;
using VelreVan.Api;

namespace VelreVan.Board;

/// <summary>
/// The board's reads: the current <see cref="StateAsync"/>, today's figures via
/// <see cref="TodayAsync"/>, and a held watch via <see cref="WatchAsync"/>.
/// </summary>
public interface IBoardSource
{
    /// <summary>
    /// Every read is scoped to an owner and a location.
    /// </summary>
    Task<BoardState> StateAsync(string ownerId, string locationId, CancellationToken ct);
    Task<BoardToday> TodayAsync(string ownerId, string locationId, CancellationToken ct);
    /// <summary>
    /// Runs while the watch is held; cancelling ct ends it.
    /// </summary>
    Task WatchAsync(string ownerId, string locationId, CancellationToken ct);
}
