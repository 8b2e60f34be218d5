using VelreVan.Api;
using Garvora.Voip;
using Voip = Garvora.Voip;

namespace VelreVan.Device;

/// <summary>Transport snapshot taken at device connect: ICE servers, TLS and transport policy.</summary>
public sealed record PhoneDeviceTransport(
    IReadOnlyList<PhoneIceServer> IceServers,
    long ReceivedAtMs,
    PhoneDeviceTls Tls,
    PhoneTransportPolicy? Policy,
    bool TurnUnavailable,
    PhoneCalllogFeature? Calllog = null,
    PhonePbxDirect? PbxDirect = null)
{
    public const int PolicyVersion = 1;
    public const string DefaultPolicyId = "fb1-default";

    public static readonly TimeSpan RefreshLead = TimeSpan.FromHours(1);

    public DateTimeOffset? TurnExpiresAt
    {
        get
        {
            // Return the earliest known TURN expiry as absolute DateTimeOffset, if any.
            var ttlSeconds = IceServers
                .Where(s => s.IsTurn && s.TtlSec is > 0)
                .Select(s => s.TtlSec!.Value)
                .DefaultIfEmpty(0)
                .Min();
            return ttlSeconds <= 0
                ? null
                : DateTimeOffset.FromUnixTimeMilliseconds(ReceivedAtMs)
                    .AddSeconds(ttlSeconds);
        }
    }

    /// <summary>True once half of the TURN lifetime has passed or less than <see cref="RefreshLead"/> remains.</summary>
    public bool NeedsRefresh(DateTimeOffset now)
    {
        if (TurnExpiresAt is not { } expiresAt) return false;
        var received = DateTimeOffset.FromUnixTimeMilliseconds(ReceivedAtMs);
        var halfway = received + (expiresAt - received) / 2;
        // Refresh comes at whichever is earlier: the midpoint of the lifetime or one hour before
        // expiry. A 24 h TTL refreshes after 12 h. A 1 h TTL needs refresh at once, since less
        // than an hour always remains.
        return now >= halfway || expiresAt - now < RefreshLead;
    }

    /// <summary>Merge a status result over this snapshot; ICE servers and their receive time change only when the list differs.</summary>
    public PhoneDeviceTransport Merge(PhoneDeviceStatus s, DateTimeOffset now)
    {
        // A null list in the status keeps the current servers. An identical list also keeps
        // ReceivedAtMs, so the computed TURN expiry does not move forward without new credentials.
        var iceChanged = s.IceServers != null
            && !s.IceServers.SequenceEqual(IceServers);
        return this with
        {
            IceServers = iceChanged ? s.IceServers! : IceServers,
            ReceivedAtMs = iceChanged ? now.ToUnixTimeMilliseconds() : ReceivedAtMs,
            Tls = s.Tls,
            Policy = s.TransportPolicy ?? Policy,
            TurnUnavailable = s.IceServers != null ? s.TurnUnavailable : TurnUnavailable,
            Calllog = s.Connected ? s.Calllog : Calllog,
            PbxDirect = s.PbxDirect ?? PbxDirect,
        };
    }

    /// <summary>
    /// The list is compared element by element, so two snapshots holding equal but separate lists
    /// are equal.
    /// </summary>
    public bool Equals(PhoneDeviceTransport? o)
        => o is not null
            && IceServers.SequenceEqual(o.IceServers)
            && ReceivedAtMs == o.ReceivedAtMs
            && Tls == o.Tls
            && Policy == o.Policy
            && TurnUnavailable == o.TurnUnavailable
            && Calllog == o.Calllog
            && PbxDirect == o.PbxDirect;

    /// <summary>
    /// The list's Count stands in for its contents so that element-equal lists hash alike, as
    /// Equals requires.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(IceServers.Count, ReceivedAtMs, Tls, Policy, TurnUnavailable, Calllog);

    public static PhoneDeviceTransport From(PhoneDeviceConnectResult r, DateTimeOffset now) => new(
        r.IceServers ?? [],
        now.ToUnixTimeMilliseconds(),
        r.Tls,
        r.TransportPolicy,
        r.TurnUnavailable,
        r.Calllog,
        r.PbxDirect
    );

    /// <summary>ICE servers for the VoIP engine, each with its absolute expiry when a TTL is known.</summary>
    public IReadOnlyList<Voip.IceServer> VoipIceServers() => IceServers
        .Select(s => new Voip.IceServer(
            s.Urls, s.Username, s.Credential,
            s.TtlSec is > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(ReceivedAtMs).AddSeconds((double)s.TtlSec!) : null))
        .ToList();

    /// <summary>Adapter from [PhoneTransportPolicy] to the shared [Voip.MediaTransportPolicy]; unsupported policy versions map to [Legacy].</summary>
    public MediaTransportPolicy MediaPolicy()
    {
        // Only policy version 1 is understood.
        if (Policy is not { V: >= 1 and <= 1 } p) return MediaTransportPolicy.Legacy;
        // Do not try turns_only without TURN credentials.
        var hasTurn = TurnsOnly.Urls(VoipIceServers()).Count > 0;
        // An empty id, one over 48 characters, or one with characters other than ASCII letters,
        // digits, '-', '.' or '_' falls back to DefaultPolicyId.
        var id = string.IsNullOrEmpty(p.Id) || p.Id.Length > 48 || !p.Id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_')
            ? DefaultPolicyId : p.Id;
        // Without a TURNS URL, both turns_only flags stay false whatever the policy says.
        return new MediaTransportPolicy(id, hasTurn && p.Mode == "turns_only", hasTurn && p.Fallback == "turns_only");
    }

    /// <summary>Map the wire <see cref="PhoneTransportPolicy"/> to the shared <see cref="Voip.SignalingPolicy"/>; <see cref="Voip.SignalingPolicy.None"/> when no policy is present.</summary>
    public SignalingPolicy SignalingPolicy(string accountCloud) => Policy is { } p
        ? Voip.SignalingPolicy.Parse(p.V, p.Id, p.SigPath, p.SigUrl, p.SigCloud, accountCloud, p.Timers, p.ProbeBackoffMs)
        : Voip.SignalingPolicy.None;
}
