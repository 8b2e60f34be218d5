/*
 * Holds the transport vocabulary shared across the program. It converts between the SignalingPath
 * enum and its wire strings, keeps constant token lists and limits, and maps free-form connection
 * errors onto a fixed set of relay close reasons. TransportTimers carries the timing
 * configuration. TransportTimers.Of builds that configuration from a loose map of doubles, keeping
 * defaults for unusable input and clamping to the Bounds table. Equality is redefined over the
 * named timers plus the probe backoff list.
 */
namespace Garvora.Voip;

/// Canonical signaling path ids. Wire strings are the cross-language vocabulary
/// shared with the TypeScript core and the ws-relay — do not rename.

public static class SignalingPaths
{
    /// <summary>
    /// Any enum value not named above falls to "direct_wss", including DirectWss itself.
    /// </summary>
    public static string Wire(this SignalingPath p) => p switch
    {
        SignalingPath.DirectTls => "direct_tls",
        SignalingPath.DirectTcp => "direct_tcp",
        SignalingPath.RelayWss => "relay_wss",
        _ => "direct_wss",
    };
    /// <summary>
    /// Matching is exact and case-sensitive. Null or an unknown string yields null rather than a
    /// default, unlike Wire.
    /// </summary>
    public static SignalingPath? Parse(string? v) => v switch
    {
        "direct_tls" => SignalingPath.DirectTls,
        "direct_tcp" => SignalingPath.DirectTcp,
        "relay_wss" => SignalingPath.RelayWss,
        "direct_wss" => SignalingPath.DirectWss,
        _ => null,
    };
    /// <summary>
    /// Matches FallbackSignalingPaths: the two WSS paths count as fallback, while direct TLS and
    /// TCP do not.
    /// </summary>
    public static bool IsFallback(this SignalingPath p)
        => p is SignalingPath.RelayWss or SignalingPath.DirectWss;
}

/// <summary>
/// The shared transport contract: the single source of policy numbers,
/// reason vocabularies, the firmware feature tokens and the relay close-reason
/// mapping. Wire tokens are shared with the TypeScript core. Do not rename.
/// </summary>
public static class TransportContract
{
    public const int PolicyVersion = 1;
    public const string DefaultPolicyId = "fb1-default";
    public const string LegacyPolicyId = "legacy"; // явный режим: fallback-политика не выдана

    /// <summary>
    /// These are the same four strings that Wire produces and Parse accepts.
    /// </summary>
    public static readonly string[] SignalingPathNames =
        { "direct_tls", "direct_tcp", "relay_wss", "direct_wss" };
    public static readonly string[] FallbackSignalingPaths = { "relay_wss", "direct_wss" };
    public static readonly string[] MediaPaths = { "direct", "turn_udp", "turn_tcp", "turn_tls" };
    public static readonly string[] SwitchReasons = {
        "connect_failed", "connect_timeout", "handshake_failed", "stream_lost",
        "keepalive_timeout", "register_timeout", "network_changed", "known_network",
        "push_deadline", "probe_ok", "return_failed", "policy_changed", "manual_check",
        "ice_failed", "ice_disconnected", "udp_blocked", "turn_rotate"
    };

    /// <summary>Non-retryable outcomes: these never trigger a fallback.</summary>
    public static readonly string[] NoFallbackOutcomes = {
        "auth_rejected", "pin_mismatch", "busy", "declined", "not_found",
        "device_disabled", "revoked", "pbx_offline", "no_network", "captive_portal",
        "feature_missing"
    };

    /// <summary>
    /// Every value RelayCloseReason can return appears in this list.
    /// </summary>
    public static readonly string[] RelayCloseReasons = {
        "idle", "max_age", "network", "auth", "map_changed", "lease_expired",
        "edge_detached", "pbx_offline", "revoked", "feature_missing", "server_shutdown",
        "superseded", "resume_rejected", "resume_gap", "hold_expired"
    };
    public static readonly string[] SwitchResults = { "ok", "failed", "timeout", "aborted" };

    /// <summary>Connection-close reason -> bounded relay close vocabulary.
    /// Anything unrecognised maps to "network".</summary>
    public static string RelayCloseReason(string? error, bool resuming)
    {
        // Input is trimmed and lower-cased first, so " PBX Offline " matches. Null becomes the
        // empty string and ends in "network".
        switch ((error ?? "").Trim().ToLowerInvariant())
        {
            case "revoked": return "revoked";
            case "superseded": return "superseded";
            case "auth": return "auth";
            case "resume rejected": return "resume_rejected";
            case "resume gap": return "resume_gap";
            // The same error depends on resuming: it maps to hold_expired during a resume and to
            // edge_detached otherwise.
            case "session lost": return resuming ? "hold_expired" : "edge_detached";
            case "edge reconnected": return "edge_detached";
            case "pbx unreachable":
            case "pbx reconnecting":
            case "pbx offline":
            case "asterisk ws unavailable":
            case "asterisk closed the leg":
                return "pbx_offline";
            // Both the spaced and the underscored spelling are accepted here.
            case "feature missing":
            case "feature_missing":
                return "feature_missing";
            default:
                return "network";
        }
    }

    /// <summary>Firmware feature tokens, by capability.</summary>
    public static readonly IReadOnlyDictionary<string, string> FirmwareFeatures = new Dictionary<string, string>
    {
        ["relaySignaling"] = "phone-relay-sig",
        ["directWss"] = "wss-device",
        ["relayResume"] = "phone-relay-resume",
    };

    /// <summary>
    /// A key not listed here has no entry, so a lookup must handle a miss.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> RelayMaxAgeSec = new Dictionary<string, int>
    {
        ["aws"] = 7200,
        ["yc"] = 3600,
    };

    /// <summary>
    /// Byte limits are written as multiples of 1024: ringBytes is 262144 and clientQueueBytes is
    /// 131072.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> RelayResume = new Dictionary<string, int>
    {
        ["holdSec"] = 45,
        ["ringFrames"] = 128,
        ["ringBytes"] = 256 * 1024,
        ["clientQueueFrames"] = 64,
        ["clientQueueBytes"] = 128 * 1024,
        ["reorderWaitMs"] = 500,
    };
    public const int RelayIdleSec = 600;
    /// <summary>
    /// 28 * 1024 gives 28672 bytes.
    /// </summary>
    public const int RelayFrameMaxBytes = 28 * 1024;
    /// <summary>
    /// Four delays, each double the one before, from 500 to 4000 ms.
    /// </summary>
    public static readonly int[] RelayResumeRetryMs = { 500, 1000, 2000, 4000 };

    /// <summary>Disabled-place refusals that a switch may repair. A disabled device
    /// stays terminal, and the device's own refusal vocabulary stays unchanged.</summary>
    public static readonly string[] RelaySwitchableRefusals = { "disabled_location", "disabled_cloud" };

    /// Relay error strings that mean "an edge answered, but the PBX behind it is
    /// gone", so they map to the same outcome. Shared vocabulary with the
    /// TypeScript core.
    public static readonly HashSet<string> RelayPbxOfflineErrors = new()
        { "pbx offline", "pbx unreachable", "pbx reconnecting" };
}

/// <summary>
/// Immutable set of timing values. Defaults holds the initializer values, and Of is the path that
/// builds an instance from external numbers.
/// </summary>
public sealed record TransportTimers
{
    /// <summary>
    /// Built from every initializer default. Of reads it for any key that is missing or unusable.
    /// </summary>
    public static readonly TransportTimers Defaults = new();

    /// <summary>Inclusive min/max bounds for each timer value.</summary>
    public static readonly IReadOnlyDictionary<string, (long Min, long Max)> Bounds =
        new Dictionary<string, (long Min, long Max)>
        {
            // Of looks up each of these keys through V, except probeBackoffMs, whose range is
            // applied to every list entry. A key passed to V but absent here would throw
            // KeyNotFoundException.
            ["connectBudgetMs"] = (1000, 30000),
            ["failWindowMs"] = (2000, 60000),
            ["failCount"] = (1, 10),
            ["pushPrepareMs"] = (200, 5000),
            ["registerTargetMs"] = (1000, 30000),
            ["pushWakeDeadlineMs"] = (3000, 30000),
            ["networkCacheMs"] = (0, 21600000),
            ["holdFallbackMs"] = (30000, 3600000),
            ["probeEveryMs"] = (30000, 3600000),
            ["probeOkNeeded"] = (1, 10),
            ["returnQuietMs"] = (5000, 600000),
            ["probeBackoffMs"] = (30000, 21600000),
            ["activeCallRecoverMs"] = (3000, 60000),
        };

    public int ConnectBudgetMs { get; init; } = 6000;
    public int FailWindowMs { get; init; } = 10000;
    public int FailCount { get; init; } = 2;
    public int PushPrepareMs { get; init; } = 900;
    public int RegisterTargetMs { get; init; } = 5000;
    public int PushWakeDeadlineMs { get; init; } = 10000;
    public int NetworkCacheMs { get; init; } = 30 * 60 * 1000;
    public int HoldFallbackMs { get; init; } = 300000;
    public int ProbeEveryMs { get; init; } = 120000;
    public int ProbeOkNeeded { get; init; } = 3;
    public int ReturnQuietMs { get; init; } = 30000;
    /// <summary>
    /// The default delays of 600000 and 1800000 ms lie inside the probeBackoffMs bounds. Of reuses
    /// this same list instance when no valid backoff is given.
    /// </summary>
    public IReadOnlyList<int> ProbeBackoffMs { get; init; } = [600000, 1800000];
    public int ActiveCallRecoverMs { get; init; } = 15000;

    /// <summary>camelCase map for lockstep comparison with the TS report.</summary>
    public IReadOnlyDictionary<string, int> ByName => new Dictionary<string, int>
    {
        ["connectBudgetMs"] = ConnectBudgetMs,
        ["failWindowMs"] = FailWindowMs,
        ["failCount"] = FailCount,
        ["pushPrepareMs"] = PushPrepareMs,
        ["registerTargetMs"] = RegisterTargetMs,
        ["pushWakeDeadlineMs"] = PushWakeDeadlineMs,
        ["networkCacheMs"] = NetworkCacheMs,
        ["holdFallbackMs"] = HoldFallbackMs,
        ["probeEveryMs"] = ProbeEveryMs,
        ["probeOkNeeded"] = ProbeOkNeeded,
        ["returnQuietMs"] = ReturnQuietMs,
        ["activeCallRecoverMs"] = ActiveCallRecoverMs,
    };

    /// <summary>Build from a values map. Missing or non-finite inputs keep the
    /// defaults; out-of-range values clamp.</summary>
    public static TransportTimers Of(IReadOnlyDictionary<string, double>? values, IReadOnlyList<double>? probeBackoff = null)
    {
        // Reads one key and returns def when the map is null, the key is absent, or the value is
        // NaN or infinite.
        int V(string key, int def)
        {
            if (values == null || !values.TryGetValue(key, out var f) || double.IsNaN(f) || double.IsInfinity(f)) return def;
            var (min, max) = Bounds[key];
            // Rounds half away from zero, then clamps to the inclusive bounds. For example,
            // connectBudgetMs 6000.5 becomes 6001 and 45000 becomes 30000, while failCount 0
            // becomes 1.
            return (int)Math.Clamp((long)Math.Round(f, MidpointRounding.AwayFromZero), min, max);
        }
        var d = Defaults;
        var backoff = d.ProbeBackoffMs;
        // The list is taken only when it has one to four entries and all of them are finite.
        // Otherwise the whole input is ignored and the default list stays; nothing is partly
        // merged.
        if (probeBackoff != null && probeBackoff.Count >= 1 && probeBackoff.Count <= 4 && probeBackoff.All(double.IsFinite))
        {
            var (min, max) = Bounds["probeBackoffMs"];
            // Each entry is rounded and clamped on its own, so [10000, 7200000] becomes [30000,
            // 7200000].
            backoff = probeBackoff.Select(x => (int)Math.Clamp((long)Math.Round(x, MidpointRounding.AwayFromZero), min, max)).ToList();
        }
        return new TransportTimers
        {
            ConnectBudgetMs = V("connectBudgetMs", d.ConnectBudgetMs),
            FailWindowMs = V("failWindowMs", d.FailWindowMs),
            FailCount = V("failCount", d.FailCount),
            PushPrepareMs = V("pushPrepareMs", d.PushPrepareMs),
            RegisterTargetMs = V("registerTargetMs", d.RegisterTargetMs),
            PushWakeDeadlineMs = V("pushWakeDeadlineMs", d.PushWakeDeadlineMs),
            NetworkCacheMs = V("networkCacheMs", d.NetworkCacheMs),
            HoldFallbackMs = V("holdFallbackMs", d.HoldFallbackMs),
            ProbeEveryMs = V("probeEveryMs", d.ProbeEveryMs),
            ProbeOkNeeded = V("probeOkNeeded", d.ProbeOkNeeded),
            ReturnQuietMs = V("returnQuietMs", d.ReturnQuietMs),
            ProbeBackoffMs = backoff,
            ActiveCallRecoverMs = V("activeCallRecoverMs", d.ActiveCallRecoverMs),
        };
    }

    /// <summary>
    /// Compares ByName sorted by key, which covers every scalar timer, then the backoff lists
    /// element by element. The default record equality would compare the list by reference instead.
    /// </summary>
    public bool Equals(TransportTimers? o) => o != null &&
        ByName.OrderBy(kv => kv.Key).SequenceEqual(o.ByName.OrderBy(kv => kv.Key)) &&
        ProbeBackoffMs.SequenceEqual(o.ProbeBackoffMs);

    /// <summary>
    /// Hashes four of the compared fields. Equal instances share those fields, so their hashes
    /// agree, while instances that differ only in other fields collide.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(ConnectBudgetMs, FailWindowMs, ProbeEveryMs, HoldFallbackMs);
}
