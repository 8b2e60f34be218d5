namespace VelreVan.Manage.Pbx;

/// <summary>One availability button (weblink <c>availability.presence.*</c>): the button's current
/// <see cref="Access"/> and the operators it is scoped to, as the PBX reports them.</summary>
public sealed record PbxPresenceButton(string Access, IReadOnlyList<string> OperatorIds)
{
    /// <summary>weblink <c>"all"</c>.</summary>
    public static readonly PbxPresenceButton All = new("all", []);

    /// <summary>
    /// Ids are compared in order rather than by list reference, so the same ids in another order
    /// count as different.
    /// </summary>
    public bool Same(PbxPresenceButton o)
        => Access == o.Access && OperatorIds.SequenceEqual(o.OperatorIds);
}
