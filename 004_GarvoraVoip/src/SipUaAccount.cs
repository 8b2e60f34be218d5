namespace Garvora.Voip;

/// <summary>
/// A static helper that turns a human-edited pin string into a policy, and the policy plus the
/// server's leaf certificate into an accept-or-reject verdict.
/// </summary>
public static class TlsPin
{
    public enum PolicyKind { SystemTrust, Pinned, Invalid }

    public readonly record struct Policy(PolicyKind Kind, string? Value);

    /// <summary>SHA-256 of the leaf X.509 certificate, lowercase hex, no separators.</summary>
    public static string Fingerprint(byte[] der) => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(der));

    /// <summary>Lowercases and strips colons and whitespace; null unless exactly 64 hex
    /// digits remain.</summary>
    public static string? Normalize(string? raw)
    {
        if (raw is null) return null;
        // Lowercasing first means upper-case pins still match Fingerprint, which emits lowercase.
        // For example, "AB:cd ef" becomes "abcdef".
        var s = new string(raw.ToLowerInvariant().Where(c => c != ':' && !char.IsWhiteSpace(c)).ToArray());
        // The 64-digit length check is what makes a value count as SHA-256. A SHA-1 or truncated
        // fingerprint is rejected here instead of never matching later.
        return s.Length == 64 && s.All(char.IsAsciiHexDigit) ? s : null;
    }

    /// <summary>Empty → no pinning, the operator trusts the system store. Anything else
    /// is a comma‑separated set of fingerprints (colons/spaces accepted) and is
    /// <b>the whole allow-list</b>, so the operator can keep an old fingerprint while
    /// rotating to a new one. Returns <see cref="PolicyKind.Invalid"/> rather than
    /// throwing because the value comes straight from a settings file a human edited.</summary>
    public static Policy PolicyOf(string? pin)
    {
        // Null, empty and whitespace-only values all mean system trust.
        if (string.IsNullOrWhiteSpace(pin)) return new(PolicyKind.SystemTrust, null);
        var pins = new List<string>();
        foreach (var raw in pin.Split(','))
        {
            var p = Normalize(raw);
            // One bad entry invalidates the whole value instead of being dropped. Pinning to the
            // remaining entries could silently narrow the allow-list the operator meant.
            if (p is null) return new(PolicyKind.Invalid, pin);
            // Duplicates collapse, so "aa..,AA.." yields a single pin.
            if (!pins.Contains(p)) pins.Add(p);
        }
        // A Pinned policy carries the normalized, comma-joined list that Decide splits again.
        return new(PolicyKind.Pinned, string.Join(',', pins));
    }

    /// <summary>Round‑trips through <see cref="PolicyOf"/>, so what we store is what we enforce.</summary>
    public static string? Join(IEnumerable<string> pins)
    {
        var list = new List<string>();
        foreach (var p in pins)
        {
            // Unlike PolicyOf, invalid entries are skipped here rather than failing.
            if (Normalize(p) is { } n && !list.Contains(n)) list.Add(n);
        }
        // Returns null, not "", when nothing survives. Either value reads back as SystemTrust in
        // PolicyOf.
        return list.Count == 0 ? null : string.Join(',', list);
    }

    public readonly record struct Verdict(bool Accept, string? Reason);

    /// <summary>Leaf certificate only, matched against <b>each</b> pin. Any match
    /// passes — that is the rotation window, not a bypass.</summary>
    public static Verdict Decide(byte[]? leafDer, Policy policy)
    {
        // The leaf certificate is ignored entirely under SystemTrust and Invalid. Only Pinned
        // looks at it.
        switch (policy.Kind)
        {
            case PolicyKind.SystemTrust:
                return new(true, null);
            case PolicyKind.Invalid:
                // An Invalid policy rejects every connection. A mistyped pin never falls back to
                // system trust.
                return new(false, $"закреплённый отпечаток «{policy.Value}» — не SHA-256");
            default:
                // Under Pinned, a missing or empty certificate is a rejection, never a pass.
                if (leafDer is null || leafDer.Length == 0)
                    return new(false, "АТС не прислала сертификат");
                var got = Fingerprint(leafDer);
                // The match is exact string equality, which holds because both sides are lowercase
                // hex without separators.
                return (policy.Value ?? "").Split(',').Contains(got)
                    ? new(true, null)
                    : new(false, $"отпечаток сертификата АТС {got} ≠ закреплённого {policy.Value}");
        }
    }
}

/// <summary>
/// Record equality is overridden below so that IceServers compares by content, not by list
/// reference.
/// </summary>
public sealed record SipUaAccount
{
    public required string Username { get; init; }
    public required string Password { get; init; }
    public required string Domain { get; init; }
    public required string Host { get; init; }
    /// <summary>
    /// 5060 is the standard SIP port for UDP and TCP. TLS normally needs an explicit Port.
    /// </summary>
    public int Port { get; init; } = 5060;
    public SipTransportKind Transport { get; init; } = SipTransportKind.Udp;
    public string? DisplayName { get; init; }
    /// <summary>Digest username if the server's user part differs from the caller id — rare on PBX.</summary>
    public string? AuthUsername { get; init; }
    public int ExpiresSec { get; init; } = 300;
    /// <summary>SHA‑256 of the server leaf certificate, hex, lowercase, colons allowed. Meaningful on TLS only.</summary>
    public string? TlsPinSha256 { get; init; } // empty = trust the system store
    /// <summary>Static ICE servers. Empty is normal.</summary>
    public IReadOnlyList<IceServer> IceServers { get; init; } = [];
    public string UserAgent { get; init; } = "GarvoraVoip-Windows/0.1";
    /// <summary>CRLF keep-alive interval; must stay under the 30 s UDP mapping timeout.</summary>
    public int KeepaliveSec { get; init; } = 25;
    /// <summary>What this agent negotiates for media.</summary>
    public MediaTransportPolicy MediaPolicy { get; init; } = MediaTransportPolicy.Legacy;
    /// <summary>Signaling-level media-policy signal to advertise in INVITE/200.</summary>
    public SignalingPolicy SignalingPolicy { get; init; } = SignalingPolicy.None;
    /// <summary>Precomputed digest HA1 (MD5 of user:realm:password); when set it answers instead of the password.</summary>
    public string? Ha1 { get; init; }
    public DtmfMode DtmfMode { get; init; }
    public MediaProfile MediaProfile { get; init; }
    /// <summary>The server is a Garvora PBX (phone API over SIP MESSAGE).</summary>
    public bool GarvoraPbx { get; init; }
    /// <summary>Registrar host[:port] when it differs from <see cref="Host"/>.</summary>
    public string? Registrar { get; init; }

    /// <summary>Everything that makes two accounts the same AoR. Excludes the fields
    /// the server pushes afterwards (<see cref="IceServers"/>, <see cref="MediaPolicy"/>,
    /// <see cref="SignalingPolicy"/>), so a CES confirming an agent's own reply does not
    /// read as a change of account and rebuild it.</summary>
    internal bool SameIgnoringIce(SipUaAccount o) => this with { IceServers = o.IceServers, MediaPolicy = o.MediaPolicy, SignalingPolicy = o.SignalingPolicy } == o;

    /// <summary>
    /// Password and TlsPinSha256 take part, so a changed secret or pin counts as a different
    /// account.
    /// </summary>
    public bool Equals(SipUaAccount? o) =>
        o is not null
        && Username == o.Username
        && Password == o.Password
        && Domain == o.Domain
        && Host == o.Host
        && Port == o.Port
        && Transport == o.Transport
        && DisplayName == o.DisplayName
        && AuthUsername == o.AuthUsername
        && ExpiresSec == o.ExpiresSec
        && TlsPinSha256 == o.TlsPinSha256
        && IceServers.SequenceEqual(o.IceServers)
        && UserAgent == o.UserAgent
        && KeepaliveSec == o.KeepaliveSec
        && MediaPolicy == o.MediaPolicy
        && SignalingPolicy == o.SignalingPolicy;

    /// <summary>
    /// Hashes a subset of the fields Equals compares, which keeps equal accounts on equal hashes.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Username, Domain, Host, Port, Transport);

    public override string ToString() =>
        $"SipUaAccount({Username}@{Domain} → {Host}:{Port}/{Transport}, ice={IceServers.Count})";
}

/// <summary>Static TURN/STUN entry.</summary>
public sealed record IceServer(
    IReadOnlyList<string> Urls,        // e.g. {"turn:turn.example:3478?transport=udp"}
    string? Username = null,
    string? Credential = null,         // TURN long-term credential (password), not the SIP digest one
    DateTimeOffset? ExpiresAt = null)
{
    /// <summary>
    /// Without ExpiresAt an entry never expires. At exactly ExpiresAt it is already unusable.
    /// </summary>
    public bool IsUsable(DateTimeOffset now) => ExpiresAt is null || ExpiresAt > now;

    /// <summary>TURN when any url is <c>turn:</c>/<c>turns:</c>, else STUN.</summary>
    public IceServerKind Kind => Urls.Any(u => u.StartsWith("turn", StringComparison.OrdinalIgnoreCase)) ? IceServerKind.Turn : IceServerKind.Stun;

    /// <summary>
    /// Urls compare in order, so the same URLs in a different order are unequal.
    /// </summary>
    public bool Equals(IceServer? o) =>
        o is not null
        && Urls.SequenceEqual(o.Urls)
        && Username == o.Username
        && Credential == o.Credential
        && ExpiresAt == o.ExpiresAt;

    /// <summary>
    /// Credential is left out of the hash. Equal entries still hash equally, since Equals compares
    /// a superset.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(string.Join(",", Urls), Username, ExpiresAt);

    /// <summary>Deliberately withholds the credential — this flows into LogMessages,
    /// and a TURN password printed there is a TURN password lost.</summary>
    public override string ToString() =>
        "IceServer(urls=[" + string.Join(", ", Urls) + "]"
            + (Username is null ? "" : ", username=" + Username)
            + (Credential is null ? "" : ", credential=***")
            + (ExpiresAt is null ? "" : $", expiresAt={ExpiresAt:O}")
            + ")";
}

public enum IceServerKind { Stun, Turn }

public static class IceServerList
{
    /// <summary>Expiry of a TURN REST username (<c>unixSeconds:user</c>); null without one.</summary>
    public static DateTimeOffset? Expiry(this string username) =>
        long.TryParse(username.Split(':', 2)[0], out var sec) && username.Contains(':') ? DateTimeOffset.FromUnixTimeSeconds(sec) : null;

    /// <summary>
    /// The snapshot taken at `now` is a new list, so later expiry does not change it.
    /// </summary>
    public static IReadOnlyList<IceServer> Usable(this IReadOnlyList<IceServer> list, DateTimeOffset now) =>
        list.Where(s => s.IsUsable(now)).ToList();
}
