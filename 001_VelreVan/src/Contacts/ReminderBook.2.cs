/*
 * Schedules call-back reminders for colleagues. Add creates one due ten minutes later, replacing
 * any reminder with the same Id and pruning stale ones. Due selects un-notified reminders that are
 * at most an hour past due, and MarkNotified flags them. Encode and Decode persist the list as a
 * compact JSON string. ReminderNotice turns a reminder into toast XML whose launch and action open
 * a call URI, plus a notification tag derived from the Id.
 */
namespace VelreVan.Contacts;

using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using VelreVan.Api;

public static class ReminderBook
{
    /// <summary>
    /// 10 minutes in milliseconds, which is 600000.
    /// </summary>
    public const long DelayMs = 10 * 60 * 1000;

    /// <summary>
    /// Reminders more than 3600000 ms past due are dropped by Prune and never returned by Due.
    /// </summary>
    public const long KeepAfterDueMs = 60 * 60 * 1000;

    public sealed record Added(IReadOnlyList<ColleagueReminder> List, ColleagueReminder Reminder, bool Replaced);

    public static Added Add(
        IReadOnlyList<ColleagueReminder> list,
        string locationId,
        string extension,
        string name,
        long now,
        ReminderWhy why = ReminderWhy.Busy
    )
    {
        var reminder = new ColleagueReminder(locationId, extension, name, now + DelayMs, why);
        // Replaced reports whether a reminder with the same Id was already present.
        var replaced = list.Any(x => x.Id == reminder.Id);
        // The old entry is removed before pruning, and the new reminder is appended last. For
        // example, now=0 gives DueAt 600000.
        var next = Prune(list.Where(x => x.Id != reminder.Id).ToList(), now).Append(reminder).ToList();
        return new Added(next, reminder, replaced);
    }

    public static IReadOnlyList<ColleagueReminder> Cancel(IReadOnlyList<ColleagueReminder> list, string id) =>
        list.Where(x => x.Id != id).ToList();

    public static IReadOnlyList<ColleagueReminder> Prune(IReadOnlyList<ColleagueReminder> list, long now) =>
        list.Where(x => now - x.DueAt <= KeepAfterDueMs).ToList();

    public static IReadOnlyList<ColleagueReminder> Due(IReadOnlyList<ColleagueReminder> list, long now) =>
        list.Where(x => !x.Notified && x.DueAt <= now && now - x.DueAt <= KeepAfterDueMs).ToList();

    public static IReadOnlyList<ColleagueReminder> MarkNotified(IReadOnlyList<ColleagueReminder> list, IEnumerable<string> ids)
    {
        // Ids are matched exactly (ordinal). Ids not in the list are ignored.
        var set = ids.ToHashSet(StringComparer.Ordinal);
        return list.Select(x => set.Contains(x.Id) ? x with { Notified = true } : x).ToList();
    }

    public static IReadOnlyList<ColleagueReminder> ForLocation(IReadOnlyList<ColleagueReminder> list, string locationId) =>
        list.Where(x => x.LocationId == locationId).OrderBy(x => x.DueAt).ToList();

    /// <summary>
    /// Unknown values serialize as "busy".
    /// </summary>
    public static string Wire(ReminderWhy why) => why switch
    {
        ReminderWhy.Missed => "missed",
        ReminderWhy.Later => "later",
        _ => "busy",
    };

    /// <summary>
    /// Null or unrecognized text maps to Busy, which is also what Encode omits.
    /// </summary>
    public static ReminderWhy WhyOf(string? wire) => wire switch
    {
        "missed" => ReminderWhy.Missed,
        "later" => ReminderWhy.Later,
        _ => ReminderWhy.Busy,
    };

    public static string Encode(IEnumerable<ColleagueReminder> list) =>
        new JsonArray(list.Select(r =>
        {
            // Busy and an unset Notified flag are omitted, and Decode's defaults restore them.
            var o = new JsonObject { ["loc"] = r.LocationId, ["ext"] = r.Extension, ["name"] = r.Name, ["due"] = r.DueAt };
            if (r.Why != ReminderWhy.Busy)
            {
                o["why"] = Wire(r.Why);
            }

            if (r.Notified)
            {
                o["notified"] = true;
            }

            return (JsonNode)o;
        }).ToArray()).ToJsonString();

    public static IReadOnlyList<ColleagueReminder> Decode(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return Array.Empty<ColleagueReminder>();
        }

        try
        {
            using var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<ColleagueReminder>();
            }

            var rows = new List<ColleagueReminder>();
            foreach (var row in doc.RootElement.EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var loc = PhoneJson.Str(row, "loc");
                var ext = PhoneJson.Str(row, "ext");
                // Rows without loc or ext are skipped, and a missing name falls back to the
                // extension.
                if (loc is null || ext is null)
                {
                    continue;
                }

                rows.Add(new ColleagueReminder(
                    loc,
                    ext,
                    PhoneJson.Str(row, "name") ?? ext,
                    (long)(PhoneJson.Long(row, "due") ?? 0),
                    WhyOf(PhoneJson.Str(row, "why")),
                    PhoneJson.Bool(row, "notified") == true
                ));
            }

            return rows;
        }
        catch (JsonException)
        {
            // Malformed JSON yields an empty list instead of throwing.
            return Array.Empty<ColleagueReminder>();
        }
    }

    /// <summary>
    /// True only for other people, never the current user, who are talking or in a call.
    /// </summary>
    public static bool Offer(VelreVan.Api.PhoneDirectoryEntry e) =>
        !e.Me && e.Kind == "person" && (e.Presence == "talking" || e.InCall == true);
}

public static class ReminderNotice
{
    /// <summary>
    /// Each value is URI-escaped so that characters such as &amp; or spaces in a name cannot break
    /// the query string.
    /// </summary>
    public static string CallUri(ColleagueReminder r) =>
        "garvora-phone:call?number=" + Uri.EscapeDataString(r.Extension)
        + "&displayName=" + Uri.EscapeDataString(r.Name)
        + "&locationId=" + Uri.EscapeDataString(r.LocationId);

    public static string Xml(ColleagueReminder r, string title, string body, string callLabel)
    {
        // The URI is XML-escaped again for the attributes, so each & becomes &amp;.
        var uri = Esc(CallUri(r));
        var text = "<text>" + Esc(title) + "</text>"
            + (string.IsNullOrWhiteSpace(body) ? "" : "<text>" + Esc(body) + "</text>");
        return $"<toast activationType=\"protocol\" launch=\"{uri}\" scenario=\"reminder\">" +
            $"<visual><binding template=\"ToastGeneric\">{text}</binding></visual>" +
            $"<actions><action activationType=\"protocol\" content=\"{Esc(callLabel)}\" arguments=\"{uri}\"/></actions></toast>";
    }

    /// <summary>
    /// The % keeps the value strictly between -1e9 and 1e9, so Math.Abs never receives int.MinValue
    /// (which would throw), and the tag has at most nine digits.
    /// </summary>
    public static string Tag(ColleagueReminder r) => "remind-" + Math.Abs(StableHash(r.Id) % 1000000000);

    /// <summary>
    /// Deterministic across processes, unlike string.GetHashCode, which is randomized per process
    /// in .NET Core. The unchecked block lets the multiply wrap.
    /// </summary>
    private static int StableHash(string s)
    {
        unchecked
        {
            var h = 17;
            foreach (var c in s)
            {
                h = h * 31 + c;
            }

            return h;
        }
    }

    private static string Esc(string s) => System.Security.SecurityElement.Escape(s) ?? "";
}
