namespace VelreVan.Api;

/// <summary>
/// A browser web session: the URL to launch, its expiry, the session id and
/// the admin web base.
/// </summary>
public sealed record PhoneWebSession(
    string LaunchUrl,
    string ExpiresAt,
    string SessionId,
    string AdminWebBase);
