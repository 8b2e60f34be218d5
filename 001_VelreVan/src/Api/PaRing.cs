using System.Globalization;
using System.Text.Json.Nodes;
using VelreVan.Core;
using Garvora.Voip;

namespace VelreVan.Api;

/// <summary>Turns a "pa.ring" event into the phone's PBX ringing push, parsed by the same rules as any other ringing push.</summary>
public static class PaRing {
    public static PhonePbxRinging? ToPush(string locationId, string rev, JsonObject data, bool liveExtras = false, string? epoch = null) {
        if (data["ringing"] is not JsonArray arr) return null;
        // The ringing array is deep-cloned because a JsonNode can have only one parent and it
        // still belongs to the incoming data.
        var d = new JsonObject { ["v"] = 1, ["loc"] = locationId, ["ringing"] = arr.DeepClone() };
        // A rev that is empty or not plain digits is left out rather than sent as text.
        if (!string.IsNullOrEmpty(rev) && long.TryParse(rev, NumberStyles.None, CultureInfo.InvariantCulture, out var n)) d["rev"] = n;
        if (data["at"] is { } at) d["at"] = at.DeepClone();
        if (data["answeredByDisplay"] is { } a) d["answeredByDisplay"] = a.DeepClone();
        // Round-tripping through JSON text lets the standard ringing-push parser apply its usual
        // validation.
        // The PA line's live extras and epoch are not in the push body; they ride on the result.
        return PhoneJson.PbxRinging(d.ToJsonString(PaWire.Json)) is { } push ? push with { LiveExtras = liveExtras, Epoch = epoch } : null;
    }
}
