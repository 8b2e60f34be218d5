/*
 * Folds a polled board snapshot and today's metrics into a wall view that a TV can render. Of is
 * the entry point. For Loading or Denied it returns all-unknown tiles. Otherwise it turns the data
 * age into drift seconds and calls Live, which calls ClassifyOperators to count idle operators. It
 * then builds the tiles and merges live queues with today's queue metrics by group extension. Aged
 * moves the data age forward between polls and latches Stale, and Of then makes every tone Neutral
 * while the view is stale.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using VelreVan.Api;
using VelreVan.SelfServe;

namespace VelreVan.Board;

/// <summary>
/// Wall 显示布局的纯建模：把轮询快照折成 TV 可渲染的看板状态。
/// 实时 KPI 取自快照，当日指标取自 Today；陈旧与否由 BoardView.Stale 决定，
/// 数据年龄（上限 60 秒）作为实时等待时长的漂移补偿。
/// </summary>
public static class WallModel
{
    /// <summary>SL 目标百分比的缺省值（tile 标色用）。</summary>
    public const int DefaultTargetPct = 80;

    /// <summary>数据年龄漂移补偿的上限（60 秒）；超过即判陈旧。</summary>
    private const long StaleMs = 60_000L;

    /// <summary>队列名的数字后缀即组分机号。</summary>
    private static readonly Regex GroupExtRe = new(@"-(\d{1,8})$", RegexOptions.CultureInvariant);

    public static string GroupExtOfQueue(string queue)
    {
        // The match needs a dash and then 1–8 digits at the very end: "sales-204" gives "204",
        // while "sales" or a nine-digit suffix gives "". Callers treat "" as no group.
        var m = GroupExtRe.Match(queue);
        return m.Success ? m.Groups[1].Value : "";
    }

    /// <summary>等待中的呼叫 = 在队等待（state=queue）或入呼振铃（inbound 振中）。</summary>
    public static bool IsWaitingCall(BoardCall c) =>
        c.State == "queue" || (c.State == "ringing" && c.Direction == "inbound");

    // ===== 坐席状态 =====

    /// <summary>成员暂停时按「+」拆出原因词；未暂停则为空。</summary>
    internal static string[] PauseWords(BoardQueueMember m) => m.Paused ? (m.Reason ?? "").Split('+', StringSplitOptions.RemoveEmptyEntries) : [];

    /// <summary>由快照派生坐席列表及其所属组。</summary>
    public static IReadOnlyList<WallOperator> ClassifyOperators(BoardSnapshot snap, long nowMs)
    {
        // A null snapshot yields no operators, so Live gets an idle count of 0.
        if (snap == null) return [];
        // Indexes memberships by extension with ordinal comparison. An extension in several queues
        // gets one entry per queue.
        var byExt = new Dictionary<string, List<(string group, BoardQueueMember m)>>(StringComparer.Ordinal);
        foreach (var q in snap.Queues)
        {
            // An explicit group extension wins over parsing the queue-name suffix.
            var gext = q.GroupExtension ?? GroupExtOfQueue(q.Queue);
            foreach (var mem in q.Members)
            {
                if (!byExt.TryGetValue(mem.Extension, out var lst)) byExt[mem.Extension] = lst = [];
                lst.Add((gext, mem));
            }
        }
        var list = new List<WallOperator>();
        // Produces one operator per snapshot extension. Queue members that are missing from
        // Extensions are never shown.
        foreach (var e in snap.Extensions)
        {
            var mem = byExt.TryGetValue(e.Extension, out var l) ? l : [];
            if (e.Kind == "external" && mem.Count == 0) continue; // 不在任何队列中的外线不显示
            // All() is true on an empty list, so each queue-derived flag needs Count > 0. A flag
            // holds only if every membership carries the word: "logout" in queue A but unpaused in
            // B leaves it false.
            var offtime = mem.Count > 0 && mem.All(p => PauseWords(p.m).Contains("offtime"));
            // QueuesOutAll marks the operator logged out even with no memberships.
            var logout = e.QueuesOutAll == true || (mem.Count > 0 && mem.All(p => PauseWords(p.m).Contains("logout")));
            // Every membership must be paused with some word other than wrapup/logout. "lunch"
            // qualifies, "wrapup" alone does not.
            var upHere = mem.Count > 0 && mem.All(p => PauseWords(p.m).Any(w => w != "wrapup" && w != "logout"));
            WallOperatorStatus st;
            string resn;
            // The first matching branch wins. Call state beats registration, DND, self-pause, the
            // wrapup window and then queue pauses, so a talking operator with DND shows Talking.
            if (e.State == "talking") { st = WallOperatorStatus.Talking; resn = null; }
            else if (e.State == "ringing") { st = WallOperatorStatus.Ringing; resn = null; }
            else if (!e.Registered || e.State == "offline") { st = WallOperatorStatus.Offline; resn = null; }
            else if (e.Dnd == true) { st = WallOperatorStatus.Paused; resn = "dnd"; }
            else if (e.SelfPaused == true) { st = WallOperatorStatus.Paused; resn = "self"; }
            else if (e.WrapupUntilSec is { } wu && wu * 1000 > nowMs) { st = WallOperatorStatus.Wrapup; resn = null; }
            else if (offtime) { st = WallOperatorStatus.Offline; resn = "offtime"; }
            else if (logout) { st = WallOperatorStatus.Offline; resn = "logout"; }
            else if (upHere) { st = WallOperatorStatus.Paused; resn = "queue"; }
            else { st = WallOperatorStatus.Idle; resn = null; }
            // Empty group extensions are dropped and duplicates collapse, keeping first-seen
            // order.
            list.Add(new WallOperator(e.Extension, e.Name, st, resn,
                mem.Select(p => p.group).Where(g => g.Length > 0).Distinct().ToList()));
        }
        return list;
    }

    /// <summary>实时 KPI：等待总数、最长等待（加漂移秒数）、空闲坐席数；另附各队实时数据。</summary>
    public static (WallLive Live, IReadOnlyList<WallLiveQueue> Queues) Live(
        BoardSnapshot snap, long nowMs, int driftSec)
    {
        // Zero KPIs and no queues when there is no snapshot.
        if (snap == null) return (new WallLive(0, 0, 0), Array.Empty<WallLiveQueue>());
        var snapAt = snap.AtMs;
        // Only ringing inbound calls count here. Calls in state "queue" are counted only through
        // each queue's Waiting.
        var hold = snap.Calls.Where(c => c.State == "ringing" && IsWaitingCall(c)).ToList();
        // Each call's age is snapshot time minus start time, floored at 0, plus drift. Start
        // 10_000 ms, snapshot 55_500 ms and drift 5 give 45 + 5 = 50. A missing timestamp gives 0
        // with no drift.
        var holdAge = hold.Count == 0 ? 0 : hold.Max(c =>
            c.StartedAtMs is { } a && snapAt is { } b ? Math.Max(0, (int)((b - a) / 1000)) + driftSec : 0);
        var qs = snap.Queues.Select(q =>
        {
            // Null or negative counts are clamped to 0. Longest wait gets drift only while someone
            // waits, so an empty queue stays at 0.
            var w = Math.Max(0, q.Waiting ?? 0);
            return new WallLiveQueue(
                Queue: q.Queue,
                GroupExtension: q.GroupExtension ?? GroupExtOfQueue(q.Queue),
                GroupName: q.GroupName,
                Waiting: w,
                LongestWaitSec: w > 0 ? (q.LongestWaitSec ?? 0) + driftSec : 0,
                Ready: Math.Max(0, q.Ready ?? 0),
                Staffed: Math.Max(0, q.Staffed ?? 0));
        }).ToList();
        // 入呼振铃计入等待总数；最长等待取两者最大；第三项为空闲坐席数。
        var live = new WallLive(
            qs.Sum(q => q.Waiting) + hold.Count,
            Math.Max(holdAge, qs.Count == 0 ? 0 : qs.Max(q => q.LongestWaitSec)),
            ClassifyOperators(snap, nowMs).Count(o => o.Status == WallOperatorStatus.Idle));
        return (live, qs);
    }

    /// <summary>Wall 画面派生：tile 按主次排序并标色，队行由实时队列与当日指标合并而成。</summary>
    public static WallScreenView Of(BoardView v, long nowMs)
    {
        // Truncating division: 1_999 ms shows as 1 s.
        var dataAgeSec = v.DataAgeMs is { } a ? a / 1000 : (long?)null;
        bool liveKnown, dayKnown;
        WallLive live;

        // Loading and Denied report stale with no age, day or queue rows.
        if (v.Status is BoardStatus.Loading or BoardStatus.Denied)
            return new WallScreenView(v.Status, true, null, null, null,
                UnknownTiles(), Array.Empty<WallQueueView>(), v.Error);

        var snap = v.Snapshot;
        var total = v.Today?.Total;
        bool stale = v.Stale;
        // Drift is the data age clamped to 0–60_000 ms, in whole seconds. 75_000 gives 60, and a
        // null or negative age gives 0.
        int driftSec = (int)(Math.Clamp(v.DataAgeMs ?? 0, 0, StaleMs) / 1000);

        // Live and day data are known independently, so a tile set can mix unknown and real
        // values.
        liveKnown = snap != null;
        dayKnown = total != null;
        // Live still runs with a null snapshot. Its zeros are never shown because liveKnown gates
        // the live tiles.
        var live0 = Live(snap, nowMs, driftSec);
        live = live0.Live; var lqs = live0.Queues;
        var breaches = v.Today?.Breaches ?? Array.Empty<BoardBreach>();

        // Tiles look up scope "total", and queue rows look up their group extension.
        bool Breached(string scope, string rule) => breaches.Any(b => b.Scope == scope && b.Rule == rule);
        WallTone ToneOf(WallTone t) => stale ? WallTone.Neutral : t;

        // OrderBy is stable, so primary tiles come first and each group keeps the order of
        // PhoneSsWallTile.All.
        var tiles = PhoneSsWallTile.All.OrderBy(t => t.Primary ? 0 : 1).Select(TileView).ToList();
        WallTileView TileView(PhoneSsWallTile tile)
        {
            // Day tiles show 0 when Today is known but a field is null. Tile ids outside this
            // switch stay unknown and Neutral.
            var (val, tone) = tile.Id switch
            {
                "waiting" => liveKnown
                    ? (new WallValue.Count(live.Waiting), LiveTone(Breached("total", "waitingMax"), live.Waiting))
                    : (WallValue.UnknownValue, WallTone.Neutral),
                "longestWait" => liveKnown
                    ? (new WallValue.Seconds(live.LongestWaitSec), LiveTone(Breached("total", "longestWaitMaxSec"), live.LongestWaitSec))
                    : (WallValue.UnknownValue, WallTone.Neutral),
                "ready" => liveKnown
                    ? (new WallValue.Count(live.Ready), Breached("total", "readyMin") ? WallTone.Alert : live.Ready > 0 ? WallTone.Ok : WallTone.Warn)
                    : (WallValue.UnknownValue, WallTone.Neutral),
                "missed" => (CountOf(dayKnown, total?.Missed), (total?.Missed ?? 0) > 0 ? WallTone.Warn : WallTone.Neutral),
                "answered" => (CountOf(dayKnown, total?.Answered), WallTone.Neutral),
                "abandoned" => (CountOf(dayKnown, total?.Abandoned), Breached("total", "abandoned15mMax") ? WallTone.Alert : (total?.Abandoned ?? 0) > 0 ? WallTone.Warn : WallTone.Neutral),
                "sl" => (Sl(dayKnown, total), Breached("total", "slMinPct") ? WallTone.Alert : SlTone(total, total?.TargetPct ?? DefaultTargetPct)),
                "asa" => (Asa(dayKnown, total), WallTone.Neutral),
                "csat" => (Csat(dayKnown, total), CsatTone(total)),
                "outbound" => (CountOf(dayKnown, total?.Outbound), WallTone.Neutral),
                _ => (WallValue.UnknownValue, WallTone.Neutral),
            };
            // Values reporting IsBlank are always Neutral, before the stale override.
            return new WallTileView(tile, val, val.IsBlank ? WallTone.Neutral : ToneOf(tone));
        }

        var queues = new List<WallQueueView>();
        foreach (var q in lqs)
        {
            // Each live queue takes the metrics of the first of today's queues with the same group
            // extension, or null if there is none.
            var qm = (v.Today?.Queues.FirstOrDefault(x => (x.GroupExtension ?? GroupExtOfQueue(x.Queue)) == q.GroupExtension))?.Metrics;
            queues.Add(QueueView(q.GroupExtension, q.GroupName ?? q.GroupExtension, q, qm,
                dayKnown, Breached, ToneOf));
        }
        // Queues found only in today's data are appended with their extension as the name. An
        // empty extension, or one already listed, is skipped.
        foreach (var q in v.Today?.Queues ?? [])
        {
            var gext = q.GroupExtension ?? GroupExtOfQueue(q.Queue);
            if (gext.Length == 0 || queues.Any(x => x.GroupExtension == gext)) continue;
            queues.Add(QueueView(gext, gext, null, q.Metrics, dayKnown, Breached, ToneOf));
        }

        // With neither live nor day data there are no queue rows, though the tiles remain.
        return new WallScreenView(v.Status, stale, dataAgeSec, v.Today?.Day, v.Today?.Tz,
            tiles, liveKnown || dayKnown ? queues : [], v.Error);
    }

    /// <summary>轮询间隔内推进快照年龄，并据此更新陈旧判据。</summary>
    public static BoardView Aged(BoardView v, long elapsedMs)
    {
        // Only Ready views age. Zero or negative elapsed time leaves the view unchanged.
        if (elapsedMs <= 0 || v.Status != BoardStatus.Ready) return v;
        var age = v.DataAgeMs is { } a ? a + elapsedMs : (long?)null;
        // Stale latches once set. An age of 58_000 plus 5_000 gives 63_000 > 60_000, so the view
        // becomes stale.
        return v with { DataAgeMs = age, Stale = v.Stale || (age is { } x && x > StaleMs) };
    }

    private static WallQueueView QueueView(string gext, string name, WallLiveQueue? q, BoardMetrics? m,
        bool dayKnown, Func<string, string, bool> breached, Func<WallTone, WallTone> tone)
    {
        // Without a live queue, the waiting, longest-wait and ready columns are unknown and their
        // tones Neutral.
        var anyLive = q != null;
        var waiting = q?.Waiting ?? 0;
        var longest = q?.LongestWaitSec ?? 0;
        // The longest-wait tone is only coloured while calls wait. The ready tone is either Alert
        // on a readyMin breach or Neutral.
        return new WallQueueView(
            GroupExtension: gext,
            Name: name,
            Waiting: anyLive ? new WallValue.Count(waiting) : WallValue.UnknownValue,
            LongestWait: anyLive ? new WallValue.Seconds(longest) : WallValue.UnknownValue,
            Ready: q != null ? new WallValue.OfStaffed(q.Ready, q.Staffed) : WallValue.UnknownValue,
            Missed: CountOf(dayKnown, m?.Missed),
            Answered: CountOf(dayKnown, m?.Answered),
            Abandoned: CountOf(dayKnown, m?.Abandoned),
            Sl: Sl(dayKnown, m),
            Asa: Asa(dayKnown, m),
            Csat: Csat(dayKnown, m),
            WaitingTone: anyLive ? tone(LiveTone(breached(gext, "waitingMax"), waiting)) : WallTone.Neutral,
            LongestTone: anyLive && waiting > 0 ? tone(LiveTone(breached(gext, "longestWaitMaxSec"), longest)) : WallTone.Neutral,
            ReadyTone: anyLive && breached(gext, "readyMin") ? tone(WallTone.Alert) : WallTone.Neutral);
    }

    /// <summary>加载中/无权限时的全未知 tile 列表（主 tile 在前）。</summary>
    private static IReadOnlyList<WallTileView> UnknownTiles() =>
        PhoneSsWallTile.All.OrderBy(t => t.Primary ? 0 : 1)
            .Select(t => new WallTileView(t, WallValue.UnknownValue, WallTone.Neutral)).ToList();

    /// <summary>
    /// Once the day is known, a null count shows as 0. SL, ASA and CSAT instead show no-sample, and
    /// SL rounds 79.5 to 80.
    /// </summary>
    private static WallValue CountOf(bool dayKnown, int? v) => dayKnown ? new WallValue.Count(v ?? 0) : WallValue.UnknownValue;
    private static WallValue Sl(bool dayKnown, BoardMetrics? m) =>
        dayKnown ? (m?.SlaPct is { } p ? new WallValue.Percent((int)Math.Round(p, MidpointRounding.AwayFromZero)) : WallValue.NoSampleValue)
        : WallValue.UnknownValue;
    private static WallValue Asa(bool dayKnown, BoardMetrics? m) =>
        dayKnown ? (m?.AsaSec is { } a ? new WallValue.Seconds(a) : WallValue.NoSampleValue)
        : WallValue.UnknownValue;
    private static WallValue Csat(bool dayKnown, BoardMetrics? m) =>
        dayKnown ? (m?.CsatAvg is { } c ? new WallValue.Rating(c, m.CsatCount) : WallValue.NoSampleValue)
        : WallValue.UnknownValue;

    /// <summary>
    /// A breach gives Alert, otherwise any positive value gives Warn and zero gives Ok. Waiting 0
    /// gives Ok and 3 gives Warn.
    /// </summary>
    public static WallTone LiveTone(bool breached, int value) => breached ? WallTone.Alert : value > 0 ? WallTone.Warn : WallTone.Ok;

    /// <summary>SL 标色：低于目标且可判定为 Alert、不可判定为 Warn；
    /// 高于目标不足 5 个百分点为 Warn，其余 Ok；无样本 Neutral。</summary>
    public static WallTone SlTone(BoardMetrics? m, int targetPct) => m?.SlaPct is not { } sl ? WallTone.Neutral
        : sl < targetPct ? m.SlaJudgeable ? WallTone.Alert : WallTone.Warn
        : sl < targetPct + 5 ? WallTone.Warn : WallTone.Ok;

    /// <summary>CSAT：≥4 好、≥3 注意、其余差；无样本 Neutral。</summary>
    private static WallTone CsatTone(BoardMetrics? m) => m?.CsatAvg is not { } c ? WallTone.Neutral
        : c >= 4 ? WallTone.Ok : c >= 3 ? WallTone.Warn : WallTone.Alert;

    /// <summary>整数秒→m:ss（有小时时为 h:mm:ss）。</summary>
    public static string FormatDuration(int sec)
    {
        // Negative durations are shown as 0:00.
        var s = Math.Max(0, sec);
        // 3725 s splits into 1 h, 2 min and 5 s, giving "1:02:05". 65 s gives "1:05".
        var (h, m, sss) = (s / 3600, s % 3600 / 60, s % 60);
        // Invariant formatting keeps the digits and separators independent of the host culture.
        return h > 0 ? FormattableString.Invariant($"{h}:{m:00}:{sss:00}") : FormattableString.Invariant($"{m}:{sss:00}");
    }
}
