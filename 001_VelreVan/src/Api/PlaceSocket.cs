namespace VelreVan.Api
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using VelreVan.Coach;

    /// <summary>
    /// One place's live channels — a contour reads its own endpoint/origin/Cognito
    /// pool/owner space, a main place (<see cref="BrandCtx"/> null) the main contour's.
    /// </summary>
    public sealed record PlaceSocket(
        string? Brand,
        Func<string> WsBase,
        Func<CancellationToken, Task<string?>> IdToken,
        Func<string> Origin)
    {
        /// <summary>Builds the channels for a contour context, or the main contour's when none is given.</summary>
        public static PlaceSocket Of(BrandCtx? ctx, Func<string> mainWsBase, Func<CancellationToken, Task<string?>> mainIdToken, Func<string> mainOrigin)
            => ctx is not null
                ? new PlaceSocket(ctx.BrandDomain, () => ctx.WsUrl, ct => TokenOf(ctx, ct), () => ctx.Origin)
                : new PlaceSocket(null, mainWsBase, mainIdToken, mainOrigin);

        /// <summary>The token a contour channel may carry — empty or contour-foreign shapes,
        /// which the Worker would 403 anyway, are dropped without a socket.</summary>
        public static async Task<string?> TokenOf(BrandCtx ctx, CancellationToken ct)
        {
            // A cached token is accepted here. No refresh is forced before the contour check.
            var token = await ctx.TokenAsync(forceRefresh: false, ct).ConfigureAwait(false);
            // Null and empty tokens return before CheckToken is called.
            if (string.IsNullOrEmpty(token)) return null;
            try
            {
                // A token outside this contour is reported as BrandCtxViolationException and is
                // never handed to the socket.
                ctx.CheckToken(token);
                return token;
            }
            catch (BrandCtxViolationException)
            {
                // Only the contour violation is caught, so any other exception from CheckToken
                // reaches the caller.
                return null;
            }
        }

        /// <summary>Opens the coach session client over the given transport.</summary>
        public CoachLiveClient Coach(ICoachTransport transport, Func<TimeSpan, CancellationToken, Task>? delay = null)
            => new(transport, WsBase, IdToken, Origin, delay);

        /// <summary>The owner scope of a place: a contour place by the contour's subject, a bare place by the main token's claims.</summary>
        public static string? OwnerParam(BrandCtx? ctx, string? placeOwner, string? mainToken, string? contourSub)
            => ctx is not null
                ? CoachLiveClient.OwnerParam(placeOwner, tokenOwner: null, sub: contourSub)
                : CoachLiveClient.OwnerParam(placeOwner, Garvora.Core.Net.Jwt.Claim(mainToken, "custom:ownerId"), Garvora.Core.Net.Jwt.Claim(mainToken, "sub"));
    }
}
