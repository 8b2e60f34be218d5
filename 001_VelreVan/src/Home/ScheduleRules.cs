using System.Globalization;
using System.Text.RegularExpressions;
using VelreVan.Api;

namespace VelreVan.Home;

/// <summary>
/// Pure read side of <c>PhoneSchedule</c> — the rules the admin UI shows about the
/// call-routing schedule (2.1.15): a window is invalid when it has no days or when its
/// from and to are the same, overlaps when it shares a minute of the week with another,
/// and overnight when it ends earlier than it starts (which silently rolls to the next
/// day and uses two day numbers). No I/O, clock only as an argument; the server keeps
/// its own copy of the tick-time rule because it does not reference Core.
/// </summary>
public static partial class ScheduleRules
{
    public sealed record Check(IReadOnlyDictionary<int, Problem> Errors, IReadOnlyList<int> Overnight, bool Overlap)
    {
        /// <summary>Nothing to complain about; a saved schedule is always <see cref="Ok"/>.</summary>
        public bool Ok => Errors.Count is 0;
    }

    public enum Problem { NoDays, BadTime, SameTime }

    /// <summary>
    /// Monday-first: the day a call lands on is the day it starts, so an overnight
    /// window reads under the day it came in.
    /// </summary>
    public static readonly IReadOnlyList<int> WeekOrder = [1, 2, 3, 4, 5, 6, 0];

    /// <summary>
    /// Minutes in one day and one week, the units every span and weekday offset is measured in; day
    /// numbers run 0 to 6 with Sunday as 0, as DayOfWeek gives them.
    /// </summary>
    private const int Day = 24 * 60;
    private const int Week = 7 * Day;

    /// <summary>
    /// Hours 00 to 23 and minutes 00 to 59, two digits each, so "24:00" and "9:00" are both
    /// rejected as not set.
    /// </summary>
    [GeneratedRegex(@"^([01][0-9]|2[0-3]):[0-5][0-9]$")]
    private static partial Regex Time();

    /// <summary>
    /// Minutes from midnight for an <c>HH:mm</c> time, Talkers' format. Null is the
    /// "not set" of a window being filled in — still empty or only half typed — so the
    /// editor can hold a row without calling it broken.
    /// </summary>
    public static int? Minutes(string? hhmm) =>
        hhmm is not null && Time().IsMatch(hhmm)
            ? int.Parse(hhmm[..2], CultureInfo.InvariantCulture) * 60 + int.Parse(hhmm[3..], CultureInfo.InvariantCulture)
            : null;

    /// <summary>
    /// The same field Talkers reads and writes: "24h format (hh:mm)", a plain text box
    /// with no validation, so a stray hand-edit can reach us on the next read as
    /// anything at all. Hours wrap; minutes never grow past 59.
    /// </summary>
    public static string Hhmm(int minutes) => $"{minutes / 60 % 24:00}:{minutes % 60:00}";

    public static bool IsOvernight(PhoneScheduleWindow w)
    {
        var from = Minutes(w.From);
        var to = Minutes(w.To);
        // A window ending at 00:00 is not counted as overnight even though it ends earlier than it
        // starts, since it stops exactly at midnight.
        return from is { } a && to is { } b && b >= 1 && b < a;
    }

    /// <summary>A schedule reaching us has already gone through this check.</summary>
    public static Check Validate(IReadOnlyList<PhoneScheduleWindow> windows)
    {
        var errors = new Dictionary<int, Problem>();
        for (var i = 0; i < windows.Count; i++)
        {
            var w = windows[i];
            var from = Minutes(w.From);
            var to = Minutes(w.To);
            // Only the first problem found is recorded per window, in this order: no days, then an
            // unreadable time, then equal times.
            if (w.Days.Count is 0) errors[i] = Problem.NoDays;
            else if (from is null || to is null) errors[i] = Problem.BadTime;
            else if (from == to) errors[i] = Problem.SameTime;
        }

        // Windows with errors are left out of both the overnight list and the overlap test, so one
        // broken row never produces a spurious overlap.
        var overnight = Enumerable.Range(0, windows.Count).Where(i => !errors.ContainsKey(i) && IsOvernight(windows[i])).ToList();
        var spans = Enumerable.Range(0, windows.Count)
            .Where(i => !errors.ContainsKey(i))
            .Select(i => WeekSpans(windows[i]))
            .ToList();
        var overlap = false;
        for (var i = 0; i < spans.Count; i++)
            for (var j = i + 1; j < spans.Count; j++)
                if (spans[i].Any(a => spans[j].Any(b => a.Start < b.End && b.Start < a.End))) overlap = true;

        return new Check(errors, overnight, overlap);
    }

    /// <summary>
    /// On the week circle: a window running past the end of the week (Saturday night
    /// into Sunday) is two arcs, one tail-end and one head-start, so it can collide with
    /// what Sunday morning holds.
    /// </summary>
    private static List<(int Start, int End)> WeekSpans(PhoneScheduleWindow w)
    {
        var from = Minutes(w.From);
        var to = Minutes(w.To);
        if (from is not { } a || to is not { } b) return [];
        // An overnight window gets a full day added to its end; 22:00 to 06:00 becomes minutes
        // 1320 to 1800 of its start day.
        var end = b > a ? b : Day + b;
        var spans = new List<(int, int)>();
        foreach (var day in w.Days)
        {
            var start = day * Day + a;
            var stop = day * Day + end;
            // Saturday 22:00 to 06:00 starts at minute 6*1440+1320 = 9960 and stops at 10440, so
            // it splits into 9960 to 10080 and 0 to 360.
            if (stop > Week) { spans.Add((start, Week)); spans.Add((0, stop - Week)); }
            else spans.Add((start, stop));
        }
        return spans;
    }

    /// <summary>
    /// Whether the trunks are taking calls at this weekday and minute, answered from the
    /// same windows Talkers routes by (boot.wrsp:125-163) rather than from anything the
    /// ExecuteScript actions send: that pair is what the PBX records when the DND key
    /// runs its diversion, not what the tree reads when a call lands.
    /// </summary>
    public static bool OpenAt(PhoneSchedule? schedule, int weekday, int minuteOfDay)
    {
        // No schedule in force routes every call (boot.wrsp:125), and so does one set
        // to always.
        if (schedule is null || schedule.Always) return true;

        foreach (var w in schedule.Windows)
        {
            // Rows with no days or an unreadable time are skipped rather than treated as open.
            if (w.Days.Count is 0 || Minutes(w.From) is not { } from || Minutes(w.To) is not { } to) continue;
            if (to > from)
            {
                if (w.Days.Contains(weekday) && minuteOfDay >= from && minuteOfDay < to) return true;
            }
            else
            {
                // An overnight window is open from its start until midnight on its own days, and
                // until its end on the morning after them.
                if (w.Days.Contains(weekday) && minuteOfDay >= from) return true;
                var yesterday = (weekday + 6) % 7;
                // When the window ends at 00:00 nothing spills into the next morning.
                if (to > 0 && w.Days.Contains(yesterday) && minuteOfDay < to) return true;
            }
        }
        return false;
    }

    public sealed record Change(DateTimeOffset At, bool Opens);

    /// <summary>
    /// The next time the answer flips: what the tree would say right now, and when it
    /// stops saying it — which for a day-minute window is tomorrow's opening, so the
    /// note under the tile can name a time rather than only an end. Minutes walk
    /// the week once at the clock's minute; null when nothing ever changes.
    /// </summary>
    public static Change? NextChange(PhoneSchedule? schedule, DateTimeOffset now, TimeZoneInfo zone)
    {
        if (schedule is null || schedule.Always) return null;
        var local = TimeZoneInfo.ConvertTime(now, zone);
        // Seconds are dropped so each step lands on a whole minute and the answer is read the same
        // way OpenAt reads it.
        var then = new DateTimeOffset(local.Year, local.Month, local.Day, local.Hour, local.Minute, 0, local.Offset);
        var opens = OpenAt(schedule, (int)then.DayOfWeek, then.Hour * 60 + then.Minute);
        // One minute past a full week, so every weekday and minute is visited at least once before
        // concluding nothing changes.
        for (var m = 1; m <= Week + 1; m++)
        {
            // Each step is converted back into the zone so a daylight-saving shift gives the
            // wall-clock day and minute that OpenAt is judged against.
            var at = TimeZoneInfo.ConvertTime(then.AddMinutes(m), zone);
            var open = OpenAt(schedule, (int)at.DayOfWeek, at.Hour * 60 + at.Minute);
            if (open != opens) return new Change(at, open);
        }
        return null;
    }

    /// <summary>
    /// The zone for an id the way the rest of Home reads them; null when the id is
    /// empty or this machine does not know it, which is only ever because the row was
    /// written by something that lets any text into that column.
    /// </summary>
    public static TimeZoneInfo? Zone(string? id)
    {
        // Blank or whitespace ids give null without a lookup.
        if (string.IsNullOrWhiteSpace(id)) return null;
        try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
        catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException) { return null; }
    }
}
