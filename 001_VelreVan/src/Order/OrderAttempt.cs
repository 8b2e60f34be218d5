using VelreVan.Api;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelreVan.Order;

/// <summary>
/// <see cref="OrderAttempt"/> is the one body a caller is asking for, sealed before dispatch.
/// </summary>
public sealed record OrderAttempt(
    string LocationId,
    string PresetId = OrderPresets.Default,
    /// <summary>The backend's integrity binding over the body, echoed back rather than recomputed.</summary>
    string? QuoteKey = null,
    string? OrderId = null,
    /// <summary>One key per intent, so retrying the quote cannot orphan an order under a fresh key.</summary>
    IReadOnlyDictionary<string, string>? Keys = null,
    /// <summary>Set once a checkout has been launched against this attempt's order.</summary>
    CheckoutAttempt? Checkout = null)
{
    /// <summary>
    /// Never null. When no keys were set it returns a fresh empty map each time.
    /// </summary>
    public IReadOnlyDictionary<string, string> KeyMap => Keys ?? new Dictionary<string, string>();

    /// <summary>A copy of this attempt carrying <paramref name="key"/> for <paramref name="intent"/>.</summary>
    public OrderAttempt WithKey(string intent, string key) =>
        this with { Keys = new Dictionary<string, string>(KeyMap) { [intent] = key } };

    /// <summary>A copy with <paramref name="intent"/>'s key dropped, forcing a fresh one.</summary>
    public OrderAttempt WithoutKey(string intent)
    {
        // Copies first, so the attempt this came from keeps its own map.
        var keys = new Dictionary<string, string>(KeyMap);
        keys.Remove(intent);
        return this with { Keys = keys };
    }

    /// <summary>Wire shape, version-stamped so a future layout can be told apart rather than misread.</summary>
    public string ToJson()
    {
        var keys = new JsonObject();
        foreach (var (intent, key) in KeyMap)
        {
            keys[intent] = key;
        }
        // FromJson accepts only v == 1, so a layout change has to bump this stamp.
        var o = new JsonObject
        {
            ["v"] = 1,
            ["locationId"] = LocationId,
            ["presetId"] = PresetId,
        };
        // Omitted while absent, like the other resume fields, so an attempt that never got as
        // far as an order stays reported as not-started rather than a recovery pointing at nothing.
        if (QuoteKey is not null)
        {
            o["quoteKey"] = QuoteKey;
        }
        if (OrderId is not null)
        {
            o["orderId"] = OrderId;
        }
        // Always written, even when empty.
        o["keys"] = keys;
        if (Checkout is not null)
        {
            o["checkout"] = Checkout.ToJson();
        }
        return o.ToJsonString();
    }

    /// <summary>Null for anything that is not a recognisable attempt of the current shape.</summary>
    public static OrderAttempt? FromJson(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }
        JsonElement o;
        try
        {
            using var doc = JsonDocument.Parse(raw);
            // Cloned because the document, and any element borrowed from it, is disposed at the
            // end of the using.
            o = doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            return null;
        }
        // A non-object root or any version other than 1 reads as no attempt.
        if (o.ValueKind != JsonValueKind.Object || PhoneJson.Int(o, "v") != 1)
        {
            return null;
        }
        var location = PhoneJson.Str(o, "locationId");
        // The location is the one field whose absence or emptiness rejects the whole attempt.
        if (location is null or { Length: 0 })
        {
            return null;
        }
        // Keys are never null after a read. Entries whose value is empty or not a string are
        // dropped.
        var keys = new Dictionary<string, string>(StringComparer.Ordinal);
        if (PhoneJson.Obj(o, "keys") is { } keyObj)
        {
            foreach (var p in keyObj.EnumerateObject())
            {
                if (p.Value.ValueKind == JsonValueKind.String && p.Value.GetString() is { Length: > 0 } k)
                {
                    keys[p.Name] = k;
                }
            }
        }
        // Only a preset the caller can still be offered survives the read. A stored id
        // outside that list is a previous build's choice, and blindly trusting it would
        // let a stale attempt order a rung the screen no longer shows as selectable.
        var preset = PhoneJson.Str(o, "presetId");
        var quoteKey = PhoneJson.Str(o, "quoteKey");
        var orderId = PhoneJson.Str(o, "orderId");
        // An empty quote key reads as absent. An invalid order id or an unreadable checkout is
        // dropped without rejecting the attempt.
        return new OrderAttempt(
            PresetId: preset is not null && OrderPresets.SelfServe.Contains(preset) ? preset : OrderPresets.Default,
            LocationId: location,
            QuoteKey: quoteKey is { Length: > 0 } ? quoteKey : null,
            OrderId: PhonePbxOrder.ValidId(orderId) ? orderId : null,
            Keys: keys,
            Checkout: PhoneJson.Obj(o, "checkout") is { } co ? CheckoutAttempt.FromJson(co) : null);
    }
}
