/*
 * Wraps a token JSON object, keeping a mutable copy of the whole object as Body alongside its
 * language and epoch fields.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
namespace VelreVan.Intercom;

public sealed record IntercomToken(JsonNode Body, string TargetLang, string? StaffLang, int Epoch)
{
    public static IntercomToken Parse(JsonElement e) => new(
        JsonNode.Parse(e.GetRawText())!,
        IntercomDevice.Str(e, "targetLang") ?? "",
        IntercomDevice.Str(e, "staffLang"),
        IntercomDevice.Int(e, "epoch"));
}
