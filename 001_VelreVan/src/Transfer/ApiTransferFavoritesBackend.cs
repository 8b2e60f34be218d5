using VelreVan.Api;

namespace VelreVan.Transfer;

/// <summary>
/// Reads and saves the transfer favourites through the phone API, scoped to the owner and this PC's location.
/// Failures surface as PhoneApiException.
/// </summary>
public sealed class ApiTransferFavoritesBackend(PhoneApi api, string ownerId, string locationId) : ITransferFavoritesBackend
{
    public Task<TransferFavoritesList> GetAsync(CancellationToken ct) => api.MyTransferFavoritesAsync(ownerId, locationId, ct);

    /// <summary>
    /// Sends the full list, not a change; the repo adopts the list this returns rather than the
    /// items passed in.
    /// </summary>
    public Task<TransferFavoritesList> SaveAsync(IReadOnlyList<TransferFavorite> items, CancellationToken ct) => api.SetMyTransferFavoritesAsync(ownerId, locationId, items, ct);
}
