using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Garvora.Voip.Cloud;

/// <summary>
/// The line state one snapshot describes.
/// </summary>
public sealed record CloudLineSnapshot(
        CloudLineStatus Status,
        string? Reason,
        bool Path1,
        long LeaseUntil,
        IReadOnlyList<CloudCallInfo> Incoming,
        CloudCallInfo? Active,
        IReadOnlyList<CloudCallInfo> Ghosts,
        bool Muted,
        string? Path,
        string? MicError) {
    /// <summary>No line configured.</summary>
    public static readonly CloudLineSnapshot Off =
            new(CloudLineStatus.Off, null, false, 0, Array.Empty<CloudCallInfo>(), null,
                    Array.Empty<CloudCallInfo>(), false, null, null);

    /// <summary>The coloured path badge this snapshot reads as.</summary>
    public CloudPathBadge Badge => CloudPathBadges.Of(Path, Path1);

    /// <summary>Parses the cloud's state update (flat JSON shape).</summary>
    public static CloudLineSnapshot Parse(JsonElement s) {
        // Anything but an object yields the shared Off snapshot instead of throwing.
        if (s.ValueKind != JsonValueKind.Object) {
            return Off;
        }
        // A missing or non-object "calls" leaves a default element with an Undefined kind, which
        // List and CallOf's Str reads treat as absent, so the snapshot gets empty lists and no
        // active call.
        var calls = s.TryGetProperty("calls", out var c) && c.ValueKind == JsonValueKind.Object ? c : default;
        return new CloudLineSnapshot(
                StatusOf(Str(s, "status")),
                Str(s, "reason"),
                s.TryGetProperty("path1", out var p) && p.ValueKind == JsonValueKind.True,
                Long(s, "leaseUntil"),
                List(calls, "incoming"),
                calls.ValueKind == JsonValueKind.Object && calls.TryGetProperty("active", out var a) ? CallOf(a) : null,
                List(calls, "ghosts"),
                s.TryGetProperty("muted", out var m) && m.ValueKind == JsonValueKind.True,
                Str(s, "path"),
                Str(s, "micError"));
    }

    /// <summary>The wire status string as the enum.</summary>
    public static CloudLineStatus StatusOf(string? s) => s switch {
        "connecting" => CloudLineStatus.Connecting,
        "online" => CloudLineStatus.Online,
        "offline" => CloudLineStatus.Offline,
        "denied" => CloudLineStatus.Denied,
        "replaced" => CloudLineStatus.Replaced,
        _ => CloudLineStatus.Off,
    };

    /// <summary>
    /// An unknown or missing phase reads as Ringing rather than failing.
    /// </summary>
    private static CloudCallPhase PhaseOf(string? s) => s switch {
        "answering" => CloudCallPhase.Answering,
        "connecting" => CloudCallPhase.Connecting,
        "active" => CloudCallPhase.Active,
        "ended" => CloudCallPhase.Ended,
        _ => CloudCallPhase.Ringing,
    };

    private static IReadOnlyList<CloudCallInfo> List(JsonElement o, string name) {
        if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(name, out var a)
                || a.ValueKind != JsonValueKind.Array) {
            return Array.Empty<CloudCallInfo>();
        }
        // Entries that are not objects or lack a callId become null in CallOf and are filtered out
        // here.
        return [.. a.EnumerateArray().Select(CallOf).OfType<CloudCallInfo>()];
    }

    internal static CloudCallInfo? CallOf(JsonElement c) {
        // A call without a non-empty callId is dropped as a whole, not kept with a blank id; List
        // relies on this null to filter such entries out.
        if (c.ValueKind != JsonValueKind.Object || Str(c, "callId") is not { Length: > 0 } id) {
            return null;
        }
        var caller = c.TryGetProperty("caller", out var cl) && cl.ValueKind == JsonValueKind.Object ? cl : default;
        // A call's origin channel/page/branch, when present. An origin
        // with neither page nor branch reduces to no origin at all.
        CloudOrigin? origin = null;
        if (c.TryGetProperty("origin", out var og) && og.ValueKind == JsonValueKind.Object) {
            // Any channel other than site or chat becomes null, and the renderer then uses the
            // site wording.
            var channel = Str(og, "channel") is "site" or "chat" ? Str(og, "channel") : null;
            origin = new CloudOrigin(channel, Str(og, "page"), Str(og, "branch"));
            // An origin with a channel but neither page nor branch has nothing to show, so it
            // collapses to no origin.
            if (origin.Page is null && origin.Branch is null) {
                origin = null;
            }
        }
        // Whether the call is held.
        var held = c.TryGetProperty("held", out var hd) && hd.ValueKind == JsonValueKind.True;
        // Missing locationId and domain become empty strings, and a caller without a kind counts
        // as "guest".
        return new CloudCallInfo(
                id,
                Str(c, "locationId") ?? "",
                Str(c, "domain") ?? "",
                PhaseOf(Str(c, "phase")),
                Str(caller, "kind") ?? "guest",
                Str(caller, "label"),
                Str(caller, "ext"),
                c.TryGetProperty("mine", out var mn) && mn.ValueKind == JsonValueKind.True,
                Long(c, "ringUntil"),
                Str(c, "endReason"),
                origin,
                held);
    }

    /// <summary>
    /// An empty string is treated like a missing field, so callers see only null or a non-empty
    /// value.
    /// </summary>
    internal static string? Str(JsonElement o, string name)
        => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() is { Length: > 0 } s ? s : null : null;

    /// <summary>
    /// Numbers are read as double and truncated toward zero, so 1.9 becomes 1; an absent or
    /// non-numeric field reads as 0, the same as Off's LeaseUntil.
    /// </summary>
    private static long Long(JsonElement o, string name)
        => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
                ? (long)v.GetDouble() : 0;
}

/// <summary>The coloured path badge a snapshot reads as.
/// Pure mapping so the clients that draw it cannot disagree.</summary>
public static class CloudPathBadges {
    /// <summary>The one anchor both clients' "How was this call made?" link
    /// opens the guide at.</summary>
    public const string Anchor = "call-path-badge";

    /// <summary>The badge of a wire `path` (+ `path1`): direct (lan, direct) or
    /// cloud (relay, sfu), and Hidden when no call is up.</summary>
    public static CloudPathBadge Of(string? path, bool path1)
        => !path1 || path is null ? CloudPathBadge.Hidden
                : path switch {
                    "lan" or "direct" => CloudPathBadge.Direct,
                    "relay" or "sfu" => CloudPathBadge.Cloud,
                    _ => CloudPathBadge.Hidden,
                };

    /// <summary>The accessible label key both clients show for a badge; Hidden
    /// shows nothing (null).</summary>
    public static string? LabelKey(this CloudPathBadge b) => b switch {
        CloudPathBadge.Direct => "ClPathDirect",
        CloudPathBadge.Cloud => "ClPathCloud",
        _ => null,
    };
}
/// <summary>Maps the cloud status onto the simpler cloud/remote avatar badge,
/// pure so Windows tray and Android avatar cannot disagree.</summary>
public static class CloudLineStates {
    /// <summary>The badge an app shows for a cloud status.</summary>
    public static CloudLineState Of(CloudLineStatus s) => s == CloudLineStatus.Online
            ? CloudLineState.Online : CloudLineState.Offline;

    /// <summary>The accessible label key both clients show for a badge.</summary>
    public static string LabelKey(this CloudLineState s) => s switch {
        CloudLineState.Online => "ClLineOnline",
        CloudLineState.PushOnly => "ClLinePushOnly",
        _ => "ClLineOffline",
    };
}
/// <summary>A cloud call's enquiry origin as two little lines, pure so
/// every client shows them identically: site/chat plus the page URL on one
/// line, the chosen branch on the other. Unknown values never fail -- a line
/// with nothing known is omitted.</summary>
public static class CloudOriginLines {
    /// <summary>The page URL is capped by the cloud already (60); the clip here
    /// is the render-side guard so a longer one can never blow the layout.</summary>
    public const int MaxPage = 60;

    /// <summary>The two lines (possibly empty), already filled with
    /// <paramref name="fromSite"/> (`{page}`), <paramref name="fromChat"/> and
    /// <paramref name="choice"/> (`{branch}`).</summary>
    public static IReadOnlyList<string> Of(CloudOrigin? o, string fromSite, string fromChat, string choice) {
        // A call with no origin gives no lines.
        if (o is null) {
            return Array.Empty<string>();
        }
        // At most two lines: the page line first, then the branch line.
        var lines = new List<string>(2);
        if (o.Page is { Length: > 0 } page) {
            // Only a page longer than MaxPage is clipped: a 61-character page becomes its first 59
            // characters plus the ellipsis, 60 in all. A page of exactly 60 is kept whole.
            var clipped = page.Length > MaxPage ? page[..59] + "…" : page;  // 59 + ellipsis = 60
            lines.Add((o.Channel == "chat" ? fromChat : fromSite).Replace("{page}", clipped, StringComparison.Ordinal));
        }
        if (o.Branch is { Length: > 0 } branch) {
            lines.Add(choice.Replace("{branch}", branch, StringComparison.Ordinal));
        }
        return lines;
    }
}
/// <summary>The cloud's discovery offer: the payload of a
/// `vc` dial answer, also what the desktop app learns from a deep link. Parsed
/// only here so the desktop app and the Android client cannot drift.</summary>
/// <param name="WsUrl">The control WebSocket URL (wss).</param>
/// <param name="Cloud">The exchange's origin.</param>
/// <param name="Brand">The brand (lower-cased).</param>
/// <param name="Extension">The signed-in extension (hint).</param>
/// <param name="Ext">The offered `ext` entries.</param>
/// <param name="ProbeStun">The `stun` URLs to probe -- the Test target.</param>
/// <param name="DeviceAllowed">`deviceAllowed:false` = the account disallows device control.</param>
public sealed record CloudLineOffer(
    string WsUrl,
    string Cloud,
    string Brand,
    string Extension,
    IReadOnlyList<string> Ext,
    IReadOnlyList<string> ProbeStun,
    bool DeviceAllowed) {
    /// <summary>Parses one offer object -- an answer's payload, or a link's root
    /// wrapped under "cloudLine". Null for anything that is not a well-formed
    /// v1 VoIP-cloud offer.</summary>
    public static CloudLineOffer? Parse(JsonElement o) {
        // Non-string and empty entries are skipped, so the lists never hold null or an empty
        // string.
        static IReadOnlyList<string> Arr(JsonElement e, string n)
            => e.TryGetProperty(n, out var a) && a.ValueKind == JsonValueKind.Array
                    ? [.. a.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
                            .Select(x => x.GetString()!).Where(x => x.Length > 0)]
                    : [];
        // The offer must be an object before looking for the "cloudLine" wrapper.
        if (o.ValueKind != JsonValueKind.Object) {
            return null;
        }
        // A link's root carries the offer under "cloudLine" and an answer is the offer itself, so
        // both shapes share the checks below. The object check is repeated because the inner value
        // may not be an object.
        if (o.TryGetProperty("cloudLine", out var inner)) {
            o = inner;
        }
        // The proto field must be exactly "vc"; a missing or empty proto reads as null and is
        // rejected.
        if (o.ValueKind != JsonValueKind.Object || CloudLineSnapshot.Str(o, "proto") != "vc") {
            return null;
        }
        // Only a numeric v equal to 1 is accepted. 1.0 passes, but the string "1" or a v of 2
        // yields null.
        if (!o.TryGetProperty("v", out var v) || v.ValueKind != JsonValueKind.Number
                || v.GetDouble() != 1d) {
            return null;
        }
        var ws = CloudLineSnapshot.Str(o, "wsUrl");
        if (ws is null || !ws.StartsWith("wss://", StringComparison.OrdinalIgnoreCase)) {
            return null;
        }
        return new CloudLineOffer(
                ws,
                CloudLineSnapshot.Str(o, "cloud") ?? "",
                (CloudLineSnapshot.Str(o, "brand") ?? "").ToLowerInvariant(),
                CloudLineSnapshot.Str(o, "extension") ?? "",
                Arr(o, "ext"),
                Arr(o, "probeStun").Where(u => u.StartsWith("stun", StringComparison.OrdinalIgnoreCase)).ToList(),
                !o.TryGetProperty("deviceAllowed", out var da) || da.ValueKind != JsonValueKind.False);
    }

    /// <summary>From the provisioning server's answer JSON
    /// (`{"ok":true,"cloudLine":{offer}}`; `{"ok":false,...}` stays a
    /// courtesy fall-through); null for bad JSON or a non-offer answer.</summary>
    public static CloudLineOffer? Parse(string? json) {
        // Null, empty or whitespace-only input is rejected before parsing.
        if (string.IsNullOrWhiteSpace(json)) {
            return null;
        }
        try {
            // The document is disposed on return. The offer only holds strings already copied out
            // by GetString, so it stays valid afterwards.
            using var doc = JsonDocument.Parse(json);
            return Parse(doc.RootElement);
        } catch (JsonException) {
            return null;
        }
    }
}
