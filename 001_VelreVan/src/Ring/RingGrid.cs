/*
 * Turns the server's ringing blocks into display models for incoming-call screens. View maps one
 * block to a RingGridView: with no usable plan it lists ringing extensions, for a queue it gives
 * row states and queue wait, and for a grid it also works out slot size, total length, a time
 * cursor and per-slot cells through GridRowOf and CellsOf. Calls filters, orders and numbers
 * several blocks through View; Compact and CompactFit trim rows to the room available; SummaryOf
 * and IncomingStackOf describe concurrent calls; Outcome and MyRunLive judge how your own ring
 * ended. No state is kept, and times arrive as arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VelreVan.Api;

namespace VelreVan.Ring;

public static class RingGrid
{
    /// <summary>
    /// Slot width in seconds, used when the plan gives no positive SlotSec and as the starting
    /// value of every view.
    /// </summary>
    public const int DefaultSlotSec = 5;
    /// <summary>
    /// Upper bound, in milliseconds, on how long HoldsPlace keeps a ring counted after
    /// ringingSinceMs.
    /// </summary>
    public const long PendingMaxMs = 8_000;
    /// <summary>
    /// Default row limit for Compact, and the answer CompactFit gives when the height is unknown.
    /// </summary>
    public const int CompactRows = 3;
    /// <summary>
    /// Lowest row count CompactFit returns when rows must be cut, unless there are fewer people
    /// than this.
    /// </summary>
    public const int CompactMinRows = 2;
    public const long OutcomeShowMs = 2_500;
    public const long OutcomeWaitMs = 2_500;
    public const long NameWaitMs = 5_000;
    /// <summary>
    /// Cap on the cells CellsOf builds per row, however long the plan is.
    /// </summary>
    public const int MaxSlots = 120;

    /// <summary>
    /// Returns true for a ring of the distributed kind, one reached via a group, or one with no
    /// kind but a key, when it started between 0 and 8 000 ms ago. The kind match is exact and
    /// case-sensitive. For example, since 1 000 and now 9 500 give an age of 8 500, so the result
    /// is false; a start in the future gives a negative age, which is also false.
    /// </summary>
    public static bool HoldsPlace(
        string? ringKind, bool viaGroup, bool hasKey, long? ringingSinceMs, long nowMs) {
        if ((ringKind == "distributed" || viaGroup || ringKind is null && hasKey) &&
            ringingSinceMs is { } since) {
            var age = nowMs - since;
            return age >= 0 && age <= PendingMaxMs;
        }
        return false;
    }

    /// <summary>
    /// Builds one call's view; index is the call's position, 1 by default, as Calls passes it. The
    /// plan kind picks one of three paths below, and each returns a copy of the base view with its
    /// rows and any timing fields filled.
    /// </summary>
    public static RingGridView? View(
        PhoneRingingBlock block,
        IReadOnlySet<string> myExtensions,
        Func<string?, string?> nameOf,
        long? receivedAtMs,
        long nowMs,
        long nowServerMs,
        int index = 1,
        Func<string?, string?>? answeredLabel = null) {
        // Without a separate label function, the answerer is named like everyone else.
        answeredLabel ??= nameOf;
        // Milliseconds since this snapshot was received, floored at 0 if the local clock went
        // back. It is null when the receipt time is unknown, and the server values below are then
        // used unadjusted.
        var sinceReceivedMs = receivedAtMs is { } at
            ? Math.Max(0, nowMs - at)
            : (long?)null;
        var plan = block.Plan;
        // The kind is matched case-insensitively; a missing plan or an unrecognised kind becomes
        // None, which takes the plain-list path.
        var kind = (plan?.Kind.ToLowerInvariant() ?? "") switch {
            "grid" => GridKind.Grid,
            "flat" => GridKind.Flat,
            "queue" => GridKind.Queue,
            _ => GridKind.None,
        };
        // Only an answer from an extension that is not yours counts here; your own answer leaves
        // answeredOther null.
        var answeredOther = block.AnsweredBy is { } by && !myExtensions.Contains(by) ? by : null;
        // Only the outside answerer's row uses answeredLabel, falling back to nameOf when that
        // label is null.
        string? RowName(string? ext) => ext == answeredOther
            ? answeredLabel(ext) ?? nameOf(ext)
            : nameOf(ext);
        // `answeredLabel` returns null for a hidden answerer - that row is hidden.
        var hideRow = answeredOther is not null && answeredLabel(answeredOther) is null;
        // Prefers the server's WaitSec advanced by the time since receipt: WaitSec 12 received 1
        // 500 ms ago gives 13 500 ms. Otherwise it measures from StartedAt on the server clock,
        // floored at 0, and it is null if neither is available.
        var waitMs = block.WaitSec is { } wait
            ? wait * 1000L + (sinceReceivedMs ?? 0)
            : RingTime.ParseIso(block.StartedAt) is { } t0
                ? Math.Max(0, nowServerMs - t0)
                : (long?)null;
        var handedTo = block.HandedTo?.ToLowerInvariant();
        // Blank or whitespace group names are treated as no name.
        var groupName = string.IsNullOrWhiteSpace(block.Group?.Name) ? null : block.Group!.Name;
        var queue = (block.Group?.Queue ?? false) || kind == GridKind.Queue;
        // A position is reported only when the group itself is flagged as a queue, not when only
        // the plan kind says queue.
        int? queuePosition = block.Group?.Queue == true ? block.QueuePosition : null;
        var answeredBy = answeredOther is null ? null : answeredLabel(answeredOther);
        var taken = RingWho.TakenByOther(block, myExtensions);
        // Only AI and voicemail hand-offs come through; any other HandedTo value leaves this null.
        var handedAi = handedTo is "ai" or "voicemail" ? handedTo : null;
        var mine = block.RingingList.Any(myExtensions.Contains);
        // The base view: fields that depend on the branch, such as total, cursor, rows and
        // fallback, start as 0 or null and are filled by the branch that applies.
        var view = new RingGridView(
            block.Key,
            kind,
            groupName,
            queue,
            DefaultSlotSec,
            0,
            null,
            null,
            null,
            waitMs,
            null,
            queuePosition,
            answeredBy,
            taken,
            handedAi,
            mine,
            index);
        // Plain-list path: one Ringing row per ringing extension, plus an Answered row for the
        // answerer unless that row is hidden.
        if (plan is null || kind == GridKind.None) {
            var starter = block.RingingList
                .Select(ext => new GridRow(ext, nameOf(ext),
                    myExtensions.Contains(ext), GridRowStatus.Ringing, null, null, null, null))
                .ToList();
            if (block.AnsweredBy is { } answered && !hideRow) {
                starter.Add(new GridRow(answered, RowName(answered)!,
                    myExtensions.Contains(answered), GridRowStatus.Answered, null, null, null, null));
            }
            // DistinctBy keeps the first row per extension, so an answerer who is still in the
            // ringing list stays a Ringing row. Kind stays None here, so MyRunLive returns false
            // for these views.
            return view with { Rows = starter.DistinctBy(x => x.Extension).ToList() };
        }
        // Queue path: rows carry status only, with no cells or run timing. Queue wait is worked
        // out like waitMs, but from QueueWaitSec or the plan's StartedAt.
        if (kind == GridKind.Queue) {
            var qWait = block.QueueWaitSec is { } qs
                ? qs * 1000L + (sinceReceivedMs ?? 0)
                : RingTime.ParseIso(plan.StartedAt) is { } t
                    ? Math.Max(0, nowServerMs - t)
                    : (long?)null;
            var rows = plan.RowList
                .Select(r => QueueRow(r, block, myExtensions, RowName, hideRow))
                .ToList();
            return view with { Rows = rows, QueueWaitMs = qWait, Fallback = FallbackOf(plan) };
        }
        // A missing or non-positive slot size falls back to DefaultSlotSec.
        var slot = plan.SlotSec is > 0 and var s ? s : DefaultSlotSec;
        // Without a positive TotalSec, the grid length is the latest run end across all rows: runs
        // ending at 10 and 25 give 25, and no runs at all give 0.
        var total = plan.TotalSec is > 0 and var tt
            ? tt
            : plan.RowList.SelectMany(r => r.Runs).Select(r => r.ToSec).DefaultIfEmpty(0).Max();
        // The cursor is kept within 0 to total, so a plan that has run past its end parks the
        // cursor at its last second.
        var cursor = CursorOf(plan, sinceReceivedMs, nowServerMs) is { } cur
            ? Math.Clamp(cur, 0, total)
            : (double?)null;
        var rowsGrid = plan.RowList
            .Select(r => GridRowOf(r, block, myExtensions, RowName, slot, total, cursor, hideRow))
            .ToList();
        return view with {
            SlotSec = slot,
            TotalSec = total,
            CursorSec = cursor,
            Rows = rowsGrid,
            Fallback = FallbackOf(plan),
        };
    }

    /// <summary>
    /// Seconds into the plan now. With AtSec it adds the time since receipt: AtSec 7 received 2 500
    /// ms ago gives 9.5. Otherwise it takes the server time elapsed since StartedAt, floored at 0,
    /// plus ShiftSec. It is null when neither is known.
    /// </summary>
    internal static double? CursorOf(PhoneRingingPlan plan, long? sinceReceivedMs, long nowServerMs)
        => plan.AtSec is { } at
            ? at + (sinceReceivedMs ?? 0) / 1000.0
            : RingTime.ParseIso(plan.StartedAt) is { } origin
                ? Math.Max(0, nowServerMs - origin) / 1000.0 + plan.ShiftSec
                : (double?)null;

    /// <summary>
    /// Keeps only AI or voicemail fallbacks, with the kind lowercased and a negative start raised
    /// to 0; any other kind gives no fallback.
    /// </summary>
    private static GridFallback? FallbackOf(PhoneRingingPlan plan) =>
        plan.Fallback is { } fb && fb.Kind.ToLowerInvariant() is "ai" or "voicemail"
            ? new GridFallback(fb.Kind.ToLowerInvariant(), Math.Max(0, fb.AtSec))
            : null;

    /// <summary>
    /// Checks run in priority order: the answerer's own row first, then a taken or handed-off call
    /// marking every other row Done. Next comes live ringing from the plan or the block's ringing
    /// list, then the plan state. A skip reason alone is enough for Skipped, and the reason is kept
    /// only on Skipped rows; anything else is Free.
    /// </summary>
    private static GridRow QueueRow(
        PhoneRingingPlanRow r, PhoneRingingBlock block,
        IReadOnlySet<string> mine, Func<string?, string?> nameOf, bool hideAnswered) {
        var reason = GridReasons.Of(r.SkipReason);
        var status = block.AnsweredBy == r.Extension && !hideAnswered
                ? GridRowStatus.Answered
            : RingWho.Taken(block) || block.HandedTo is not null
                ? GridRowStatus.Done
            : r.State == "ringing" || block.RingingList.Contains(r.Extension)
                ? GridRowStatus.Ringing
            : r.State == "answered"
                ? GridRowStatus.Answered
            : r.State == "done"
                ? GridRowStatus.Done
            : r.State == "skipped" || reason is not null
                ? GridRowStatus.Skipped
            : GridRowStatus.Free;
        return new GridRow(
            r.Extension,
            nameOf(r.Extension)!,
            mine.Contains(r.Extension),
            status,
            status == GridRowStatus.Skipped ? reason : null,
            null, null, null);
    }

    /// <summary>
    /// Uses the same priority as QueueRow with three differences: the block's ringing list is not
    /// consulted, a skip reason alone does not make a row Skipped, and the default is Soon. The
    /// reason is kept on Soon rows too, where CellsOf uses it to block upcoming cells.
    /// </summary>
    private static GridRow GridRowOf(
        PhoneRingingPlanRow r, PhoneRingingBlock block,
        IReadOnlySet<string> mine, Func<string?, string?> nameOf,
        int slot, int total, double? cursor, bool hideAnswered) {
        var reason = GridReasons.Of(r.SkipReason);
        var status = block.AnsweredBy == r.Extension && !hideAnswered
                ? GridRowStatus.Answered
            : RingWho.Taken(block) || block.HandedTo is not null
                ? GridRowStatus.Done
            : r.State == "answered"
                ? GridRowStatus.Answered
            : r.State == "ringing"
                ? GridRowStatus.Ringing
            : r.State == "done"
                ? GridRowStatus.Done
            : r.State == "skipped"
                ? GridRowStatus.Skipped
            : GridRowStatus.Soon;
        int? soonIn = null;
        // Seconds until the next run that still ends after the cursor, rounded up, and 0 if that
        // run has already begun: cursor 3.2 and a run from 10 give 7. Only Soon rows with a known
        // cursor get a value.
        if (status == GridRowStatus.Soon && cursor is { } cur
            && r.Runs.Where(x => (double)x.ToSec > cur).OrderBy(x => x.FromSec).FirstOrDefault() is { } next) {
            soonIn = (int)Math.Ceiling(Math.Max(0, next.FromSec - cur));
        }
        // Time left in the run containing the cursor, with start inclusive and end exclusive: a 5
        // to 15 run at cursor 9.5 leaves 5.5.
        double? runLeft = cursor is { } c
            && r.Runs.FirstOrDefault(x => x.FromSec <= c && c < x.ToSec) is { } live
                ? (double?)(live.ToSec - c)
                : null;
        return new GridRow(
            r.Extension,
            nameOf(r.Extension)!,
            mine.Contains(r.Extension),
            status,
            status is GridRowStatus.Skipped or GridRowStatus.Soon ? reason : null,
            soonIn,
            runLeft,
            CellsOf(r, status, reason, slot, total, cursor));
    }

    /// <summary>
    /// Splits the timeline into slot-second cells, ceil(total/slot) of them, capped at MaxSlots:
    /// total 23 and slot 5 give 5 cells covering 0 to 25. A zero or negative slot or total gives no
    /// cells.
    /// </summary>
    internal static IReadOnlyList<GridCell> CellsOf(
        PhoneRingingPlanRow r, GridRowStatus status, GridReason? reason,
        int slot, int total, double? cursor) {
        if (slot <= 0 || total <= 0) {
            return Array.Empty<GridCell>();
        }
        var shown = Math.Min((int)Math.Ceiling((double)total / slot), MaxSlots);
        // With no cursor, the cell starting at 0 counts as live and every later cell as upcoming.
        var cur = cursor ?? 0;
        var cells = new GridCell[shown];
        for (var i = 0; i < shown; i++) {
            var from = i * slot;
            var to = from + slot;
            // Overlap is strict, so a run ending exactly where the cell starts leaves the cell
            // Empty.
            if (!r.Runs.Any(x => x.FromSec < to && x.ToSec > from)) {
                cells[i] = GridCell.Empty;
                continue;
            }
            var past = to <= cur;
            var live = from <= cur && cur < to;
            // Answered rows show Answered up to and including the live cell, and Past after it.
            // Ringing rows split into Past, Now and Soon around the cursor. A Soon row with a
            // reason shows Blocked for every cell not yet past.
            cells[i] = status switch {
                GridRowStatus.Answered => past || live ? GridCell.Answered : GridCell.Past,
                GridRowStatus.Done => GridCell.Past,
                GridRowStatus.Skipped => GridCell.Blocked,
                GridRowStatus.Ringing => live ? GridCell.Now : past ? GridCell.Past : GridCell.Soon,
                GridRowStatus.Soon => reason is not null && !past ? GridCell.Blocked
                    : past ? GridCell.Past : GridCell.Soon,
                _ => GridCell.Empty,
            };
        }
        return cells;
    }

    /// <summary>
    /// Index of the cell holding the cursor, clamped to the view's slot range: cursor 12.4 with
    /// 5-second slots gives 2. It is null without a cursor.
    /// </summary>
    public static int? CursorSlot(RingGridView v)
        => v.CursorSec is { } c
            ? Math.Clamp((int)Math.Floor(c / v.SlotSec), 0, Math.Max(0, v.Slots - 1))
            : null;

    /// <summary>
    /// Returns the visible calls in start order, each built by View with a 1-based index.
    /// Unparseable start times sort last, and ties keep input order because OrderBy is stable.
    /// </summary>
    public static IReadOnlyList<RingGridView> Calls(
        IReadOnlyList<PhoneRingingBlock>? blocks,
        IReadOnlySet<string> myExtensions,
        bool mineOnly,
        Func<string?, string?> nameOf,
        long? receivedAtMs,
        long nowMs,
        long nowServerMs,
        Func<string?, string?>? answeredLabel = null) {
        if (blocks is null) {
            return Array.Empty<RingGridView>();
        }
        var views = blocks
            .Where(b => {
                // With mineOnly, a block stays only if one of your extensions is ringing now or
                // sits in a plan row in the ringing state.
                var planHasMe = b.Plan?.RowList.Any(r =>
                    myExtensions.Contains(r.Extension) && r.State == "ringing") == true;
                if (mineOnly && !b.RingingList.Any(myExtensions.Contains) && !planHasMe) {
                    return false;
                }
                if (RingWho.Taken(b)) {
                    // shown briefly once someone else answered
                    return RingWho.TakenByOther(b, myExtensions) && Recent(b.AnsweredAt, nowServerMs);
                }
                // A handed-off call likewise stays only within the Recent window after HandedAt.
                if (b.HandedTo is not null) {
                    return Recent(b.HandedAt, nowServerMs);
                }
                // Otherwise a block needs something to show: a ringing extension, a queue group or
                // a plan.
                return b.RingingList.Count > 0 || b.Group?.Queue == true || b.Plan is not null;
            })
            .OrderBy(b => RingTime.ParseIso(b.StartedAt) ?? long.MaxValue)
            .Select((b, i) => View(
                b, myExtensions, nameOf, receivedAtMs, nowMs, nowServerMs,
                i + 1, answeredLabel))
            .ToList();
        return views;
    }

    /// <summary>
    /// True within 3 000 ms after the timestamp, including any timestamp in the future. A missing
    /// or unparseable timestamp also counts as recent, so such a block is not filtered out.
    /// </summary>
    private static bool Recent(string? iso, long nowServerMs) {
        return RingTime.ParseIso(iso) is not { } t || nowServerMs - t <= 3000;
    }

    /// <summary>
    /// Picks rows for the compact card, leaving out your own rows. Ranks go answered, ringing,
    /// upcoming without a reason or free, upcoming with a reason, skipped, then the rest. Within a
    /// rank the soonest start comes first, with rows lacking SoonInSec counted as 0.
    /// </summary>
    public static GridCompact Compact(RingGridView v, int max = CompactRows) {
        static int Rank(GridRow r) => r.Status switch {
            GridRowStatus.Answered => 0,
            GridRowStatus.Ringing => 1,
            GridRowStatus.Soon when r.Reason is null => 2,
            GridRowStatus.Soon => 3,
            GridRowStatus.Free => 2,
            GridRowStatus.Skipped => 4,
            _ => 5,
        };
        var others = v.RowList
            .Where(r => !r.Me)
            .OrderBy(Rank)
            .ThenBy(r => r.SoonInSec ?? 0)
            .ToList();
        // Once answered, only the answering rows are shown.
        var answered = others.Where(r => r.Status == GridRowStatus.Answered).ToList();
        // When the view is answered, only answering rows are offered; if AnsweredBy is set but no
        // row is Answered, the pool is empty.
        var pool = v.Answered && (answered.Count > 0 || v.AnsweredBy is not null)
            ? answered
            : others;
        // One spare row avoids a lone overflow line: with max 3, four rows are all shown, while
        // five rows show three and report two more. A max below 1 counts as 1.
        var shown = pool.Count <= Math.Max(1, max) + 1
            ? pool
            : pool.Take(Math.Max(1, max)).ToList();
        return new GridCompact(
            shown,
            Math.Max(0, pool.Count - shown.Count),
            !v.Answered && v.HandedTo is null ? v.Fallback : null);
    }

    /// <summary>
    /// Counts the rows Compact would show with no real limit; half of int.MaxValue keeps the max +
    /// 1 check from overflowing.
    /// </summary>
    public static int CompactPeople(RingGridView v)
        => Compact(v, int.MaxValue / 2).Rows.Count;

    /// <summary>
    /// Works out how many compact rows fit in the available height, each row tall, reserving room
    /// for the overflow line when not all rows fit. For example, 6 people with 100 available, row
    /// 24 and more 20 need 144, so floor((100 - 20) / 24) gives 3. The result is never below min(2,
    /// people) or above people.
    /// </summary>
    public static int CompactFit(int people, double? available, double row, double more) {
        if (people <= 0) {
            return 0;
        }
        // Unknown, NaN or non-positive sizes fall back to CompactRows.
        if (available is not { } a || double.IsNaN(a) || a <= 0 || row <= 0) {
            return CompactRows;
        }
        if (people * row <= a) {
            return people;
        }
        return Math.Clamp((int)Math.Floor((a - Math.Max(0, more)) / row), Math.Min(CompactMinRows, people), people);
    }

    /// <summary>
    /// Holds the count of calls still ringing, their shared group name if there is one, and the
    /// longest known wait.
    /// </summary>
    public sealed record Summary(int Count, string? GroupName, long? LongestWaitMs);

    /// <summary>
    /// Returns null with fewer than two unanswered, unhanded calls. A missing group name counts as
    /// its own value, so calls in Sales mixed with calls that have no group give no shared name.
    /// </summary>
    public static Summary? SummaryOf(IReadOnlyList<RingGridView> calls) {
        var rung = calls.Where(c => !c.Answered && c.HandedTo is null).ToList();
        if (rung.Count < 2) {
            return null;
        }
        var groups = rung.Select(c => c.GroupName).Distinct().ToList();
        var waits = rung.Where(c => c.WaitMs is not null).Select(c => c.WaitMs!.Value).ToList();
        return new Summary(
            rung.Count,
            groups.Count == 1 ? groups[0] : null,
            waits.Count > 0 ? waits.Max() : null);
    }

    /// <summary>
    /// Describes the stack of ringing calls around the one on screen. It is null with no ringing
    /// calls, or when the shown call is the only one ringing; a single call that is not shown still
    /// gets a stack.
    /// </summary>
    public static IncomingStack? IncomingStackOf(
        string? shownCallId, IReadOnlyList<(string CallId, string? GroupKey)> ringing,
        IReadOnlyList<PhoneRingingBlock>? blocks, long nowServerMs,
        Func<PhoneRingingBlock, long?>? waitOf = null) {
        waitOf ??= b => RingTime.ParseIso(b.StartedAt) is { } t ? Math.Max(0, nowServerMs - t) : null;
        var noneShown = ringing.All(p => p.CallId != shownCallId);
        if (ringing.Count == 0 || !noneShown && ringing.Count < 2) {
            return null;
        }
        var lines = ringing
            .Select((p, i) => {
                // The group name and wait come from the block matching the call's GroupKey; a call
                // without one has neither.
                var block = p.GroupKey is null
                    ? null
                    : blocks?.FirstOrDefault(x => x.Key == p.GroupKey);
                return (i, new IncomingLine(
                    p.CallId,
                    string.IsNullOrWhiteSpace(block?.Group?.Name) ? null : block!.Group!.Name,
                    block is not null ? waitOf(block) : null,
                    p.CallId == shownCallId));
            })
            .OrderByDescending(x => x.Item2.WaitMs ?? -1) // the longest-waiting first
            .ThenBy(x => x.i)
            .Select(x => x.Item2)
            .ToList();
        // Unknown waits sort as -1, after every known wait. The first number is the 1-based
        // position of the shown line, or 0 when the shown call is not among those ringing.
        return new IncomingStack(lines.FindIndex(l => l.Shown) + 1, lines.Count, lines);
    }

    /// How the ring ended for you: a colleague answered, the AI or voicemail
    /// took the call, or the caller hung up. Nothing for your own decline or
    /// your own answer.
    public static RingOutcome? Outcome(
        bool declinedByMe,
        bool elsewhere,
        PhoneRingingBlock? block,
        bool blockGone,
        bool myRunLive,
        IReadOnlySet<string> myExtensions,
        Func<string?, string?> nameOf,
        bool hidden = false) {
        if (declinedByMe) {
            return null;
        }
        // Checks go in order. An outside answerer yields Colleague with a name unless hidden, and
        // the flag is set when no name is given; your own answer then yields nothing.
        if (block?.AnsweredBy is { } by && !myExtensions.Contains(by)) {
            var name = hidden ? null : nameOf(by);
            return new RingOutcome(RingOutcomeKind.Colleague, name, name is null);
        }
        if (block?.AnsweredBy is not null) {
            return null;
        }
        // Answered without a known answerer counts as an unnamed colleague.
        if (block?.Answered == true) {
            return new RingOutcome(RingOutcomeKind.Colleague, null, true);
        }
        // Answered elsewhere counts as a colleague whose flag follows hidden.
        if (elsewhere) {
            return new RingOutcome(RingOutcomeKind.Colleague, null, hidden);
        }
        switch (block?.HandedTo?.ToLowerInvariant()) {
            case "ai":
                return new RingOutcome(RingOutcomeKind.Ai, null, false);
            case "voicemail":
                return new RingOutcome(RingOutcomeKind.Voicemail, null, false);
            default:
                // The caller counts as gone only when the block has vanished entirely while your
                // run was still live; a null block without those signals gives nothing.
                if (block is null && blockGone && myRunLive) {
                    return new RingOutcome(RingOutcomeKind.CallerGone, null, false);
                }
                break;
        }
        return null;
    }

    /// Whether your own row is still ringing - in a queue, or in a grid with
    /// time left on both your run and the plan.
    public static bool MyRunLive(RingGridView? v, IReadOnlySet<string> myExtensions) {
        if (v is null || v.Kind == GridKind.None) {
            return false;
        }
        // The first row matching any of your extensions is used.
        var me = v.RowList.FirstOrDefault(r => myExtensions.Contains(r.Extension));
        if (me is null) {
            return false;
        }
        if (v.Kind == GridKind.Queue) {
            return me.Status == GridRowStatus.Ringing;
        }
        // In a grid, both your run and the plan need more than 1 s left, so a run about to end is
        // not treated as live: RunLeftSec 0.8 gives false.
        return v.CursorSec is { } c
            && me.Status == GridRowStatus.Ringing
            && me.RunLeftSec is { } left
            && left > 1
            && v.TotalSec - c > 1;
    }
}
