/*
 * Turns ring state (the incoming view, strip, grid summary, grid rows, fallbacks and outcomes)
 * into display text taken from PhoneStrings. Several methods gather optional parts, drop the nulls
 * and join what is left with " · ", so a missing part never leaves an empty separator. Answered
 * results follow one order: a named answerer comes first, then the bare Answered flag, then who is
 * still ringing. Durations always go through RingWho.Clock, and grid row text reuses Reason and
 * Status.
 */
using VelreVan.Ring;
using VelreVan.Strings;

namespace VelreVan.Ui.Ring;

/// <summary>Смысловые слои звонка как наблюдаемые состояния окна.</summary>
internal static class RingText
{
    /// <summary>Единственная визуальная строка входящего звонка вне группового столбца.</summary>
    public static string? Line(IncomingRingView v) => v.AnsweredBy is not null
        ? PhoneStrings.RingAnsweredBy(v.AnsweredBy)
        : !v.Answered
            ? v.OnlyMe ? PhoneStrings.RingOnlyYou
                : v.OthersList.Count > 0
                    ? PhoneStrings.RingAlsoRinging(RingWho.ShortList(v.OthersList, 4))
                    : null
            : PhoneStrings.GridOutcomeColleague;

    /// <summary>
    /// Returns null when there is no group name, so callers can skip the group line entirely.
    /// </summary>
    public static string? Group(IncomingRingView v) => v.GroupName is not null
        ? PhoneStrings.RingGroupCall(v.GroupName)
        : null;

    /// <summary>
    /// The strip title changes only when a group is set; it never returns null.
    /// </summary>
    public static string StripTitle(RingStrip r) => r.GroupName is null
        ? PhoneStrings.RingStripTitle
        : PhoneStrings.RingStripGroup(r.GroupName);

    public static string? StripDetail(RingStrip r)
    {
        // A named answerer takes precedence over the plain Answered flag, which only gives the
        // generic colleague text.
        if (r.AnsweredBy is not null) { return PhoneStrings.RingAnsweredBy(r.AnsweredBy); }
        if (r.Answered) { return PhoneStrings.GridOutcomeColleague; }

        // "You" goes in front of the other names. For example, IncludesMe with Names [A, B] gives
        // [You, A, B], and then at most 4 of them are shown.
        List<string> names = [.. r.IncludesMe ? new[] { PhoneStrings.RingYou } : [], .. r.Names];
        // The queue text appears only when nobody is being rung. With no names and no queue the
        // detail is null, and StripLine leaves it out.
        return names.Count > 0
            ? PhoneStrings.RingStripRingingAt(RingWho.ShortList(names, 4))
            : r.Queue ? PhoneStrings.RingStripInQueue : null;
    }

    public static string StripLine(RingStrip r)
    {
        // Elapsed time comes last and is omitted when ElapsedMs is null. The title is always
        // present, so the result is never empty.
        string?[] parts = [StripTitle(r), StripDetail(r), r.ElapsedMs is { } ms ? RingWho.Clock(ms) : null];
        return string.Join(" · ", parts.Where(s => s is not null));
    }

    public static string Summary(RingGrid.Summary m)
    {
        // The count text uses the group form when a group name is set. The longest wait is added
        // only when it is known.
        string?[] parts = [m.GroupName is { } g
                ? PhoneStrings.GridStripGroupCount(g, m.Count)
                : PhoneStrings.GridStripCount(m.Count),
            m.LongestWaitMs is { } wait ? PhoneStrings.GridLongestWait(RingWho.Clock(wait)) : null];
        return string.Join(" · ", parts.Where(s => s is not null));
    }

    /// <summary>
    /// Any reason not listed here falls back to the generic skipped text.
    /// </summary>
    public static string Reason(GridReason r) => r switch
    {
        GridReason.Busy => PhoneStrings.GridBusy,
        GridReason.Dnd => PhoneStrings.GridDnd,
        GridReason.Paused => PhoneStrings.GridPaused,
        GridReason.Offline => PhoneStrings.GridOffline,
        GridReason.Offtime => PhoneStrings.GridOfftime,
        _ => PhoneStrings.GridSkipped,
    };

    /// <summary>
    /// A positive SoonInSec is turned into milliseconds for Clock, so 90 becomes 90000. Zero, a
    /// negative value or null gives the "now" text.
    /// </summary>
    private static string Soon(GridRow row) => row.SoonInSec is > 0 and var s
        ? PhoneStrings.GridSoon(RingWho.Clock(s * 1000L))
        : PhoneStrings.GridSoonNow;

    /// <summary>
    /// A Soon row with a reason shows "reason · countdown"; without a reason it shows only the
    /// countdown.
    /// </summary>
    public static string Status(GridRow row) => row.Status switch
    {
        GridRowStatus.Ringing => PhoneStrings.GridRinging,
        GridRowStatus.Soon => row.Reason is { } wait ? Reason(wait) + " · " + Soon(row) : Soon(row),
        GridRowStatus.Skipped => row.Reason is { } miss ? Reason(miss) : PhoneStrings.GridSkipped,
        GridRowStatus.Done => PhoneStrings.GridDone,
        GridRowStatus.Answered => PhoneStrings.GridAnswered,
        _ => PhoneStrings.GridFree,
    };

    public static string Name(GridRow row) => row.Me ? PhoneStrings.RingYou : row.Name;

    public static string A11y(GridRow row)
    {
        // For a Soon row with a reason, the accessible text swaps the countdown for the
        // GridCallAfter phrase. Every other row reuses Status.
        string status = row.Status == GridRowStatus.Soon && row.Reason is { } reason
            ? Reason(reason) + ", " + PhoneStrings.GridCallAfter
            : Status(row);
        return PhoneStrings.GridRowA11y(Name(row), status);
    }

    /// <summary>
    /// Any Kind other than "voicemail" shows the AI text. AtSec is in seconds and is multiplied by
    /// 1000 for Clock.
    /// </summary>
    public static string Fallback(GridFallback f) => f.Kind == "voicemail"
        ? PhoneStrings.GridFallbackVoicemail(RingWho.Clock(f.AtSec * 1000L))
        : PhoneStrings.GridFallbackAi(RingWho.Clock(f.AtSec * 1000L));

    /// <summary>Заголовок сетки: номер звонка, группа, время ожидания и место в очереди.</summary>
    public static string Header(RingGridView v, bool numbered) => string.Join(" · ", new[]
    {
        numbered ? PhoneStrings.GridCallN(v.Index) : null,
        v.GroupName,
        v.WaitMs is { } wait ? PhoneStrings.GridWaits(RingWho.Clock(wait)) : null,
        v.QueuePosition is { } q ? PhoneStrings.GridQueuePlace(q) : null,
    }.Where(s => s is not null));

    /// <summary>
    /// HandedTo is compared with the literals "ai" and "voicemail". Any other value on an
    /// unanswered call gives null.
    /// </summary>
    public static string? Result(RingGridView v) => v.AnsweredBy is { } n
        ? PhoneStrings.RingAnsweredBy(n)
        : !v.Answered
            ? v.HandedTo == "ai" ? PhoneStrings.GridOutcomeAi
                : v.HandedTo == "voicemail" ? PhoneStrings.GridOutcomeVoicemail
                    : null
            : PhoneStrings.GridOutcomeColleague;

    /// <summary>Исход звонка после сетки, явной строкой.</summary>
    public static string Outcome(RingOutcome o) => o.Kind switch
    {
        RingOutcomeKind.Colleague => o.Name is { } n
            ? PhoneStrings.RingAnsweredBy(n) : PhoneStrings.GridOutcomeColleague,
        RingOutcomeKind.CallerGone => PhoneStrings.GridOutcomeCallerGone,
        RingOutcomeKind.Ai => PhoneStrings.GridOutcomeAi,
        _ => PhoneStrings.GridOutcomeVoicemail,
    };
}
