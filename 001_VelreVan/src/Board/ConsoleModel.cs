/*
 * Turns a board view, the current time and the status of pending commands into one console screen
 * model: call rows, operator tiles, queue cards and the reserve action. Screen first derives the
 * wall model and returns a bare phase when that is idle, denied or loading. Otherwise it builds
 * every action through one eligibility rule: the data must be fresh, write rights are needed
 * unless the command is the caller's own, and an in-flight command disables its button. The public
 * helpers for status, call rows, party labels, phone masking, clocks and quality feed Screen.
 * FailureKey maps command failure codes to message keys.
 */
namespace VelreVan.Board;

using VelreVan.Api;
using VelreVan.SelfServe;

/// <summary>
/// Board console rendering rules, pure and native.
/// </summary>
public static class ConsoleModel
{
    /// <summary>Roster cap; threshold beyond which the more disclosure appears.</summary>
    public const int OperatorsShown = 12;

    /// <summary>
    /// Upper bound on the data age added to the snapshot time when the call clocks are computed.
    /// </summary>
    private const long StaleMs = 60_000;

    /// <summary>Per-phase call clocks and the wait urgency tone.</summary>
    public sealed record Times(int? WaitSec, bool Waiting, int? TalkSec, WallTone WaitTone);

    public static ConsoleScreenModel Screen(BoardView v, long nowMs,
        IReadOnlyDictionary<string, ConsoleCommandStatus>? commands = null)
    {
        // An empty map lets every later status lookup run without null checks; a missing entry
        // just leaves the status null.
        commands ??= new Dictionary<string, ConsoleCommandStatus>();
        var wall = WallModel.Of(v, nowMs);
        // Holds the fields shared by every phase; each branch adds its own parts with a with
        // expression.
        ConsoleScreenModel Base(ConsolePhase phase) => new(phase, wall.Stale, wall.DataAgeSec,
            v.LinkUp, null, false, false, null, null, null, null, null, null, null, false);

        // Any status not listed here falls through to the full Ready build below.
        switch (wall.Status)
        {
            case BoardStatus.Idle:
                return Base(ConsolePhase.Idle);
            case BoardStatus.Denied:
                return Base(ConsolePhase.Denied) with { ErrorKey = DeniedKey(wall.Error) };
            case BoardStatus.Loading:
                return Base(ConsolePhase.NoData) with { Summary = wall.Primary };
        }

        // Requires both a Ready view and a non-stale wall. Every action below is disabled when
        // this is false.
        var fresh = v.Status == BoardStatus.Ready && !wall.Stale;
        BoardRights rights = v.Rights;
        // The clock is the snapshot time plus the data age clamped to 0..60000 ms. For example,
        // AtMs 1000 with age 5000 gives 6000, and an age of 90000 counts as 60000. It falls back
        // to nowMs only when neither timestamp exists.
        var clockMs = Math.Clamp(v.DataAgeMs ?? 0, 0, StaleMs)
            + (v.Snapshot?.AtMs ?? v.ProducedAtMs) ?? nowMs;
        var state = v.State;
        // With no "coach" mode entry the policy is null, and a null policy does not block
        // attaching.
        BoardModeVerdict? coachPolicy = state?.Modes.TryGetValue("coach", out var pv) == true ? pv : null;
        // Calls without a start time sort as 0, so they come first. Ties are ordered by ordinal
        // id, so the row order stays stable.
        var calls = (v.Snapshot?.Calls ?? [])
            .OrderBy(c => c.StartedAtMs ?? 0).ThenBy(c => c.Id, StringComparer.Ordinal)
            .Select(c =>
            {
                var card = CallCard(c, clockMs);
                // Without the coach right a card keeps the null action list that CallCard gives
                // it.
                if (!rights.Coach) return card;
                var acts = new List<ConsoleCallAction>();
                if (card.CoachAttached) acts.Add(new(ConsoleCallActionKind.Transcript, null, true, null, null));
                // Attach is set only when no coach is attached yet. It is part of the command
                // key, so the status lookup matches that mode.
                var coachCmd = new ConsoleCommand.Coach(c.Id, Attach: !card.CoachAttached);
                // The key carries the Attach flag, so a pending detach does not mark the attach
                // button busy, and the reverse.
                _ = commands.TryGetValue(coachCmd.Key, out var coachSt);
                var eligible = fresh;
                // Staleness is recorded first, so the ??= below keeps it over the policy reason.
                string? dis = fresh ? null : "brdStale";
                // The policy only blocks attaching; detaching an attached coach stays possible.
                if (!card.CoachAttached && coachPolicy is not null && !coachPolicy.Allowed)
                {
                    eligible = false;
                    dis ??= "ssePolicyForbidden";
                }
                // A command already in flight disables the button with no reason text.
                if (coachSt?.InFlight == true) { eligible = false; dis = null; }
                acts.Add(new(card.CoachAttached ? ConsoleCallActionKind.CoachDetach : ConsoleCallActionKind.CoachAttach,
                    coachCmd, eligible, dis, coachSt));
                return card with { CallActions = acts };
            }).ToList();

        var me = state?.MyExtension;
        var pc = state?.PresenceControl;
        // Empty extensions are dropped. Duplicates keep the last entry in snapshot order.
        var byExt = (v.Snapshot?.Extensions ?? [])
            .Where(e => e.Extension.Length > 0)
            .GroupBy(e => e.Extension).ToDictionary(g => g.Key, g => g.Last());
        var tiles = new List<ConsoleOperatorTile>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // The first call for an extension wins. Operators from the state therefore come before
        // snapshot-only extensions and supply the tile name, and later duplicates are ignored.
        void Add(string ext, string? name, bool noAccount)
        {
            if (ext.Length == 0 || !seen.Add(ext)) return;
            var e = byExt.TryGetValue(ext, out var x) ? x : null;
            var isMe = ext == me;
            var status = Status(e, clockMs, state?.PauseReasons);
            var actions = new List<ConsoleActionItem>();
            // Accounts without login and external parties get a tile with no buttons.
            if (!noAccount && e?.Kind != "external")
            {
                // The user's own tile always shows every button; other tiles need the matching
                // presence-control flag.
                bool btnOn(Func<BoardPresenceControl?, bool> g) => isMe || g(pc);
                var pauseOn = btnOn(p => p?.Pause == true);
                var dndOn = btnOn(p => p?.Dnd == true);
                var wrapOn = btnOn(p => p?.Wrapup == true);
                // At most one of ready-after-wrap-up, resume or pause is offered. If the wrap-up
                // call id is missing, the later branches are tried instead.
                if (status == ConsoleOperatorStatus.Wrapup && wrapOn && e?.WrapupCallId is { } wrapCallId)
                    actions.Add(Act(PhoneSsOperatorAction.Ready,
                        new ConsoleCommand.Ready(ext, wrapCallId, isMe), false));
                else if (status.IsPaused && pauseOn)
                    actions.Add(Act(PhoneSsOperatorAction.Ready,
                        new ConsoleCommand.Pause(ext, false, null, isMe), false));
                else if (pauseOn && status != ConsoleOperatorStatus.Offline)
                    actions.Add(Act(PhoneSsOperatorAction.Pause,
                        new ConsoleCommand.Pause(ext, true, null, isMe), false));
                if (dndOn)
                {
                    // The command asks for the opposite of the current DND state, and the current
                    // state marks the button as pressed.
                    var on = e?.Dnd == true;
                    actions.Add(Act(PhoneSsOperatorAction.Dnd,
                        new ConsoleCommand.Dnd(ext, !on, isMe), on));
                }
            }
            // The label falls back from the operator name to the snapshot name, then to the
            // extension itself.
            tiles.Add(new(ext, name ?? e?.Name ?? ext, isMe, status, noAccount, actions));
        }

        // Shared eligibility rule. Staleness outranks read-only, own commands skip the write
        // check, and in-flight overrides both while clearing the reason.
        ConsoleActionItem Act(PhoneSsOperatorAction? a, ConsoleCommand c, bool on)
        {
            _ = commands.TryGetValue(c.Key, out var st);
            var enabled = true;
            string? disabledReason = null;
            if (!fresh) { enabled = false; disabledReason = "brdStale"; }
            else if (!c.Own && !rights.Write) { enabled = false; disabledReason = "brdReadOnly"; }
            if (st?.InFlight == true) { enabled = false; disabledReason = null; }
            return new(a, c, on, enabled, disabledReason, st);
        }

        // Operators are added before snapshot extensions, so state data takes precedence.
        foreach (var o in state?.Operators ?? [])
            Add(o.Extension, o.DisplayName, o.NoAccount || o.Kind == "external");
        foreach (var e in v.Snapshot?.Extensions ?? Array.Empty<BoardExtension>())
            Add(e.Extension, e.Name, e.Kind == "external");
        // The user's tile goes first, then extensions in numeric order where both parse. For
        // example, "9" comes before "10", and anything else is compared by ordinal.
        tiles.Sort((x, y) => x.IsMe != y.IsMe ? x.IsMe ? -1 : 1 : ExtCompare(x.Extension, y.Extension));
        // A queue gets a reserve action only with write rights and a non-empty group extension.
        var queues = wall.Queues.Select(q => new ConsoleQueueCard(q,
            rights.Write && q.GroupExtension.Length > 0
                ? Act(null, new ConsoleCommand.Reserve(q.GroupExtension), false)
                : null)).ToList();
        return Base(ConsolePhase.Ready) with
        {
            Summary = wall.Primary,
            ReadOnly = !rights.Write,
            ActionsEnabled = fresh,
            Calls = calls,
            Operators = tiles.Take(OperatorsShown).ToList(),
            MoreOperators = tiles.Skip(OperatorsShown).ToList(),
            Queues = queues,
            // Reserve: rights(write) only.
            Reserve = rights.Write
                ? Act(null, new ConsoleCommand.Reserve(null), false) : null,
            PauseReasons = state?.PauseReasons ?? Array.Empty<BoardPauseReason>(),
            OwnPauseNeedsReason = state?.PauseReasonRequired == true
                && (state.PauseReasons?.Count ?? 0) > 0,
        };
    }

    /// <summary>Operator status by precedence: talking, ringing, offline, DND, paused, wrap-up, free.</summary>
    public static ConsoleOperatorStatus Status(BoardExtension? e, long nowMs,
        IReadOnlyList<BoardPauseReason>? reasons = null)
    {
        // Checks run in precedence order, so a talking or ringing extension shows as such even
        // when it is unregistered or on DND.
        if (e is null) return ConsoleOperatorStatus.Offline;
        if (e.State == "talking") return ConsoleOperatorStatus.Talking;
        if (e.State == "ringing") return ConsoleOperatorStatus.Ringing;
        if (!e.Registered || e.State == "offline") return ConsoleOperatorStatus.Offline;
        if (e.Dnd == true) return ConsoleOperatorStatus.DndOn;
        if (e.SelfPaused == true)
        {
            var id = e.PauseReason;
            // A known reason id shows its Label, or its Code when the label is null. An unknown id
            // shows the raw id, and no id gives no label.
            var label = id is null ? null : reasons?.FirstOrDefault(r => r.Id == id) is { } hit
                ? hit.Label ?? hit.Code : id;
            return ConsoleOperatorStatus.Paused(label);
        }
        // WrapupUntilSec is in seconds and is scaled to ms before the comparison. For example, 100
        // means wrap-up lasts until nowMs 100000.
        if (e.WrapupUntilSec is { } until && until * 1000 > nowMs)
            return ConsoleOperatorStatus.Wrapup;
        return ConsoleOperatorStatus.Free;
    }

    /// <summary>Call row model.</summary>
    public static ConsoleCallCard CallCard(BoardCall c, long nowMs)
    {
        var times = CallTimes(c, nowMs);
        // Collects distinct labels of ringing or dialing legs other than the current talking
        // channel, keeping operator legs or legs that have an extension.
        var candidates = new List<string>();
        foreach (var leg in c.Legs)
        {
            if (leg.State is not ("ringing" or "dialing")) continue;
            if (leg.ChannelId == c.TalkingWith?.ChannelId) continue;
            if (leg.Kind != "operator" && leg.Extension is null) continue;
            var to = leg.Name ?? leg.Extension ?? "";
            if (to.Length > 0 && !candidates.Contains(to)) candidates.Add(to);
        }
        var tw = c.TalkingWith;
        // TalkingWith carries no number, so it is labelled by name or extension. The card falls
        // back to the To party when nobody is talking.
        var talkingTo = tw is null ? null : Party(new(tw.Kind, null, tw.Name, tw.Extension));
        return new(c.Id, c.State, c.Direction, Party(c.From), talkingTo ?? Party(c.To), c.LineLabel, c.QueueName,
            candidates, times.WaitSec, times.Waiting, times.WaitTone, times.TalkSec, Quality(c.QualityFrom, c.QualityWith),
            c.CoachAttached == true, c.StartedAtMs, null);
    }

    /// <summary>Party label: parties with an extension show it (with the name when that differs);
    /// others show name · masked number.</summary>
    public static string Party(BoardParty p)
    {
        var name = p.Name?.Trim();
        // Examples: name "Ann" with extension "12" gives "Ann (12)"; a name equal to the
        // extension, or a blank one, gives just "12".
        if (!string.IsNullOrEmpty(p.Extension))
            return string.IsNullOrEmpty(name) || name == p.Extension ? p.Extension : name + " (" + p.Extension + ")";
        var num = MaskPhone(p.Number);
        return string.IsNullOrEmpty(name) ? num : num.Length == 0 ? name : name + " · " + num;
    }

    /// <summary>Privacy-by-default phone mask: numbers of up to four digits pass through,
    /// longer ones keep at most two leading and the last two digits. Display only.</summary>
    public static string MaskPhone(string? raw)
    {
        // The plus sign is kept only to detect a leading "+"; the digits drive the mask.
        var keep = new string((raw ?? "").Where(ch => ch == '+' || ch is >= '0' and <= '9').ToArray());
        var digits = new string(keep.Where(ch => ch is >= '0' and <= '9').ToArray());
        if (digits.Length <= 4) return digits;
        var lead = keep.StartsWith('+') ? "+" : "";
        // The head keeps at most two digits and always leaves four for the tail and the bullets.
        // For example, "+44 1234 5678" gives "+44••••••78", and "12345" gives "1••45". At four
        // digits or fewer the plus sign is dropped.
        var head = digits[..Math.Min(2, digits.Length - 4)];
        return lead + head + new string('•', digits.Length - head.Length - 2) + digits[^2..];
    }

    /// <summary>Per-phase clocks plus the wait urgency tone.</summary>
    public static Times CallTimes(BoardCall c, long nowMs)
    {
        // Without a start time every clock is null and the tone is neutral.
        if (c.StartedAtMs is not { } start) return new(null, false, null, WallTone.Neutral);
        // Clock skew that gives a negative difference shows 0. Integer division truncates to whole
        // seconds.
        int Sec(long from, long to) => Math.Max(0, (int)((to - from) / 1000));
        if (c.State is "ringing" or "queue")
        {
            var wait = Sec(start, nowMs);
            // The tone is Warn from 30 s of waiting and Alert from 60 s.
            return new(wait, true, null, wait >= 60 ? WallTone.Alert : wait >= 30 ? WallTone.Warn : WallTone.Neutral);
        }
        if (c.State == "talking")
        {
            // While talking, the wait is the time from start to answer, using the talking party's
            // answer time first. The talk clock runs from the answer, or from the start when no
            // answer time exists.
            var ans = c.TalkingWith?.AnsweredAtMs ?? c.AnsweredAtMs;
            return new(ans is { } a ? Sec(start, a) : null, false, Sec(ans ?? start, nowMs), WallTone.Neutral);
        }
        // In any other state there is no wait, and the talk clock runs from the answer or the
        // start.
        return new(null, false, Sec(c.AnsweredAtMs ?? start, nowMs), WallTone.Neutral);
    }

    /// <summary>Quality meter: the worse reported side decides.</summary>
    public static ConsoleQuality? Quality(BoardLinkQuality? a, BoardLinkQuality? b)
    {
        // Null sides and unrecognized level strings are ignored; if nothing matches, the meter is
        // null.
        var lv = new[] { a?.Level, b?.Level }.OfType<string>().ToList();
        return lv.Contains("poor") ? ConsoleQuality.Poor
            : lv.Contains("fair") ? ConsoleQuality.Fair
            : lv.Contains("good") ? ConsoleQuality.Good : null;
    }

    /// <summary>
    /// Numeric comparison is used only when both parse and differ; equal values such as "07" and
    /// "7" fall back to ordinal order.
    /// </summary>
    private static int ExtCompare(string a, string b)
        => int.TryParse(a, out var x) && int.TryParse(b, out var y) && x != y
            ? x.CompareTo(y) : string.CompareOrdinal(a, b);

    private static string DeniedKey(string? code)
    {
        // On the denied screen, a code the shared mapping does not know is shown as a scope error,
        // not as an unknown error.
        var key = PhoneSelfServeModel.ErrorKey(code);
        return key == "sseUnknown" ? "sseScopeForbidden" : key;
    }

    /// <summary>Failure-code mapping incl. the board additions
    /// (<c>network</c> → noInternet, <c>dnd_unsupported</c> → dndUnavailable,
    /// coach/monitor forbidden → sseScopeForbidden, rate codes and old servers
    /// included; shared codes reuse <see cref="PhoneSelfServeModel.ErrorKey"/>).</summary>
    public static string FailureKey(string code) => code switch
    {
        "network" => "noInternet",
        "dnd_unsupported" => "dndUnavailable",
        "coach_forbidden" or "section_readonly" or "monitor_forbidden"
            or "forbidden" or "location_forbidden" or "http_403" => "sseScopeForbidden",
        "pause_unsupported" or "presence_unsupported" or "not_supported"
            or "server_old" => "sseTargetUnsupported",
        "reserve_cooldown" or "too_many_requests" or "http_429" or "rate_limited" => "sseRateLimited",
        _ => PhoneSelfServeModel.ErrorKey(code),
    };
}
