using VelreVan.Transfer;

namespace VelreVan.Tests.Calllog;

/// <summary>Transfer favourites: TransferFavoritesRepo over ApiTransferFavoritesBackend as XferHub joins them,
/// the cache a string the test holds, the cloud API a loopback server.</summary>
public sealed class TransferFavoritesTests : IDisposable
{
    private readonly LoopbackApi _cloud = new();
    /// <summary>
    /// The cache starts with one row, so the repo has a list before any request, and the first test
    /// reads it straight away.
    /// </summary>
    private string? _cache = TransferJson.Encode(new TransferFavoritesList([new TransferFavorite("ext", "102", "Bob")], false, 10));
    private readonly TransferFavoritesRepo _repo;

    /// <summary>
    /// The save callback writes back into _cache, so the tests can see what the repo stored,
    /// including null after a 404.
    /// </summary>
    public TransferFavoritesTests() =>
        _repo = new TransferFavoritesRepo(new ApiTransferFavoritesBackend(_cloud.Api, "own-1", "loc-1"), _cache, json => _cache = json);

    private const string TwoRows =
        """{"items":[{"kind":"ext","target":"103","label":"Carol"},{"kind":"external","target":"+15550102030","label":"Desk"}],"externalAllowed":true,"max":10}""";

    [Fact]
    public async Task TheCachedListShowsAtOnceTheServersAnswerReplacesItAndASaveSendsTheWholeOrderedList()
    {
        Assert.Equal("102", Assert.Single(_repo.List!.Items).Target);

        var server = _cloud.Answer(200, TwoRows);
        await _repo.RefreshAsync();
        var (line, _) = await server;
        Assert.StartsWith("GET /sip/my-transfer-favorites?", line);
        Assert.Contains("ownerId=own-1", line);
        Assert.Equal(["103", "+15550102030"], _repo.List!.Items.Select(i => i.Target));
        Assert.Equal(["103", "+15550102030"], TransferJson.Decode(_cache)!.Items.Select(i => i.Target));

        // A step of -1 moves the second row up one place, so the external number becomes first.
        var reordered = TransferFavoritesLogic.MoveBy(_repo.List.Items, _repo.List.Items[1].Key, -1);
        // The server's answer repeats the new order, and the repo's list afterwards must match it.
        server = _cloud.Answer(200, """{"items":[{"kind":"external","target":"+15550102030"},{"kind":"ext","target":"103"}],"externalAllowed":true,"max":10}""");
        Assert.Null(await _repo.SaveAsync(reordered));
        var (post, body) = await server;
        Assert.Equal("POST /sip/my-transfer-favorites", post);
        // The external number must appear in the body before "103", so the list goes out in its
        // new order; a missing number gives -1 and fails the lower bound.
        Assert.InRange(body.IndexOf("5550102030", StringComparison.Ordinal), 0, body.IndexOf("\"103\"", StringComparison.Ordinal));
        Assert.Equal("+15550102030", _repo.List!.Items[0].Target);
    }

    [Fact]
    public async Task ARefusedSaveRevertsToTheServersListAndA404HidesTheListAndDropsTheCache()
    {
        var server = _cloud.Answer(200, TwoRows);
        await _repo.RefreshAsync();
        await server;

        // A 409 with a code word is returned to the caller, and the list stays the one from the
        // last refresh, not the list that was refused.
        server = _cloud.Answer(409, """{"error":{"code":"external_not_allowed"}}""");
        var refused = await _repo.SaveAsync([new TransferFavorite("external", "+15550109999")]);
        await server;
        Assert.Equal("external_not_allowed", refused!.Code);
        Assert.Equal(["103", "+15550102030"], _repo.List!.Items.Select(i => i.Target));
        Assert.False(_repo.Hidden);

        // A 404 with an empty body hides the feature rather than counting as an error.
        server = _cloud.Answer(404, "");
        await _repo.RefreshAsync();
        await server;
        Assert.True(_repo.Hidden);
        Assert.Null(_repo.List);
        Assert.Null(_cache);
    }

    public void Dispose() => _cloud.Dispose();
}
