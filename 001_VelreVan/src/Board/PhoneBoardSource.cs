using VelreVan.Api;

namespace VelreVan.Board;

/// <summary>
/// <see cref="IBoardSource"/> over a live <see cref="PhoneApi"/>. The facade is
/// resolved per call: after the user signs out (or before they ever sign in) the facade is null,
/// and the call fails with a 401 instead of crashing.
/// </summary>
public sealed class PhoneBoardSource(Func<PhoneApi?> api) : IBoardSource
{
    /// <summary>
    /// Resolved on every access, so a sign-in or sign-out between calls takes effect immediately.
    /// </summary>
    private PhoneApi Api => api() ?? throw new PhoneApiException(401, "not_signed_in", "not signed in");

    public Task<BoardState> StateAsync(string ownerId, string locationId, CancellationToken ct)
        => Api.BoardStateAsync(ownerId, locationId, ct);
    public Task<BoardToday> TodayAsync(string ownerId, string locationId, CancellationToken ct)
        => Api.BoardTodayAsync(ownerId, locationId, ct);
    public Task WatchAsync(string ownerId, string locationId, CancellationToken ct)
        => Api.BoardWatchAsync(ownerId, locationId, ct);
}
