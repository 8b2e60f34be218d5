using System.Text.Json;
using System.Text.Json.Nodes;
using VelreVan.Api;

namespace VelreVan.Transfer;

/// <summary>
/// The wire shape of the favourites body and of the "Call &amp; translate"
/// language setting.
/// </summary>
public static class TransferJson
{
    /// <summary>A row the server did not state a cap for.</summary>
    public const int DefaultMax = 30;

    /// <summary>
    /// The coach's saved "Call &amp; translate" language as one endpoint
    /// answers it. <c>effective</c> is the language the coach ends up with
    /// after the default applies; a client storing its own choice reads it so
    /// the two pickers show the same language.
    /// </summary>
    public static MyTranslateLang TranslateLang(JsonElement o)
    {
        var lang = o.Str("lang");
        // An empty saved language means no own choice, so it becomes null and the effective
        // fallback below skips it.
        if (string.IsNullOrEmpty(lang)) lang = null; // "" saved = follow the default
        var dflt = o.Str("default") ?? "en";
        // Effective falls back to the saved choice, then the default, then "en", so it is never
        // null.
        return new MyTranslateLang(lang, o.Str("by"),
            o.Str("effective") ?? lang ?? dflt, dflt,
            o.Str("defaultSource"), o.Bool("editable") ?? false);
    }

    /// <summary>The whole answer, as the app's model.</summary>
    public static TransferFavoritesList Favorites(JsonElement o) => new(
        o.Objects("items").Select(Item).OfType<TransferFavorite>().ToList(),
        o.Bool("externalAllowed") ?? false,
        o.Int("max") ?? DefaultMax);

    /// <summary>
    /// One row. A favourite without a usable kind or target has nowhere to
    /// dial, so it is skipped rather than shown broken.
    /// </summary>
    private static TransferFavorite? Item(JsonElement x)
    {
        var kind = x.Str("kind");
        var target = x.Str("target");
        // A row with no kind, or a null or empty target, has nothing to dial and is dropped by the
        // OfType filter in Favorites.
        if (kind is null || target is null || target.Length == 0) return null;
        // Unknown kinds are dropped too, so a kind added later on the server never reaches a
        // picker that cannot dial it.
        if (kind is not ("ext" or "group" or "external")) return null;
        return new(kind, target, x.Str("label"), x.Str("name"), x.Bool("disabled") ?? false);
    }

    /// <summary>
    /// The favourites as the server stores them, for a PUT: kind, target and
    /// a label when it is not blank.
    /// </summary>
    public static JsonArray WireItems(IEnumerable<TransferFavorite> items)
    {
        var arr = new JsonArray();
        foreach (var f in items)
        {
            var n = new JsonObject { ["kind"] = f.Kind, ["target"] = f.Target };
            // A blank or whitespace label is left out of the PUT, unlike Encode, which keeps any
            // non-null label.
            if (!string.IsNullOrWhiteSpace(f.Label)) n["label"] = f.Label;
            arr.Add(n);
        }
        return arr;
    }

    /// <summary>
    /// The favourites as the local cache stores them, rows and flags both.
    /// </summary>
    public static string Encode(TransferFavoritesList list)
    {
        var items = new JsonArray();
        foreach (var f in list.Items)
        {
            var n = new JsonObject { ["kind"] = f.Kind, ["target"] = f.Target };
            if (f.Label is not null) n["label"] = f.Label;
            if (f.Name is not null) n["name"] = f.Name;
            // Only a true flag is written; Item reads a missing flag as false, so the round trip
            // holds.
            if (f.Disabled) n["disabled"] = true;
            items.Add(n);
        }
        return new JsonObject
        {
            ["items"]           = items,
            ["externalAllowed"] = list.ExternalAllowed,
            ["max"]             = list.Max,
        }.ToJsonString();
    }

    /// <summary>
    /// What is cached, or null when there is none. A text this build cannot
    /// read is the same as none: the rows are a cache, re-fetched before they
    /// are shown, and keeping a half-read list would be worse than starting.
    /// </summary>
    public static TransferFavoritesList? Decode(string? json)
    {
        if (string.IsNullOrEmpty(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // A top-level array or scalar is treated as no cache, like unparsable text.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                ? Favorites(doc.RootElement) : null;
        }
        catch (JsonException) { return null; }
    }
}
