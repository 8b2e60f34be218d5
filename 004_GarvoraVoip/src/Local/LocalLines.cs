/*
 * Turns a local line's JSON record into a validated LocalLine, then derives the SIP account,
 * keep-alive plan and RTP media settings the phone engine uses. Parse is the only entry point that
 * checks input; KeepAlive, ToUa and ToMediaConfig trust the LocalLine it returns and fill in
 * defaults for empty fields. ToUa calls KeepAlive for the account's keepalive interval, and
 * ToMediaConfig takes the SipUaAccount from ToUa so its RouteHint matches the host chosen there.
 * The private Str, Int and Bool accessors return null for missing or wrongly typed values, which
 * is what lets each field fall back with ??.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Voip.Local;

/// <summary>local_lines record — parse/validate/plan/map to the Phone engine contract (SPEC §3.3/§3.6/§3.8/§3.9). Pure JVM-compile-parity port</summary>
public static class LocalLines
{
    /// <summary>
    /// Matched against the lower-cased key, so "Password" or "HA1" is caught too.
    /// </summary>
    private static readonly HashSet<string> SecretKeys = new(StringComparer.Ordinal) { "password", "ha1", "secret", "pass" };

    /// <summary>JsonHelper.parse + validateObject → LocalLine, или LocalLineFormatException / LocalLineVersionException.</summary>
    public static LocalLine Parse(string json)
    {
        // A JSON root that is not an object, such as an array or a bare string, fails with
        // "type:$" before any field is read.
        var obj = JsonNode.Parse(json) as JsonObject ?? throw new LocalLineFormatException("type:$");
        return Parse(obj);
    }

    /// <summary>Clean-port parse — callers rebuild JsonObject from hap_lines_json (SPEC §1.6 policy (b)).</summary>
    public static LocalLine Parse(JsonObject o)
    {
        // Runs before every other check, so a record holding a secret is rejected even if it also
        // lacks schemaVersion or id.
        NoSecrets(o, "$");
        var schemaVersion = Int(o, "schemaVersion");
        if (schemaVersion is null)
            throw new LocalLineFormatException("required:$.schemaVersion");
        // Only versions above 1 raise the version exception; 0 and negative values pass.
        if (schemaVersion > 1)
            throw new LocalLineVersionException(schemaVersion.Value);
        var id = Str(o, "id");
        if (!LocalLine.IsLocalId(id))
            throw new LocalLineFormatException("pattern:$.id");
        var domain = Str(o, "domain");
        if (string.IsNullOrEmpty(domain))
            throw new LocalLineFormatException("required:$.domain");
        var username = Str(o, "username");
        if (string.IsNullOrEmpty(username))
            throw new LocalLineFormatException("required:$.username");

        // Nested objects are optional; a wrongly typed value becomes null and the record's
        // defaults apply.
        var op = o["outboundProxy"] as JsonObject;
        var pickup = o["pickup"] as JsonObject;
        var blf = o["blf"] as JsonObject;
        var tls = o["tls"] as JsonObject;
        var codecsArr = o["codecs"] as JsonArray;
        // Null and empty entries are dropped; if nothing remains, the codec list falls back to
        // PCMU and PCMA below.
        var codecs = codecsArr?.Select(x => x?.GetValue<string>())
            .Where(x => !string.IsNullOrEmpty(x)).Select(x => x!).ToList();

        // Fields absent from the JSON get fixed defaults here, for example expiresSec 600, ptimeMs
        // 20 and blf maxTargets 60; the outbound proxy is kept only when its host is non-empty.
        return new LocalLine
        {
            Id = id!,
            Label = Str(o, "label") ?? "",
            Enabled = Bool(o, "enabled") ?? true,
            Domain = domain,
            Registrar = Str(o, "registrar") ?? "",
            Port = Int(o, "port") ?? 0,
            Transport = Str(o, "transport") ?? "tcp",
            Username = username,
            AuthUserId = Str(o, "authUserId") ?? "",
            DisplayName = Str(o, "displayName") ?? "",
            SecretRef = Str(o, "secretRef"),
            OutboundProxy = op is null || string.IsNullOrEmpty(Str(op, "host"))
                ? null
                : new LocalOutboundProxy(Str(op, "host")!, Int(op, "port") ?? 0, Str(op, "transport") ?? ""),
            RegisterEnabled = Bool(o, "registerEnabled") ?? true,
            ExpiresSec = Int(o, "expiresSec") ?? 600,
            KeepAliveMode = Str(o, "keepAliveMode") ?? "auto",
            KeepAliveSec = Int(o, "keepAliveSec") ?? 0,
            StunServer = Str(o, "stunServer") ?? "",
            Codecs = codecs is { Count: > 0 } ? codecs : ["PCMU", "PCMA"],
            PtimeMs = Int(o, "ptimeMs") ?? 20,
            Srtp = Str(o, "srtp") ?? "off",
            DtmfMode = Str(o, "dtmfMode") ?? "rfc4733",
            VoicemailNumber = Str(o, "voicemailNumber") ?? "",
            MwiEnabled = Bool(o, "mwiEnabled") ?? false,
            MwiUri = Str(o, "mwiUri") ?? "",
            EchoTestNumber = Str(o, "echoTestNumber") ?? "",
            PickupMode = (pickup is null ? null : Str(pickup, "mode")) ?? "off",
            PickupPrefix = (pickup is null ? null : Str(pickup, "prefix")) ?? "",
            PickupGroupCode = (pickup is null ? null : Str(pickup, "groupCode")) ?? "",
            BlfEvents = (blf is null ? null : Str(blf, "events")) ?? "dialog",
            BlfMaxTargets = (blf is null ? null : Int(blf, "maxTargets")) ?? 60,
            TlsPinSha256 = tls is null ? null : Str(tls, "pinSha256"),
            TlsPinConfirmedAt = tls is null ? null : Str(tls, "pinConfirmedAt"),
            UserAgentOverride = Str(o, "userAgentOverride") ?? "",
            Background = Str(o, "background") ?? "always",
            PresetId = Str(o, "presetId") ?? "",
            SortOrder = Int(o, "sortOrder") ?? 0,
        };
    }

    /// <summary>
    /// Walks nested objects depth-first and reports the full dotted path, e.g.
    /// "secretInJson:$.outboundProxy.pass"; values inside arrays are not visited.
    /// </summary>
    private static void NoSecrets(JsonObject o, string path)
    {
        foreach (var kv in o)
        {
            if (SecretKeys.Contains(kv.Key.ToLowerInvariant()))
                throw new LocalLineFormatException($"secretInJson:{path}.{kv.Key}");
            if (kv.Value is JsonObject child) NoSecrets(child, $"{path}.{kv.Key}");
        }
    }

    /// <summary>KeepAlive by transport+mode (SPEC §3.3 "KeepAlive по умолчанию").</summary>
    public static KeepAlivePlan KeepAlive(LocalLine l)
    {
        var udp = l.Transport != "udp";
        var sec = l.KeepAliveSec;
        // Any mode other than off, auto or options is passed through as the keep-alive method
        // name.
        return l.KeepAliveMode switch
        {
            "off" => new KeepAlivePlan(null, null, null),
            "auto" => udp
                ? new KeepAlivePlan("crlf", (sec > 0 ? sec : 25), null)
                : new KeepAlivePlan(l.StunServer.Length > 0 ? "stun" : "crlf",
                    sec > 0 ? sec : 20, 60),
            "options" => new KeepAlivePlan(null, null, sec > 0 ? sec : 60),
            var m => new KeepAlivePlan(m, udp ? (sec > 0 ? sec : 25) : (sec > 0 ? sec : 20), null),
        };
    }

    /// <summary>host[:port]; RFC 3986 [v6]:port; non-numeric port stays glued (parity with SipAccounts).</summary>
    public static (string Host, int Port) SplitHostPort(string hp)
    {
        // Examples: "pbx.example:5080" gives ("pbx.example", 5080); "[::1]:5070" gives ("::1",
        // 5070); "[::1]" gives ("::1", 0).
        hp = hp.Trim();
        if (hp.StartsWith('['))
        {
            var end = hp.IndexOf(']');
            // An opening bracket with no closing one returns the whole trimmed input with port 0.
            if (end < 0) return (hp, 0);
            var h = hp[1..end];
            return hp.Length > end + 2 && hp[end + 1] == ':' && int.TryParse(hp[(end + 2)..], out var vp)
                ? (h, vp) : (h, 0);
        }
        var i = hp.LastIndexOf(':');
        // Splits only when there is exactly one colon and it is not first, so a bare IPv6
        // "fe80::1" and "host:abc" both come back whole with port 0.
        return i > 0 && hp.IndexOf(':') == i && int.TryParse(hp[(i + 1)..], out var p) ? (hp[..i], p) : (hp, 0);
    }

    /// <summary>
    /// Any transport string other than udp or tls, including an empty one, maps to TCP.
    /// </summary>
    private static SipTransportKind Kind(string t) => t switch
    {
        "udp" => SipTransportKind.Udp,
        "tls" => SipTransportKind.Tls,
        _ => SipTransportKind.Tcp,
    };

    private static int DefaultPort(SipTransportKind k) => k == SipTransportKind.Tls ? 5061 : 5060;

    /// <summary>SPEC §3.3: outbound proxy fields are DISTINCT from registrar;
    /// target host/port = outboundProxy??registrar; SIP domain stays the account realm.</summary>
    public static SipUaAccount ToUa(LocalLine l, string password, string? ha1 = null,
        string userAgent = "VelreVan", (string Host, int Port)? resolved = null)
    {
        var transport = Kind(l.Transport);
        string host;
        int port;
        SipTransportKind dialTransport;
        // An outbound proxy takes precedence over registrar and domain; its host is used as given,
        // without SplitHostPort.
        if (l.OutboundProxy is { } op)
        {
            // SPEC §3.3/§3.9: routable proxy with its OWN transport → transport param.
            dialTransport = op.Transport.Length > 0 ? Kind(op.Transport) : transport;
            host = op.Host;
            port = op.Port;
        }
        else
        {
            dialTransport = transport;
            if (l.Registrar.Length > 0)
            {
                var (h, p) = SplitHostPort(l.Registrar);
                host = h;
                port = p;
            }
            else
            {
                (host, _) = SplitHostPort(l.Domain);
                port = l.Port;
            }
            // A registrar given without a port falls back to the line's own port; a proxy with
            // port 0 skips this and goes straight to the transport default.
            if (port == 0) port = l.Port;
        }
        // A resolved address with port 0 still ends up on the transport's default port.
        if (resolved is { } r)
        {
            // SPEC §3.9: a runtime-resolved address replaces the effective
            // host and port. Identity/RURI keep the logical account.
            host = r.Host;
            port = r.Port;
        }
        // Default port follows the transport actually dialled, e.g. a TCP line through a TLS proxy
        // with no port gets 5061.
        if (port == 0) port = DefaultPort(dialTransport);
        // KeepaliveSec takes the keep-alive interval first, then the OPTIONS interval, and 300
        // seconds when the plan gives neither, as with mode "off".
        var ka = KeepAlive(l);
        // ExpiresSec is clamped to 60..86400, so 30 becomes 60 and 100000 becomes 86400; the TLS
        // pin is passed on only when dialling TLS and both the pin and its confirmation time are
        // set.
        return new SipUaAccount
        {
            Username = l.Username,
            Password = password ?? "",
            Ha1 = string.IsNullOrEmpty(ha1) ? null : ha1,
            Domain = l.Domain,
            Host = host,
            Port = port,
            Transport = dialTransport,
            DisplayName = l.DisplayName.Length > 0 ? l.DisplayName : null,
            AuthUsername = l.AuthUserId.Length > 0 ? l.AuthUserId : null, // RAW authUserId
            ExpiresSec = Math.Clamp(l.ExpiresSec, 60, 86400),
            TlsPinSha256 = dialTransport == SipTransportKind.Tls
                && !string.IsNullOrEmpty(l.TlsPinSha256) && !string.IsNullOrEmpty(l.TlsPinConfirmedAt)
                ? l.TlsPinSha256 : null,
            // SPEC §3.3/§3.9: account STUN is OBSOLETE for calls — STUN rides only on
            // RTP (ToMediaConfig→StunServers). The register/NAT keepalive source below
            // still derives from KeepAlive(l), which keeps using l.StunServer.
            IceServers = [],
            DtmfMode = l.DtmfMode switch
            {
                "sipInfo" => DtmfMode.SipInfo,
                "inband" => DtmfMode.Inband,
                _ => DtmfMode.Rfc4733,
            },
            UserAgent = l.UserAgentOverride.Length > 0 ? l.UserAgentOverride : userAgent,
            KeepaliveSec = ka.EverySec ?? ka.OptionsSec ?? 300,
            MediaProfile = MediaProfile.Rtp,
            GarvoraPbx = false,
            Registrar = l.Registrar.Length > 0 ? l.Registrar : null,
            // RouteHint deliberately unset: the clean RTP engine keeps the From/To
            // domain = Registrar (l.Domain), so a non-null RouteHint would graft a
            // stray ;domain= onto the identity headers.
        };
    }

    /// <summary>Per-line media config → Rtp wiring (SPEC §3.6/§3.9). StunServers is
    /// per-line here (stun: prefix added for bare addressing), NOT account IceServers.</summary>
    public static Garvora.Voip.Rtp.RtpMediaConfig ToMediaConfig(LocalLine l, SipUaAccount ua) => new()
    {
        Line = new Garvora.Voip.Rtp.RtpLineMedia(l.Codecs, l.Srtp, l.DtmfMode, l.PtimeMs),
        StunServers = l.StunServer.Length > 0
            ? [l.StunServer.StartsWith("stun:", StringComparison.OrdinalIgnoreCase)
                ? l.StunServer : "stun:" + l.StunServer]
            : [],
        RouteHint = ua.Host,
    };

    // ---- JSON accessors (JsonHelper.str/int/bool) ----
    private static string? Str(JsonObject o, string k) =>
        o[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    /// <summary>
    /// Accepts 5 or 5.0 as 5; 5.5, a quoted "5" and non-scalar values give null, so the field's
    /// default applies.
    /// </summary>
    private static int? Int(JsonObject o, string k)
    {
        if (o[k] is not JsonValue v) return null;
        if (v.TryGetValue<int>(out var i)) return i;
        if (v.TryGetValue<double>(out var d) && d == Math.Floor(d)) return (int)d;
        return null;
    }
    private static bool? Bool(JsonObject o, string k) =>
        o[k] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;
}
