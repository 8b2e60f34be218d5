using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Auth.Contour;
using Garvora.Core.Config;

namespace VelreVan.Api;

/// <summary>Thrown when a brand handle meets another brand's contour, host or token.</summary>
public sealed class BrandCtxViolationException : InvalidOperationException
{
    public BrandCtxViolationException(string message) : base(message) { }
}

/// <summary>
/// The one handle to a brand: base url, token source and contour only exist together. A brand paired with a
/// contour it is not is rejected.
/// </summary>
public sealed class BrandCtx
{
    private readonly ContourTokenSource _tokens;

    public BrandCtx(string contour, BrandInfo brand, ContourTokenSource tokens)
    {
        // The brand's own contour must equal the one given. Of passes the derived contour, so it
        // never fails this check.
        var derived = Contours.Of(brand);
        if (derived != contour)
            throw new BrandCtxViolationException(
                $"brand_ctx_contour_mismatch: {brand.Domain} is {derived}, not {contour}");
        Contour = contour;
        Brand = brand;
        _tokens = tokens;
        // Trailing slashes are removed so SipBase and Rebase join with exactly one slash.
        ApiBase = brand.ApiBase.Trim().TrimEnd('/');
        Origin = brand.AdminWebBase.Trim().TrimEnd('/');
        // A relative or malformed api base makes the Uri constructor throw, so a bad brand fails
        // here.
        ApiHost = new Uri(ApiBase).Host;
    }

    public static BrandCtx Of(BrandInfo brand, ContourTokenSource tokens) =>
        new(Contours.Of(brand), brand, tokens);
    public string Contour { get; }
    public BrandInfo Brand { get; }
    /// <summary>Human domain for notices.</summary>
    public string BrandDomain => Brand.Domain;
    public string ApiBase { get; }
    public string SipBase => ApiBase + "/sip";
    public string Origin { get; }
    public string WsUrl => Brands.WsUrlFor(Brand);
    /// <summary>The brand's api host.</summary>
    public string ApiHost { get; }
    public Task<string> TokenAsync(bool forceRefresh = false, CancellationToken ct = default) =>
        _tokens(Contour, forceRefresh, ct);
    /// <summary>Extra headers the brand requires on every request — Origin only.</summary>
    public IReadOnlyDictionary<string, string> Headers => new Dictionary<string, string> { ["Origin"] = Origin };
    /// <summary>Rejects a url whose host is not this brand's api host.</summary>
    public void CheckUrl(string url)
    {
        // A relative or unparsable url yields no host, which never matches, so it is rejected.
        // Hosts compare case-insensitively.
        var host = Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host : null;
        if (!string.Equals(host, ApiHost, StringComparison.OrdinalIgnoreCase))
            throw new BrandCtxViolationException($"brand_ctx_foreign_host: {host} is not {ApiHost} ({Brand.Domain})");
    }
    /// <summary>Rejects a token minted for another contour.</summary>
    public void CheckToken(string token)
    {
        if (!Contours.TokenMatches(token, Contour))
            throw new BrandCtxViolationException(
                $"brand_ctx_foreign_token: token of {Contours.OfIdToken(token)} for {Contour} ({Brand.Domain})");
    }
    /// <summary>Rewrites <paramref name="url"/> from <paramref name="fromRoot"/> onto this brand's api base; a url
    /// outside that root comes back unchanged.</summary>
    public string Rebase(string url, string fromRoot)
    {
        var foreign = fromRoot.Trim().TrimEnd('/');
        // An empty root would match every url, so it leaves the url unchanged.
        if (foreign.Length == 0 || !url.StartsWith(foreign, StringComparison.OrdinalIgnoreCase)) return url;
        // The root must end at a path or query boundary: root ".../api" does not rebase
        // ".../apix".
        if (url.Length != foreign.Length && url[foreign.Length] is not ('/' or '?')) return url;
        return ApiBase + url[foreign.Length..];
    }

    public override string ToString() => $"BrandCtx({Brand.Domain} @ {Contour})";
}
