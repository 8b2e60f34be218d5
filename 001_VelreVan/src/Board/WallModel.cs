/*
 * Turns a board view, made of a live snapshot plus today's metrics, into the wall screen: header
 * tiles, per-queue rows and operator statuses, each with a tone. Of is the entry point; it calls
 * Live, which calls ClassifyOperators, and it builds day cells from the totals and per-queue
 * metrics. Aged is applied to a view before Of so that data age and staleness keep growing between
 * fetches. Live cells read Unknown without a snapshot and day cells read Unknown without totals,
 * so a missing source never shows as zero.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using VelreVan.Api;
using VelreVan.SelfServe;

namespace VelreVan.Board;

/// <summary>
/// Self-serve wall — pure model. Live values come from the board snapshot, day values from today's metrics: live
/// is known whenever a snapshot is present, the day only when its totals are present — absent is <i>unknown</i>,
/// never zero.
/// </summary>
public static class WallModel
{
    /// <summary>
    /// Target for the service-level tile's tone when today's totals carry no TargetPct of their
    /// own.
    /// </summary>
    public const int DefaultTargetPct = 80;

    /// <summary>
    /// One minute; Aged marks data stale past this age, and Of caps the wait drift at this value.
    /// </summary>
    private const long StaleMs = 60_000;

    /// <summary>
    /// Matches a hyphen followed by 1 to 8 digits at the very end: "sales-42" yields "42", while
    /// "sales-123456789" has nine digits and does not match.
    /// </summary>
    private static readonly Regex GroupExtRe = new("-(\\d{1,8})$", RegexOptions.CultureInvariant);

    /// <summary>The group extension a queue name ends in ("name-123" → "123"), else empty.</summary>
    public static string GroupExtOfQueue(string queue)
    {
        var match = GroupExtRe.Match(queue);
        if (match == null || !match.Success) return "";
        return match.Groups[1].Value;
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so every call in state "queue" counts whatever its
    /// direction, but a ringing call counts only when inbound.
    /// </summary>
    public static bool IsWaitingCall(BoardCall c) =>
        c.State == "queue" || c.State == "ringing" && c.Direction == "inbound";

    /// <summary>Every operator on the wall with its status and, where it has one, the reason behind it.</summary>
    public static IReadOnlyList<WallOperator> ClassifyOperators(BoardSnapshot? snap, long nowMs)
    {
        if (snap == null) return Array.Empty<WallOperator>();
        // Indexes queue memberships by member extension, so each operator below sees every queue
        // it belongs to together with that queue's group extension.
        var byExt = new Dictionary<string, List<(string Gext, BoardQueueMember Member)>>(StringComparer.Ordinal);
        foreach (var q in snap.Queues)
        {
            // An explicit group extension wins; otherwise it is taken from the queue name and may
            // be "".
            var gext = q.GroupExtension ?? GroupExtOfQueue(q.Queue);
            foreach (var m in q.Members)
            {
                if (!byExt.TryGetValue(m.Extension, out var memberRows))
                    byExt[m.Extension] = memberRows = new List<(string Gext, BoardQueueMember Member)>();
                memberRows.Add((gext, m));
            }
        }
        var list = new List<WallOperator>();
        foreach (var x in snap.Extensions)
        {
            var rows = byExt.TryGetValue(x.Extension, out var found)
                ? found
                : new List<(string Gext, BoardQueueMember Member)>();
            // External extensions appear only when they are a member of at least one queue.
            if (x.Kind == "external" && rows.Count == 0) continue;
            // Each of these flags needs at least one membership, because All on an empty list is
            // true. queuePaused holds when every membership is paused for some reason other than
            // wrapup or logout: "wrapup+lunch" counts, "wrapup" alone does not.
            var offtime = rows.Count > 0 && rows.All(p => PauseReasons(p.Member).Contains("offtime"));
            var loggedOut = x.QueuesOutAll == true ||
                rows.Count > 0 && rows.All(p => PauseReasons(p.Member).Contains("logout"));
            var queuePaused = rows.Count > 0 &&
                rows.All(p => PauseReasons(p.Member).Any(r => r != "wrapup" && r != "logout"));
            WallOperatorStatus status;
            string? reason = null;
            // Order sets precedence: phone state first, then registration, DND, self pause and an
            // unexpired wrap-up, and only then queue-derived reasons. WrapupUntilSec is in
            // seconds: a value of 100 with nowMs 99,500 still gives Wrapup.
            if (x.State == "talking") status = WallOperatorStatus.Talking;
            else if (x.State == "ringing") status = WallOperatorStatus.Ringing;
            else if (!x.Registered || x.State == "offline") status = WallOperatorStatus.Offline;
            else if (x.Dnd == true) { status = WallOperatorStatus.Paused; reason = "dnd"; }
            else if (x.SelfPaused == true) { status = WallOperatorStatus.Paused; reason = "self"; }
            else if (x.WrapupUntilSec is { } wrapUntil && wrapUntil * 1000L > nowMs) status = WallOperatorStatus.Wrapup;
            else if (offtime) { status = WallOperatorStatus.Offline; reason = "offtime"; }
            else if (loggedOut) { status = WallOperatorStatus.Offline; reason = "logout"; }
            else if (queuePaused) { status = WallOperatorStatus.Paused; reason = "queue"; }
            else status = WallOperatorStatus.Idle;
            // The operator's group list drops empty extensions and duplicates.
            list.Add(new WallOperator(x.Extension, x.Name, status, reason,
                rows.Select(p => p.Gext).Where(g => g.Length > 0).Distinct().ToList()));
        }
        return list;
    }

    /// <summary>The live header and the live queue rows. Waits are aged by <paramref name="driftSec"/>, the age of
    /// the data, so an old snapshot does not understate them.</summary>
    public static (WallLive Live, IReadOnlyList<WallLiveQueue> Queues) Live(BoardSnapshot? snap, long nowMs, int driftSec)
    {
        // The zeros here are never displayed, because Of shows live cells only when a snapshot
        // exists.
        if (snap == null) return (new WallLive(0, 0, 0), Array.Empty<WallLiveQueue>());
        var snapAt = snap.AtMs;
        var ringing = snap.Calls.Where(c => c.State == "ringing" && IsWaitingCall(c)).ToList();
        // Ring age is snapshot time minus start, floored at 0, plus drift; a missing time counts
        // as 0. With at 130,000, started 100,000 and drift 5, the age is 35 seconds.
        var longestRinging = ringing.Count == 0 ? 0 : ringing.Max(c =>
            c.StartedAtMs is { } started && snapAt is { } at
                ? Math.Max(0, (int)((at - started) / 1000L)) + driftSec
                : 0);
        var queues = snap.Queues.Select(q =>
        {
            // Null or negative counts become 0, and a queue's longest wait is aged by drift only
            // while someone is waiting.
            var waiting = Math.Max(0, q.Waiting ?? 0);
            return new WallLiveQueue(q.Queue, q.GroupExtension ?? GroupExtOfQueue(q.Queue), q.GroupName, waiting,
                waiting > 0 ? (q.LongestWaitSec ?? 0) + driftSec : 0,
                Math.Max(0, q.Ready ?? 0), Math.Max(0, q.Staffed ?? 0));
        }).ToList();
        var operators = ClassifyOperators(snap, nowMs);
        // Header waiting is the queued callers plus ringing inbound calls. Longest wait is the
        // maximum over rings and queues. Ready counts Idle operators, not the queues' Ready
        // figures.
        return (new WallLive(queues.Sum(q => q.Waiting) + ringing.Count,
                Math.Max(longestRinging, queues.Count == 0 ? 0 : queues.Max(q => q.LongestWaitSec)),
                operators.Count(o => o.Status == WallOperatorStatus.Idle)),
            queues);
    }

    public static WallScreenView Of(BoardView v, long nowMs)
    {
        long? ageSec = v.DataAgeMs is { } ageMs ? ageMs / 1000L : null;
        // With the default status or Denied, every tile is Unknown, the view is marked stale and
        // the queue list is empty.
        if (v.Status == default(BoardStatus) || v.Status == BoardStatus.Denied)
            return new WallScreenView(v.Status, true, null, null, null, UnknownTiles(),
                Array.Empty<WallQueueView>(), v.Error);

        var snap = v.Snapshot;
        var today = v.Today;
        var total = today?.Total;
        var stale = v.Stale;
        // The drift is the data age capped at StaleMs: an age of 90,000 ms gives 60 seconds, and
        // no age gives 0.
        var driftSec = (int)(Math.Clamp(v.DataAgeMs ?? 0, 0L, StaleMs) / 1000L);
        var liveKnown = snap != null;
        var dayKnown = total != null;
        var (live, liveQueues) = Live(snap, nowMs, driftSec);
        IReadOnlyList<BoardBreach> breaches = today?.Breaches ?? Array.Empty<BoardBreach>();

        bool Breached(string scope, string rule) => breaches.Any(b => b.Scope == scope && b.Rule == rule);

        // Stale data neutralises every tone, so old numbers never raise an alert.
        WallTone Tone(WallTone t) => stale ? WallTone.Neutral : t;

        // Live tiles depend on a snapshot and day tiles on today's totals; an unrecognised tile id
        // reads Unknown.
        WallTileView TileOf(PhoneSsWallTile tile)
        {
            (WallValue Value, WallTone Tone) cell = tile.Id switch
            {
                "waiting" => liveKnown
                    ? (new WallValue.Count(live.Waiting), LiveTone(Breached("total", "waitingMax"), live.Waiting))
                    : (WallValue.UnknownValue, WallTone.Neutral),
                "longestWait" => liveKnown
                    ? (new WallValue.Seconds(live.LongestWaitSec),
                        LiveTone(Breached("total", "longestWaitMaxSec"), live.LongestWaitSec))
                    : (WallValue.UnknownValue, WallTone.Neutral),
                "ready" => liveKnown
                    ? (new WallValue.Count(live.Ready),
                        Breached("total", "readyMin") ? WallTone.Alert : live.Ready > 0 ? WallTone.Ok : WallTone.Warn)
                    : (WallValue.UnknownValue, WallTone.Neutral),
                "missed" => (CountOf(dayKnown, total?.Missed),
                    (total?.Missed ?? 0) > 0 ? WallTone.Warn : WallTone.Neutral),
                "answered" => (CountOf(dayKnown, total?.Answered), WallTone.Neutral),
                "abandoned" => (CountOf(dayKnown, total?.Abandoned),
                    Breached("total", "abandoned15mMax") ? WallTone.Alert
                        : (total?.Abandoned ?? 0) > 0 ? WallTone.Warn : WallTone.Neutral),
                "sl" => (Sl(dayKnown, total),
                    Breached("total", "slMinPct") ? WallTone.Alert
                        : SlTone(total, total?.TargetPct ?? DefaultTargetPct)),
                "asa" => (Asa(dayKnown, total), WallTone.Neutral),
                "csat" => (Csat(dayKnown, total), CsatTone(total)),
                "outbound" => (CountOf(dayKnown, total?.Outbound), WallTone.Neutral),
                _ => (WallValue.UnknownValue, WallTone.Neutral)
            };
            // A blank value always gets a neutral tone, whatever tone the switch chose.
            return new WallTileView(tile, cell.Value, cell.Value.IsBlank ? WallTone.Neutral : Tone(cell.Tone));
        }

        // Primary tiles come first; OrderBy is stable, so each group keeps the order of All.
        var tiles = PhoneSsWallTile.All.OrderBy(t => t.Primary ? 0 : 1).Select(TileOf).ToList();

        var queues = new List<WallQueueView>();
        foreach (var q in liveQueues)
        {
            // Day metrics are matched by group extension. A metrics row without one is matched by
            // the extension in its queue name, but only when the live row's extension is
            // non-empty.
            var metrics = today?.Queues.FirstOrDefault(x => x.GroupExtension == q.GroupExtension ||
                x.GroupExtension == null && q.GroupExtension.Length > 0 &&
                GroupExtOfQueue(x.Queue) == q.GroupExtension)?.Metrics;
            queues.Add(QueueView(q.GroupExtension, q.GroupName ?? q.GroupExtension, q, metrics, dayKnown,
                Breached, Tone));
        }
        // Queues that appear only in the day metrics are added as rows with Unknown live cells;
        // rows with an empty extension or one already listed are skipped.
        foreach (var m in today?.Queues ?? Array.Empty<BoardQueueMetrics>())
        {
            var gext = m.GroupExtension ?? GroupExtOfQueue(m.Queue);
            if (gext.Length != 0 && !queues.Any(x => x.GroupExtension == gext))
                queues.Add(QueueView(gext, gext, null, m.Metrics, dayKnown, Breached, Tone));
        }
        return new WallScreenView(v.Status, stale, ageSec, today?.Day, today?.Tz, tiles,
            liveKnown || dayKnown ? queues : new List<WallQueueView>(), v.Error);
    }

    /// <summary>Ages a ready view by the time since its fetch landed; past <see cref="StaleMs"/> (or with no known
    /// age) it reads stale.</summary>
    public static BoardView Aged(BoardView v, long elapsedMs)
    {
        // Non-positive elapsed time, or a view that is not Ready, leaves the view unchanged. An
        // unknown age stays null and reads stale; 50,000 + 15,000 = 65,000 ms is past StaleMs, so
        // the view is stale.
        if (elapsedMs <= 0 || v.Status != BoardStatus.Ready) return v;
        var age = v.DataAgeMs + elapsedMs;
        return v with { DataAgeMs = age, Stale = v.Stale || !age.HasValue || age.Value > StaleMs };
    }

    private static WallQueueView QueueView(string gext, string name, WallLiveQueue? q, BoardMetrics? m,
        bool dayKnown, Func<string, string, bool> breached, Func<WallTone, WallTone> tone)
    {
        // Without a live row the live cells read Unknown and their tones stay neutral. The
        // longest-wait tone applies only while someone is waiting.
        var live = q != null;
        var waiting = q?.Waiting ?? 0;
        var longest = q?.LongestWaitSec ?? 0;
        return new WallQueueView(gext, name,
            live ? new WallValue.Count(waiting) : WallValue.UnknownValue,
            live ? new WallValue.Seconds(longest) : WallValue.UnknownValue,
            q != null ? new WallValue.OfStaffed(q.Ready, q.Staffed) : WallValue.UnknownValue,
            CountOf(dayKnown, m?.Missed), CountOf(dayKnown, m?.Answered), CountOf(dayKnown, m?.Abandoned),
            Sl(dayKnown, m), Asa(dayKnown, m), Csat(dayKnown, m),
            live ? tone(LiveTone(breached(gext, "waitingMax"), waiting)) : WallTone.Neutral,
            live && waiting > 0 ? tone(LiveTone(breached(gext, "longestWaitMaxSec"), longest)) : WallTone.Neutral,
            live && breached(gext, "readyMin") ? tone(WallTone.Alert) : WallTone.Neutral);
    }

    private static IReadOnlyList<WallTileView> UnknownTiles() =>
        PhoneSsWallTile.All.OrderBy(t => t.Primary ? 0 : 1)
            .Select(t => new WallTileView(t, WallValue.UnknownValue, WallTone.Neutral)).ToList();

    /// <summary>
    /// A known day with a missing field counts 0; an unknown day reads Unknown.
    /// </summary>
    private static WallValue CountOf(bool dayKnown, int? v) =>
        dayKnown ? new WallValue.Count(v ?? 0) : WallValue.UnknownValue;

    private static WallValue Sl(bool dayKnown, BoardMetrics? m)
    {
        if (!dayKnown) return WallValue.UnknownValue;
        // Rounds half away from zero (79.5 gives 80); a known day with no SLA figure reads
        // NoSample, which is distinct from Unknown.
        return m?.SlaPct is { } sla
            ? new WallValue.Percent((int)Math.Round(sla, MidpointRounding.AwayFromZero))
            : WallValue.NoSampleValue;
    }

    private static WallValue Asa(bool dayKnown, BoardMetrics? m)
    {
        if (!dayKnown) return WallValue.UnknownValue;
        return m?.AsaSec is { } asa ? new WallValue.Seconds(asa) : WallValue.NoSampleValue;
    }

    private static WallValue Csat(bool dayKnown, BoardMetrics? m)
    {
        if (!dayKnown) return WallValue.UnknownValue;
        return m?.CsatAvg is { } avg ? new WallValue.Rating(avg, m.CsatCount) : WallValue.NoSampleValue;
    }

    /// <summary>
    /// A breach is Alert, zero or less is Ok, and any positive value is Warn.
    /// </summary>
    public static WallTone LiveTone(bool breached, int value) =>
        breached ? WallTone.Alert : value <= 0 ? WallTone.Ok : WallTone.Warn;

    public static WallTone SlTone(BoardMetrics? m, int targetPct)
    {
        // With target 80, 79 gives Alert if the sample is judgeable and Warn otherwise; 83 gives
        // Warn and 85 gives Ok.
        if (m?.SlaPct is not { } sla) return WallTone.Neutral;
        if (sla < targetPct) return m.SlaJudgeable ? WallTone.Alert : WallTone.Warn;
        return sla < targetPct + 5 ? WallTone.Warn : WallTone.Ok;
    }

    /// <summary>
    /// An average of 4 or more is Ok, 3 up to 4 is Warn, and below 3 is Alert.
    /// </summary>
    private static WallTone CsatTone(BoardMetrics? m) => m?.CsatAvg switch
    {
        null => WallTone.Neutral,
        >= 4d => WallTone.Ok,
        >= 3d => WallTone.Warn,
        _ => WallTone.Alert
    };

    /// <summary>
    /// Negative input is clamped to 0; 75 gives "1:15" and 3725 gives "1:02:05".
    /// </summary>
    public static string FormatDuration(int sec)
    {
        var s = Math.Max(0, sec);
        var hours = s / 3600;
        var minutes = s % 3600 / 60;
        var seconds = s % 60;
        return hours <= 0
            ? string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}", minutes, seconds)
            : string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}", hours, minutes, seconds);
    }

    /// <summary>A paused member's reasons ("a+b" → a, b); none when not paused.</summary>
    internal static string[] PauseReasons(BoardQueueMember m) =>
        !m.Paused ? Array.Empty<string>() : (m.Reason ?? "").Split('+', StringSplitOptions.RemoveEmptyEntries);
}
