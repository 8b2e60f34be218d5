namespace VelreVan.Transfer;

/// Reads and saves the transfer favourites.
public interface ITransferFavoritesBackend
{
    /// <summary>
    /// SaveAsync returns the saved list, which may differ from the items sent in.
    /// </summary>
    Task<TransferFavoritesList> GetAsync(CancellationToken ct);
    Task<TransferFavoritesList> SaveAsync(IReadOnlyList<TransferFavorite> items, CancellationToken ct);
}
