using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using VelreVan.Api;
using VelreVan.Push;
using Garvora.Voip;

namespace VelreVan.Device;

/// <summary>
/// A device enrolled at an owner's location. It stores the dedicated
/// per-device SIP credentials and transport, plus the OwnerId/LocationId/
/// DeviceId that identify the device.
/// </summary>
public sealed record PhoneDeviceAccount(
    string OwnerId,
    string LocationId,
    string LocationName,
    string DeviceId,
    string ConnectionId,
    string? Extension,
    string? DisplayName,
    PhoneSipCredentials Credentials,
    PhoneDeviceTransport Transport,
    string? Brand = null)
{
    public override string ToString() =>
        $"PhoneDeviceAccount({Brand ?? "-"}/{OwnerId}/{LocationId}, ext={Extension}, conn={ConnectionId}, {Credentials})";

    /// <summary>
    /// Brand/owner/location Place grouping key, <b>always</b> qualified with
    /// the brand so that the same OwnerId/LocationId pair under two brands
    /// never merges into one place. <c>null</c> when the record is not
    /// brand-scoped.
    /// </summary>
    public PlaceRef? Place =>
        string.IsNullOrEmpty(Brand) ? null : PlaceRef.Of(Brand, OwnerId, LocationId);

    /// <summary>
    /// Converts the device account into the reusable SIP UA account.
    /// TLS is used when the transport carries TLS details or the credentials
    /// name "tls"; otherwise UDP.
    /// </summary>
    /// <param name="forceTurnsOnly">
    /// Runtime caller policy: route media through TURN relays only, when the
    /// ICE servers offer them. See <see cref="TurnsOnly"/>.
    /// Does not mutate <see cref="Transport"/>.
    /// </param>
    public SipUaAccount ToVoip(string userAgent, bool forceTurnsOnly = false, string? accountCloud = null)
    {
        PhoneSipCredentials sip = Credentials;
        var tlsInfo = Transport.Tls;
        var tls = tlsInfo is not null || sip.Transport.Equals("tls", StringComparison.OrdinalIgnoreCase);
        // Prefer the explicit registrar/proxy hostname; fall back to the SIP
        // domain when it is blank.
        var registrarHost = (sip.RegistrarHost ?? "").Trim();
        // The registrar host is trimmed before the blank check, so a whitespace-only host also
        // falls back to the SIP domain.
        var host = registrarHost.Length > 0 ? registrarHost : sip.SipDomain.Trim();
        // The TLS details carry their own port; otherwise a valid stored port
        // wins over the protocol default.
        var port = tlsInfo is not null
            ? tlsInfo.Port
            : (sip.Port >= 1 && sip.Port <= 65535 ? sip.Port : tls ? 5061 : 5060);
        var ice = Transport.VoipIceServers();
        var policy = Transport.MediaPolicy();
        // The relay-only policy applies only when the ICE servers actually offer TURN relays;
        // otherwise the stored policy stands. The stored TURN fallback is carried over, and
        // Transport itself is left unchanged.
        if (forceTurnsOnly && Garvora.Voip.TurnsOnly.Servers(ice) is not null)
            policy = new MediaTransportPolicy("local-turns", true, policy.TurnsOnlyFallback);
        // Username and domain are trimmed but the password is passed exactly as stored. A
        // whitespace-only display name becomes null.
        return new SipUaAccount
        {
            Username = sip.SipUsername.Trim(),
            Password = sip.Password,
            Domain = sip.SipDomain.Trim(),
            Host = host,
            Port = port,
            Transport = tls ? SipTransportKind.Tls : SipTransportKind.Udp,
            DisplayName = string.IsNullOrWhiteSpace(DisplayName) ? null : DisplayName,
            ExpiresSec = 300,
            TlsPinSha256 = tlsInfo?.Sha256,
            IceServers = ice,
            UserAgent = userAgent,
            MediaPolicy = policy,
            SignalingPolicy = Transport.SignalingPolicy(accountCloud),
        };
    }

    /// <summary>Serializes the account to its persisted JSON form.</summary>
    public string Encode()
    {
        var sip = Credentials;
        var transport = Transport;
        // Nullable fields such as extension and displayName are written as JSON null, so those
        // keys are always present.
        JsonObject o = new()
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
                ["sipUsername"] = sip.SipUsername,
                ["password"] = sip.Password,
                ["credentialsVersion"] = sip.CredentialsVersion,
                ["sipDomain"] = sip.SipDomain,
                ["registrarHost"] = sip.RegistrarHost,
                ["realm"] = sip.Realm,
                ["port"] = sip.Port,
                ["transport"] = sip.Transport,
            },
            ["iceServers"] = new JsonArray(transport.IceServers.Select(s => (JsonNode)new JsonObject
            {
                ["urls"] = new JsonArray(s.Urls.Select(u => (JsonNode)JsonValue.Create(u)!).ToArray()),
                ["username"] = s.Username,
                ["credential"] = s.Credential,
                ["ttlSec"] = s.TtlSec,
            }).ToArray()),
            ["iceReceivedAt"] = transport.ReceivedAtMs,
            ["turn"] = transport.TurnUnavailable ? "unavailable" : null,
        };
        var brand = Brand;
        // The brand key is written only when non-empty, matching Place, which is null for a blank
        // brand.
        if (!string.IsNullOrEmpty(brand))
        {
            o["brand"] = brand;            // the Place brand grouping key
        }
        if (transport.Tls is { } tls)
        {
            o["tls"] = new JsonObject { ["port"] = tls.Port, ["sha256"] = tls.Sha256 };
        }
        if (transport.Policy is { } pol)
        {
            o["transportPolicy"] = EncodePolicy(pol);
        }
        if (transport.Calllog is { } cl)
        {
            o["calllog"] = new JsonObject
            {
                ["push"] = cl.Push,
                ["windowDays"] = cl.WindowDays,
                ["maxRows"] = cl.MaxRows,
            };
        }
        if (transport.PbxDirect is { } pd)
        {
            var pdj = new JsonObject
            {
                ["identityKey"] = pd.IdentityKey,
                ["transportManifest"] = pd.TransportManifest,
            };
            // Optional PBX-direct fields are omitted rather than written as null.
            if (pd.Host is { } h) pdj["host"] = h;
            if (pd.SipPath is { } sp) pdj["paths"] = new JsonObject { ["sip"] = sp };
            o["pbxDirect"] = pdj;
        }
        return o.ToJsonString();
    }

    // camelCase wire object of the transport policy; the signaling fallback
    // and timers sections are written only when present.
    internal static JsonObject EncodePolicy(PhoneTransportPolicy p)
    {
        var o = new JsonObject
        {
            ["v"] = p.V,
            ["id"] = p.Id,
            ["media"] = new JsonObject
            {
                ["mode"] = p.Mode,
                ["fallback"] = p.Fallback,
            },
        };
        // If any one of path, url or cloud is set, all three keys are written, with the unset ones
        // as JSON null.
        if (p.SigPath is { } sp || p.SigUrl is { } su || p.SigCloud is { } sc)
        {
            o["signaling"] = new JsonObject
            {
                ["fallback"] = new JsonObject
                {
                    ["path"] = p.SigPath,
                    ["url"] = p.SigUrl,
                    ["cloud"] = p.SigCloud,
                },
            };
        }
        if (p.Timers is not null || p.ProbeBackoffMs is not null)
        {
            var t = new JsonObject();
            // Timer entries are copied under their own keys. ProbeBackoffMs is written afterwards,
            // so it replaces any timer also named "probeBackoffMs".
            foreach (var (key, val) in p.Timers ?? new Dictionary<string, double>())
            {
                t[key] = val;
            }
            if (p.ProbeBackoffMs is { } b)
            {
                t["probeBackoffMs"] = new JsonArray(b.Select(x => (JsonNode)JsonValue.Create(x)!).ToArray());
            }
            o["timers"] = t;
        }
        return o;
    }

    /// <summary>Decodes. <i>null</i> when it is not a complete device account or not valid JSON.</summary>
    public static PhoneDeviceAccount? Decode(string? raw)
    {
        // Null, empty or whitespace-only input returns null before any parsing.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(raw);
            var o = doc.RootElement;
            // The root must be an object with a credentials object; arrays, scalars and a missing
            // credentials section all yield null.
            if (o.ValueKind != JsonValueKind.Object || PhoneJson.Obj(o, "credentials") is not { } c)
            {
                return null;
            }
            var cred = PhoneJson.Credentials(c);
            // An empty password or username rejects the whole record, even when every other field
            // is present.
            if (cred.Password.Length == 0 || cred.SipUsername.Length == 0)
            {
                return null;
            }

            // Owner, location and device ids are required. A missing location name falls back to
            // the location id, and a missing connection id becomes "".
            if (PhoneJson.Str(o, "ownerId") is not { } owner ||
                PhoneJson.Str(o, "locationId") is not { } location ||
                PhoneJson.Str(o, "deviceId") is not { } device)
            {
                return null;
            }
            // ICE is optional: an account stored without ICE servers still
            // yields a usable account.
            var policy = new PhoneDeviceTransport(
                PhoneJson.IceServers(o) ?? [],
                PhoneJson.Long(o, "iceReceivedAt") ?? 0,
                PhoneJson.DeviceTls(o),
                PhoneJson.TransportPolicy(PhoneJson.Obj(o, "transportPolicy")),
                PhoneJson.Str(o, "turn") == "unavailable",
                PhoneJson.CalllogFeature(PhoneJson.Obj(o, "calllog")),
                PhoneJson.PbxDirect(o));
            return new PhoneDeviceAccount(
                owner,
                location,
                PhoneJson.Str(o, "locationName") ?? location,
                device,
                PhoneJson.Str(o, "connectionId") ?? "",
                PhoneJson.Str(o, "extension"),
                PhoneJson.Str(o, "displayName"),
                cred,
                policy,
                CallPush.CleanBrand(PhoneJson.Str(o, "brand")));   // Place brand
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
