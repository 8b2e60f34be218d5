/*
 * Holds the user's own contacts as immutable records. List operations return new lists, numbers
 * are looked up by their digits only, contacts become search items, and an encode/decode pair
 * stores them as JSON with optional keys that mirror each other.
 */
using System.Text.Json.Nodes;
using VelreVan.Api;

namespace VelreVan.Contacts;

public sealed record MyContact(string Id, string Name, string Number,
    string SecondaryNumber = "", string Description = "")
{
    /// <summary>
    /// The secondary number is listed only when it is not blank after trimming.
    /// </summary>
    public IReadOnlyList<string> Numbers => SecondaryNumber.Trim().Length > 0
        ? [Number, SecondaryNumber]
        : [Number];
}

public static class MyContacts
{
    public static MyContact? FindByNumber(IEnumerable<MyContact> list, string number)
    {
        var d = Digits(number);
        // Compares digit-only forms, so "+7 (912)" and "7912" match. A number with no digits finds
        // nothing, and the first match in list order wins.
        return d.Length == 0 ? null
            : list.FirstOrDefault(c => Digits(c.Number) == d
                || (c.SecondaryNumber.Length > 0 && Digits(c.SecondaryNumber) == d));
    }

    public static (IReadOnlyList<MyContact> list, MyContact saved)
        Upsert(IEnumerable<MyContact> list, MyContact c, Func<string> newId)
    {
        var saved = c.Id.Length > 0 ? c : c with { Id = newId() };
        // Any entry with the saved id is dropped before appending, so an edit replaces the old
        // record; the result is ordered by name, ignoring case.
        var result = list.Where(x => x.Id != saved.Id).Append(saved)
            .OrderBy(x => x.Name, StringComparer.Create(
                System.Globalization.CultureInfo.CurrentCulture, true))
            .ToList();
        return (result, saved);
    }

    public static IReadOnlyList<MyContact> Remove(IEnumerable<MyContact> list, string id) =>
        list.Where(x => x.Id != id).ToList();

    public static SearchItem SearchItem(this MyContact c) =>
        new("mine:" + c.Id, c.Name, c.Numbers);

    public static string Digits(string? s) => new(
        (s ?? "").Where(char.IsAsciiDigit).ToArray());

    public static JsonArray Encode(IEnumerable<MyContact> list) => new(list.Select(c =>
    {
        var o = new JsonObject
        {
            ["id"] = c.Id,
            ["name"] = c.Name,
            ["number"] = c.Number
        };
        // Empty optional fields are left out, and Decode restores them as empty strings.
        if (c.SecondaryNumber.Length > 0)
        {
            o["number2"] = c.SecondaryNumber;
        }
        if (c.Description.Length > 0)
        {
            o["description"] = c.Description;
        }
        return (JsonNode?)o;
    }).ToArray());

    public static IReadOnlyList<MyContact> Decode(JsonNode? node)
    {
        if (node is not JsonArray arr)
        {
            return [];
        }

        var result = new List<MyContact>();
        foreach (var o in arr)
        {
            if (o is not JsonObject)
            {
                continue;
            }

            // Each object is reserialised into a JsonElement for PhoneJson.Str. Entries where that
            // yields null for id or number are skipped, and a missing name falls back to the
            // number.
            var el = System.Text.Json.JsonDocument.Parse(o.ToJsonString()).RootElement;
            var id = PhoneJson.Str(el, "id");
            var number = PhoneJson.Str(el, "number");
            if (id is null || number is null)
            {
                continue;
            }

            result.Add(new MyContact(id, PhoneJson.Str(el, "name") ?? number,
                number, PhoneJson.Str(el, "number2") ?? "",
                PhoneJson.Str(el, "description") ?? ""));
        }
        return result;
    }
}
