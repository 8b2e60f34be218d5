using System.Linq;
using Garvora.Core.Platform;

namespace Garvora.Peer;

/// <summary>
/// Paired peers and local node state kept in the platform secret vault.
///
/// The peers are one JSON object named "&lt;prefix&gt;-peers". Each row holds signPub and dhPub
/// (base64url P-256 public keys), name, beacon key, verified and pairedAt, and the whole object
/// sits under one vault key. Each "&lt;prefix&gt;-state-*" value is a named local node-state blob.
/// </summary>
public sealed class SecretPeerStore : IPeerStore
{
    private string PeersName => Prefix + "-peers";
    private string StateName(string name) => Prefix + "-state-" + name;

    private readonly ISecretStore Secrets;
    private readonly string Prefix;
    private Dictionary<string, PairedPeer>? _peers; // keyed by peer hex
    private readonly Lock _lock = new();

    public SecretPeerStore(ISecretStore secrets, string prefix = "p2p")
    {
        Secrets = secrets;
        Prefix = prefix;
    }

    /// <summary>
    /// Loads the vault once, then serves the cache. A missing or malformed object gives an empty
    /// map; rows failing ParsePeer are dropped and a repeated hex keeps the last.
    /// </summary>
    private Dictionary<string, PairedPeer> Peers()
    {
        if (_peers is not null) return _peers;
        var text = Secrets.Read(PeersName);
        _peers = new(StringComparer.Ordinal);
        if (text is not null)
        {
            var o = PJson.ParseObject(text);
            if (o?.GetValueOrDefault("peers") is List<object?> list)
                foreach (var item in list)
                    if (item is Dictionary<string, object?> d && ParsePeer(d) is { } p)
                        _peers[p.Hex] = p;
        }
        return _peers;
    }

    private static PairedPeer? ParsePeer(Dictionary<string, object?> d)
    {
        var signPub = P2pBytes.Unb64uOrNull(d.GetValueOrDefault("signPub") as string);
        var dhPub = P2pBytes.Unb64uOrNull(d.GetValueOrDefault("dhPub") as string);
        if (signPub is null || dhPub is null || d.GetValueOrDefault("name") is not string name) return null;
        if (!P256.IsValidPub(signPub) || !P256.IsValidPub(dhPub)) return null;
        var keys = new PeerKeys(signPub, dhPub);
        // An undecodable beacon becomes null, verified needs a literal true, and a missing
        // pairedAt becomes 0.
        return new PairedPeer(keys, name, d.GetValueOrDefault("beacon") is string bv ? P2pBytes.Unb64uOrNull(bv) : null,
                              d.GetValueOrDefault("verified") is true, SchemaKit.Int(d.GetValueOrDefault("pairedAt")) ?? 0);
    }

    /// <summary>
    /// Rewrites the whole object, so rows dropped at load leave the vault on the first save. Call
    /// under _lock after Peers() has run.
    /// </summary>
    private void Save()
    {
        var rows = _peers!.Values.Select(p => PJson.Obj(
            ("signPub", P2pBytes.B64u(p.Keys.SignPub)), ("dhPub", P2pBytes.B64u(p.Keys.DhPub)),
            ("name", p.Name), ("beacon", p.BeaconKey is { } b ? P2pBytes.B64u(b) : null!),
            ("verified", p.Verified), ("pairedAt", p.PairedAt))).ToList<object?>();
        Secrets.Write(PeersName, PJson.Encode(PJson.Obj(("v", 1L), ("peers", rows))));
    }

    public IReadOnlyList<PairedPeer> List()
    {
        // A copy, so callers can iterate outside the lock.
        lock (_lock) return Peers().Values.ToArray();
    }

    public void Put(PairedPeer p)
    {
        lock (_lock) { Peers()[p.Hex] = p; Save(); }
    }

    public void Remove(string peerHex)
    {
        // Nothing is written when the hex is unknown.
        lock (_lock) { if (Peers().Remove(peerHex)) Save(); }
    }

    public string? LoadState(string name)
    {
        lock (_lock) return Secrets.Read(StateName(name));
    }

    public void SaveState(string name, string text)
    {
        // Empty text is written as null rather than as an empty string.
        lock (_lock) Secrets.Write(StateName(name), text.Length == 0 ? null : text);
    }
}
