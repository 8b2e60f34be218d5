/*
 * Builds and reads the relay's control-plane JSON frames. `Out` fills an outbound frame with the
 * fixed `action` tag plus the caller's fields. `Json` writes only the set fields, keyed in ordinal
 * order. `Parse` maps received text back onto the same twelve fields, leaving any missing or
 * wrongly typed field null.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Voip;

/// <summary>
/// sip-guest relay WIRE FRAME — the control-plane JSON envelope.
///
/// Ordinal-sorted keys via a `SortedDictionary<string, JsonNode?>` and an
/// `UnsafeRelaxedJsonEscaping` `ToJsonString`, non-indented; members that are
/// null are left off the wire. `Parse` reads the same field set back and
/// yields null for anything that is not a JSON object.
/// </summary>
internal sealed record RelayWireFrame
{
    /// <summary>
    /// The constant routing tag carried in `action` on every outbound frame.
    /// </summary>
    public const string Envelope = "sip.guest";

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public string? Action { get; init; }
    public string? Type { get; init; }
    public string? SessionId { get; init; }
    public string? Op { get; init; }
    public string? Payload { get; init; }
    public string? Error { get; init; }
    public bool? Resumable { get; init; }
    public string? ResumeToken { get; init; }
    public int? Gen { get; init; }
    public ulong? Seq { get; init; }
    public ulong? Ack { get; init; }
    public int? HoldSec { get; init; }

    public static RelayWireFrame Out(
        string op,
        string? sessionId,
        string? payload = null,
        bool? resumable = null,
        string? resumeToken = null,
        int? gen = null,
        ulong? seq = null,
        ulong? ack = null)
        => new()
        {
            Action = Envelope,
            Op = op,
            SessionId = sessionId,
            Payload = payload,
            Resumable = resumable,
            ResumeToken = resumeToken,
            Gen = gen,
            Seq = seq,
            Ack = ack,
        };

    public string Json()
    {
        // Staging entries in an ordinal-sorted dictionary fixes key order regardless of the Put
        // call order. For example, "ack" sorts before "action", and "seq" sorts before
        // "sessionId".
        var o = new SortedDictionary<string, JsonNode?>(StringComparer.Ordinal);

        void Put(string k, JsonNode? v)
        {
            // A null value leaves the key off entirely rather than writing JSON null. An unset
            // int?, bool? or ulong? converts to a null node here.
            if (v is not null) o[k] = v;
        }

        Put("action", Action);
        Put("type", Type);
        Put("sessionId", SessionId);
        Put("op", Op);
        Put("payload", Payload);
        Put("error", Error);
        Put("resumable", Resumable);
        Put("resumeToken", ResumeToken);
        Put("gen", Gen);
        Put("seq", Seq);
        Put("ack", Ack);
        Put("holdSec", HoldSec);

        var obj = new JsonObject();
        foreach (var entry in o)
        {
            // Entries are added in the dictionary's sorted order, and JsonObject keeps insertion
            // order when serializing.
            obj[entry.Key] = entry.Value;
        }
        return obj.ToJsonString(JsonOpts);
    }

    public static RelayWireFrame? Parse(string text)
    {
        try
        {
            // Malformed text makes JsonDocument.Parse throw JsonException, which the catch below
            // turns into null.
            using var doc = JsonDocument.Parse(text);
            var r = doc.RootElement;
            if (r.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            string? Str(string k)
                => r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
                    ? v.GetString()
                    : null;

            // A fractional or out-of-range number, such as 3.5 or 3000000000, gives null rather
            // than throwing.
            int? Int(string k)
                => r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)
                    ? n
                    : null;

            // A negative number such as -1 fails TryGetUInt64 and gives null.
            ulong? ULong(string k)
                => r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetUInt64(out var n)
                    ? n
                    : null;

            // Only JSON literals true and false count, so the string "true" gives null.
            bool? Bool(string k)
                => r.TryGetProperty(k, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False
                    ? v.GetBoolean()
                    : null;

            return new RelayWireFrame
            {
                Action = Str("action"),
                Type = Str("type"),
                SessionId = Str("sessionId"),
                Op = Str("op"),
                Payload = Str("payload"),
                Error = Str("error"),
                Resumable = Bool("resumable"),
                ResumeToken = Str("resumeToken"),
                Gen = Int("gen"),
                Seq = ULong("seq"),
                Ack = ULong("ack"),
                HoldSec = Int("holdSec"),
            };
        }
        catch (JsonException)
        {
            // Malformed input returns null just like a non-object root, so callers need only one
            // null check.
            return null;
        }
    }
}
