using VelreVan.Api;

namespace VelreVan.Transfer;

/// <summary>
/// The transfer picker's favourite numbers, kept in one place.
///
/// The cached list is shown at once on start. The server's answer is always adopted, so saves made elsewhere land
/// here too. A refused save reverts the list to what the server last said. A 404 means the cloud has no such API:
/// the list is hidden and the cache is dropped.
/// </summary>
public sealed class TransferFavoritesRepo
{
    private readonly ITransferFavoritesBackend _api;
    private readonly Action<string?> _writeCache;
    /// <summary>
    /// Lets one backend call run at a time, so answers are adopted, and the cache is written, in
    /// the order the calls got in.
    /// </summary>
    private readonly SemaphoreSlim _queue = new(1, 1);
    /// <summary>
    /// The revert target for a refused save: the last server answer, or the decoded cache until one
    /// arrives.
    /// </summary>
    private TransferFavoritesList? _server;

    /// <param name="cached">The list the last start read, re-encoded (TransferJson.Encode); null when there was none.</param>
    public TransferFavoritesRepo(ITransferFavoritesBackend api, string? cached, Action<string?> writeCache)
    {
        _api = api;
        _writeCache = writeCache;
        _server = List = TransferJson.Decode(cached);
    }

    /// <summary>The current favourites list; null when there is none.</summary>
    public TransferFavoritesList? List { get; private set; }

    /// <summary>True once the cloud answered 404; the cache is dropped with it. A later successful answer clears it.</summary>
    public bool Hidden { get; private set; }

    public event Action? Changed;

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        // Awaited outside the try: a cancelled wait took no slot, so it must not reach the
        // Release.
        await _queue.WaitAsync(ct);
        try { Accept(await _api.GetAsync(ct)); }
        catch (PhoneApiException e) { Refused(e); }
        finally { _queue.Release(); }
    }

    /// <summary>
    /// Saves the whole list optimistically: the edit shows at once, then the server's answer is adopted. On a refusal
    /// the list reverts to the server's last answer (a 404 also latches Hidden) and the refusal is returned; null on success.
    /// </summary>
    public async Task<PhoneApiException?> SaveAsync(IReadOnlyList<TransferFavorite> items, CancellationToken ct = default)
    {
        // Shown before queueing, so the edit appears even while another call runs. With no list
        // yet, nothing shows until the answer.
        if (List is { } current) { List = current with { Items = items }; Changed?.Invoke(); }

        await _queue.WaitAsync(ct);
        try
        {
            Accept(await _api.SaveAsync(items, ct));
            return null;
        }
        catch (PhoneApiException e)
        {
            Refused(e);
            // Drops the optimistic edit; after a 404 _server is already null. Changed may fire
            // twice on this path.
            List = _server;
            Changed?.Invoke();
            return e;
        }
        finally { _queue.Release(); }
    }

    /// <summary>A fresh answer lifts the latch and becomes the list; the cache is written from it.</summary>
    private void Accept(TransferFavoritesList got)
    {
        _server = List = got;
        Hidden = false;
        _writeCache(TransferJson.Encode(got));
        Changed?.Invoke();
    }

    /// <summary>Any failure other than 404 keeps whatever the server last said.</summary>
    private void Refused(PhoneApiException e)
    {
        if (e.Status != 404) return;
        Hidden = true;
        _server = List = null;
        _writeCache(null);
        Changed?.Invoke();
    }
}
