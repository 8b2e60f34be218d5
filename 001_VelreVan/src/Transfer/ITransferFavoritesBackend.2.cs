/*
 * Reads and saves transfer favorites; saving answers with a list.
 */
namespace VelreVan.Transfer;

public interface ITransferFavoritesBackend
{
    Task<TransferFavoritesList> GetAsync(CancellationToken ct);
    Task<TransferFavoritesList> SaveAsync(IReadOnlyList<TransferFavorite> items, CancellationToken ct);
}
