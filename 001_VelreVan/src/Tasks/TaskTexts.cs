/*
 * Turns callback task data into display strings. Localized templates are looked up through an
 * injected key-to-text function, and their named {placeholders} are then filled. Most members
 * choose a template key from the callback's state, often through CallbackTaskRules, and join the
 * non-null pieces with fixed separators. Many return null when nothing remains. The time formatter
 * can also be injected; without one, ShortWhen is used against the current UTC clock and the local
 * time zone.
 */
namespace VelreVan.Tasks;

using VelreVan.Api;

public sealed class TaskTexts
{
    /// <summary>
    /// The most extensions To names one by one; any others are added to the "more" count.
    /// </summary>
    public const int ToMax = 3;

    private readonly Func<string, string> _t;
    private readonly Func<long, string> _time;

    public TaskTexts(Func<string, string> t, Func<long, string>? time = null)
    {
        _t = t;
        // The default reads the clock on each call rather than once at construction, so same-day
        // checks stay current for a long-lived instance.
        _time = time ?? (ms => ShortWhen(ms, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
    }

    public string S(string key) => _t(key);

    public string F(string key, params (string Name, object Value)[] args) => Fill(_t(key), args);

    /// <summary>
    /// Each {name} token is replaced, in argument order and with ordinal matching, by the value
    /// formatted in the current culture. Tokens with no matching argument are left as they are.
    /// Example: Fill("Waiting {n} min", ("n", 5)) gives "Waiting 5 min".
    /// </summary>
    public static string Fill(string template, params (string Name, object Value)[] args)
    {
        var rendered = template;
        foreach (var (name, value) in args)
            rendered = rendered.Replace(
                "{" + name + "}",
                Convert.ToString(value, System.Globalization.CultureInfo.CurrentCulture) ?? "",
                StringComparison.Ordinal);
        return rendered;
    }

    public string Title(PhoneCallback c)
    {
        var line = c?.LineLabel;
        return line is not null && !string.IsNullOrWhiteSpace(line)
            ? F("TaskTitle", ("line", line))
            : S("TaskTitleNoLine");
    }

    /// <summary>
    /// The name is left out when it is blank or equal to the phone, so a caller saved under their
    /// own number appears once. The parts are joined with two spaces, giving "" when both are
    /// missing.
    /// </summary>
    public static string Who(PhoneCallback c)
    {
        string?[] pieces =
        {
            c.Name is { } nm && !string.IsNullOrWhiteSpace(nm) && nm != c.Phone ? nm : null,
            string.IsNullOrWhiteSpace(c.Phone) ? null : c.Phone,
        };
        return string.Join("  ", pieces.Where(x => x is not null));
    }

    /// <summary>
    /// Joins up to four parts with " · ". The parts are the context (the comment in guillemets and
    /// the source, joined by " — "), the AI-filled badge, the AI's callback wish and who returned
    /// the offer. Returns null when every part is empty.
    /// </summary>
    public string? Details(PhoneCallback c)
    {
        var remark = c.Comment?.Trim() is { Length: > 0 } r ? "«" + r + "»" : null;
        string? from;
        if (CallbackTaskRules.FromWebsite(c))
            from = SiteLabel(c);
        else
        {
            var staff = c.CreatedBy?.Name;
            from = staff is not null && !string.IsNullOrWhiteSpace(staff)
                ? F("TaskFrom", ("name", staff))
                : null;
        }
        var context = string.Join(" — ", new[] { remark, from }.Where(x => x is not null));

        var ai = CallbackTaskRules.AiFilled(c) ? S("BadgeAiFilled") : null;
        // The wish is shown only while the callback is open and a prepared wish exists.
        var aiWish = c.Open ? c.Preparation?.CallbackWish is { } wsh ? F("TaskAiWish", ("text", wsh)) : null : null;
        var returned = c.Offer?.ReturnedFrom?.Name is { } rt && !string.IsNullOrWhiteSpace(rt)
            ? F("BadgeReturned", ("name", rt))
            : null;

        var line = string.Join(" · ", new[] { context.Length > 0 ? context : null, ai, aiWish, returned }
            .Where(x => x is not null));
        return line.Length > 0 ? line : null;
    }

    /// <summary>
    /// Hides the website label when the trimmed comment already starts with that text
    /// (case-insensitive, current culture), so it isn't said twice. A null comment keeps the label.
    /// </summary>
    private string? SiteLabel(PhoneCallback c)
    {
        var bare = S("TaskFromSite");
        return c.Comment?.Trim().StartsWith(bare, StringComparison.CurrentCultureIgnoreCase) == true
            ? null
            : bare;
    }

    /// <summary>
    /// Any reason not listed falls back to the generic unavailable text.
    /// </summary>
    public string AiWhy(TaskAiMode.Why w) => S(w switch
    {
        TaskAiMode.Why.Checking => "FormAiChecking",
        TaskAiMode.Why.Enable => "FormAiWhyOwner",
        TaskAiMode.Why.OwnerEnables => "FormAiWhyStaff",
        TaskAiMode.Why.Personal => "FormAiWhyPersonal",
        TaskAiMode.Why.NoSource => "FormAiWhyNoSource",
        TaskAiMode.Why.NoRecording => "FormAiWhyNoRecording",
        TaskAiMode.Why.Budget => "FormAiWhyBudget",
        TaskAiMode.Why.Merged => "FormAiWhyMerged",
        _ => "FormAiWhyUnavailable",
    });

    /// <summary>
    /// For Filled, the text is the trimmed comment in guillemets, else the trimmed name, else
    /// empty. Trailing spaces and ASCII or full-width colons are trimmed, so an empty fill leaves
    /// no dangling "Label:". Any other kind reads as needs-manual.
    /// </summary>
    public string AiNoteTitle(TaskAiNote.NoteKind kind, PhoneCallback? c) => kind switch
    {
        TaskAiNote.NoteKind.Filled => F("TaskAiFilled", ("text", c?.Comment?.Trim() is { Length: > 0 } orig
            ? "«" + orig + "»"
            : c?.Name?.Trim() is { Length: > 0 } nm ? nm : "")).TrimEnd(' ', ':', '：'),
        TaskAiNote.NoteKind.Empty => S("TaskAiEmpty"),
        TaskAiNote.NoteKind.Failed => S("TaskAiFailed"),
        _ => S("TaskNeedsManual"),
    };

    /// <summary>
    /// NeedsManual is checked before AfterCall, so it wins when both apply.
    /// </summary>
    public string PreparingTitle(PhoneCallback c) => CallbackTaskRules.NeedsManual(c)
        ? S("BadgeNeedsManual")
        : CallbackTaskRules.AfterCall(c) ? S("BadgeAiAfterCall") : S("BadgeAiFilling");

    public string ReleaseLabel(PhoneCallback c) => CallbackTaskRules.NeedsManual(c)
        ? S("TaskSendNoText")
        : S("TaskAiRelease");

    /// <summary>
    /// Unlike Details, the wish is included whether or not the callback is open.
    /// </summary>
    public string? AiNoteText(PhoneCallback? c)
    {
        if (c is null)
            return null;

        var wish = c.Preparation?.CallbackWish;
        var wishPart = wish is null ? null : F("TaskAiWish", ("text", wish));
        var whoPart = Who(c);
        var line = string.Join(" · ", new[] { whoPart.Length > 0 ? whoPart : null, wishPart }.Where(x => x is not null));
        return line.Length > 0 ? line : null;
    }

    /// <summary>
    /// Applies only to "people" or "person" routes. Extensions are trimmed, blanks are dropped and
    /// duplicates are removed by ordinal comparison, keeping first-seen order. Up to ToMax are
    /// shown by name, falling back to the extension when the lookup returns blank. The "more" count
    /// adds the hidden extensions to the non-blank sub-list entries. Example: five extensions and
    /// two sub entries show three names with more = 2 + 2 = 4. Returns null when no extension
    /// remains, even if sub entries exist.
    /// </summary>
    public string? To(PhoneCallback c, Func<string, string> names)
    {
        var r = c.Route;
        if (r is null || r.Mode is not ("people" or "person"))
            return null;

        var all = (r.Mode == "people" ? r.ExtensionList.Cast<string>() : new[] { r.Extension })
            .Where(e => e is not null)
            .Select(e => e.Trim())
            .Where(e => e.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        var team = r.Mode == "people" ? r.SubList.Count(s => !string.IsNullOrWhiteSpace(s)) : 0;
        var shown = all.Take(ToMax).Select(e => names(e) is { } n && !string.IsNullOrWhiteSpace(n) ? n : e).ToList();
        var more = all.Count - shown.Count + team;
        if (shown.Count == 0)
            return null;
        var list = more == 0
            ? string.Join(", ", shown)
            : string.Join(", ", shown) + " " + F("TaskMore", ("n", more));
        return F("FormPeopleTo", ("names", list));
    }

    public string Age(PhoneCallback c, long nowMs)
    {
        // Overdue is checked first and replaces the waiting time.
        if (CallbackTaskRules.Overdue(c, nowMs))
            return S("TaskOverdue");
        var waitMin = CallbackTaskRules.WaitingMin(c, nowMs);
        // Any wait under one minute reads as "just now".
        return waitMin < 1 ? S("TaskJustNow") : F("TaskWaiting", ("n", waitMin));
    }

    /// <summary>
    /// Someone else's name falls back to an em dash when empty. Unrecognised badge types render as
    /// an empty string.
    /// </summary>
    public string Badge(TaskBadge b) => b switch
    {
        TaskBadge.Calling call => call.Me
            ? S("BadgeCallingMe")
            : F("BadgeCallingBy", ("name", call.Name.Length > 0 ? call.Name : "—")),
        TaskBadge.Taken taken => taken.Me
            ? S("BadgeTakenByMe")
            : F("BadgeTakenBy", ("name", taken.Name.Length > 0 ? taken.Name : "—")),
        TaskBadge.Searching => S("BadgeSearching"),
        TaskBadge.WaitsHours => S("BadgeHours"),
        TaskBadge.Preparing => S("BadgeAiFilling"),
        TaskBadge.PreparingAfterCall => S("BadgeAiAfterCall"),
        TaskBadge.NeedsManual => S("BadgeNeedsManual"),
        TaskBadge.NotBefore nb => F("BadgeNotBefore", ("time", _time(nb.AtMs))),
        _ => "",
    };

    /// <summary>
    /// Both instants are converted to the same zone before their calendar dates are compared. The
    /// same day gives the short time pattern ("t"); otherwise the short date and time ("g").
    /// Example: an 23:30 call viewed at 00:10 the next day in that zone has a different date, so it
    /// shows the date as well.
    /// </summary>
    public static string ShortWhen(long ms, long nowMs, TimeZoneInfo? zone = null, System.Globalization.CultureInfo? culture = null)
    {
        var tz = zone ?? TimeZoneInfo.Local;
        var cu = culture ?? System.Globalization.CultureInfo.CurrentCulture;
        DateTimeOffset at = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(ms), tz);
        DateTimeOffset now = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(nowMs), tz);
        return at.Date == now.Date
            ? at.ToString("t", cu)
            : at.ToString("g", cu);
    }
}
