namespace VelreVan.Intercom;

using System.Text.Json.Nodes;

/// <summary>
/// A text token identified by a slot key, with at most one named parameter and an optional
/// wrapper slot whose "label" parameter receives the formatted inner text.
/// </summary>
public sealed record IcText(
    string Key,
    string? Param = null,
    object? Value = null,
    string? WrapKey = null)
{
    /// <summary>
    /// Only the first character is uppercased and an empty key is returned unchanged, e.g.
    /// "ctrIcOff" becomes "CtrIcOff".
    /// </summary>
    public static string Pascal(string key)
        => key.Length == 0 ? key : char.ToUpperInvariant(key[0]) + key[1..];

    /// <summary>
    /// Formats this token through a slot-id formatter. WrapKey tokens format the inner text
    /// first and then pass it as the "label" parameter of the wrapper slot.
    /// </summary>
    public string Text(Func<string, string?, object?, string> fmt)
    {
        var inner = fmt(Pascal(Key), Param, Value);
        // The inner text is formatted first and then passed to the wrapper slot as its "label"
        // parameter.
        return WrapKey is null ? inner : fmt(Pascal(WrapKey), "label", inner);
    }

    public JsonObject ToJson()
    {
        var node = new JsonObject { ["key"] = Key };
        if (Param is not null)
        {
            var p = new JsonObject();
            // Int values stay numeric in the JSON. Any other value is sent as its string form, and
            // a null Value gives a JSON null.
            p[Param] = Value is int i ? i : JsonValue.Create(Value?.ToString());
            node["params"] = p;
        }
        if (WrapKey is not null) node["wrapKey"] = WrapKey;
        return node;
    }

    /// <summary>
    /// First non-empty trimmed label of the supplied candidates, or '#' + last four deviceId
    /// chars.
    /// </summary>
    public static string DeviceTitle(string deviceId, params string?[] labels)
    {
        foreach (var label in labels)
        {
            var trimmed = label?.Trim();
            if (!string.IsNullOrEmpty(trimmed)) return trimmed;
        }
        // Ids shorter than four characters are used whole, e.g. "ab" gives "#ab".
        return "#" + deviceId[Math.Max(deviceId.Length - 4, 0)..];
    }
}
