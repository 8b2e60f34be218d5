namespace VelreVan.Calllog;

using VelreVan.Api;
using System.Text.Json.Nodes;

/// <summary>
/// The top-level coverage of a calls search: from when the PBX's
/// journal reaches back, and whether it is complete or truncated.
/// </summary>
public sealed record PaJournalCoverage(
    long? FromAtMs,
    bool Complete,
    bool Truncated)
{
    /// <summary>
    /// Reads coverage from the wire. fromAt must be text that PaTime.Ms
    /// accepts, otherwise FromAtMs stays empty; the flags are set only
    /// when they are literally true.
    /// </summary>
    public static PaJournalCoverage? Parse(JsonObject? o)
    {
        // A missing object gives no coverage at all rather than empty coverage, so Tail returns
        // HistoryTail.None for it.
        if (o is null)
            return null;

        // A missing, non-text or unparsable fromAt does not reject the object; the flags are still
        // read.
        if (o["fromAt"] is not JsonValue from
            || !from.TryGetValue(out string? s)
            || PaTime.Ms(s) is not long b)
        {
            return new PaJournalCoverage(
                FromAtMs: null,
                Complete: Flag(o, "complete"),
                Truncated: Flag(o, "truncated"));
        }

        return new PaJournalCoverage(
            FromAtMs: b,
            Complete: Flag(o, "complete"),
            Truncated: Flag(o, "truncated"));
    }

    /// <summary>
    /// The tail decision for one PBX: when the PBX has nothing more to
    /// show and its coverage is incomplete or truncated, the cloud offers
    /// more history, or is named offline. Otherwise there is no tail.
    /// </summary>
    public static HistoryTail Tail(
        PaJournalCoverage? cov,
        bool pbxMore,
        bool cloudOnline) =>
        !pbxMore
        && cov is not null
        && (!cov.Complete || cov.Truncated)
            ? cloudOnline ? HistoryTail.CloudMore : HistoryTail.Offline
            : HistoryTail.None;
    
    /// <summary>
    /// Only a JSON true counts. A "true" string, 1, null or an absent key all read false, so an
    /// unclear complete flag is taken as incomplete.
    /// </summary>
    static bool Flag(JsonObject o, string k) =>
        o[k] is JsonNode n && n.GetValueKind() is System.Text.Json.JsonValueKind.True;
}
