using System.Globalization;
using VelreVan.Api;
using VelreVan.Calllog;
using VelreVan.Calls;
using VelreVan.Contacts;

namespace VelreVan.Tasks;

/// <summary>
/// "Decline and call back": the ringing call is declined and a callback task for oneself is
/// created with a decline block (the call's key, the preset and the time zone). The presets are
/// 10m, 1h and evening; "custom" carries its own due time.
/// </summary>
public static class DeclineCallback
{
    public const string Custom = "custom";

    /// <summary>
    /// Offered for an external number on a call the ring board knows by key, at a location,
    /// while both the feature and the task create are allowed.
    /// </summary>
    public static bool Available(string? number, string? callKey, string? locationId, bool featureOn, bool canCreate) =>
        featureOn && canCreate
        && !string.IsNullOrWhiteSpace(callKey) && !string.IsNullOrWhiteSpace(locationId)
        && SaveContactLogic.ExternalNumber(number) is not null;

    /// <summary>The custom picker's start: an hour from now in the zone, on the next quarter hour.</summary>
    public static (DateTime Date, string Time) CustomDefault(string? tz, long nowMs)
    {
        var local = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(nowMs), DeviceTimeZone.Find(tz)).DateTime.AddHours(1);
        var quarter = (15 - local.Minute % 15) % 15;
        local = new DateTime(local.Year, local.Month, local.Day, local.Hour, local.Minute, 0).AddMinutes(quarter);
        return (local.Date, local.ToString("HH:mm", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The custom moment as UTC ms: the date and an "HH:mm" time read as wall clock in the zone.
    /// Null for a time that does not parse or a moment that is not in the future.
    /// </summary>
    public static long? CustomDue(DateTime date, string? time, string? tz, long nowMs)
    {
        if (!TimeOnly.TryParseExact(time?.Trim(), ["H:mm", "HH:mm"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var t))
            return null;
        var wall = DateTime.SpecifyKind(date.Date + t.ToTimeSpan(), DateTimeKind.Unspecified);
        var zone = DeviceTimeZone.Find(tz);
        if (zone.IsInvalidTime(wall))
            return null;
        var due = new DateTimeOffset(wall, zone.GetUtcOffset(wall)).ToUnixTimeMilliseconds();
        return due > nowMs ? due : null;
    }

    /// <summary>The task create for a declined call; only a custom preset carries a due time.</summary>
    public static CallbackTaskDraft Draft(PhoneCallView call, string callKey, string locationId, string preset, string? tz, long dueMs) =>
        new(SaveContactLogic.ExternalNumber(call.Number) ?? call.Number, locationId,
            Name: call.NameResolved ? call.Name : null,
            LineId: call.LineId,
            LineLabel: call.Line,
            RouteMode: "self",
            SourceCallId: call.PbxCallId,
            SourceCallAtMs: call.StartedAt.ToUnixTimeMilliseconds(),
            DueAtMs: preset == Custom && dueMs > 0 ? dueMs : 0,
            Decline: new DeclineBlock(callKey, preset, tz));

    /// <summary>
    /// What the toast says: who already holds the case, when the callback is due (with
    /// <paramref name="withTime"/>), that it is queued until the server answers, or that it failed.
    /// </summary>
    public static string ResultText(CallbackCaseResult result, PhoneTexts t, string? tz, bool withTime) => result switch
    {
        CallbackCaseResult.Ok { Declined: { Assigned: true, Holder: { Length: > 0 } holder } } =>
            t.Fill("IncDeclineCbHeld", ("name", holder)),
        CallbackCaseResult.Ok { Declined.DueAtMs: { } due } when withTime =>
            t.Fill("IncDeclineCbDone", ("time", TimeText(due, tz))),
        CallbackCaseResult.Ok => t.Get("IncDeclineCbQueued"),
        CallbackCaseResult.Held h => t.Fill("IncDeclineCbHeld", ("name", h.Name)),
        CallbackCaseResult.Busy b => t.Fill("IncDeclineCbHeld", ("name", b.Name)),
        CallbackCaseResult.RetryLater => t.Get("IncDeclineCbQueued"),
        _ => t.Get("IncDeclineCbFailed"),
    };

    private static string TimeText(long ms, string? tz) =>
        TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(ms), DeviceTimeZone.Find(tz))
            .ToString("t", CultureInfo.CurrentCulture);
}
