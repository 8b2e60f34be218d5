using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using VelreVan.Api;

namespace VelreVan.Manage.Pbx;

/// <summary>The add/edit screen's fields, not yet validated, as the operator typed them. On
/// submit they are checked (<see cref="Problem"/>), and the changed ones put together into the
/// request body (<see cref="Body"/>).
/// </summary>
public sealed record PbxTrunkForm(
    string Name = "",
    string Host = "",
    string Port = "5060",
    string Transport = "udp",
    string Username = "",
    bool Register = true,
    string AuthUsername = "",
    string OutboundProxy = "",
    string FromDomain = "",
    string FromUser = "",
    string Srtp = "off",
    string MaxCalls = "")
{
    /// <summary>The machine-read names of the form's fields. The view hangs the server's
    /// message for a rejected submit next to the right field by these same names.</summary>
    public const string FieldName = "name";
    public const string FieldHost = "host";
    public const string FieldPort = "port";
    public const string FieldTransport = "transport";
    /// <summary>
    /// This name also serves as the JSON key for Username in Body, so the view and the request use
    /// the same name.
    /// </summary>
    public const string FieldLogin = "username";
    public const string FieldPassword = "password";
    public const string FieldMaxCalls = "maxCalls";

    /// <summary>The transports the add/edit screen offers, in the screen's order.</summary>
    public static readonly IReadOnlyList<string> Transports = new[] { "udp", "tcp", "tls" };

    /// <summary>The SRTP modes the add/edit screen offers, in the screen's order.</summary>
    public static readonly IReadOnlyList<string> SrtpModes = new[] { "off", "optional", "required" };

    /// <summary>The advanced fields' own name-set, so the view can show 'changed' markers on the
    /// fields that no longer hold the offered default.</summary>
    public static readonly IReadOnlySet<string> AdvancedFields =
        new HashSet<string>(new[] { FieldPort, FieldTransport, "maxCalls" }, StringComparer.Ordinal);
    /// <summary>The host check before sending: a name or an IP, also an IPv6 literal in its
    /// brackets (written [2001:db8::1]).</summary>
    private static readonly Regex HostRe = new(
        "^[A-Za-z0-9.\\-\\[\\]:]{2,253}$",
        RegexOptions.CultureInvariant);

    /// <summary>The first problem in the fields as a machine-read field name (one of the Field*
    /// constants), or null for the record fine to send.</summary>
    /// <remarks>On a registering trunk a password has to be given in the input or be saved
    /// already; otherwise the problem is FieldPassword.</remarks>
    public string? Problem(bool passwordPresent, bool passwordSaved)
    {
        // The checks run in screen order, so when several fields are bad, only the topmost one is
        // reported.
        if (string.IsNullOrWhiteSpace(Name)) return FieldName;
        // The host is trimmed before matching, and it must be 2 to 253 characters long; a
        // one-character host is rejected.
        if (!HostRe.IsMatch(Host.Trim())) return FieldHost;
        // "0" and "70000" both fail here; only 1 to 65535 passes.
        if (!int.TryParse(Port.Trim(), out var p) || p is < 1 or > 65_535) return FieldPort;
        // The comparison is exact and case-sensitive, so "UDP" is rejected.
        if (!Transports.Contains(Transport)) return FieldTransport;
        if (Register && string.IsNullOrWhiteSpace(Username)) return FieldLogin;
        if (Register && !passwordPresent && !passwordSaved) return FieldPassword;
        // A blank MaxCalls passes, but "0" or "1001" does not.
        if (MaxCalls.Trim().Length > 0 && (!int.TryParse(MaxCalls.Trim(), out var m) || m is < 1 or > 1000))
            return FieldMaxCalls;
        return null;
    }
    /// <summary>The body of this form's save (PUT or POST): only the fields the operator has
    /// really changed (against <paramref name="b"/>), so pressing save unchanged does not reset
    /// the saved trunk to defaults. On an add (<paramref name="b"/> null) all fields are sent.</summary>
    /// <remarks>srtp is a three-state select here: the chosen mode is sent, and off as null.</remarks>
    public JsonObject Body(PbxTrunk? b)
    {
        var o = new JsonObject();
        // This assumes Problem returned null first; a port that doesn't parse throws here.
        var port = int.Parse(Port.Trim());
        // Off maps to null, which matches a saved trunk whose srtp is null, so an untouched select
        // sends nothing.
        var srtp = Srtp == "off" ? null : Srtp;
        // A blank or unparsable MaxCalls becomes null and is sent as JSON null when it differs
        // from the saved value.
        int? max = int.TryParse(MaxCalls.Trim(), out var mv) ? mv : null;
        Ov(FieldName, Name.Trim(), Name.Trim(), b?.Name);
        Ov(FieldHost, Host.Trim(), Host.Trim(), b?.Host);
        Ov(FieldPort, port, port, b?.Port);
        Ov(FieldTransport, Transport, Transport, b?.Transport);
        Ov("register", Register, Register, b?.Register);
        // Opt turns a blank field into null, so it compares equal to a saved null instead of
        // counting as a change.
        Ov(FieldLogin, Opt(Username), Opt(Username), b?.Username);
        Ov("authUsername", Opt(AuthUsername), Opt(AuthUsername), b?.AuthUsername);
        Ov("outboundProxy", Opt(OutboundProxy), Opt(OutboundProxy), b?.OutboundProxy);
        Ov("fromDomain", Opt(FromDomain), Opt(FromDomain), b?.FromDomain);
        Ov("fromUser", Opt(FromUser), Opt(FromUser), b?.FromUser);
        Ov("srtp", srtp, srtp, b?.Srtp);
        Ov(FieldMaxCalls, max, max, b?.MaxCalls);
        return o;

        // one field: send it only when there is no saved trunk, or the operator has changed
        // what the form shows (against the saved one).
        void Ov(string k, JsonNode? v, object? cur, object? old)
        {
            // On an add every key is written, including those whose value is null.
            if (b is null || !Equals(cur, old)) o[k] = v;
        }
    }

    /// <summary>The value trimmed if it is not empty once trimmed; otherwise null.</summary>
    internal static string? Opt(string s) => s.Trim().Length == 0 ? null : s.Trim();
    /// <summary>The form of an operator in the advertised catalog - the SRTP request mapped onto
    /// the three-state select.</summary>
    public static PbxTrunkForm Of(PbxCatalogOperator op) =>
        new(op.Name, op.Host ?? "",
            op.Port.ToString(System.Globalization.CultureInfo.InvariantCulture),
            op.Transport, "", op.Register, "", "", "", "",
            op.Transport != "tls" ? "off"
                : op.Srtp == "required" ? "required" : op.Srtp == "yes" ? "optional" : "off",
            "");

    /// <summary>
    /// Null optional values become "" and a null srtp becomes "off", the same values Body maps back
    /// to null, so saving an unedited trunk sends an empty body.
    /// </summary>
    public static PbxTrunkForm Of(PbxTrunk t) =>
        new(t.Name, t.Host, t.Port.ToString(System.Globalization.CultureInfo.InvariantCulture),
            t.Transport, t.Username ?? "", t.Register, t.AuthUsername ?? "",
            t.OutboundProxy ?? "", t.FromDomain ?? "", t.FromUser ?? "",
            t.Srtp ?? "off", t.MaxCalls?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "");
    /// <summary>Pick the field from a server message on a rejected trunk: the backend answers
    /// saves with English text about a name, a host, a port, a transport or a login it
    /// cannot set up; the same operator message then draws next to the right field.</summary>
    public static string? FieldOfServerMessage(string? message)
    {
        // Lowercasing with the invariant culture lets "Host ..." match regardless of the current
        // culture.
        var m = message?.ToLowerInvariant();
        if (m is null) return null;
        if (m.StartsWith("host", StringComparison.Ordinal)) return FieldHost;
        if (m.StartsWith("port", StringComparison.Ordinal)) return FieldPort;
        if (m.StartsWith("transport", StringComparison.Ordinal)) return FieldTransport;
        // The prefix checks come first, so a message that starts with "host" and also mentions
        // username and password maps to the host field.
        if (m.Contains("username and password", StringComparison.Ordinal)) return FieldLogin;
        if (m.StartsWith("name", StringComparison.Ordinal)) return FieldName;
        if (m.StartsWith("maxcalls", StringComparison.Ordinal)) return FieldMaxCalls;
        return null;
    }
    /// <summary>Field the server pointed at: explicitly (field in manage's JSON answer), or
    /// when the backend gave no field name, from an English text about the value (see
    /// FieldOfServerMessage).</summary>
    public static string? FieldOf(PbxManageException e)
    {
        // A field the server names explicitly always wins over matching the message text.
        if (e.Field is { } f) return f;
        // Only invalid_trunk answers are mapped from their text; any other code yields no field.
        if (e.Code is not "invalid_trunk") return null;
        // when the details carry no message, the raw body's message is tried
        var m = e.Details is { } d ? PhoneJson.Str(d, "message") : null;
        return FieldOfServerMessage(m ?? (e.Body is { } body ? PhoneJson.Str(body, "message") : null));
    }
}
