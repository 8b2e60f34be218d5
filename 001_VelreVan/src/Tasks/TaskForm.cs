namespace VelreVan.Tasks;

using VelreVan.Api;

/// <summary>The callback-task dialog's policy. Pure and platform-free, so every rule of the sheet is testable
/// in Core; the platform dialog only calls this.</summary>
public static class TaskForm
{
    /// <summary>The lines a task can be filed under: every phone line routed as <c>line:{id}</c>, once per id.</summary>
    public static IReadOnlyList<TaskLine> Lines(IEnumerable<PhoneLine> all) =>
        all.Where(l => l.Kind == "line" && l.Via.StartsWith("line:", StringComparison.Ordinal))
           .Select(l => new TaskLine(l.Via.Substring("line:".Length), l.Label))
           .DistinctBy(l => l.LineId)
           .ToList();

    /// <summary>The line a new task starts on: the call's own line (by id, then by label); else the line of the
    /// newest case for the same number (last eight digits) or the last label used; else the configured default
    /// route. <c>null</c> when none of them is a known line.</summary>
    public static TaskLine? DefaultLine(string? phone, IEnumerable<PhoneCallback> cases, IReadOnlyList<TaskLine> lines,
        string? lastLabel, string? defaultVia, string? callLine = null, string? callLineId = null)
    {
        // The call's own line wins over any history, first by id and then by label.
        if (!string.IsNullOrWhiteSpace(callLineId) && lines.FirstOrDefault(l => l.LineId == callLineId) is { } byId) return byId;
        if (!string.IsNullOrWhiteSpace(callLine) && lines.FirstOrDefault(l => l.Label == callLine) is { } byLabel) return byLabel;
        var tail = Tail8(phone);
        // Fewer than six digits is too short to match other cases by number, so only the
        // configured default route is tried after this.
        if (tail.Length >= 6)
        {
            // Cases without a line id can't name a line, so they are skipped before picking the
            // newest one.
            var last = cases.Where(x => Tail8(x.Phone) == tail && !string.IsNullOrWhiteSpace(x.LineId))
                            .OrderByDescending(x => x.LastMissedAtMs ?? x.MissedAtMs)
                            .FirstOrDefault();
            // A newest case whose line is no longer listed does not fall back to an older case;
            // the next step is the last label.
            if (last is not null && lines.FirstOrDefault(l => l.LineId == last.LineId) is { } caseLine) return caseLine;
            // The last label only applies when the number is long enough to have been looked up.
            if (lastLabel is not null && lines.FirstOrDefault(l => l.Label == lastLabel) is { } labelled) return labelled;
        }
        // Only a default route of the form line:{id} can point at a line; any other route gives no
        // default.
        if (defaultVia is not null && defaultVia.StartsWith("line:", StringComparison.Ordinal))
        {
            var id = defaultVia.Substring("line:".Length);
            if (lines.FirstOrDefault(l => l.LineId == id) is { } configured) return configured;
        }
        return null;
    }

    private static string Tail8(string? phone)
    {
        var digits = new string((phone ?? "").Where(char.IsDigit).ToArray());
        // Keeps at most the last eight digits, so "+49 30 1234 5678" and "030 12345678" both yield
        // "12345678".
        return digits.Length <= 8 ? digits : digits.Substring(digits.Length - 8);
    }

    /// <summary>Whether a log row is an answered inbound call: answered by status, by an answer time, or by a colleague.</summary>
    public static bool AnsweredInbound(PhonePbxLogEntry e) =>
        e.Direction == "inbound" && e.Special == null && !e.IsMissed
        && (e.Status == "answered" || e.AnsweredAtMs is not null || e.AnsweredByColleague is not null);

    /// <summary>The pick strip, from the call's own trace: the keys of the group and queue steps that brought the
    /// client here. Every other hop is not a pick.</summary>
    public static IReadOnlyList<string> CallGroupKeys(IEnumerable<PhonePbxTraceStep> trace) =>
        trace.SelectMany(s => s.Kind switch { "group" => new[] { s.Extension, s.Detail }, "queue" => new[] { s.Extension, s.Queue }, _ => Array.Empty<string?>() })
             .Where(k => !string.IsNullOrWhiteSpace(k))
             .Select(k => k!)
             .ToList();

    /// <summary>The first of <paramref name="groups"/> the call came through, most recent trace key first; a key
    /// matches a group by its extension or by its name.</summary>
    public static TaskTarget? CallGroup(IReadOnlyList<string> keys, IReadOnlyList<TaskTarget> groups) =>
        keys.Reverse().Select(k => groups.FirstOrDefault(g => g.Extension == k || g.Name == k)).FirstOrDefault(g => g is not null);

    /// <summary>The relative schedule picks, in minutes.</summary>
    public static readonly IReadOnlyList<int> LaterMinutes = [15, 30, 60, 120, 180];
    private const int TodayLeadMin = 30;   // a "today at" chip never offers less than this to anyone
    /// <summary>
    /// Caps the hour slots so the later list stays short even early in a long working day.
    /// </summary>
    private const int TodayMax = 3;
    private const int TodayPresetLeadMin = 90;
    /// <summary>
    /// Also the lower bound ClampCustom enforces, five minutes ahead of now.
    /// </summary>
    public const long CustomMinLeadMs = 5 * 60_000L;        // a time already past has nothing to commit to
    public const long CustomMaxAheadMs = 30 * 86_400_000L - 60_000L; // one minute short of 30 days

    /// <summary>The "later" choices: the relative offsets, then up to <see cref="TodayMax"/> hour slots that still
    /// fit in today's working hours, then tomorrow's opening hour. Pure and zone-injectable.</summary>
    public static IReadOnlyList<TaskWhen> LaterOptions(long nowMs, TimeZoneInfo? zone = null, TaskWorkDay? day = null)
    {
        var d = day ?? TaskWorkDay.Default;
        var n = Local(nowMs, zone);
        // Rounds up to the next whole hour at least 30 minutes ahead: at 13:31 that is (811 + 30 +
        // 59) / 60 = 15, so the first slot is 15:00, not 14:00.
        var fromHour = (n.Hour * 60 + n.Minute + TodayLeadMin + 59) / 60;
        // The Max guard keeps the count at zero or more when the lead already runs past closing;
        // Range throws on a negative count.
        IEnumerable<TaskWhen> today = Enumerable.Range(fromHour, Math.Max(0, d.CloseHour - fromHour))
            .Take(TodayMax).Select(h => (TaskWhen)new TaskWhen.TodayAt(h));
        return LaterMinutes.Select(m => (TaskWhen)new TaskWhen.InMinutes(m))
            .Concat(today)
            .Append(new TaskWhen.TomorrowAt(d.OpenHour)).ToList();
    }

    /// <summary>The preset row: now, in an hour, a later hour today while it still fits before closing, and
    /// tomorrow's opening hour.</summary>
    public static IReadOnlyList<TaskWhen> WhenPresets(long nowMs, TimeZoneInfo? zone = null, TaskWorkDay? day = null)
    {
        var d = day ?? TaskWorkDay.Default;
        var n = Local(nowMs, zone);
        // Same ceiling with a 90-minute lead, floored at opening, so before opening the preset is
        // the opening hour itself.
        var todayHour = Math.Max((n.Hour * 60 + n.Minute + TodayPresetLeadMin + 59) / 60, d.OpenHour);
        var ch = new List<TaskWhen> { TaskWhen.Now, new TaskWhen.InMinutes(60) };
        // Past closing no "today" chip is offered at all; tomorrow's opening stays the fallback.
        if (todayHour < d.CloseHour) ch.Add(new TaskWhen.TodayAt(todayHour));
        ch.Add(new TaskWhen.TomorrowAt(d.OpenHour));
        return ch;
    }

    /// <summary>Whether a fixed-time choice is already past: "now" and relative offsets never are.</summary>
    public static bool Passed(TaskWhen w, long nowMs, TimeZoneInfo? zone = null) => w is not TaskWhen.NowWhen and not TaskWhen.InMinutes && NotBefore(w, nowMs, zone) == 0;

    /// <summary>The newest open case for exactly this normalized number, by its last missed call.</summary>
    public static PhoneCallback? OpenCase(string? phone, IEnumerable<PhoneCallback> cases)
    {
        var num = CallbackTaskDraft.NormalizedPhone(phone);
        if (num is null) return null;
        // Comparing without the leading plus lets a number stored with and without it still match.
        var digits = num.TrimStart('+');
        return cases.Where(c => c.Open && CallbackTaskDraft.NormalizedPhone(c.Phone)?.TrimStart('+') == digits)
                    .OrderByDescending(c => c.LastMissedAtMs ?? c.MissedAtMs)
                    .FirstOrDefault();
    }

    /// <summary>The <c>notBefore</c> instant a chip means; <c>0</c> for <c>now</c>. Past times collapse to
    /// <c>0</c>. A fixed-day chip resolves in the given zone (the device's by default); relative
    /// <see cref="TaskWhen.InMinutes"/> are offsets, not wall clock.</summary>
    public static long NotBefore(TaskWhen w, long nowMs, TimeZoneInfo? zone = null)
    {
        // TaskWhen.NowWhen and any unmatched chip fall to 0, meaning "from now".
        var ms = w switch
        {
            TaskWhen.InMinutes o => nowMs + o.Minutes * 60_000L,      // an offset, not a wall clock
            TaskWhen.TodayAt t => DayAt(nowMs, 0, t.Hour, zone),
            TaskWhen.TomorrowAt t => DayAt(nowMs, 1, t.Hour, zone),
            TaskWhen.At a => a.Ms,
            _ => 0L,
        };
        // Anything at or before now collapses to 0, the same value "now" gives, so Passed can
        // recognise a past fixed-day chip by this 0.
        return ms > nowMs ? ms : 0L;
    }

    /// <summary>A custom time clamped to at least <see cref="CustomMinLeadMs"/> and at most
    /// <see cref="CustomMaxAheadMs"/> ahead of now.</summary>
    public static long ClampCustom(long ms, long nowMs) =>
        Math.Clamp(ms, nowMs + CustomMinLeadMs, nowMs + CustomMaxAheadMs);

    /// <summary>A due chip's instant; <c>0</c> means "take the default". "Today" is the end of today (23:59),
    /// floored at start + 30 minutes; any other chip is that many minutes after the start.</summary>
    public static long Due(TaskDue d, long startMs, TimeZoneInfo? zone = null) => d switch
    {
        TaskDue.Today => Math.Max(EndOfDay(startMs, zone), startMs + 1_800_000L),
        _ when d == default => 0L,
        _ => startMs + (int)d * 60_000L,
    };

    /// <summary>Whether a (mode, target) pair is sendable: a person or a group has to name a real entry, and
    /// "people" must have between one and twenty. Other modes don't name anyone, so they pass.</summary>
    public static bool TargetOk(string mode, string? target, IReadOnlyList<TaskTarget> targets, IEnumerable<string> people) => mode switch
    {
        "group" or "person" => targets.Any(t => t.Extension == target),
        "people" => people.Count(p => !string.IsNullOrWhiteSpace(p)) is >= 1 and <= 20, // 0 → can't save; >20 → refused
        _ => true,
    };

    /// <summary>Puts the stamp into the comment template's <c>{date}</c> placeholder.</summary>
    public static string FromCallComment(string template, string stamp) => template.Replace("{date}", stamp, StringComparison.Ordinal);

    /// <summary>The request both platform sheets hand over to save a task. Reminder instants resolve in the
    /// given zone; <c>null</c> keeps the device zone.</summary>
    public static CallbackTaskDraft Draft(string? phone, string? locationId, string? name, string? comment,
        TaskLine? line,
        string mode, TaskTarget? target, bool includeMe,
        TaskWhen whenAt, TaskDue dueIn, long nowMs,
        TimeZoneInfo? zone = null,
        IReadOnlyList<string>? people = null,
        string? sourceCallId = null, string? origin = null, long sourceCallAtMs = 0)
    {
        // The due time counts from notBefore when it is set, else from now, so "due in 30" follows
        // a deferred start.
        var notBefore = NotBefore(whenAt, nowMs, zone);
        return new(phone, locationId, name, comment, line?.LineId, line?.Label,
            mode, mode is "group" or "person" ? target?.Extension : null,
            mode == "people" ? (people ?? []) : [], sourceCallId, sourceCallAtMs, origin,
            includeMe && mode != "self", notBefore,
            Due(dueIn, notBefore > 0 ? notBefore : nowMs, zone), "phone-windows", null, null);
    }

    /// <summary>
    /// The result has its Kind discarded in FromLocal, so only the wall-clock fields matter here.
    /// </summary>
    private static DateTime Local(long ms, TimeZoneInfo? zone) => TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(ms), zone ?? TimeZoneInfo.Local).DateTime;
    private static long FromLocal(DateTime local, TimeZoneInfo zone)
    {
        // The wall time belongs to the given zone, whatever kind the DateTime carries.
        var d = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
        // IsInvalidTime tests the unspecified wall time against the zone; a skipped local hour
        // such as 02:00 on a spring-forward night becomes 03:00 rather than an instant that
        // doesn't exist.
        if (zone.IsInvalidTime(d)) d = d.AddHours(1); // a date chip never lands inside a spring-forward gap
        // GetUtcOffset on an ambiguous fall-back time picks one of the two offsets, so a chip in
        // the repeated hour resolves to just one of its two instants.
        return new DateTimeOffset(d, zone.GetUtcOffset(d)).ToUnixTimeMilliseconds();
    }
    private static long DayAt(long nowMs, int plusDays, int hour, TimeZoneInfo? zone) =>
        FromLocal(Local(nowMs, zone).Date.AddDays(plusDays).AddHours(Math.Clamp(hour, 0, 23)), zone ?? TimeZoneInfo.Local);
    private static long EndOfDay(long ms, TimeZoneInfo? zone) =>
        FromLocal(Local(ms, zone).Date.AddHours(23).AddMinutes(59), zone ?? TimeZoneInfo.Local);
}

/// <summary>Who a task goes to: the line, one group, a list of people in the order they were picked, or oneself.</summary>
public sealed record TaskWho(string Mode = "line", string? Group = null, IReadOnlyList<string>? People = null)
{
    /// <summary>Past this many entries the pick row collapses.</summary>
    public const int CollapseFrom = 12;

    /// <summary>The people in tap order; never null.</summary>
    public IReadOnlyList<string> PeopleList => People ?? Array.Empty<string>();

    /// <summary>Toggle a group pill: tapping the loaded group again goes back to the line.</summary>
    public TaskWho TapGroup(string? extension) =>
        Mode == "group" && Group == extension
            ? new TaskWho("line")
            : new TaskWho("group", extension);

    /// <summary>Toggle one person into the pick. Removing the last one goes back to the line; at
    /// <paramref name="max"/> no one else is added.</summary>
    public TaskWho TapPerson(string? extension, int max = 20) =>
        Mode != "people"
            ? new TaskWho("people", People: [extension!])           // first person turns the sheet multi
            : PeopleList.Contains(extension!)
                ? PeopleList.Where(p => p != extension).ToList() is { Count: > 0 } rest
                    ? this with { People = rest }
                    : new TaskWho("line")                            // the last one off is a single again
                : PeopleList.Count >= max
                    ? this                                            // honest cap, not a silent drop
                    : this with { People = [..PeopleList, extension!] };

    /// <summary>Back to a plain task on the line.</summary>
    public TaskWho TapLine() => new("line");

    /// <summary>"Me" toggles.</summary>
    public TaskWho TapSelf() => Mode == "self" ? new TaskWho("line") : new TaskWho("self");

    /// <summary>Pill state: the loaded group, or a person in the pick.</summary>
    public bool Selected(string? extension) =>
        (Mode == "group" && Group == extension) || (Mode == "people" && PeopleList.Contains(extension!));

    /// <summary>At max no one else can be marked.</summary>
    public bool Full(int max = 20) => Mode == "people" && PeopleList.Count >= max;

    /// <summary>Stable key for persisting the pick.</summary>
    public string Key => string.Join("|", Mode, Group ?? "", string.Join(",", PeopleList));

    /// <summary>People compare by content, not by list reference.</summary>
    public bool Equals(TaskWho? o) =>
        o is not null && Mode == o.Mode && Group == o.Group && PeopleList.SequenceEqual(o.PeopleList);

    /// <summary>
    /// Only the people count is hashed, which stays consistent with Equals comparing the list by
    /// content; equal values always share a hash.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Mode, Group, PeopleList.Count);

    /// <summary>Back from the key; a malformed one is the ordinary line task, never a crash.</summary>
    public static TaskWho Parse(string? key)
    {
        // Split never returns an empty array, so a null or empty key gives [""], which fails the
        // Modes check and yields the line task.
        var p = (key ?? "").Split('|');
        // An unknown mode, including a differently cased one, is treated as malformed since the
        // HashSet compares ordinally.
        if (p.Length == 0 || !Modes.Contains(p[0])) return new TaskWho("line");
        var mode = p[0];
        var group = p.Length > 1 && !string.IsNullOrWhiteSpace(p[1]) ? p[1] : null;
        // Empty entries from a trailing or doubled comma are dropped, so "people||" with no names
        // parses as the line task.
        var people = (p.Length > 2 ? p[2] : "").Split(',').Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
        return mode switch
        {
            "group" when group is not null => new(mode, group),
            "people" when people.Count > 0 => new(mode, People: people),
            "group" or "people" => new("line"),
            _ => new(mode),
        };
    }
    /// <summary>
    /// Must list exactly the modes Parse can rebuild; a mode missing here is read back as "line".
    /// </summary>
    private static readonly HashSet<string> Modes = ["line", "group", "people", "self"];
}

/// <summary>The "who" pick strip's display model: one row, with the overflow folded, not dropped.</summary>
public sealed record TaskWhoRow(IReadOnlyList<TaskTarget> Row, int Hidden, IReadOnlyList<TaskTarget> More)
{
    /// <summary>Whether anything is folded away.</summary>
    public bool Collapsible => Hidden > 0 || More.Count > 0;
}
