/*
 * Folds the coaching push frames of one call into an immutable CoachFeedState, and each update
 * yields a new snapshot through with-expressions. Reduce resets the state when a frame belongs to
 * a different call id and freezes it once the call has ended. It then hands each frame to a
 * helper: transcript lines, hint sets, topic nudges, guest cards, pauses, catch-ups or
 * collections. Hint sets first pass OrderHints, which uses the sequence numbers and revisions in
 * CoachHintOrder to drop stale, pending or retracted cards; Hints then merges the survivors into a
 * shown list of at most three. The consent overload strips AI content unless consent is granted.
 */
using System.Collections.Immutable;
using System.Globalization;
using VelreVan.UiModel;

namespace VelreVan.Coach;

/// <summary>
/// Обработка push-сообщений ИИ-помощника.
/// </summary>
public static class CoachFeed
{
    /// <summary>Фразы ленты ограничены 400 строками.</summary>
    public const int LinesMax = 400;
    /// <summary>Не более трех карточек.</summary>
    public const int HintsMax = 3;

    // фиксированный набор тем
    public static readonly IReadOnlyList<string> Topics = new[] { "order", "reservation", "complaint", "question" };

    /// <summary>Применяет одно сообщение. Кадр другого звонка начинает состояние заново.</summary>
    public static CoachFeedState Reduce(CoachFeedState s, CoachFrame frame)
    {
        // CallStart is handled before the call-id comparison so that Start can decide for itself
        // whether to keep the existing feed (same id) or begin a fresh one.
        if (frame is CoachFrame.CallStart st)
        {
            return Start(s, st.CallId, st.AttachedBy, st.Direction);
        }
        // These signals leave the state untouched, even when they carry another call id.
        if (frame is CoachFrame.TaskSignal or CoachFrame.TranslateSignal)
        {
            return s;
        }

        // Any other frame for a different call discards the old state; for example, a Line for
        // call B while the state holds call A yields a fresh state for B containing only that
        // line.
        var state = s.CallId == frame.CallId ? s : new CoachFeedState { CallId = frame.CallId };

        // The end is applied even to a state that was just reset, so an end for an unseen call
        // produces an ended, empty state.
        if (frame is CoachFrame.CallEnd)
        {
            return End(state);
        }

        // завершенный звонок больше не меняется
        if (state.Ended)
        {
            // After End, frames are ignored until a CallStart with the same id reopens the call.
            return state;
        }

        switch (frame)
        {
            case CoachFrame.Line line:
                // Partial lines only replace the single Partial hypothesis, while final lines are
                // appended to Lines.
                return line.Partial
                    ? NotePartialLine(state, line.Seq, line.Text, line.Revision)
                    : Transcript(state, line.Seq, line.Speaker, line.Text, line.At);

            case CoachFrame.Hints hints:
                // If OrderHints rejects the set as stale or closed, Hints returns the state
                // unchanged.
                return Hints(state, hints.Seq, hints.Cards, hints.RetractList, hints.Preliminary, hints.MetaOrEmpty);

            case CoachFrame.Nudges nudges:
            {
                // Votes accumulate across frames, so the active topic reflects the running totals
                // rather than the latest frame alone.
                var n = ApplyNudges(state.Nudges, nudges.Votes, nudges.Satisfied);
                if (nudges.Alerts is { Count: > 0 } alerts)
                {
                    // New alerts come first, then earlier alerts that do not match a new one in
                    // both Kind and Text, capped at three; for example, earlier [X,Y] plus new
                    // [Y,Z] gives [Y,Z,X].
                    var kept = state.Alerts.Where(p => !alerts.Any(x => x.Kind == p.Kind && x.Text == p.Text));
                    state = state with { Alerts = alerts.Concat(kept).Take(3).ToImmutableList() };
                }
                return state with { Nudges = n };
            }

            // Each guest-card frame replaces the whole card view.
            case CoachFrame.GuestCard card:
                return state with
                {
                    GuestCard = new CoachGuestCardView(
                        card.Known, card.Name, card.OrdersCount, card.ReservationStart, card.PartySize, card.OpenCallback)
                };

            case CoachFrame.Paused paused:
                return state with { Paused = true, PausedReason = paused.Reason };

            case CoachFrame.Catchup catchup:
                return state with { Catchup = new CoachCatchupView(catchup.Text, catchup.CoveredSec, catchup.Truncated) };

            // A collection frame locks the hint set, as Collection explains.
            case CoachFrame.Collection c:
                return Collection(state, c.CollectionId, c.Revision);

            default:
                return state;
        }
    }

    /// <summary>Снимает ИИ-содержимое: ленту, гипотезу, подсказки, пункты, алерты и пересказ.</summary>
    public static CoachFeedState WithoutAi(CoachFeedState s) =>
        s with
        {
            Lines = ImmutableList<CoachFeedLine>.Empty,
            Partial = null,
            Hints = ImmutableList<CoachFeedHint>.Empty,
            Nudges = new CoachNudgeState(),
            Alerts = ImmutableList<CoachAlert>.Empty,
            Catchup = null,
        };

    /// <summary>До согласия на ИИ любой кадр оставляет только очищенное состояние.</summary>
    public static CoachFeedState Reduce(CoachFeedState s, CoachFrame frame, AiConsentState consent) =>
        consent == AiConsentState.Granted
            ? Reduce(s, frame)
            : frame is CoachFrame.Line or CoachFrame.Hints or CoachFrame.Nudges or CoachFrame.Catchup or CoachFrame.Collection
                ? WithoutAi(s)
                : WithoutAi(Reduce(s, frame));

    /// <summary>Закрепляет тему; закрепление выигрывает у голосов сервера.</summary>
    public static CoachFeedState Pin(CoachFeedState s, string topic)
        => s with { Nudges = s.Nudges with { Pinned = topic, Active = topic } };

    /// <summary>Ручная отметка пункта; автоматические отметки не трогаются.</summary>
    public static CoachFeedState Toggle(CoachFeedState s, string id, bool done)
    {
        // The id is moved between ManualOn and ManualOff so that at most one of them holds it, and
        // Auto is left alone; because ManualOff wins in Done, unticking hides an automatic tick as
        // well.
        var n = s.Nudges;
        if (!done)
        {
            n = n with { ManualOn = n.ManualOn.Remove(id), ManualOff = n.ManualOff.Add(id) };
        }
        else
        {
            n = n with { ManualOn = n.ManualOn.Add(id), ManualOff = n.ManualOff.Remove(id) };
        }
        return s with { Nudges = n };
    }

    /// <summary>Пункт выполнен, если он не снят вручную и отмечен вручную или сервером.</summary>
    public static bool Done(CoachNudgeState n, string id) =>
        !n.ManualOff.Contains(id) && (n.ManualOn.Contains(id) || n.Auto.Contains(id));

    /// <summary>Выполненные пункты активной темы в порядке модели.</summary>
    public static IReadOnlyList<string> Checklist(CoachNudgeState n) =>
        n.Active is { } t && PhoneLiveAssistModel.Nudges.TryGetValue(t, out var items)
            ? items.Select(i => i.Item1).Where(id => Done(n, id)).ToList()
            : new List<string>();

    /// <summary>Закрепление имеет преимущество. Иначе выбирается тема с максимальным весом в порядке order→reservation→complaint→question; при нулевом весе или равенстве с прежней темой она сохраняется.</summary>
    public static string? ActiveTopic(CoachNudgeState n, string? prev)
    {
        // A pinned topic overrides every vote.
        if (n.Pinned is { } pinned)
        {
            return pinned;
        }
        string? best = null;
        // Starting at zero means only positive weights can win, and the strict comparison below
        // lets the earlier topic in Topics win ties.
        var bestW = 0d;
        foreach (var t in Topics)
        {
            var w = n.Votes.GetValueOrDefault(t);
            if (w > bestW)
            {
                best = t;
                bestW = w;
            }
        }
        // If no topic has weight, the previous topic stays, which may be null.
        if (bestW == 0)
        {
            return prev;
        }
        // The previous topic is kept when its weight equals the maximum; with order=2, complaint=2
        // and prev=complaint the result is complaint, and with prev null it is order.
        return prev is { } p && n.Votes.GetValueOrDefault(p) == bestW ? prev : best;
    }

    /// <summary>Сливает фразы гостя и оператора по времени, а без времени или при равном времени — по порядку поступления.</summary>
    public static ImmutableList<CoachFeedLine> Order(IEnumerable<CoachFeedLine> lines)
    {
        // Guest and operator lines are each sorted by Seq and then Ord, and the two sorted lists
        // are merged like a merge sort.
        var all = lines.ToList();
        var guests = all.Where(l => l.Speaker != "operator").OrderBy(l => l.Seq)
            .ThenBy(l => l.Ord).ToList();
        var bears = all.Where(l => l.Speaker == "operator").OrderBy(l => l.Seq)
            .ThenBy(l => l.Ord).ToList();
        var rows = ImmutableList.CreateBuilder<CoachFeedLine>();
        int gi = 0, oi = 0;
        while (gi < guests.Count && oi < bears.Count)
        {
            if (GoesFirst(guests[gi], bears[oi])) rows.Add(guests[gi++]);
            else rows.Add(bears[oi++]);
        }
        while (gi < guests.Count) rows.Add(guests[gi++]);
        while (oi < bears.Count) rows.Add(bears[oi++]);
        return rows.ToImmutable();

        // When both lines carry differing timestamps, the earlier time goes first; otherwise
        // arrival order decides, and the guest wins ties. Example: guest at 1000 ms with Ord 5
        // against operator at 900 ms with Ord 2 puts the operator first.
        static bool GoesFirst(CoachFeedLine gu, CoachFeedLine op) =>
            gu.AtMs is { } a && op.AtMs is { } b && a != b ? a < b : gu.Ord <= op.Ord;
    }

    /// <summary>Начало звонка: другой звонок начинает состояние заново, тот же сохраняет ленту; завершенный открывается снова без ожидающих подсказок.</summary>
    private static CoachFeedState Start(CoachFeedState s, string id, string? attachedBy, string? direction)
    {
        // A repeated start for the same call keeps lines and hints.
        var state = s.CallId == id ? s : new CoachFeedState { CallId = id };
        if (state.Ended)
        {
            // Clearing Closed lets hint and partial frames be accepted again; pending candidates
            // from before the end are dropped.
            state = state with { HintOrder = state.HintOrder with { Closed = false, Pending = ImmutableList<CoachPendingHint>.Empty } };
        }
        // An empty attachedBy becomes null, and a missing direction keeps the one already known.
        return state with
        {
            Captured = true,
            Ended = false,
            AttachedBy = string.IsNullOrEmpty(attachedBy) ? null : attachedBy,
            Direction = direction ?? state.Direction,
        };
    }

    /// <summary>Завершение звонка убирает предварительные карточки и гипотезу.</summary>
    private static CoachFeedState End(CoachFeedState s) =>
        s with
        {
            Ended = true,
            Captured = false,
            Partial = null,
            Hints = s.Hints.Where(h => !h.Preliminary).ToImmutableList(),
            HintOrder = s.HintOrder with { Closed = true, Pending = ImmutableList<CoachPendingHint>.Empty },
        };

    /// <summary>Финальная фраза снимает текущую гипотезу и добавляется в ленту; повтор той же фразы игнорируется.</summary>
    private static CoachFeedState Transcript(CoachFeedState s, int seq, string rawSpeaker, string rawText, string? at)
    {
        // любой тег, кроме оператора, считается гостевым
        var speaker = rawSpeaker == "operator" ? "operator" : "guest";
        // The hypothesis is cleared even if the final line itself is then ignored.
        var state = s with { Partial = null };
        // Only guest finals advance FinalSeq, which NotePartial and OrderHints use to reject older
        // hypotheses and hint sets.
        if (speaker == "guest") state = state with { HintOrder = NoteFinal(state.HintOrder, seq) };
        var text = rawText.Trim();
        // пустая фраза или повтор того же seq игнорируются
        if (text.Length == 0 || state.Lines.Any(l => l.Seq == seq && l.Speaker == speaker)) return state;
        // Ord continues from the maximum rather than the count, because trimming removes the
        // oldest lines and a count could repeat an Ord.
        var ord = state.Lines.Count == 0 ? 0 : state.Lines.Max(l => l.Ord) + 1;
        var line = new CoachFeedLine(seq, speaker, text, ParseMs(at), ord);
        var all = Order(state.Lines.Add(line));
        // Trimming keeps the last 400 in merged order; with 401 lines after insertion, the single
        // earliest row is removed.
        return state with { Lines = all.Count > LinesMax ? all.RemoveRange(0, all.Count - LinesMax) : all };
    }

    /// <summary>Промежуточная гипотеза принимается, только если она новее последней финальной фразы и прежней гипотезы.</summary>
    private static CoachFeedState NotePartialLine(CoachFeedState s, int seq, string rawText, int? revision)
    {
        // A null result means the hypothesis is older than the last final or the current partial,
        // or the call is closed.
        var order = NotePartial(s.HintOrder, seq, revision);
        if (order is null) return s;
        var text = rawText.Trim();
        // Empty text keeps the old state, including its HintOrder, so the revision bookkeeping is
        // not advanced either.
        return text.Length == 0 ? s : s with { Partial = text, HintOrder = order };
    }

    /// <summary>Применяет набор подсказок: свежие карточки идут первыми, отозванные убираются, не более трех.</summary>
    private static CoachFeedState Hints(CoachFeedState s, int seq,
        IReadOnlyList<CoachCard> cards, IReadOnlyList<string> retract, bool rawPrelim, CoachHintsMeta meta)
    {
        var ordered = OrderHints(s.HintOrder, seq, cards, retract, rawPrelim, meta);
        if (ordered is null) return s;
        var retracted = ordered.Retract.ToHashSet(StringComparer.Ordinal);
        // For a restored set, cards already shown are skipped, so they keep their earlier
        // Preliminary flag and Seq.
        var existing = meta.Restored
            ? ordered.Cards.Where(c => !s.Hints.Any(h => h.Card.Id == c.Id))
            : ordered.Cards;
        var fresh = existing.Select(c => new CoachFeedHint(c, ordered.Preliminary, seq)).ToList();
        // A collection switch (Clear) drops every shown hint; otherwise old hints remain unless
        // retracted or replaced by a fresh card with the same id.
        var rest = (ordered.Clear ? ImmutableList<CoachFeedHint>.Empty : s.Hints)
            .Where(h => !retracted.Contains(h.Card.Id) && fresh.All(f => f.Card.Id != h.Card.Id));
        // Fresh cards come first, then the rest, up to three; for example, shown [A,B,C] with
        // fresh [D,B] gives [D,B,A].
        return s with { Hints = fresh.Concat(rest).Take(HintsMax).ToImmutableList(), HintOrder = ordered.Order };
    }

    /// <summary>Закрепляет набор подсказок; смена набора очищает карточки и ожидание.</summary>
    private static CoachFeedState Collection(CoachFeedState s, string collectionId, int? revision)
    {
        // An absent revision means the current one, so the frame can still lock or switch the
        // collection.
        var o = s.HintOrder;
        // без ревизии сохраняется текущая
        var rev = revision ?? o.CollectionRevision;
        // закрытый звонок и устаревшая ревизия игнорируются
        if (o.Closed || rev < o.CollectionRevision) return s;
        // The same collection only becomes locked, which makes OrderHints refuse sets from any
        // other collection; shown cards stay.
        if (o.CollectionId == collectionId) return s with { HintOrder = o with { CollectionLocked = true, CollectionRevision = rev } };
        // A new collection empties the cards and all ordering bookkeeping; PartialSeq -1 lets the
        // next partial of any non-negative seq above FinalSeq pass.
        return s with
        {
            Hints = ImmutableList<CoachFeedHint>.Empty,
            HintOrder = o with
            {
                CollectionId = collectionId, CollectionLocked = true, CollectionRevision = rev,
                Pending = ImmutableList<CoachPendingHint>.Empty, Confirmed = ImmutableHashSet<string>.Empty,
                PartialSeq = -1, PartialRevision = 0,
            },
        };
    }

    /// <summary>Накапливает положительные голоса тем и новые автоматические отметки, затем пересчитывает активную тему.</summary>
    private static CoachNudgeState ApplyNudges(CoachNudgeState n, IReadOnlyDictionary<string, double> votes, IReadOnlyList<string> satisfied)
    {
        // Only finite positive weights are added, so zero, negative or NaN votes never lower a
        // total.
        var v = n.Votes;
        foreach (var (id, w) in votes)
        {
            if (double.IsFinite(w) && w > 0) v = v.SetItem(id, v.GetValueOrDefault(id) + w);
        }

        var a = n.Auto;
        foreach (var id in satisfied)
        {
            // Empty ids and ids already marked automatically are skipped.
            if (id.Length > 0 && !a.Contains(id)) a = a.Add(id);
        }

        var next = n with { Votes = v, Auto = a };
        // The previous active topic serves as the tie-breaker, while a pin still overrides.
        return next with { Active = ActiveTopic(next, n.Active) };
    }

    /// <summary>
    /// Only a higher seq advances the final position, and it resets the final revision to 0.
    /// </summary>
    private static CoachHintOrder NoteFinal(CoachHintOrder o, int seq)
        => seq > o.FinalSeq ? o with { FinalSeq = seq, FinalRevision = 0 } : o;

    /// <summary>Промежуточная гипотеза не может быть старше финальной или прежней; у закрытого звонка не принимается.</summary>
    private static CoachHintOrder? NotePartial(CoachHintOrder o, int seq, int? revision)
    {
        // With FinalSeq 5 and a partial at seq 7 rev 2: seq 7 rev 1 is rejected, seq 7 rev 2 is
        // accepted, and seq 5 is rejected because it is not newer than the final.
        var rev = revision ?? 0;
        if (o.Closed || seq <= o.FinalSeq || seq < o.PartialSeq
            || rev < o.CollectionRevision || (seq == o.PartialSeq && rev < o.PartialRevision)) return null;
        return o with { PartialSeq = seq, PartialRevision = rev };
    }

    private static Ordered? OrderHints(CoachHintOrder order, int seq,
        IReadOnlyList<CoachCard> cards, IReadOnlyList<string> retract, bool rawPrelim, CoachHintsMeta meta)
    {
        // A closed call accepts no hint sets until a CallStart reopens it.
        if (order.Closed) return null;
        // подсказка без ревизии считается ревизией 0
        var rev = meta.Revision ?? 0;
        if (rev < order.CollectionRevision) return null;
        var collectionId = meta.CollectionId ?? "";
        var next = order;
        var clear = false;
        // другой набор принимается, только если текущий не закреплен и ревизия не устарела
        if (order.CollectionId is { } known && known != collectionId)
        {
            if (order.CollectionLocked || rev < Math.Max(order.PartialRevision, order.FinalRevision)) return null;
            next = next with
            {
                CollectionId = collectionId,
                CollectionRevision = rev,
                Pending = ImmutableList<CoachPendingHint>.Empty,
                Confirmed = ImmutableHashSet<string>.Empty,
            };
            clear = true;
        }
        else if (order.CollectionId is null)
        {
            // The first set seen decides the collection.
            next = next with { CollectionId = collectionId };
        }

        // предварительный набор без финального флага остается в ожидании
        var pending = rawPrelim && !meta.Final;
        // финальный набор или обычный, не повторный, подтверждает карточки
        var final = meta.Final || (!pending && !meta.Rematch);
        if (pending)
        {
            var noted = NotePartial(next, seq, rev);
            if (noted is null) return null;
            next = noted;
        }
        else if (final)
        {
            // With FinalSeq 4 at rev 1, a set at seq 4 rev 0 is rejected, while seq 4 rev 1 or seq
            // 5 advances the final position.
            if (seq < next.FinalSeq || (seq == next.FinalSeq && rev < next.FinalRevision)) return null;
            next = next with { FinalSeq = seq, FinalRevision = rev };
        }
        else if (meta.Rematch
            && (seq < next.FinalSeq || (seq == next.FinalSeq && rev < next.FinalRevision)))
        {
            return null;
        }

        IReadOnlyList<CoachCard> incoming;
        var confirmed = next.Confirmed;
        if (pending)
        {
            // предварительный набор не повторяет уже подтвержденные карточки
            incoming = cards.Where(c => !confirmed.Contains(c.Id)).ToList();
        }
        else
        {
            incoming = cards;
            // Every non-pending set confirms all its ids, which protects them from later
            // retraction.
            confirmed = confirmed.Union(cards.Select(c => c.Id));
        }

        var ids = incoming.Select(c => c.Id).ToHashSet(StringComparer.Ordinal);
        // A retract is ignored for ids that a pending set with a later seq has proposed again.
        var newerPending = next.Pending.Where(p => p.Seq > seq)
            .Select(p => p.Id).ToHashSet(StringComparer.Ordinal);
        var retracted = retract.Where(id => !confirmed.Contains(id) && !newerPending.Contains(id))
            .ToHashSet(StringComparer.Ordinal);
        var pendingRows = next.Pending.Where(p => !confirmed.Contains(p.Id)).ToList();
        // устаревший кандидат вне нового набора отзывается без отдельного retract
        if (final || pending)
        {
            foreach (var p in pendingRows)
            {
                // Implicit retraction: a final set removes pending candidates at or below its seq
                // that it does not contain, and a pending set removes only strictly older ones.
                // For example, pending B@5 and a final set at seq 5 without B retracts B.
                if ((final ? p.Seq <= seq : p.Seq < seq) && !ids.Contains(p.Id)) retracted.Add(p.Id);
            }
        }
        // After a final set, all pending candidates at or below its seq are dropped whether
        // retracted or not.
        pendingRows = pendingRows
            .Where(p => !retracted.Contains(p.Id) && (!final || p.Seq > seq))
            .ToList();
        if (pending)
        {
            // предварительные карточки заменяют ожидающие с теми же id
            pendingRows = pendingRows
                .Where(p => !ids.Contains(p.Id))
                .Concat(incoming.Select(c => new CoachPendingHint(c.Id, seq)))
                .ToList();
        }

        next = next with { Pending = pendingRows.ToImmutableList(), Confirmed = confirmed };
        // Explicit retract ids come first in their given order, then the implicit ones sorted
        // ordinally, so Hints receives a stable removal list.
        var removed = retract.Where(retracted.Contains).Distinct()
            .Concat(retracted.Where(id => !retract.Contains(id)).Order(StringComparer.Ordinal)).ToList();
        return new Ordered(next, incoming, removed, pending, clear);
    }

    /// <summary>Разбирает ISO-время; время без смещения считается UTC.</summary>
    private static long? ParseMs(string? iso) =>
        iso is not null && DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d)
            ? d.ToUnixTimeMilliseconds()
            : null;

    /// <summary>
    /// Carries the updated order state, the cards to show, the ids to remove, whether the cards are
    /// preliminary, and whether shown hints must be cleared.
    /// </summary>
    private sealed record Ordered(CoachHintOrder Order, IReadOnlyList<CoachCard> Cards,
        IReadOnlyList<string> Retract, bool Preliminary, bool Clear);
}
