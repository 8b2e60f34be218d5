namespace VelreVan.Cache;
/// <summary>
/// Value is null whenever a fetch failed with no usable copy; FetchedAtMs is null then too, so
/// check Error before reading Value.
/// </summary>
public sealed record Cached<T>(T Value, long? FetchedAtMs = null, bool FromCache = false, Api.PhoneApiException? Error = null, bool Refreshing = false)
{
    /// <summary>The PBX has revoked the caller's authorization (403). Phones can then lock to the
    /// setup flow.</summary>
    public bool Forbidden => Error?.Status == 403;
}
