namespace VelreVan.Board;

/// <summary>
/// What a wall-history metric measures *over*: the whole tenant, one call-queue
/// group, or one agent. The set is closed: only the nested cases derive from it.
/// </summary>
public abstract record WallHistoryScope
{
    /// <summary>
    /// The private constructor keeps the scope set closed, since only nested records can reach it,
    /// so a switch over Total, Queue and Agent covers every case a caller can build.
    /// </summary>
    private WallHistoryScope()
    {
    }

    /// <summary>The singleton tenant scope.</summary>
    public static readonly WallHistoryScope All = new Total();

    /// <summary>Every call-queue group in the tenant.</summary>
    public sealed record Total : WallHistoryScope;

    /// <summary>One call-queue group, by its group extension.</summary>
    public sealed record Queue(string GroupExtension) : WallHistoryScope;

    /// <summary>One agent, by extension.</summary>
    public sealed record Agent(string Extension) : WallHistoryScope;
}
