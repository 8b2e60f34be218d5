namespace VelreVan.Calllog;

using VelreVan.Api;
using Garvora.Voip;
using System.Text.Json.Nodes;

/// <summary>
/// The features a PBX advertises for its call journal, and the routing
/// decisions taken from them. Each act has its own feature word, so a
/// PBX that only searches never claims a payload route it cannot serve.
/// </summary>
public static class PaJournalRoutes
{
    /// <summary>
    /// Names payload fetching on its own, so advertising search or local recordings never implies
    /// that payloads can be fetched from the PBX.
    /// </summary>
    public const string DataFeature = "pa-data-v1";
    /// <summary>
    /// SearchOnPbx and LocationOnPbx both test this word alone, so advertising it moves both
    /// searches and call locations onto the live PBX, while payloads and recordings stay
    /// unaffected.
    /// </summary>
    public const string SearchFeature = "pa-calls-search-v1";
    /// <summary>
    /// Names PBX-held recordings on their own, so a PBX that serves payloads or search does not
    /// imply it can play recordings.
    /// </summary>
    public const string RecFeature = "pa-rec-local-v1";

    /// <summary>
    /// Whether an entry's payload is fetched from the PBX: only while the
    /// PBX is live, the entry carries a non-empty PBX reference, and its
    /// trace was omitted.
    /// </summary>
    public static bool WantsCallsGet(PhonePbxLogEntry e, string? paRef, bool paLive) =>
        paLive && paRef is not null && paRef.Length > 0 && e.TraceOmitted;
    
    /// <summary>
    /// Where an entry's recording can be played from. Without a local
    /// report the stored cloud id decides. A recording in progress is
    /// live. A spooled or uploaded recording plays from the PBX when it
    /// names a file and files are available; otherwise the stored cloud id
    /// is used, an uploaded one is looked up in the cloud while it is
    /// online, and anything else is None. For any other state the cloud
    /// is needed: while it is offline that is NeedCloud, otherwise the
    /// stored id or a lookup.
    /// </summary>
    public static RecRoute Recording(PhonePbxLogEntry e, bool filesEquipped,
                                     bool cloudOnline) =>
        e.RecLocal switch
        {
            null => e.RecId is { } id ? new RecRoute.Cloud(id) : new RecRoute.None(),
            { State: "recording" } => new RecRoute.Live(),
            { State: "spooled" or "uploaded", File: { } f } when filesEquipped =>
                new RecRoute.Pbx(f),
            { State: "spooled" or "uploaded" } when e.RecId is { } id => new RecRoute.Cloud(id),
            { State: "uploaded" } => cloudOnline
                ? new RecRoute.CloudLookup()
                : new RecRoute.None(),
            { State: "spooled" } => new RecRoute.None(),        // lost, and said so
            _ when !cloudOnline => new RecRoute.NeedCloud(),     // silence is not evidence
            _ when e.RecId is { } id => new RecRoute.Cloud(id),  // removed; a cloud may hold it
            _ => new RecRoute.CloudLookup(),
        };
    
    /// <summary>
    /// Where a recording is filed, from the local report alone: a spooled
    /// one is on the PBX; an uploaded one is in the cloud unless the PBX
    /// keeps a copy until UntilMs; an evicted one is for the cloud to
    /// answer while it is online. Any other state, or no report, is None.
    /// </summary>
    public static RecWhere Where(PaRecLocal? rec, bool cloudOnline) =>
        rec?.State switch
        {
            "spooled" => RecWhere.OnPbx,
            "uploaded" when rec.UntilMs is null => RecWhere.InArchive,
            "uploaded" => RecWhere.OnPbxUntil,                       // copy still kept on the PBX
            "evicted" when cloudOnline => RecWhere.InArchive,
            "evicted" => RecWhere.ArchiveOffline,
            _ => RecWhere.None,
        };
    
    /// <summary>
    /// Search runs on the PBX only while it is live and advertises
    /// SearchFeature.
    /// </summary>
    public static bool SearchOnPbx(PaCapabilities? caps, bool paLive) =>
        paLive && caps is not null && caps.Has(SearchFeature);

    /// <summary>
    /// A call's location is asked of the PBX under the same condition as
    /// search. Kept distinct from SearchOnPbx so the two acts can part
    /// ways later without touching their callers.
    /// </summary>
    public static bool LocationOnPbx(PaCapabilities? caps, bool paLive) =>
        SearchOnPbx(caps, paLive);

    /// <summary>
    /// Any PBX outcome that is not an Ok hands the lookup to the cloud.
    /// </summary>
    public static bool FallsBackToCloud(PaOutcome o) => o is not PaOutcome.Ok;
}
