/*
 * Brand connection status and sign-in result enums, whose defaults are Connected and Ok.
 */
using Garvora.Core.Json;
using VelreVan.Api;

namespace VelreVan.Discovery;

public enum BrandStatus
{
    Connected,

    NoPlaces,

    NoAccount,

    NeedsSignIn,

    LinkRequired,

    ConsentNeeded,

    Error,

    Disconnected,
}

public enum BrandSignIn
{
    Ok,
    WrongPassword,
    NeedsMore,
    NoAccount,
    NotAllowed,
    Error,
}
