namespace VelreVan.Calllog;

/// <summary>
/// Where a journal entry's recording can be played from, as decided by
/// PaJournalRoutes.Recording.
/// </summary>
public abstract record RecRoute
{
    /// <summary>
    /// The private constructor lets only the nested records derive, so a switch over RecRoute meets
    /// just these six cases.
    /// </summary>
    private RecRoute() { }

    /// <summary>Nothing to play and nothing to look up.</summary>
    public sealed record None : RecRoute;

    /// <summary>The call is still being recorded.</summary>
    public sealed record Live : RecRoute;

    /// <summary>The recording is a file held by the PBX.</summary>
    public sealed record Pbx(string File) : RecRoute;

    /// <summary>The recording is in the cloud under a known id.</summary>
    public sealed record Cloud(string RecId) : RecRoute;

    /// <summary>The cloud must be asked for the recording's id.</summary>
    public sealed record CloudLookup : RecRoute;

    /// <summary>Only the cloud could answer, and it is offline.</summary>
    public sealed record NeedCloud : RecRoute;
}
