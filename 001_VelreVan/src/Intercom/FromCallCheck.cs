using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelreVan.Intercom;

/// <summary>
/// Decoded shape of the from-call intercom check: availability, reason,
/// ownership, mode and an optional peer.
///
/// Tolerant read: every member is optional, unknown members and missing keys are
/// ignored, empty strings read as null.
/// </summary>
public sealed record FromCallCheck(
    bool Available,                                                             // true only for a JSON true
    string? Reason,
    bool Owner,
    string? Mode,
    string? PeerExt,
    string? PeerLabel)
{
    /// <summary>
    /// A non-object element never throws: every member reads false or null.
    /// </summary>
    public static FromCallCheck Parse(JsonElement e)
    {
        // The peer fields are filled only when "peer" is itself an object, and any other JSON kind
        // leaves both null.
        var peer = e.ValueKind == JsonValueKind.Object && e.TryGetProperty("peer", out var pe) && pe.ValueKind == JsonValueKind.Object ? pe : (JsonElement?)null;
        return new FromCallCheck(
            Available: Bool(e, "available"),
            Reason: Str(e, "reason"),
            Owner: Bool(e, "owner"),
            Mode: Str(e, "mode"),
            PeerExt: peer is { } p ? Str(p, "ext") : null,
            PeerLabel: peer is { } q ? Str(q, "label") : null);
    }

    /// <summary>
    /// Numbers, booleans and empty strings all read as null.
    /// </summary>
    internal static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String && v.GetString() is { Length: > 0 } s ? s : null;

    /// <summary>
    /// The strings "true" and 1 read as false.
    /// </summary>
    internal static bool Bool(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
}

/// <summary>
/// Which intercom endpoint a lamp/call id refers to.
/// </summary>
/// <param name="Kind">"ext": a lamp/number. "cloud": a numeric call id.</param>
public sealed record CallIntercomRef(string Kind, string? Ext = null, string? CloudCallId = null);
