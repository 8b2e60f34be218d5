using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Voip;

namespace VelreVan.Diag;

/// <summary>
/// The transport block of the anonymous VelreVan:check report: which
/// signaling and media path the run actually reached, plus the recent switch
/// log. Pure shaping: the device layer contributes the live path and the
/// persisted switch log.
///
/// Two layers ride one array, kept apart so "the signaling path changed"
/// stays distinguishable from "media relays started":
///   layer "signaling": from/to are signaling paths (vk/telemost/manual);
///   layer "media":     from/to are media paths (p2p/turn-udp/turn-tcp/turn-tls).
/// Still anonymous: ids, paths, durations, reasons only.
/// </summary>
public static partial class TransportReport
{
    public const string LayerSignaling = "signaling";
    public const string LayerMedia = "media";

    /// <summary>At most this many events are shared; the newest win — a store
    /// filled by a flapping network must never bloat the report.</summary>
    public const int SwitchesPerReport = 20;

    /// <summary>Only the window around the run tells this run's story.</summary>
    public const long WindowMs = 24L * 3600_000L;

    /// <summary>Debounce interval for path changes.</summary>
    public const long ChangeDebounceMs = 30_000L;

    /// <summary>Stored events older than this are pruned at append.</summary>
    public const long KeepMs = 7L * 24 * 3600_000L;

    /// <summary>Hard cap on the persisted log, newest win.</summary>
    public const int KeepMax = 60;

    /// <summary>Policy ids are bounded to the wire's segment grammar; anything
    /// else is dropped.</summary>
    [GeneratedRegex(@"^[a-z0-9][a-z0-9._-]{0,47}$")]
    private static partial Regex PolicyIdRe();

    public static string? PolicyIdOrNull(string? raw)
    {
        var p = raw?.Trim();
        // Trimming comes before the match, so " abc " is accepted as "abc"; the pattern allows 1
        // to 48 characters starting with a lowercase letter or digit.
        return p != null && PolicyIdRe().IsMatch(p) ? p : null;
    }

    public static JsonObject Json(TransportSwitchEvent e)
    {
        var o = new JsonObject
        {
            ["policyId"] = e.PolicyId,
            ["layer"] = e.Layer,
            ["from"] = e.From,
            ["to"] = e.To,
            ["reason"] = e.Reason,
            ["networkGeneration"] = Math.Max(0, e.NetworkGeneration),
            ["attempt"] = Math.Max(0, e.Attempt),
            ["result"] = e.Result
        };
        // A negative recovery time is omitted rather than clamped, so the key is either absent or
        // holds a value of zero or more.
        if (e.RecoveryMs is { } ms && ms >= 0) o["recoveryMs"] = e.RecoveryMs;
        o["callAffected"] = e.CallAffected;
        // relayClose is written only for signaling events; on a media event it is dropped from the
        // wire form and so is also lost after Encode and Decode.
        if (e.RelayClose != null && e.Layer == LayerSignaling) o["relayClose"] = e.RelayClose;
        o["at"] = Math.Max(0, e.At);
        return o;
    }

    public static JsonObject? Block(
        string? policyId,
        SignalingPath? signaling,
        long? signalingSinceMs,
        bool turnsOnly,
        IReadOnlyList<TransportSwitchEvent> switches,
        long nowMs,
        MediaPath? media = null,
        long? mediaAtMs = null)
    {
        var b = new JsonObject();
        var pid = PolicyIdOrNull(policyId);
        if (pid != null) b["policyId"] = pid;
        if (signaling is { } s)
        {
            b[LayerSignaling] = SignalingPaths.Wire(s);
            if (signalingSinceMs is { } since && since >= 1 && since <= nowMs)
                b["signalingSince"] = PhoneCheckRun.Iso(since);
        }
        if (media is { } m)
        {
            b[LayerMedia] = MediaPaths.Wire(m);
            if (mediaAtMs is { } mat && mat >= 1 && mat <= nowMs)
                b["mediaAt"] = PhoneCheckRun.Iso(mat);
        }
        if (turnsOnly) b["turnsOnly"] = true;
        // Recent filters and caps the list; an empty result omits the "switches" key instead of
        // writing an empty array.
        var recent = Recent(switches, nowMs);
        if (recent.Count > 0)
            b["switches"] = new JsonArray(recent.Select(e => (JsonNode)Json(e)).ToArray());
        // Null rather than an empty object when nothing is known, so the report can leave the
        // transport block out entirely.
        return b.Count > 0 ? b : null;
    }

    /// <summary>
    /// The transitions actually shared with the operator: in window, valid,
    /// naming a policy, and at most SwitchesPerReport, newest win.
    /// </summary>
    public static IReadOnlyList<TransportSwitchEvent> Recent(
        IReadOnlyList<TransportSwitchEvent> switches, long nowMs) =>
        switches.Where(e =>
        {
            // A negative age means the event is stamped after nowMs, as after a backward clock
            // change; such events are left out rather than counted as recent.
            var age = nowMs - e.At;
            return age >= 0 && age <= WindowMs && e.IsValid && PolicyIdOrNull(e.PolicyId) != null;
        }).OrderBy(e => e.At)
        .TakeLast(SwitchesPerReport).ToList();

    /// <summary>
    /// The pure store transition: drop stored events past KeepMs (or in the
    /// future after a backward clock), drop stored events with the same cause
    /// as the new one, append, sort oldest-first and keep the newest KeepMax.
    /// </summary>
    public static IReadOnlyList<TransportSwitchEvent> Append(
        IReadOnlyList<TransportSwitchEvent> list, TransportSwitchEvent e, long nowMs) =>
        list.Where(s =>
        {
            // The same age rule as Recent but with the wider KeepMs, so the store holds up to
            // seven days while a report shares only the last 24 hours.
            var age = nowMs - s.At;
            if (age < 0 || age > KeepMs) return false;
            // An event with the same cause is replaced by the new one.
            return Cause(s) != Cause(e);
        }).Append(e).OrderBy(s => s.At).TakeLast(KeepMax).ToList();

    /// <summary>Persisted form: one JSON array of wire events.</summary>
    public static string Encode(IReadOnlyList<TransportSwitchEvent> list) =>
        new JsonArray(list.Select(e => (JsonNode)Json(e)).ToArray())
            .ToJsonString();

    /// <summary>
    /// Lossy decode: rows that are not objects or lack a required field are
    /// dropped; malformed JSON yields an empty list.
    /// </summary>
    public static IReadOnlyList<TransportSwitchEvent> Decode(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return Array.Empty<TransportSwitchEvent>();
        try
        {
            using var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return Array.Empty<TransportSwitchEvent>();
            var list = new List<TransportSwitchEvent>();
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                if (el.ValueKind != JsonValueKind.Object) continue;
                // policyId, layer, to, reason, result and at are required; a row missing any of
                // them or holding the wrong type is skipped while the other rows are kept.
                if (Str("policyId", el) is not { } pid) continue;
                if (Str("layer", el) is not { } layer) continue;
                if (Str("to", el) is not { } to) continue;
                if (Str("reason", el) is not { } reason) continue;
                if (Str("result", el) is not { } result) continue;
                if (Int("at", el) is not { } at) continue;
                list.Add(new TransportSwitchEvent(
                    pid, layer, Str("from", el), to, reason,
                    (int)(Int("networkGeneration", el) ?? 0),
                    (int)(Int("attempt", el) ?? 0),
                    result,
                    Int("recoveryMs", el) is { } r ? (int)r : null,
                    el.TryGetProperty("callAffected", out var ca) && ca.ValueKind == JsonValueKind.True,
                    Str("relayClose", el), at));
            }
            return list;
        }
        catch (JsonException)
        {
            return Array.Empty<TransportSwitchEvent>();
        }
    }

    /// <summary>
    /// Two events share a cause when layer, time, target and reason all match, so an event appended
    /// twice replaces the stored copy instead of duplicating it.
    /// </summary>
    internal static string Cause(TransportSwitchEvent e) => $"{e.Layer}|{e.At}|{e.To}|{e.Reason}";

    /// <summary>Through the relay: registered on a fallback signaling path.
    /// Unregistered is "unknown", never "no": the path can still be the relay
    /// for media — see <see cref="AudioViaRelay"/>.</summary>
    public static bool ViaBackup(SignalingPath? path, bool registered) =>
        registered && path is { } p && SignalingPaths.IsFallback(p);

    /// <summary>
    /// Media through the relay: the observed media path is a relay and was
    /// observed within the recent window.
    /// </summary>
    public static bool AudioViaRelay(MediaPath? media, long? mediaAtMs, long nowMs)
    {
        // "and" binds tighter than "or" in this pattern, so the timestamp check applies to the
        // whole relay set; a relay path with no timestamp counts as not via relay.
        if (media is MediaPath.TurnUdp or MediaPath.TurnTcp or MediaPath.TurnTls && mediaAtMs is { } at)
        {
            var age = nowMs - at;
            return age >= 0 && age <= WindowMs;
        }
        return false;
    }

    static string? Str(string k, JsonElement e) =>
        e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    static long? Int(string k, JsonElement e) =>
        e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n)
            ? n
            : null;
}
