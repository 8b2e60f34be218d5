/*
 * Turns one enrolled phone line into the softphone's SIP registration and into a versioned JSON
 * string for storage, and parses that string back. ToVoip derives host, port, transport kind and
 * media policy from the credentials and the captured transport data. Encode writes the tls,
 * transportPolicy, calllog and pbxDirect sections only when they are present, using EncodePolicy
 * for the policy's stored shape. Decode reads the same layout back through PhoneJson helpers and
 * returns null rather than throwing on empty, non-object or malformed JSON, or when credentials or
 * required ids are missing.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using VelreVan.Api;
using Garvora.Voip;

namespace VelreVan.Device;

/// <summary>One phone place served by this device's inbound connection, as computed by the
/// server at enrollment.</summary>
/// <param name="OwnerId">Tenant billing id.</param>
/// <param name="LocationId">Tenant location id.</param>
/// <param name="LocationName">Place display name.</param>
/// <param name="DeviceId">Server-minted per-device id.</param>
/// <param name="ConnectionId">The shared inbound connection this line belongs to ("" when
/// none).</param>
/// <param name="Extension">This line's PBX extension (null when none).</param>
/// <param name="DisplayName">Person display name (null when none) — the incoming-call banner.</param>
/// <param name="Credentials">SIP identity and transport for this line.</param>
/// <param name="Transport">ICE set, receipt time, TLS pin and transport options captured with
/// <paramref name="Credentials"/>.</param>
public sealed record PhoneDeviceAccount(
    string OwnerId,
    string LocationId,
    string LocationName,
    string DeviceId,
    string ConnectionId,
    string? Extension,
    string? DisplayName,
    PhoneSipCredentials Credentials,
    PhoneDeviceTransport Transport)
{
    /// <summary>
    /// Credentials are interpolated through their own ToString, so whatever credential detail
    /// appears here is decided by that type.
    /// </summary>
    public override string ToString() =>
        $"PhoneDeviceAccount({OwnerId}/{LocationId}, ext={Extension}, conn={ConnectionId}, {Credentials})";

    /// <summary>The softphone's standing inbound registration for this line.</summary>
    public SipUaAccount ToVoip(string? userAgent, bool forceTurnsOnly = false, string? accountCloud = null)
    {
        var c = Credentials;
        var tls = Transport.Tls;
        // A captured TLS section forces a secure connection even when the credential transport
        // string says otherwise; with no such section, "tls" in any letter case also counts as
        // secure.
        var secure = tls is not null || c.Transport.Equals("tls", StringComparison.OrdinalIgnoreCase);
        // Prefer the explicit registrar hostname; fall back to the domain.
        var registrar = (c.RegistrarHost ?? "").Trim();
        // A null or whitespace-only registrar falls back to the trimmed SIP domain.
        var host = registrar.Length > 0 ? registrar : c.SipDomain.Trim();
        // The TLS section's port wins without a range check; otherwise an out-of-range credential
        // port falls back by security, e.g. Port 0 with transport "TLS" gives 5061, and Port 0
        // with "udp" gives 5060.
        var port = tls is not null ? tls.Port
            : (c.Port is >= 1 and <= 65535 ? c.Port : (secure ? 5061 : 5060));
        var turns = Transport.VoipIceServers();
        var policy = Transport.MediaPolicy();
        // TURNS-only is forced only when a usable TURN relay is available.
        if (forceTurnsOnly && TurnsOnly.Servers(turns) is not null)
        {
            // The mode is replaced with "local-turns" and the second value with true, while the
            // existing TurnsOnlyFallback is kept.
            policy = new MediaTransportPolicy("local-turns", true, policy.TurnsOnlyFallback);
        }
        // Username and domain are trimmed but the password is passed as stored; a blank display
        // name becomes null, and the registration expiry is fixed at 300 seconds.
        return new SipUaAccount
        {
            Username = c.SipUsername.Trim(),
            Password = c.Password,
            Domain = c.SipDomain.Trim(),
            Host = host,
            Port = port,
            Transport = secure ? SipTransportKind.Tls : SipTransportKind.Udp,
            DisplayName = string.IsNullOrWhiteSpace(DisplayName) ? null : DisplayName,
            ExpiresSec = 300,
            TlsPinSha256 = tls?.Sha256,
            IceServers = turns,
            UserAgent = userAgent,
            MediaPolicy = policy,
            SignalingPolicy = Transport.SignalingPolicy(accountCloud)
        };
    }

    /// <summary>
    /// Null members such as extension or displayName are written as JSON null rather than omitted,
    /// and "turn" holds "unavailable" only when that flag is set; Decode does not read the "v" key.
    /// </summary>
    public string Encode()
    {
        var c = Credentials;
        var t = Transport;
        var o = new JsonObject
        {
            ["v"] = 1,
            ["ownerId"] = OwnerId,
            ["locationId"] = LocationId,
            ["locationName"] = LocationName,
            ["deviceId"] = DeviceId,
            ["connectionId"] = ConnectionId,
            ["extension"] = Extension,
            ["displayName"] = DisplayName,
            ["credentials"] = new JsonObject
            {
                ["sipUsername"] = c.SipUsername,
                ["password"] = c.Password,
                ["credentialsVersion"] = c.CredentialsVersion,
                ["sipDomain"] = c.SipDomain,
                ["registrarHost"] = c.RegistrarHost,
                ["realm"] = c.Realm,
                ["port"] = c.Port,
                ["transport"] = c.Transport
            },
            ["iceServers"] = new JsonArray(t.IceServers.Select(s => (JsonNode)new JsonObject
            {
                // Each URL becomes its own string node, so the urls key is always an array, even
                // for a single URL.
                ["urls"] = new JsonArray(s.Urls.Select(u => (JsonNode?)JsonValue.Create(u)).ToArray()),
                ["username"] = s.Username,
                ["credential"] = s.Credential,
                ["ttlSec"] = s.TtlSec
            }).ToArray()),
            ["iceReceivedAt"] = t.ReceivedAtMs,
            ["turn"] = t.TurnUnavailable ? "unavailable" : null
        };
        // The optional sections below are added only when non-null, so an absent key means the
        // value was null when saved.
        var tls = t.Tls;
        if (tls is not null)
        {
            o["tls"] = new JsonObject { ["port"] = tls.Port, ["sha256"] = tls.Sha256 };
        }
        var policy = t.Policy;
        if (policy is not null)
        {
            o["transportPolicy"] = EncodePolicy(policy);
        }
        var calllog = t.Calllog;
        if (calllog is not null)
        {
            o["calllog"] = new JsonObject
            {
                ["push"] = calllog.Push,
                ["windowDays"] = calllog.WindowDays,
                ["maxRows"] = calllog.MaxRows
            };
        }
        var pbxDirect = t.PbxDirect;
        if (pbxDirect is not null)
        {
            // Only the identity key, transport manifest, host and SIP path are stored.
            var direct = new JsonObject
            {
                ["identityKey"] = pbxDirect.IdentityKey,
                ["transportManifest"] = pbxDirect.TransportManifest
            };
            // Host and SIP path are each omitted when null; the SIP path is nested under a "paths"
            // object.
            if (pbxDirect.Host is not null)
            {
                direct["host"] = pbxDirect.Host;
            }
            if (pbxDirect.SipPath is not null)
            {
                direct["paths"] = new JsonObject { ["sip"] = pbxDirect.SipPath };
            }
            o["pbxDirect"] = direct;
        }
        return o.ToJsonString();
    }

    /// <summary>The stored shape of a transport policy inside the encoded account JSON.</summary>
    internal static JsonObject EncodePolicy(PhoneTransportPolicy p)
    {
        // The media mode and fallback always go under "media", even when null.
        var o = new JsonObject
        {
            ["v"] = p.V,
            ["id"] = p.Id,
            ["media"] = new JsonObject { ["mode"] = p.Mode, ["fallback"] = p.Fallback }
        };
        // The signaling fallback object is written when any of its three values is set, and the
        // unset ones are stored as null.
        if (p.SigPath is not null || p.SigUrl is not null || p.SigCloud is not null)
        {
            o["signaling"] = new JsonObject
            {
                ["fallback"] = new JsonObject { ["path"] = p.SigPath, ["url"] = p.SigUrl, ["cloud"] = p.SigCloud }
            };
        }
        // The timers object is written when either the named timers or the backoff list exists;
        // the backoff list sits inside it under "probeBackoffMs".
        if (p.Timers is not null || p.ProbeBackoffMs is not null)
        {
            var timers = new JsonObject();
            // A null timer map is treated as empty, so only the backoff list is written in that
            // case.
            foreach (var (name, sec) in p.Timers ?? new Dictionary<string, double>())
            {
                timers[name] = sec;
            }
            if (p.ProbeBackoffMs is { } backoff)
            {
                timers["probeBackoffMs"] = new JsonArray(backoff.Select(x => (JsonNode?)JsonValue.Create(x)).ToArray());
            }
            o["timers"] = timers;
        }
        return o;
    }

    public static PhoneDeviceAccount? Decode(string? raw)
    {
        // Null or whitespace input means nothing is stored and yields null before any parsing.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            // The root must be a JSON object that contains a credentials object; any other shape
            // is rejected.
            if (root.ValueKind != JsonValueKind.Object
                || PhoneJson.Obj(root, "credentials") is not { } cred)
            {
                return null;
            }
            var credentials = PhoneJson.Credentials(cred);
            // An empty password or SIP username rejects the whole account, so a line that cannot
            // register is never returned.
            if (credentials.Password.Length == 0 || credentials.SipUsername.Length == 0)
            {
                return null;
            }
            // Owner, location and device ids are required; the other fields fall back instead:
            // locationName to the location id, connectionId to "", ICE servers to empty, and
            // iceReceivedAt to 0.
            if (PhoneJson.Str(root, "ownerId") is not { } ownerId
                || PhoneJson.Str(root, "locationId") is not { } locationId
                || PhoneJson.Str(root, "deviceId") is not { } deviceId)
            {
                return null;
            }
            // Transport data is read from root-level keys, mirroring the layout Encode writes.
            var transport = new PhoneDeviceTransport(
                PhoneJson.IceServers(root) ?? Array.Empty<PhoneIceServer>(),
                PhoneJson.Long(root, "iceReceivedAt") ?? 0,
                PhoneJson.DeviceTls(root),
                PhoneJson.TransportPolicy(PhoneJson.Obj(root, "transportPolicy")),
                PhoneJson.Str(root, "turn") == "unavailable",
                PhoneJson.CalllogFeature(PhoneJson.Obj(root, "calllog")),
                PhoneJson.PbxDirect(root));
            return new PhoneDeviceAccount(
                OwnerId: ownerId,
                LocationId: locationId,
                LocationName: PhoneJson.Str(root, "locationName") ?? locationId,
                DeviceId: deviceId,
                ConnectionId: PhoneJson.Str(root, "connectionId") ?? "",
                Extension: PhoneJson.Str(root, "extension"),
                DisplayName: PhoneJson.Str(root, "displayName"),
                Credentials: credentials,
                Transport: transport);
        }
        catch (JsonException)
        {
            // Only JSON parse errors become null here; other exceptions propagate to the caller.
            return null;
        }
    }
}
