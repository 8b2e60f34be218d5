/*
 * Keeps the whole token reply as a JsonNode copy and pulls out target language, staff language and
 * epoch; a missing targetLang becomes "".
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelreVan.Intercom;

public sealed record IntercomToken(JsonNode Body, string TargetLang, string StaffLang, int Epoch)
{
    public static IntercomToken Parse(JsonElement e) => new(
        Body: JsonNode.Parse(e.GetRawText())!,
        TargetLang: IntercomDevice.Str(e, "targetLang") ?? "",
        StaffLang: IntercomDevice.Str(e, "staffLang"),
        Epoch: IntercomDevice.Int(e, "epoch"));
}
