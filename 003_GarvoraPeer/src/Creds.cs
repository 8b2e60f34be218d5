namespace Garvora.Peer;
using Garvora.Voip;

/// <summary>
/// The WebRTC-style shape operators wear: <c>{urls, username, credential, ttl}</c>.
/// Only the service mints these.
/// </summary>
public sealed record TurnCreds(IReadOnlyList<string> Urls, string Username, string Credential, int Ttl)
{
    /// <summary>Wire form, same keys as the server.</summary>
    public Dictionary<string, object?> ToWire() => PJson.Obj(
        ("urls", Urls.ToList()), ("username", Username), ("credential", Credential),
        ("ttl", (long)Ttl));

    /// <summary>builds the <see cref="IceServer"/> list the media layer wants.</summary>
    public IceServer ToIce(DateTimeOffset now) => new(Urls, Username, Credential,
        now.AddSeconds(Ttl));

    /// <summary>Shows the urls and ttl, never the username or credential.</summary>
    public override string ToString() => $"TurnCreds(urls=[{string.Join(", ", Urls)}], ttl={Ttl})";

    /// <summary>is this host one we deliberately dial (our edge / the CDN)?</summary>
    public static bool ProductionHost(string host)
    {
        string h = host.ToLowerInvariant();
        // Rejects empty hosts, bracketed IPv6 literals and all-digit-and-dot IPv4 literals, so
        // only names reach the suffix checks.
        if (h.Length == 0 || h.StartsWith('[') || h.All(c => char.IsAsciiDigit(c) || c == '.')) return false;
        // The leading dot means "xgarvora.com" and bare "garvora.com" both fail; only subdomains
        // pass.
        return h.EndsWith(".garvora.com", StringComparison.Ordinal)
            || h.EndsWith(".garvora.ru", StringComparison.Ordinal)
            || h == "turn.cloudflare.com" || h == "stun.cloudflare.com";
    }

    /// <summary>host part of a <c>turn:/turns:/stun:</c> URL, or null if it cannot be one.</summary>
    public static string? HostOf(string url)
    {
        int c = url.IndexOf(':');
        if (c < 0) return null;
        string rest = url[(c + 1)..];
        // The query is cut before the port split, so "turn:a.garvora.com:3478?transport=udp"
        // yields "a.garvora.com".
        int q = rest.IndexOf('?'); if (q >= 0) rest = rest[..q];
        if (rest.Length == 0) return null;
        // The brackets are kept, so ProductionHost later rejects the host.
        if (rest.StartsWith('[')) { int x = rest.IndexOf(']'); return x >= 0 ? rest[..(x + 1)] : null; }
        int p = rest.IndexOf(':');
        string host = p < 0 ? rest : rest[..p];
        return host.Length == 0 ? null : host;
    }

    /// <summary>
    /// A remote offer's block validated: right shape, every url a URL on a host we deliberately
    /// dial. An attacker controls the offer, so without this the block is a steering instrument —
    /// every operator dialling a host of the attacker's choosing. Null otherwise.
    /// </summary>
    public static TurnCreds? OfOffer(object? m, Func<string, bool>? hostOk = null)
    {
        if (Of(m) is not { } ok) return null;
        Func<string, bool> hostOk1 = hostOk ?? ProductionHost;
        // One url with no host or a disallowed host rejects the whole block. Of guarantees at
        // least one url.
        return ok.Urls.All(u => HostOf(u) is { } h && hostOk1(h)) ? ok : null;
    }


    /// <summary>validated parse; <c>null</c> if the block is not the shape it says it is.</summary>
    public static TurnCreds? Of(object? m)
    {
        if (m is not Dictionary<string, object?> d || d.GetValueOrDefault("urls") is not List<object?> raw) return null;
        List<string> urls = raw.OfType<string>().ToList();
        // Comparing counts rejects a list with non-string entries instead of silently dropping
        // them.
        if (urls.Count == 0 || urls.Count > 6 || urls.Count != raw.Count
            || urls.Any(u => !u.StartsWith("turn:", StringComparison.Ordinal)
                             && !u.StartsWith("turns:", StringComparison.Ordinal)
                             && !u.StartsWith("stun:", StringComparison.Ordinal)))
            return null;
        if (d.GetValueOrDefault("username") is not string user
            || d.GetValueOrDefault("credential") is not string cred) return null;
        long? ttl = SchemaKit.Int(d.GetValueOrDefault("ttl"));
        // The 1..3600 range keeps the int cast below from overflowing.
        if (ttl is null || ttl < 1 || ttl > 3600) return null;
        return new TurnCreds(urls, user, cred, (int)ttl.Value);
    }
}

/// <summary>
/// A device push token. <see cref="Env"/> optionally names the environment the token belongs to.
/// </summary>
public sealed record PushToken(string Provider, string Token, string? Env = null)
{
    /// <inheritdoc />
    public override string ToString() => $"PushToken({Provider})";
}
