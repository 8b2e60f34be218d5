using System.Text.Json;

namespace VelreVan.Api;

/// <summary>The server transport policy (<c>GET /api/phone/transport/policy</c>): which SIP path to
/// prefer and the cloud-fallback levers, so the client doesn’t hard-code them. One control to flip
/// proxy↔direct↔cloud. Every field the server emits is surfaced; <see cref="ProbeBackoffMs"/> is the
/// reconnect backoff ladder the client falls past between attempts.</summary>
public sealed record PhoneTransportPolicy(
    int? V, string Id, string Mode, string Fallback,
    string? SigPath = null, string? SigUrl = null, string? SigCloud = null,
    IReadOnlyDictionary<string, double>? Timers = null,
    IReadOnlyList<double>? ProbeBackoffMs = null)
{
    /// <summary>Structural equality over the logical payload — <see cref="Timers"/> and
    /// <see cref="ProbeBackoffMs"/> are compared element-wise. <see cref="System.Collections.Generic.Dictionary{TKey,TValue}"/>
    /// has no value-based <c>Equals</c>, so the synthesized record equality can't be relied upon.</summary>
    public bool Equals(PhoneTransportPolicy? o)
    {
        // Null is never equal; the remaining checks treat absent optional fields as plain value
        // comparisons.
        if (o is null) return false;
        return V == o.V && Id == o.Id && Mode == o.Mode && Fallback == o.Fallback
            && SigPath == o.SigPath && SigUrl == o.SigUrl && SigCloud == o.SigCloud
            && SameTimers(Timers, o.Timers)
            && (ProbeBackoffMs ?? Array.Empty<double>()).SequenceEqual(o.ProbeBackoffMs ?? Array.Empty<double>());
    }

    /// <summary>
    /// Only the timer count enters the hash, never the timer entries or ProbeBackoffMs, so objects
    /// that are equal under Equals still hash alike even though they compare those collections
    /// element-wise.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(V, Id, Mode, Fallback, SigPath, SigUrl, SigCloud, Timers?.Count ?? 0);

    private static bool SameTimers(IReadOnlyDictionary<string, double>? a, IReadOnlyDictionary<string, double>? b)
    {
        // A null timer map counts as empty, so a policy with no Timers equals one with an empty
        // dictionary; ProbeBackoffMs gets the same treatment through Array.Empty.
        a ??= new Dictionary<string, double>();
        b ??= new Dictionary<string, double>();
        // Equal counts plus every key of a found in b with an equal value covers both directions,
        // since duplicate keys can't occur. Values are compared with double.Equals, so NaN matches
        // NaN, unlike ==.
        return a.Count == b.Count && a.All(kv => b.TryGetValue(kv.Key, out var v) && v.Equals(kv.Value));
    }
}

/// <summary>An external-media grant minted by the server (<c>POST /api/phone/external-media/grant</c>):
/// the relay URL the attendant's <c>moveTo(url)</c> must target, carried together with the per-connection
/// HMAC that authenticates this connection to Asterisk. Both have to come from the server — the relay is
/// never composed from a local sip-* edge template, which renders <c>rtp.&lt;domain&gt;</c> rather than a
/// dialable cloud relay.</summary>
public sealed record PhoneRelayGrant(string Grant, string ExpiresAt, string Url, string ConnectionId, string? Cloud)
{
    /// <summary>A diagnostic-only summary — the portal-minted <c>grant</c> is a live secret, so this
    /// deliberately excludes it (unlike the compiler's synthesized record <c>ToString</c>, which would
    /// print it verbatim).</summary>
    public override string ToString() => $"PhoneRelayGrant(url={Url}, cloud={Cloud}, expiresAt={ExpiresAt}, conn={ConnectionId})";
}

/// <summary>Normalized result of a confirmed device SIP-disconnect (<c>POST /api/phone/device-link/disconnect</c>).</summary>
public sealed record PhoneDeviceDisconnectResult(bool Ok, bool AlreadyGone = false, bool Removed = false, bool Revoked = false);
