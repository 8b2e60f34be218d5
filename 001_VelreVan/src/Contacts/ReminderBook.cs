/*
 * Keeps colleague call-back reminders as read-only lists, each operation building a new list. Add
 * schedules a reminder and prunes stale ones, Due picks those to announce, MarkNotified flags them
 * so they are not announced twice, and Encode and Decode carry the list through compact JSON.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using VelreVan.Api;

namespace VelreVan.Contacts;

public static class ReminderBook
{
    public const long DelayMs = 600_000;

    public const long KeepAfterDueMs = 3_600_000;

    public sealed record Added(IReadOnlyList<ColleagueReminder> List, ColleagueReminder Reminder, bool Replaced);

    public static Added Add(IReadOnlyList<ColleagueReminder> list, string locationId, string extension,
        string name, long now, ReminderWhy why = ReminderWhy.Busy)
    {
        // Due time is now plus 600,000 ms; with now 1,000,000 it falls due at 1,600,000.
        var r = new ColleagueReminder(locationId, extension, name, now + DelayMs, why);
        var replaced = list.Any(x => x.Id == r.Id);
        // An entry with the same Id is dropped first, and Replaced reports it; pruning runs before
        // the append, so the new entry is never pruned.
        var next = list.Where(x => x.Id != r.Id).ToList();
        return new Added(Prune(next, now).Append(r).ToList(), r, replaced);
    }

    public static IReadOnlyList<ColleagueReminder> Cancel(IReadOnlyList<ColleagueReminder> list, string id)
        => list.Where(x => x.Id != id).ToList();

    public static IReadOnlyList<ColleagueReminder> Prune(IReadOnlyList<ColleagueReminder> list, long now)
        => list.Where(x => now - x.DueAt <= KeepAfterDueMs).ToList();

    public static IReadOnlyList<ColleagueReminder> Due(IReadOnlyList<ColleagueReminder> list, long now)
        => list.Where(x => !x.Notified && x.DueAt <= now && now - x.DueAt <= KeepAfterDueMs).ToList();

    public static IReadOnlyList<ColleagueReminder> MarkNotified(
        IReadOnlyList<ColleagueReminder> list, IEnumerable<string> ids)
    {
        var set = ids.ToHashSet(StringComparer.Ordinal);
        // Ids not in the list are ignored; matching is ordinal.
        return list.Select(x => set.Contains(x.Id) ? x with { Notified = true } : x).ToList();
    }

    public static IReadOnlyList<ColleagueReminder> ForLocation(IReadOnlyList<ColleagueReminder> list, string locationId)
        => list.Where(x => x.LocationId == locationId).OrderBy(x => x.DueAt).ToList();

    public static string Wire(ReminderWhy why) => why switch
    {
        ReminderWhy.Missed => "missed",
        ReminderWhy.Later => "later",
        _ => "busy",
    };

    public static ReminderWhy WhyOf(string? wire) => wire switch
    {
        "missed" => ReminderWhy.Missed,
        "later" => ReminderWhy.Later,
        _ => ReminderWhy.Busy,
    };

    public static string Encode(IEnumerable<ColleagueReminder> list) =>
        new JsonArray(list.Select(r =>
        {
            var o = new JsonObject { ["loc"] = r.LocationId, ["ext"] = r.Extension, ["name"] = r.Name, ["due"] = r.DueAt };
            // Busy and an unset notified flag are omitted; Decode restores exactly these defaults.
            if (r.Why != ReminderWhy.Busy) o["why"] = Wire(r.Why);
            if (r.Notified) o["notified"] = true;
            return (JsonNode)o;
        }).ToArray()).ToJsonString();

    public static IReadOnlyList<ColleagueReminder> Decode(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return [];
        try
        {
            using var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return [];
            var list = new List<ColleagueReminder>();
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                // Non-object elements and entries without loc or ext are skipped rather than
                // failing the whole list.
                if (el.ValueKind != JsonValueKind.Object) continue;
                var loc = PhoneJson.Str(el, "loc");
                if (loc is null) continue;
                var ext = PhoneJson.Str(el, "ext");
                if (ext is null) continue;
                // A missing name falls back to the extension and a missing due to 0, so Prune
                // drops such an entry once now passes 3,600,000.
                list.Add(new ColleagueReminder(
                    loc,
                    ext,
                    PhoneJson.Str(el, "name") ?? ext,
                    PhoneJson.Long(el, "due") ?? 0,
                    WhyOf(PhoneJson.Str(el, "why")),
                    PhoneJson.Bool(el, "notified") ?? false));
            }
            return list;
        }
        catch (JsonException)
        {
            // Malformed JSON, like blank input or a non-array root, yields an empty list.
            return [];
        }
    }

    public static bool Offer(PhoneDirectoryEntry e)
        => !e.Me && e.Kind == "person" && (e.Presence == "talking" || e.InCall == true);
}
