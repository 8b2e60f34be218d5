/*
 * Gathers telemetry for one call leg on a mutable object and turns it into a versioned JSON
 * report. The constructor assigns a random leg id, and callers set properties while the call runs.
 * Finish then stamps the end times and closes any open disconnect interval, and ToJson is called
 * after that. ToJson writes only values found in the whitelist sets, clamps the timings and leaves
 * out zero counters. The static helpers check whether a target is a test call, shorten SIP
 * Call-IDs and map raw end reasons and SIP codes onto the whitelisted end vocabulary.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Garvora.Voip;

namespace VelreVan.Calls;

public sealed class CallPassport
{
    public const string DirIn = "in";
    public const string DirOut = "out";
    /// <summary>
    /// Upper clamp for setup timings: 600,000 ms is 10 minutes.
    /// </summary>
    public const long MaxMs = 600_000;
    /// <summary>
    /// Cap for the reported durationMs: 86,400,000 ms is 24 hours.
    /// </summary>
    public const long MaxDurationMs = 86_400_000;
    /// <summary>
    /// Thirty-six lowercase letters and digits, used by NewLegId.
    /// </summary>
    private const string LegAlphabet = "abcdefghijklmnopqrstuvwxyz0123456789";
    /// <summary>
    /// Sixty-two mixed-case letters and digits, used by NewCallRef.
    /// </summary>
    private const string RefAlphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
    public const string CallRefHeader = "X-Garvora-Call-Ref";
    /// <summary>
    /// The whitelist sets compare ordinally, so case matters, and ToJson drops any string not
    /// listed, such as "Relay" or "mdns". Nets is the exception: unknown network kinds become
    /// "other" instead of being dropped.
    /// </summary>
    public static readonly IReadOnlySet<string> CandidateTypes = new HashSet<string>(StringComparer.Ordinal) { "host", "srflx", "prflx", "relay" };
    public static readonly IReadOnlySet<string> RelayProtos = new HashSet<string>(StringComparer.Ordinal) { "udp", "tcp", "tls" };
    public static readonly IReadOnlySet<string> Nets = new HashSet<string>(StringComparer.Ordinal) { "wifi", "cellular", "ethernet", "vpn", "none", "other" };
    public static readonly IReadOnlySet<string> Routes = new HashSet<string>(StringComparer.Ordinal) { "earpiece", "speaker", "wired", "bluetooth", "usb", "car", "other" };
    public static readonly IReadOnlySet<string> AudioProc = new HashSet<string>(StringComparer.Ordinal) { "hw", "sw", "off" };
    public static readonly IReadOnlySet<string> EndBy = new HashSet<string>(StringComparer.Ordinal) { "local", "remote", "pbx", "network", "system" };
    public static readonly IReadOnlySet<string> EndReasons = new HashSet<string>(StringComparer.Ordinal)
    {
        "user", "busy", "declined", "no_answer", "cancelled", "ice_failed", "media_timeout",
        "signaling_lost", "network_lost", "answered_elsewhere", "app_killed", "error"
    };
    public static readonly IReadOnlySet<string> SignalingPaths = new HashSet<string>(StringComparer.Ordinal)
    {
        "direct_tls", "direct_tcp", "relay_wss", "direct_wss"
    };

    /// <summary>
    /// StartAt and EndAt share one clock, and durationMs is their difference. StartWallMs,
    /// EndWallMs and RemoteKey are stored but ToJson does not write them.
    /// </summary>
    public CallPassport(string dir, string remoteKey, long startWallMs, long startAt)
    {
        Dir = dir;
        RemoteKey = remoteKey;
        StartWallMs = startWallMs;
        StartAt = startAt;
        LegId = NewLegId();
    }
    public string Dir { get; }
    public string RemoteKey { get; set; }
    public long StartWallMs { get; }
    public long StartAt { get; }
    public string LegId { get; }
    public string? CallId { get; set; }
    public int? Attempt { get; set; }
    public string? CallRef { get; set; }
    public string? SipCallId { get; set; }
    public int IceGen { get; set; }
    public bool Check { get; set; }
    public long? InviteAt { get; set; }
    public long? RingAt { get; set; }
    public long? AnswerTapTo200Ms { get; set; }
    public long? GatherMs { get; set; }
    public IReadOnlyDictionary<string, int>? Cand { get; set; }
    public long? IceConnectMs { get; set; }
    public long? FirstRtpInMs { get; set; }
    public string? LocalType { get; set; }
    public string? RemoteType { get; set; }
    public string? RelayProto { get; set; }
    public string? NetStart { get; set; }
    public string? NetEnd { get; set; }
    public int NetChanges { get; set; }
    public int IceRestarts { get; set; }
    public int IceRestartsOk { get; set; }
    public long DisconnectedMs { get; set; }
    /// <summary>
    /// Start of a disconnect interval that is still open; Finish adds it to DisconnectedMs.
    /// </summary>
    public long? DisconnectedSince { get; set; }
    public int SigDrops { get; set; }
    public string? Signaling { get; set; }
    public int SigSwitches { get; set; }
    public int MediaSwitches { get; set; }
    public string? RouteRequested { get; set; }
    public string? RouteActual { get; set; }
    public int RouteChanges { get; set; }
    public string? Aec { get; set; }
    public string? Ns { get; set; }
    public bool MicMutedBySystem { get; set; }
    public int Mutes { get; set; }
    public int Holds { get; set; }
    public string? EndByValue { get; set; }
    public int? EndCode { get; set; }
    public string? EndReason { get; set; }
    public long EndWallMs { get; private set; }
    public long EndAt { get; private set; }
    public bool Connected { get; set; }
    public WakeTrace? Wake { get; set; }
    public CallStatsMeter? Meter { get; set; }

    /// <summary>
    /// If Finish is never called, EndAt stays 0 and the reported duration clamps to 0.
    /// </summary>
    public void Finish(long wallMs, long atMs)
    {
        EndWallMs = wallMs;
        EndAt = atMs;
        // Example: since 10,000 and atMs 13,500 add 3,500 ms. A clock that runs backwards adds 0
        // instead of a negative value.
        if (DisconnectedSince is { } since) DisconnectedMs += Math.Max(0, atMs - since);
        // Clearing the start stops a second Finish from counting the same interval twice.
        DisconnectedSince = null;
    }

    public JsonObject ToJson()
    {
        // "v" is the report schema version, and legId and dir are always present.
        var o = new JsonObject { ["v"] = 1, ["legId"] = LegId, ["dir"] = Dir };
        if (CallId is { } call) o["callId"] = call;
        if (Attempt is { } attempt) o["attempt"] = attempt;
        if (CallRef is { } cr) o["callRef"] = cr;
        if (SipCallId is { } sci) o["sipCallId"] = sci;
        if (IceGen > 0) o["iceGen"] = IceGen;
        if (Check) o["check"] = true;
        // Example: StartAt 1,000 and EndAt 61,000 give 60,000. EndAt 0 gives a negative value,
        // which clamps to 0.
        o["time"] = new JsonObject { ["durationMs"] = Math.Clamp(EndAt - StartAt, 0, MaxDurationMs) };
        // An incoming leg that never connected, never saw an INVITE and carries a wake trace takes
        // the empty branch. Its report holds only time, end and wake, with no setup, path, rx, tx
        // or audio sections.
        if (!Connected && InviteAt is null && Dir == DirIn && Wake is not null)
        {
        }
        else
        {
            var setup = new JsonObject();
            // Written only when both timestamps exist. Example: InviteAt 2,000 and RingAt 2,350
            // give 350.
            if (RingAt is { } r && InviteAt is { } i) setup["inviteToRingMs"] = Math.Clamp(r - i, 0, MaxMs);
            if (AnswerTapTo200Ms is { } tap) setup["answerTapTo200Ms"] = Math.Clamp(tap, 0, MaxMs);
            if (GatherMs is { } g) setup["gatherMs"] = Math.Clamp(g, 0, MaxMs);
            if (Cand is { Count: > 0 } cand)
            {
                var co = new JsonObject();
                // Filters out unknown candidate types and sorts keys ordinally so the order is
                // stable. Example: {relay:1, host:2, mdns:3} becomes {host:2, relay:1}.
                foreach (var (key, n) in cand.Where(kv => CandidateTypes.Contains(kv.Key)).OrderBy(kv => kv.Key, StringComparer.Ordinal)) co[key] = n;
                if (co.Count > 0) setup["cand"] = co;
            }
            if (IceConnectMs is { } ice) setup["iceConnectMs"] = Math.Clamp(ice, 0, MaxMs);
            // An explicitly set FirstRtpInMs takes precedence over the meter's value.
            if ((FirstRtpInMs ?? Meter?.FirstRtpInMs) is { } frt) setup["firstRtpInMs"] = Math.Clamp(frt, 0, MaxMs);
            if (setup.Count > 0) o["setup"] = setup;

            var path = new JsonObject();
            if (LocalType is { } lt && CandidateTypes.Contains(lt)) path["local"] = lt;
            if (RemoteType is { } rt && CandidateTypes.Contains(rt)) path["remote"] = rt;
            // relayProto only has meaning for a relayed local candidate, so it is written only
            // when LocalType is "relay".
            if (LocalType == "relay" && RelayProto is { } rp && RelayProtos.Contains(rp)) path["relayProto"] = rp;
            if (NetStart is { } ns0) path["netStart"] = Net(ns0);
            if (NetEnd is { } ne) path["netEnd"] = Net(ne);
            Nz(path, "netChanges", NetChanges);
            Nz(path, "iceRestarts", IceRestarts);
            Nz(path, "iceRestartsOk", IceRestartsOk);
            // Integer division truncates, so 2,999 ms gives 2, and anything under 1,000 ms is left
            // out through Nz.
            Nz(path, "disconnectedSec", DisconnectedMs / 1000);
            Nz(path, "sigDrops", SigDrops);
            if (Signaling is { } sig && SignalingPaths.Contains(sig)) path["signaling"] = sig;
            Nz(path, "sigSwitches", SigSwitches);
            Nz(path, "mediaSwitches", MediaSwitches);
            // path is always attached, even when empty, unlike setup and end, which appear only
            // when they have content.
            o["path"] = path;

            // rx and tx appear only when a meter is attached and returns a summary.
            if (Meter?.Rx() is { } rx)
            {
                var rxo = new JsonObject { ["packets"] = rx.Packets, ["windows"] = rx.Windows };
                if (rx.LossP50 is { } a) rxo["lossP50"] = a;
                if (rx.LossMax is { } b) rxo["lossMax"] = b;
                if (rx.JitterAvgMs is { } c) rxo["jitterAvgMs"] = c;
                if (rx.JitterMaxMs is { } d) rxo["jitterMaxMs"] = d;
                if (rx.ConcealedPct is { } e) rxo["concealedPct"] = e;
                if (rx.FecPackets is { } f) rxo["fecPackets"] = f;
                if (rx.JbDelayMs is { } jb) rxo["jbDelayMs"] = jb;
                Nz(rxo, "silentWindows", rx.SilentWindows);
                o["rx"] = rxo;
            }
            if (Meter?.Tx() is { } tx)
            {
                var txo = new JsonObject { ["packets"] = tx.Packets };
                if (tx.FractionLostAvg is { } a) txo["fractionLostAvg"] = a;
                if (tx.FractionLostMax is { } b) txo["fractionLostMax"] = b;
                if (tx.RttAvgMs is { } c) txo["rttAvgMs"] = c;
                if (tx.RttMaxMs is { } d) txo["rttMaxMs"] = d;
                o["tx"] = txo;
            }

            var audio = new JsonObject();
            if (RouteRequested is { } rrq && Routes.Contains(rrq)) audio["routeRequested"] = rrq;
            if (RouteActual is { } ract && Routes.Contains(ract)) audio["routeActual"] = ract;
            Nz(audio, "routeChanges", RouteChanges);
            if (Aec is { } aec && AudioProc.Contains(aec)) audio["aec"] = aec;
            if (Ns is { } ns && AudioProc.Contains(ns)) audio["ns"] = ns;
            if (MicMutedBySystem) audio["micMutedBySystem"] = true;
            if (Meter?.MicSilentPct() is { } sil) audio["micSilentPct"] = sil;
            Nz(audio, "mutes", Mutes);
            Nz(audio, "holds", Holds);
            // audio, like path, is always attached.
            o["audio"] = audio;
        }

        var end = new JsonObject();
        if (EndByValue is { } by && EndBy.Contains(by)) end["by"] = by;
        // Only codes in the SIP status range 100–699 are reported. Anything else, such as 0 or
        // 700, is dropped.
        if (EndCode is { } code and >= 100 and <= 699) end["sipCode"] = code;
        if (EndReason is { } reason && EndReasons.Contains(reason)) end["reason"] = reason;
        if (end.Count > 0) o["end"] = end;
        if (Wake is { } wake)
        {
            var wj = wake.ToJson();
            // Removes the wake trace's att when it repeats the passport's Attempt. It is kept when
            // the two differ or when either is null.
            if (Attempt is { } wantedAtt && wake.Att is { } att && att == wantedAtt) wj.Remove("att");
            o["wake"] = wj;
        }
        return o;
    }

    /// <summary>
    /// Unknown network kinds become "other" instead of being dropped.
    /// </summary>
    private static string Net(string k) => Nets.Contains(k) ? k : "other";
    /// <summary>
    /// Omits zero and negative counters, keeping reports small.
    /// </summary>
    private static void Nz(JsonObject o, string key, long v) { if (v > 0) o[key] = v; }

    /// <summary>
    /// "a" plus 20 random characters from the OS cryptographic RNG makes a 21-character id.
    /// </summary>
    public static string NewLegId() => "a" + RandomNumberGenerator.GetString(LegAlphabet, 20);
    public static string NewCallRef() => RandomNumberGenerator.GetString(RefAlphabet, 20);

    /// <summary>
    /// Example: " sip:%2a43@host;transport=tls " is trimmed, loses "sip:", is cut at '@' to
    /// "%2a43", and decodes to "*43", so the result is true. An empty target or empty code gives
    /// false.
    /// </summary>
    public static bool IsCallTestTarget(string? target, string code = "*43")
    {
        var s = target?.Trim() ?? "";
        if (s.Length == 0 || code.Length == 0) return false;
        // Only one scheme prefix is removed, and the match ignores case.
        if (s.StartsWith("tel:", StringComparison.OrdinalIgnoreCase)) s = s[4..];
        else if (s.StartsWith("sips:", StringComparison.OrdinalIgnoreCase)) s = s[5..];
        else if (s.StartsWith("sip:", StringComparison.OrdinalIgnoreCase)) s = s[4..];
        // Cuts at the first '@' or ';', removing the host part and any URI parameters.
        var at = s.IndexOfAny(new[] { '@', ';' });
        if (at >= 0) s = s[..at];
        return s.Replace("%2A", "*", StringComparison.OrdinalIgnoreCase) == code;
    }

    /// <summary>
    /// Example: "abc123@host" becomes "abc123". Null, empty or whitespace-only input gives null,
    /// and longer values are cut to 128 characters.
    /// </summary>
    public static string? SipCallIdOf(string? raw)
    {
        if (raw is null) return null;
        var at = raw.IndexOf('@');
        var v = (at >= 0 ? raw[..at] : raw).Trim();
        return v.Length == 0 ? null : v.Length <= 128 ? v : v[..128];
    }

    /// <summary>
    /// First match wins: exact reason strings, then local user action, then local reason words,
    /// then SIP codes. A null code fails every comparison and falls through to ("remote", "user").
    /// </summary>
    public static (string by, string reason) EndOf(int? code, string? reason, bool byUser, bool outgoing, bool connected)
    {
        var raw = reason ?? "";
        if (raw == "CANCEL answered elsewhere") return ("pbx", "answered_elsewhere");
        if (raw == "board: answered elsewhere") return ("pbx", "answered_elsewhere");
        if (raw == "board: ended") return ("pbx", "cancelled");
        if (raw is "ice_no_path" or "media: ice_no_path") return ("network", "ice_failed");
        if (raw == "transport lost") return ("network", "signaling_lost");
        if (raw == "ring_timeout") return ("system", "no_answer");
        if (raw == "shutdown") return ("system", "app_killed");
        // Checked before byUser, so media and SDP failures count as errors even when the user hung
        // up.
        if (raw.StartsWith("media:", StringComparison.Ordinal) || raw.StartsWith("SDP:", StringComparison.Ordinal) || raw == "no SDP") return ("system", "error");
        if (byUser)
        {
            // A user hangup before connecting is a decline on incoming legs and a cancel on
            // outgoing ones.
            if (!connected && !outgoing) return ("local", "declined");
            if (!connected) return ("local", "cancelled");
            return ("local", "user");
        }
        if (raw == "transferred" || raw == "local hangup") return ("local", "user");
        if (raw == "cancelled") return ("local", "cancelled");
        // Reads as (declined or busy) and not outgoing. On outgoing legs these words fall through
        // to the SIP code checks.
        if (raw is "declined" or "busy" && !outgoing) return ("local", "declined");
        if (raw == "BYE") return ("remote", "user");
        if (raw == "CANCEL") return ("remote", "cancelled");
        // Binds as 481 or (408 and connected). Example: 408 after connecting means signaling was
        // lost, while 408 before connecting reaches no_answer below.
        if (code is 481 || code is 408 && connected) return ("network", "signaling_lost");
        if (code is 486 or 600) return ("remote", "busy");
        if (code is 603) return ("remote", "declined");
        if (code is 408 or 480) return ("remote", "no_answer");
        if (code is 487) return ("remote", "cancelled");
        // Any other code of 400 or above is attributed to the PBX as an error.
        if (code >= 400) return ("pbx", "error");
        return ("remote", "user");
    }
}
