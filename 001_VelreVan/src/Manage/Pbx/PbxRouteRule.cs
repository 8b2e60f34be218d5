using VelreVan.Api;

namespace VelreVan.Manage.Pbx;

/// <summary>An editable guided route. Mirrors the web client's
/// <c>pbxRouteNew()</c>.</summary>
/// <param name="Who">Who to ring.</param>
/// <param name="WaitSec">Wait per try, seconds.</param>
/// <param name="Then">What happens when nobody answers.</param>
/// <param name="AfterHours">What happens on this window when the caller falls
/// outside office hours.</param>
public sealed record PbxSimpleRoute(
    PbxRouteWho Who,
    int WaitSec,
    PbxRouteThen Then,
    PbxAfterHours AfterHours)
{
    /// <summary>Quickest answer the server accepts, seconds.</summary>
    public const int WaitMin = 5;
    /// <summary>Longest answer the server accepts, seconds.</summary>
    public const int WaitMax = 120;
    /// <summary>Step between offered wait times, seconds.</summary>
    public const int WaitStep = 5;
    /// <summary>What a new route starts on.</summary>
    public const int WaitDefault = 30;

    /// <summary>What a brand-new route starts as.</summary>
    public static PbxSimpleRoute Default =>
        new(new PbxRouteWho.All(), WaitDefault, PbxRouteThen.Voicemail, new PbxAfterHours.Same());

    /// <summary>Null when the draft is one the server should accept; otherwise
    /// the dictionary key naming what is wrong with it.
    /// <paramref name="hasHours"/> is whether the place already has a week's
    /// schedule — the web client's office-hours hint is only set when it has
    /// one, so a new route points at the schedule screen rather than offering
    /// a hint that won't show.</summary>
    public string? Problem(bool hasHours)
    {
        if (Who is PbxRouteWho.Staff st && !PbxRoutes.ExtensionOk(st.Ext)) return "pmErrInvalidField";
        if (Who is PbxRouteWho.Group gr && !PbxRoutes.ExtensionOk(gr.Ext)) return "pmErrInvalidField";
        // Bounds are inclusive: 5 and 120 pass, 4 and 121 fail.
        if (WaitSec < WaitMin || WaitSec > PbxSimpleRoute.WaitMax) return "pmErrInvalidField";
        switch (AfterHours)
        {
            // The number is checked before the schedule, so a bad forward number is reported even
            // when the place has no schedule yet.
            case PbxAfterHours.Forward f:
                if (!PbxRoutes.PhoneOk(f.Number)) return "pmErrInvalidField";
                if (!hasHours) return "pmScheduleWeb";
                break;
            case PbxAfterHours.Same:
                break;
            // Voicemail and Hangup only take effect outside office hours, so they need a week's
            // schedule just as Forward does. Only Same gets by without one.
            default:
                if (!hasHours) return "pmScheduleWeb";
                break;
        }
        return null;
    }
}

/// <summary>One catch-all routing rule as the server hands it back.</summary>
/// <param name="Id">Rule id; may be missing.</param>
/// <param name="Name">Shown only in the admin table.</param>
/// <param name="Enabled">A disabled rule is skipped at runtime.</param>
/// <param name="Action">What happens when the rule fires.</param>
/// <param name="LineIds">Named lines. Empty with <paramref name="TrunkIds"/>
/// empty is a general rule.</param>
/// <param name="TrunkIds">Named SIP trunks.</param>
/// <param name="Window">When the rule is in force; null is all the time.</param>
/// <param name="ByCaller">Match by the caller's number, not the dialed one.</param>
/// <param name="Dispatch">Whether the rule routes via dispatch.</param>
/// <param name="ConditionLost">Inverts the test.</param>
/// <param name="ComplexKind">"busy" | "fail" | null, and only where the
/// server sends it.</param>
/// <param name="Raw">The original JSON, for saves that have to hand
/// everything back.</param>
public sealed record PbxRouteRule(
    string? Id,
    string? Name,
    bool Enabled,
    string Action,
    IReadOnlyList<string> LineIds,
    IReadOnlyList<string> TrunkIds,
    PbxHoursWindow? Window,
    bool ByCaller,
    bool Dispatch,
    bool ConditionLost,
    string? ComplexKind,
    System.Text.Json.JsonElement Raw)
{
    /// <summary>A rule naming neither lines nor trunks matches every call.</summary>
    public bool IsGeneral => LineIds.Count == 0 && TrunkIds.Count == 0;

    /// <summary>
    /// One rule of the canon's <c>routing</c> list; null for anything that is not an object. Targets
    /// and the window are read by <see cref="CollectTargets"/> and <see cref="WindowOf"/>.
    /// </summary>
    public static PbxRouteRule? Parse(System.Text.Json.JsonElement o)
    {
        if (o.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
        var trunks = new List<string>(); var lines = new List<string>();
        CollectTargets(o, trunks, lines);
        return new PbxRouteRule(PhoneJson.Str(o, "id"), PhoneJson.Str(o, "name"), PhoneJson.Bool(o, "enabled") ?? true,
            PhoneJson.Str(o, "action") ?? "", lines, trunks, WindowOf(PhoneJson.Obj(o, "window")),
            PhoneJson.Bool(o, "byCaller") == true, PhoneJson.Bool(o, "dispatch") == true,
            PhoneJson.Bool(o, "conditionLost") == true, PhoneJson.Str(o, "complexKind"), o.Clone());
    }

    private static PbxHoursWindow? WindowOf(System.Text.Json.JsonElement? o)
    {
        System.Text.Json.JsonElement j; if (o is not { } o0 ||
            PhoneJson.Prop(o0, "days") is not { } d || d.ValueKind != System.Text.Json.JsonValueKind.Array) return null; j = o0;
        // Entries that are not whole numbers within int range are dropped without an error. For
        // example, [1, 2.5, "3"] yields [1].
        var days = d.EnumerateArray().Where(e => e.ValueKind == System.Text.Json.JsonValueKind.Number && e.TryGetInt32(out _))
            .Select(e => e.GetInt32()).ToList();
        // A missing or unreadable part (no days, no integer days, no from or to) gives null, the
        // same as a rule with no window.
        if (days.Count == 0) return null;
        if (PhoneJson.Str(j, "from") is not { } from0 || PhoneJson.Str(j, "to") is not { } to0) return null;
        return new PbxHoursWindow(days, from0, to0);
    }

    /// <summary>Adds the lines and trunks a rule targets: from its
    /// <c>targets</c> list when it has one, else from its own
    /// <c>lineId</c> and <c>trunkId</c>.</summary>
    private static void CollectTargets(System.Text.Json.JsonElement? o, List<string> trunks, List<string> lines)
    {
        if (o is not { } j) return;
        var targets = PhoneJson.Objects(j, "targets").ToList();
        // A non-empty targets list wins outright, and the rule's own lineId and trunkId are then
        // ignored.
        if (targets.Count > 0)
        {
            foreach (var t in targets)
            {
                // Targets of any other kind, or lacking the matching id, are skipped. Ids are
                // appended as found, with duplicates kept.
                if (PhoneJson.Str(t, "kind") == "trunk" && PhoneJson.Str(t, "trunkId") is { } trunk) trunks.Add(trunk);
                if (PhoneJson.Str(t, "kind") == "line" && PhoneJson.Str(t, "lineId") is { } line) lines.Add(line);
            }
            return;
        }
        // This is only reached with no targets. A rule may name a line, a trunk, both or neither.
        if (PhoneJson.Str(j, "lineId") is { } lineId) lines.Add(lineId);
        if (PhoneJson.Str(j, "trunkId") is { } trunkId) trunks.Add(trunkId);
    }
}
