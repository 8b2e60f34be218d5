/*
 * Declares the board and console status enums, plus two seams. IBoardSource makes three awaited
 * calls, each keyed by owner id, location id and a cancellation token. IPaBoardSink receives
 * snapshot, today and local-state frames and a revocation reason.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using VelreVan.Api;

namespace VelreVan.Board
{
    public enum BoardStatus
    {
        Idle,

        Loading,

        Ready,

        Denied,
    }

    public enum ConsoleCallActionKind
    {
        Transcript,

        CoachAttach,

        CoachDetach,
    }

    /// <summary>
    /// Ready is 3 here but 2 in BoardStatus, and Denied is 2 here but 3 there, so map between the
    /// two by name, not by casting.
    /// </summary>
    public enum ConsolePhase
    {
        Idle,

        NoData,

        Denied,

        Ready,
    }

    [ExcludeFromCodeCoverage]
    public interface IBoardSource
    {
        Task<BoardState> StateAsync(string ownerId, string locationId, CancellationToken ct);

        Task<BoardToday> TodayAsync(string ownerId, string locationId, CancellationToken ct);

        Task WatchAsync(string ownerId, string locationId, CancellationToken ct);
    }

    [ExcludeFromCodeCoverage]
    public interface IPaBoardSink
    {
        void OnSnapshot(PaBoardSnapshotFrame f);

        void OnToday(PaBoardTodayFrame f);

        void OnLocalState(PaBoardLocalState s);

        void OnLocalRevoked(string reason);
    }
}
