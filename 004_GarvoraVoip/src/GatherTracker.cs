namespace Garvora.Voip;

/// <summary>
/// Folds one agent attempt's gathering signals — state changes, candidate
/// errors and candidate lines, filtered to this attempt's ufrag — into a
/// GatherReport. Pure value logic: no I/O, no lock. Callers pass a timestamp
/// in; Decide() is clock-free and is called whenever a signal arrives or the
/// last returned wait is up.
/// </summary>
public sealed class GatherTracker
{
    // Once a srflx arrives, wait this much longer for a possibly queued
    // relay — after that it's "no relay needed".
    public const int SrflxGraceMs = 300;

    // Hard ceiling, measured from this tracker's start, after which the
    // attempt is reported as timed out.
    public const int CeilingMs = 8000;

    private readonly Dictionary<string, int> _counts = new();
    private readonly List<string> _relayProtocols = new();
    private readonly Dictionary<string, IceServerGather> _servers = new();
    private readonly List<string> _serverOrder = new();
    private int? _firstSrflxAt;
    private bool _sawGathering;
    private bool _complete;
    private GatherReport? _result;

    /// <summary>
    /// The agent attempt's LOCAL ice-ufrag (null = none known, in which case
    /// every signal is taken at face value), server configuration, and
    /// ICE-restart flag, with time zero at startedAt.
    /// </summary>
    public GatherTracker(
        string? ufrag, int startedAt, bool serversConfigured, bool iceRestart,
        int srflxGraceMs = SrflxGraceMs, int ceilingMs = CeilingMs)
    {
        Ufrag = ufrag;
        ServersConfigured = serversConfigured;
        IceRestart = iceRestart;
        _startedAt = startedAt;
        _srflxGraceMs = srflxGraceMs;
        _ceilingMs = ceilingMs;
    }

    public string? Ufrag { get; }
    public bool ServersConfigured { get; }
    public bool IceRestart { get; }
    private readonly int _startedAt;
    private readonly int _srflxGraceMs;
    private readonly int _ceilingMs;

    /// <summary>
    /// Non-null once an outcome was decided or adopted.
    /// </summary>
    public GatherReport? Done => _result;

    /// <summary>
    /// Marked when a newer attempt supersedes this one, so the gatherer stops
    /// and its waiters adopt the newer attempt's outcome instead.
    /// </summary>
    public bool IsSuperseded { get; private set; }

    public void OnState(string state)
    {
        switch (state.ToLowerInvariant())
        {
            case "gathering": _sawGathering = true; break;
            case "complete": if (_sawGathering) _complete = true; break;
        }
    }

    /// <summary>
    /// One candidate line. Foreign-ufrag lines (a previous agent attempt's
    /// gathering) are ignored. Each candidate type is counted; the first
    /// `typ srflx` starts the srflx grace, and `typ relay` notes the relay
    /// protocol of the server that produced it.
    /// </summary>
    public void OnCandidate(string sdp, string? serverUrl, int atMs)
    {
        if (Ufrag is not null)
        {
            var ufrag = Field(sdp, "ufrag");
            // A line with no ufrag token is kept. Only a ufrag that is present and differs from
            // this attempt's drops the line.
            if (ufrag is not null && ufrag != Ufrag) return;
        }
        var typ = Field(sdp, "typ");
        if (typ is null) return;
        _counts[typ] = _counts.GetValueOrDefault(typ) + 1;
        // Only the first srflx sets the grace start. Later ones never extend it.
        if (typ == "srflx") _firstSrflxAt ??= atMs;
        if (typ == "relay" && !string.IsNullOrEmpty(serverUrl))
        {
            var proto = RelayProtocol(serverUrl);
            if (!_relayProtocols.Contains(proto)) _relayProtocols.Add(proto);
        }
        if (!string.IsNullOrEmpty(serverUrl))
        {
            // The first-candidate time is recorded once per server. Any error already noted for
            // that server is carried into the new record.
            var existing = _servers.GetValueOrDefault(serverUrl);
            if (existing?.FirstCandidateMs is null)
                Note(new IceServerGather(serverUrl, Math.Max(0, atMs - _startedAt),
                    existing?.ErrorCode, existing?.ErrorText));
        }
    }

    public void OnError(string? url, int code, string? text)
    {
        if (string.IsNullOrEmpty(url)) return;
        var existing = _servers.GetValueOrDefault(url);
        // The error text is cut to 80 characters. The first-candidate time already known for the
        // server is kept.
        Note(new IceServerGather(url, existing?.FirstCandidateMs, code,
            text is null ? null : text.Length > 80 ? text[..80] : text));
    }

    private void Note(IceServerGather s)
    {
        // The order list only grows on a server's first appearance, so updates keep the original
        // position.
        if (!_servers.ContainsKey(s.Url)) _serverOrder.Add(s.Url);
        _servers[s.Url] = s;
    }

    /// <summary>A later recipient piggybacking on this attempt adopts its outcome.</summary>
    public void Adopt(GatherReport report) => _result ??= report;

    /// <summary>Another attempt's participation replaced this one's.</summary>
    public void Supersede() => IsSuperseded = true;

    /// <summary>
    /// What the gatherer loop should do now. Already-decided outcomes are
    /// returned unchanged; superseded attempts stop so their waiters adopt
    /// the newer attempt instead.
    /// </summary>
    public Decision Decide(int nowMs)
    {
        if (_result is not null) return new Decision.Done(_result);
        if (IsSuperseded) return new Decision.Superseded();
        // Time zero is the startedAt given to the constructor, so age 8000 with the default
        // ceiling means timed out. Callers must pass nowMs on the same clock.
        var age = nowMs - _startedAt;

        // Precedence is complete, then usable, then timeout. A relay or an expired srflx grace
        // still counts as usable after the ceiling has passed. A "complete" state only counts if
        // "gathering" was seen first.
        GatherOutcome? outcome =
            _complete ? GatherOutcome.Complete
            : _counts.GetValueOrDefault("relay") > 0
                || (_firstSrflxAt is int s && nowMs - s >= _srflxGraceMs) ? GatherOutcome.Usable
            : age >= _ceilingMs ? GatherOutcome.Timeout
            : null;
        if (outcome is null)
        {
            // The wait is until the nearer of the ceiling or the end of the srflx grace. Example:
            // start 0, srflx at 1000, now 1100 gives min(7900, 200) = 200.
            var wait = Math.Min(
                _ceilingMs - age,
                _firstSrflxAt is int s2 ? s2 + _srflxGraceMs - nowMs : int.MaxValue);
            // Clamped to at least 1 so a deadline that has just passed never produces a zero or
            // negative wait.
            return new Decision.Wait(Math.Max(1, wait));
        }
        // The counts and relay protocols are copied, so later signals cannot change a report that
        // was already returned. Servers are listed in first-seen order.
        _result = new GatherReport(outcome.Value, Math.Max(0, age),
            new Dictionary<string, int>(_counts), IceRestart, _serverOrder.Select(u => _servers[u]).ToList(),
            [.. _relayProtocols], ServersConfigured);
        return new Decision.Done(_result);
    }

    /// <summary>
    /// The local ICE username fragment of an SDP body, for matching candidate
    /// signals to the attempt that produced them. Null when no ice-ufrag line
    /// (a 200 may negotiate without media/candidates).
    /// </summary>
    public static string? UfragOfSdp(string sdp)
    {
        foreach (var raw in SipUri.Lines(sdp))
        {
            var line = raw.Trim();
            if (line.StartsWith("a=ice-ufrag:", StringComparison.Ordinal))
                return line["a=ice-ufrag:".Length..].Trim();
        }
        return null;
    }

    /// <summary>
    /// Relay transport of a TURN server URL: turns: → tls,
    /// transport=tcp → tcp, anything else → udp.
    /// </summary>
    public static string RelayProtocol(string url)
    {
        var lower = url.ToLowerInvariant();
        if (lower.StartsWith("turns:", StringComparison.Ordinal)) return "tls";
        return lower.Contains("transport=tcp") ? "tcp" : "udp";
    }

    // "a=candidate:817118947 1 udp 299242 10.0.0.2 51435 typ srflx raddr …"
    internal static string? Field(string sdp, string key)
    {
        // This is a plain space split, so the key must appear as a whole token. Repeated spaces
        // produce empty tokens, and the value must then sit directly after the key.
        var tokens = sdp.Trim().Split(' ');
        var index = Array.IndexOf(tokens, key);
        // The value is the token after the first occurrence of the key. A key in last position
        // gives null.
        return index >= 0 && index + 1 < tokens.Length ? tokens[index + 1] : null;
    }

    public abstract record Decision
    {
        public sealed record Wait(int Ms) : Decision;
        public sealed record Done(GatherReport Report) : Decision;
        public sealed record Superseded : Decision;
    }
}
