/*
 * Turns a JSON object into a TalkRoster of colleagues and group rooms, dropping entries that lack
 * their key string and filling gaps with defaults. Parse reads fields through IntercomDevice.Str
 * and Int and flags through its own Bool, which TalkStands also uses.
 */
using System.Text.Json;

namespace VelreVan.Intercom;

// The same-group colleagues, and the "group" rooms this line may talk in.
public sealed record TalkRoster(bool Available, string? Reason, string? MyLang,
    string? MyExt, IReadOnlyList<TalkColleague> Colleagues, IReadOnlyList<TalkGroup> Groups,
    int MaxMembers)
{
    /// <summary>
    /// e must be a JSON object, since JsonElement.TryGetProperty throws on other kinds; a missing
    /// or non-array list just gives an empty list.
    /// </summary>
    public static TalkRoster Parse(JsonElement e)
    {
        var colleagues = new List<TalkColleague>();
        if (e.TryGetProperty("colleagues", out var cs) && cs.ValueKind == JsonValueKind.Array)
            foreach (var c in cs.EnumerateArray())
            {
                var ext = IntercomDevice.Str(c, "ext");
                // Colleagues with a missing or empty ext are skipped.
                if (ext is { Length: > 0 })
                    colleagues.Add(new TalkColleague(ext,
                        IntercomDevice.Str(c, "label")));
            }

        var groups = new List<TalkGroup>();
        if (e.TryGetProperty("groups", out var gs) && gs.ValueKind == JsonValueKind.Array)
            foreach (var g in gs.EnumerateArray())
            {
                var code = IntercomDevice.Str(g, "code");
                // A group needs a non-empty code; when the name is missing, the code is used as
                // the name.
                if (code is not { Length: > 0 }) continue;
                groups.Add(new TalkGroup(code, IntercomDevice.Str(g, "name") ?? code,
                    IntercomDevice.Int(g, "members"),
                    g.TryGetProperty("mine", out var m) && m.ValueKind == JsonValueKind.True));
            }
        // OrderBy is stable, so your own groups come first and each part keeps the order of the
        // reply.
        groups = groups.OrderBy(x => x.Mine ? 0 : 1).ToList();

        // A cap of 0 or below falls back to 10, the same cap None uses.
        var cap = IntercomDevice.Int(e, "maxMembers");
        return new TalkRoster(Bool(e, "available"),
            IntercomDevice.Str(e, "reason"), IntercomDevice.Str(e, "myLang"),
            IntercomDevice.Str(e, "myExt"), colleagues, groups,
            cap > 0 ? cap : 10);
    }

    /// <summary>
    /// Only a literal JSON true counts; a string "true", a number or a non-object o gives false.
    /// </summary>
    internal static bool Bool(JsonElement o, string k) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out var v)
        && v.ValueKind == JsonValueKind.True;

    public static readonly TalkRoster None = new(false, null, null, null, [], [], 10);
}
