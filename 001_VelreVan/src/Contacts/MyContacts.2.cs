/*
 * Keeps the user's own contacts as immutable records and provides pure functions over them:
 * digit-based lookup, insert-or-replace, removal, conversion to a search entry, and a round trip
 * through a JSON array. Each edit returns a new list and leaves the input as it was.
 */
namespace VelreVan.Contacts;

using System.Linq;
using System.Text.Json.Nodes;

public sealed record MyContact(string Id, string Name, string Number, string SecondaryNumber = "", string Description = "")
{
    /// <summary>
    /// The secondary number is included only when it has non-whitespace text, so SecondaryNumber "
    /// " yields just [Number].
    /// </summary>
    public IReadOnlyList<string> Numbers =>
        SecondaryNumber.Trim().Length > 0 ? [Number, SecondaryNumber] : [Number];
}

public static class MyContacts
{
    public static MyContact? FindByNumber(IEnumerable<MyContact> list, string number)
    {
        // Only digits are compared, so "+1 (555) 010" matches "1555010". Input with no digits
        // returns null instead of matching contacts whose numbers have no digits.
        var d = Digits(number);
        return d.Length == 0
            ? null
            : list.FirstOrDefault(c =>
                Digits(c.Number) == d || (c.SecondaryNumber.Length > 0 && Digits(c.SecondaryNumber) == d));
    }

    public static (IReadOnlyList<MyContact> List, MyContact Saved) Upsert(
        IEnumerable<MyContact> list,
        MyContact c,
        Func<string> newId)
    {
        // An empty Id marks a new contact, which gets a fresh id from newId. Otherwise any entry
        // with the same Id is dropped and replaced.
        var saved = c.Id.Length > 0 ? c : c with { Id = newId() };
        // The result is sorted by name, ignoring case, under the current culture.
        return (list.Where(x => x.Id != saved.Id).Append(saved)
            .OrderBy(x => x.Name, StringComparer.Create(System.Globalization.CultureInfo.CurrentCulture, true))
            .ToList(), saved);
    }

    public static IReadOnlyList<MyContact> Remove(IEnumerable<MyContact> list, string id) =>
        list.Where(x => x.Id != id).ToList();

    public static SearchItem SearchItem(this MyContact c) => new("mine:" + c.Id, c.Name, c.Numbers);

    /// <summary>
    /// Keeps only ASCII 0-9. Null becomes an empty string.
    /// </summary>
    public static string Digits(string? s) => new((s ?? "").Where(char.IsAsciiDigit).ToArray());

    public static JsonArray Encode(IEnumerable<MyContact> list) =>
        new(list.Select(c =>
        {
            // Optional fields are written only when non-empty, and Decode's "" defaults restore
            // them.
            var n = new JsonObject { ["id"] = c.Id, ["name"] = c.Name, ["number"] = c.Number };
            if (c.SecondaryNumber.Length > 0)
            {
                n["number2"] = c.SecondaryNumber;
            }

            if (c.Description.Length > 0)
            {
                n["description"] = c.Description;
            }

            return (JsonNode)n;
        }).ToArray());

    public static IReadOnlyList<MyContact> Decode(JsonNode? node)
    {
        if (node is not JsonArray arr)
        {
            return Array.Empty<MyContact>();
        }

        var rows = new List<MyContact>();
        foreach (var item in arr)
        {
            if (item is not JsonObject)
            {
                continue;
            }

            // Each object is re-parsed into a JsonDocument so the element-based PhoneJson helpers
            // can read it.
            using var doc = System.Text.Json.JsonDocument.Parse(item.ToJsonString());
            var e = doc.RootElement;
            var id = VelreVan.Api.PhoneJson.Str(e, "id");
            var number = VelreVan.Api.PhoneJson.Str(e, "number");
            // Rows without an id or number are skipped. A missing name falls back to the number.
            if (id is null || number is null)
            {
                continue;
            }

            rows.Add(new MyContact(
                id,
                VelreVan.Api.PhoneJson.Str(e, "name") ?? number,
                number,
                VelreVan.Api.PhoneJson.Str(e, "number2") ?? "",
                VelreVan.Api.PhoneJson.Str(e, "description") ?? ""));
        }

        return rows;
    }
}
