/*
 * Pure checks over a PhoneCallback: whether it is a task, whether it is still searching and
 * offered to a given user, where its preparation stands, who may cancel or edit it, how tasks
 * order in a stack and which single badge it shows. The string constants are the values these
 * checks compare fields against. Most checks build on IsTask, Searching and Preparing, and Badge
 * applies them in a fixed priority.
 */
using VelreVan.Api;

namespace VelreVan.Tasks;

public static class CallbackTaskRules
{
    public const string SourceTask = "task";
    public const string SourceWidgetTask = "widget-task";
    public const string RouteLine = "line";
    public const string RouteGroup = "group";
    public const string RoutePerson = "person";
    public const string RoutePeople = "people";
    public const string RouteSelf = "self";
    public const int PeopleMax = 20;
    public const string StateStopped = "stopped";
    public const string StateHours = "hours";
    public const string ClosedCanceled = "canceled";
    public const string FillAi = "ai";
    public const string FillManual = "manual";
    public const string PrepReady = "ready";
    public const string PrepFallback = "fallback";
    public const string PrepCanceled = "canceled";
    public const string PrepWaitingCallEnd = "waiting_call_end";
    public const string PrepNeedsManual = "needs_manual";
    public const string OriginAi = "ai";

    public static bool IsTask(PhoneCallback c) => c.Source is SourceTask or SourceWidgetTask;

    public static bool FromWebsite(PhoneCallback c) => c.Source == SourceWidgetTask;

    /// <summary>
    /// An open, unassigned task whose offer is not stopped; a missing Offer still counts as
    /// searching.
    /// </summary>
    public static bool Searching(PhoneCallback c) => IsTask(c) && c.Open && c.Assignee == null && c.Offer?.State != StateStopped;

    /// <summary>
    /// A snooze holds only while its end time is strictly after nowMs; no Offer means not snoozed.
    /// </summary>
    public static bool SnoozedFor(PhoneCallback c, string sub, long nowMs) =>
        (c.Offer?.SnoozedMap.TryGetValue(sub, out var until) ?? false) && until > nowMs;

    /// <summary>
    /// Needs a non-empty user, an active search, presence in the offer list and no current snooze
    /// for that user.
    /// </summary>
    public static bool OfferedTo(PhoneCallback c, string? sub, long nowMs) =>
        !string.IsNullOrEmpty(sub) && Searching(c) &&
        (c.Offer?.OfferedToList.Contains(sub!) ?? false) && !SnoozedFor(c, sub!, nowMs);

    /// <summary>
    /// Returns the lease only while it has not expired.
    /// </summary>
    public static PhoneCaseLease? CallingNow(PhoneCallback c, long nowMs) =>
        c.Calling is { } m && m.UntilMs > nowMs ? m : null;

    public static bool Mine(PhoneCallback c, string? me) => !string.IsNullOrEmpty(me) && c.AssigneeSub == me;
    /// <summary>
    /// A DueAtMs of 0 or less means no due date, so the callback is never overdue.
    /// </summary>
    public static bool Overdue(PhoneCallback c, long nowMs) => c.Open && c.DueAtMs is { } d and >= 1 && d < nowMs;
    /// <summary>
    /// Whole minutes since the last miss, falling back to the first miss, never negative; e.g.
    /// 150000 ms gives 2.
    /// </summary>
    public static long WaitingMin(PhoneCallback c, long nowMs) =>
        Math.Max(0, nowMs - (c.LastMissedAtMs ?? c.MissedAtMs)) / 60_000;

    public static bool WaitsHours(PhoneCallback c) => c.Offer?.State == StateHours;

    public static bool NotYet(PhoneCallback c, long nowMs) => (c.NotBeforeMs ?? 0) > nowMs;

    public static bool Personal(PhoneCallback c) => c.Route?.Mode == RouteSelf;
    public static bool Canceled(PhoneCallback c) => c.Status == "gaveup" && c.ClosedBy == "canceled";

    /// <summary>
    /// Preparation states that count as finished.
    /// </summary>
    static readonly HashSet<string> PrepDone = new(StringComparer.Ordinal)
        { PrepReady, PrepFallback, PrepCanceled };
    /// <summary>
    /// Needs an open callback, a non-blank mode other than manual, and an unfinished state.
    /// </summary>
    public static bool Preparing(PhoneCallback c) =>
        c.Preparation is { } p && c.Open && !string.IsNullOrWhiteSpace(p.Mode)
        && p.Mode != FillManual && !PrepDone.Contains(p.State);
    /// <summary>
    /// These are sub-states of Preparing, so they are false for closed callbacks and for blank or
    /// manual modes even when the state matches.
    /// </summary>
    public static bool AfterCall(PhoneCallback c) => Preparing(c) && c.Preparation?.State == PrepWaitingCallEnd;
    public static bool NeedsManual(PhoneCallback c) => Preparing(c) && c.Preparation?.State == PrepNeedsManual;

    public static bool AiField(PhoneCallback c, string field) =>
        c.Preparation?.FieldOriginMap.GetValueOrDefault(field) == OriginAi;

    public static bool AiFilled(PhoneCallback c) => AiField(c, "name") || AiField(c, "comment");
    public static bool AiFallback(PhoneCallback c) => c.Preparation is { Mode: FillAi, State: PrepFallback };

    /// <summary>
    /// Only the creator of an open task may cancel; editing uses the same rule, and release also
    /// needs an active preparation.
    /// </summary>
    public static bool CanCancel(PhoneCallback c, string? me) =>
        IsTask(c) && c.Open && !string.IsNullOrEmpty(me) && c.CreatedBy?.Sub == me;
    public static bool CanEdit(PhoneCallback c, string? me) => CanCancel(c, me);
    public static bool CanRelease(PhoneCallback c, string? me) => CanCancel(c, me) && Preparing(c);

    /// <summary>
    /// Overdue callbacks come first, then the oldest last miss, with the id as tie-break so ties
    /// are stable; e.g. two non-overdue tasks missed at 1000 and 2000 sort 1000 first.
    /// </summary>
    public static IComparer<PhoneCallback> StackOrder(long nowMs) => Comparer<PhoneCallback>.Create((a, b) =>
    {
        // Comparing b against a puts overdue (true) before not overdue.
        var ov = Overdue(b, nowMs).CompareTo(Overdue(a, nowMs)); if (ov != 0) return ov;
        var an = a.LastMissedAtMs ?? a.MissedAtMs;
        var bn = b.LastMissedAtMs ?? b.MissedAtMs;
        var c = an.CompareTo(bn);
        return c != 0 ? c : string.CompareOrdinal(a.Id, b.Id);
    });

    /// <summary>
    /// Returns the first badge that applies: preparation states, a live calling lease, an assignee,
    /// then task-only states; closed callbacks and stopped searches get none.
    /// </summary>
    public static TaskBadge? Badge(PhoneCallback c, string? me, long nowMs)
    {
        if (!c.Open) return null;
        if (NeedsManual(c)) return TaskBadge.NeedsManual.Instance;
        if (AfterCall(c))   return TaskBadge.PreparingAfterCall.Instance;
        if (Preparing(c))   return TaskBadge.Preparing.Instance;
        // The flag tells whether the caller is the current user.
        if (CallingNow(c, nowMs) is { } m) return new TaskBadge.Calling(m.Name ?? "", m.Sub == me);
        if (c.Assignee is { } a) return new TaskBadge.Taken(a.Name ?? "", a.Sub == me);
        if (!IsTask(c)) return null;
        if (WaitsHours(c)) return TaskBadge.WaitsHours.Instance;
        if (NotYet(c, nowMs)) return new TaskBadge.NotBefore(c.NotBeforeMs!.Value);
        if (c.Offer?.State == StateStopped) return null;
        return TaskBadge.Searching.Instance;
    }
}
