using VelreVan.Api;
using VelreVan.SelfServe;

namespace VelreVan.Board;

public static class MonitorGate
{
    /// <summary>Both gates which admit a Phone monitoring feature: the build (policy) and the session grant. Either one alone is enough to exclude it; neither one alone enables it.</summary>
    public static bool FlagOn(PhoneSsContext? ctx, bool buildAllows)
        => buildAllows && ctx is not null && ctx.Has(PhoneSsCapability.Monitor);

    /// <summary>The board's own context filtered by the MONITOR flag, so every phone-side rights test applies the capability in the same step. Null stays null: no board, no rights.</summary>
    public static PhoneSsContext? Context(PhoneSsContext? ctx, bool buildAllows)
    {
        if (ctx is null) return null;

        var flags = new HashSet<PhoneSsFlag>(ctx.Flags);
        if (FlagOn(ctx, buildAllows)) flags.Add(PhoneSsFlag.MobileMonitor);
        else flags.Remove(PhoneSsFlag.MobileMonitor);

        return ctx with { Flags = flags };
    }

    public static MonitorOffer Offer(BoardView view, string callId, bool entryVisible, MonitorTarget? target, bool? targetOnline, bool ownCallActive, MonitorSessionState? session)
    {
        var snap = view.Snapshot;
        // The view must be writable, carry the monitor right and hold a snapshot; failing any of
        // these hides the entry rather than showing it disabled.
        if (!entryVisible || view.Status == BoardStatus.Denied || !view.Rights.Write || !view.Rights.Monitor || snap is null)
            return MonitorOffer.Hidden;

        var call = snap.Calls.FirstOrDefault(c => c.Id == callId);
        if (call is null) return MonitorOffer.Hidden;

        var employeeTalking = call.State == "talking" && call.TalkingWith is not null;

        // Every mode the protocol defines is always drawn; the board can only remove it.
        var modes = MonitorModes.All.Select(m =>
        {
            var reason = PolicyReason(view.State, m);
            if (reason != null) return new MonitorModeOption(m, false, reason);
            // Every mode requires the employee to be in a talking call with someone.
            if (!employeeTalking)
                return new MonitorModeOption(m, false, "brdMonNeedsTalk");
            return new MonitorModeOption(m, true, null);
        }).ToList();

        MonitorOffer Blocked(string key, bool busy = false) => new(true, false, key, busy, modes);

        // Only one unfinished session is allowed at a time, so a second offer is blocked whether
        // it is for this call or another.
        if (session is not null && !session.IsFinal)
            return Blocked(session.CallId == callId ? "brdMonAlready" : "brdMonOtherSession");

        if (!view.ActionsEnabled) return Blocked("brdStale");
        // A target at a different location is reported the same way as an offline one.
        if (target is null || target.LocationId != view.LocationId) return Blocked("brdMonOffline");
        // Only an explicit false blocks here; null, meaning presence is unknown, lets the offer
        // continue.
        if (targetOnline is false) return Blocked("brdMonOffline");
        if (!snap.Features.Contains("monitor-target-connection")) return Blocked("brdMonUnsupported");
        // When every mode is disabled, the first mode's reason explains the block, falling back to
        // the generic policy key.
        if (!modes.Any(m => m.Enabled)) return Blocked(modes.FirstOrDefault()?.ReasonKey ?? "brdMonPolicy");
        // This check comes last, so any other reason is reported before the busy flag is set.
        if (ownCallActive) return Blocked("brdMonBusy", busy: true);

        return new MonitorOffer(true, true, null, false, modes);
    }

    /// <summary>Why the deployment refuses this mode for this location right now; null when it allows it. Fail-closed: a missing entry, or a verdict that lost its flag, is a denial.</summary>
    public static string? PolicyReason(BoardState? state, PhoneSsMonitorMode mode)
    {
        // A verdict is accepted only when it is present under the mode's id and marked allowed.
        if (state?.Modes is { } modes && modes.TryGetValue(MonitorModes.Id(mode), out var verdict) && verdict.Allowed)
            return null;
        return "brdMonPolicy";
    }

    public static bool Allowed(PhoneSsMonitorMode mode, BoardView view) => PolicyReason(view.State, mode) == null;
}
