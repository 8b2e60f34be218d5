using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace VelreVan.Manage;

/// <summary>
/// The Manage window's security perimeter, pure and host-agnostic.
///
/// It decides which launch URLs may open in the embedded WebView, which
/// navigations may load there, and which messages posted by the page are
/// admitted as bridge commands.
/// </summary>
public static class ManageWebPolicy
{
    /// <summary>Bridge protocol version.</summary>
    public const int Version = 1;

    /// <summary>
    /// Name of the global the injected script sets on the page.
    /// </summary>
    public const string InjectGlobal = "__cpsBridge";

    /// <summary>
    /// Name of the app-owned bridge object the shim script exposes to page
    /// code in place of WebView2's transport API.
    /// </summary>
    public const string BridgeInterface = "VelreVanBridge";

    /// <summary>Largest message, in UTF-8 bytes, that is admitted.</summary>
    public const int MaxMessageBytes = 2048;

    /// <summary>Admin portal host shapes: admin.&lt;domain&gt; and
    /// tadmin.&lt;domain&gt;.</summary>
    public static readonly IReadOnlyList<Regex> HostPatterns =
    [
        new(@"^admin\.[a-z0-9.-]+\.[a-z]{2,}$", RegexOptions.CultureInvariant),
        new(@"^tadmin\.[a-z0-9.-]+\.[a-z]{2,}$", RegexOptions.CultureInvariant),
    ];

    public static readonly IReadOnlyList<string> CloseReasons =
        ["done", "user", "expired", "revoked"];
    public static readonly IReadOnlyList<string> SetupSteps =
        ["number", "owner_extension", "team", "inbound", "hours",
         "voicemail", "test_call", "done"];
    public static readonly IReadOnlyList<string> ManageSections =
        ["number", "inbound", "hours", "voicemail", "outbound",
         "forward", "recording", "team"];

    // 16..128 chars bounds the nonce before the constant-time compare.
    private static readonly Regex NonceRe = new(
        @"^[A-Za-z0-9_-]{16,128}$", RegexOptions.CultureInvariant);
    private static readonly Regex IdRe = new(
        @"^[A-Za-z0-9_-]{1,64}$", RegexOptions.CultureInvariant);
    private static readonly Regex VerifierRe = new(
        @"^[A-Za-z0-9._~-]{43,128}$", RegexOptions.CultureInvariant);
    private static readonly Regex HandoffFragmentRe = new(
        @"^h=[A-Za-z0-9_-]{32,}$", RegexOptions.CultureInvariant);
    private static readonly Regex IntegerRe = new(
        @"^-?[0-9]+$", RegexOptions.CultureInvariant);

    /// <summary>
    /// A minimal URL split used for every host and path decision here.
    /// </summary>
    private sealed record RawUri(
        string Scheme, string? UserInfo, string? Host, int? Port,
        string Path, string? Query, string? Fragment)
    {
        private static readonly Regex Re = new(
            @"^(?<scheme>[A-Za-z][A-Za-z0-9+.-]*):(?://(?<auth>[^/?#]*))?(?<path>[^?#]*)(?:\?(?<query>[^#]*))?(?:#(?<frag>.*))?$",
            RegexOptions.Singleline | RegexOptions.CultureInvariant);
        private static readonly Regex HostRe = new(
            @"^[A-Za-z0-9.-]+$", RegexOptions.CultureInvariant);

        public static RawUri? Parse(string raw)
        {
            string trimmed = raw.Trim();
            // Whitespace left inside the URL is rejected rather than
            // interpreted.
            if (trimmed.Any(ch => ch is '\r' or '\n' or '\t' or ' '))
                return null;
            Match m = Re.Match(trimmed);
            if (!m.Success) return null;
            string scheme = m.Groups["scheme"].Value.ToLowerInvariant();
            string auth = m.Groups["auth"].Success ? m.Groups["auth"].Value : "";
            string? userInfo = null;
            int atIndex = auth.LastIndexOf('@');
            if (atIndex >= 0) { userInfo = auth[..atIndex]; auth = auth[(atIndex + 1)..]; }
            int? port = null;
            int colonIndex = auth.LastIndexOf(':');
            if (colonIndex >= 0)
            {
                string portText = auth[(colonIndex + 1)..];
                if (!int.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out var parsedPort))
                    return null;
                port = parsedPort;
                auth = auth[..colonIndex];
            }
            if (auth.Length > 0 && !HostRe.IsMatch(auth)) return null;
            return new(scheme, userInfo, auth.Length == 0 ? null : auth.ToLowerInvariant(), port,
                m.Groups["path"].Value,
                m.Groups["query"].Success ? m.Groups["query"].Value : null,
                m.Groups["frag"].Success ? m.Groups["frag"].Value : null);
        }

        public string Origin => Scheme + "://" + Host + (Port is null or 443 ? "" : ":" + Port);
    }

    /// <summary>
    /// The handoff URL that may open inside the WebView, or <c>null</c>.
    /// Pages that are not embedded never get a launch here.
    /// </summary>
    public static ManageLaunch? Launch(string raw, string adminWebBase,
                                       ManagePage page, string? section = null)
    {
        if (!page.Embedded) return null;
        var u = Checked(raw, adminWebBase, page);
        if (u is null) return null;
        // A known section for the Manage page rides in the query.
        string query = page == ManagePage.Manage && section is not null &&
                       ManageSections.Contains(section) ? "?section=" + section : "";
        return new($"https://{u.Host}{u.Path}{query}#{u.Fragment}",
                   "https://" + u.Host, page);
    }

    /// <summary>
    /// The handoff URL for a page that is not embedded, to be opened in the
    /// system browser, or <c>null</c>.
    /// </summary>
    public static string? ExternalLaunch(string raw, string adminWebBase, ManagePage page)
    {
        if (page.Embedded) return null;
        var u = Checked(raw, adminWebBase, page);
        return u is null ? null : $"https://{u.Host}{u.Path}#{u.Fragment}";
    }

    private static RawUri? Checked(string raw, string adminWebBase, ManagePage page)
    {
        var u = RawUri.Parse(raw);
        if (u is null || RawUri.Parse(adminWebBase)?.Host is not { } adminHost)
            return null;
        if (u.Scheme != "https" || u.UserInfo is not null || u.Host is null ||
            u.Port is not null) return null;

        // Exactly the admin host or its "t" test host.
        if (u.Host != adminHost && u.Host != $"t{adminHost}") return null;
        // The host must also have an admin portal shape.
        if (!HostPatterns.Any(p => p.IsMatch(u.Host))) return null;

        // No query, and only the selected page's path.
        if (u.Query is not null) return null;
        if (!page.Path.IsMatch(u.Path)) return null;
        // The fragment must carry the handoff token.
        if (u.Fragment is null || !HandoffFragmentRe.IsMatch(u.Fragment))
            return null;

        return u;
    }

    /// <summary>
    /// Decides whether a navigation may load inside the window, go to the
    /// system browser, or be blocked.
    /// </summary>
    public static ManageNav Navigation(string raw, string origin, bool userGesture)
    {
        var u = RawUri.Parse(raw);
        if (u is null || u.Scheme != "https" || u.UserInfo is not null ||
            string.IsNullOrEmpty(u.Host)) return ManageNav.Block;
        if (u.Origin == NormalizeOrigin(origin) &&
            ManagePage.All.Any(p => p.Embedded && p.Path.IsMatch(u.Path)))
            return ManageNav.Load;
        if (!userGesture) return ManageNav.Block;
        return ManageNav.SystemBrowser;
    }

    /// <summary>
    /// The origin of a URL, or <c>null</c> when it has no host.
    /// </summary>
    public static string? OriginOf(string? url)
    {
        var u = url is null ? null : RawUri.Parse(url);
        return u is null || string.IsNullOrEmpty(u.Host) ? null : u.Origin;
    }

    /// <summary>
    /// Normalises origins for comparison only, never for reconstructing a URL.
    /// </summary>
    public static string NormalizeOrigin(string raw)
    {
        string lower = raw.Trim().ToLowerInvariant().TrimEnd('/');
        return lower.StartsWith("https://", StringComparison.Ordinal) &&
               lower.EndsWith(":443", StringComparison.Ordinal)
            ? lower[..^4] : lower;
    }

    /// <summary>
    /// Admits one message posted by the page, returning the bridge command
    /// it carries or the reason it was rejected. Pure and host-agnostic.
    /// </summary>
    public static ManageVerdict Admit(
        string? raw, string? sourceOrigin, bool isMainFrame,
        string expectedOrigin, string nonce, string locationId)
    {
        // Origin gate.
        if (sourceOrigin is null || NormalizeOrigin(sourceOrigin) != NormalizeOrigin(expectedOrigin))
            return Reject("origin");
        // Top-frame gate is inside admit so the protocol itself is tested,
        // not only the caller's promise to check frame-ness.
        if (!isMainFrame) return Reject("subframe");
        if (raw is null) return Reject("empty");
        if (Encoding.UTF8.GetByteCount(raw) > MaxMessageBytes) return Reject("too_large");
        JsonDocument doc;
        try { doc = JsonDocument.Parse(raw); }
        catch (JsonException) { return Reject("not_json"); }
        JsonElement o;
        using (doc) { o = doc.RootElement.Clone(); }
        if (o.ValueKind != JsonValueKind.Object) return Reject("not_json");
        if (!o.TryGetProperty("v", out var v) || v.ValueKind != JsonValueKind.Number ||
            v.GetRawText() != Version.ToString(CultureInfo.InvariantCulture))
            return Reject("version");

        // The nonce is a gate input, never a result.
        if (!o.TryGetProperty("nonce", out var nv) || nv.ValueKind != JsonValueKind.String)
            return Reject("nonce");
        string nonceText = nv.GetString()!;
        if (!NonceRe.IsMatch(nonceText) ||
            !CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(nonceText), Encoding.UTF8.GetBytes(nonce)))
            return Reject("nonce");

        var keys = o.EnumerateObject().Select(p => p.Name).ToHashSet(StringComparer.Ordinal);
        bool OnlyKeys(string[] allowed) => keys.IsSubsetOf(allowed);
        string? StringField(string k) =>
            o.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.String
                ? e.GetString() : null;

        string? type = StringField("type");
        switch (type)
        {
            case "close":
                if (!OnlyKeys(["v", "type", "nonce", "reason"]))
                    return Reject("schema");
                string? reason = StringField("reason");
                if (reason is null || !CloseReasons.Contains(reason)) return Reject("schema");
                return new ManageVerdict.Accept(new ManageBridgeCommand.Close(reason));

            case "stepSaved":
                if (!OnlyKeys(["v", "type", "nonce", "locationId", "step", "revision"]))
                    return Reject("schema");
                string? lid = StringField("locationId");
                string? step = StringField("step");
                long? revision = o.TryGetProperty("revision", out var rv) &&
                    rv.ValueKind == JsonValueKind.Number &&
                    IntegerRe.IsMatch(rv.GetRawText()) && rv.TryGetInt64(out var rvInt)
                        ? rvInt : null;
                if (lid is null || !IdRe.IsMatch(lid) || step is null ||
                    !SetupSteps.Contains(step) || revision is null or < 0)
                    return Reject("schema");
                if (lid != locationId) return Reject("location");
                return new ManageVerdict.Accept(new ManageBridgeCommand.StepSaved(lid, step, revision.Value));

            case "openNativeDeviceConnect":
                if (!OnlyKeys(["v", "type", "nonce", "locationId", "operatorId"]))
                    return Reject("schema");
                string? nlid = StringField("locationId");
                bool hasOp = o.TryGetProperty("operatorId", out var opv);
                if (nlid is null || !IdRe.IsMatch(nlid)) return Reject("schema");
                if (hasOp && (opv.ValueKind != JsonValueKind.String || !IdRe.IsMatch(opv.GetString()!)))
                    return Reject("schema");
                if (nlid != locationId) return Reject("location");
                return new ManageVerdict.Accept(new ManageBridgeCommand.OpenDeviceConnect(nlid, hasOp ? opv.GetString() : null));

            default:
                return Reject("type");
        }
    }

    private static ManageVerdict.Reject Reject(string reason) => new(reason);

    /// <summary>The injected global a handoff launch carries: protocol
    /// version, the per-launch nonce, the optional state and the optional
    /// code verifier, all under the reserved name <see cref="InjectGlobal"/>.
    /// Serialised by the JSON serializer, never interpolated, so no value
    /// can inject script.</summary>
    public static string InjectScript(string nonce, string? state = null, string? codeVerifier = null)
    {
        var o = new JsonObject { ["v"] = Version, ["nonce"] = nonce };
        if (state is not null) o["state"] = state;
        if (codeVerifier is not null && VerifierRe.IsMatch(codeVerifier))
            o["codeVerifier"] = codeVerifier;
        return $"window.{InjectGlobal}={o.ToJsonString()};";
    }

    /// <summary>
    /// Gives page code a stable app-owned bridge object instead of exposing
    /// WebView2's transport API directly: only <c>postMessage</c>,
    /// frozen and non-configurable, and only in the top frame.
    /// </summary>
    public static string BridgeShimScript() =>
        $"(function(){{if(window.top!==window||!window.chrome||!window.chrome.webview)return;" +
        $"Object.defineProperty(window,'{BridgeInterface}',{{value:Object.freeze(" +
        $"{{postMessage:function(m){{window.chrome.webview.postMessage(String(m));}}}})," +
        $"configurable:false,writable:false}});}})();";

    /// <summary>
    /// Wraps an injected script so it runs only in the top frame.
    /// </summary>
    public static string TopFrameOnly(string script) =>
        "if(window.top===window){" + script + "}";
}
