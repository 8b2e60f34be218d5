namespace VelreVan.Home;

/// <summary>
/// Caller-side inputs for a connect-button press, bundled into an explicit context object so the
/// presence pipeline's intent can be described-and-tested in one self-contained shape rather than
/// as several loose positional arguments.
/// </summary>
public sealed record PresenceBeginContext
{
    /// <summary>
    /// Parameter names are PascalCase so they match the properties and the Deconstruct outputs; the
    /// record therefore gets no synthesized positional members, and the assignments below are what
    /// set every property. TimeLabel defaults to null when omitted.
    /// </summary>
    public PresenceBeginContext(string Id, string Scope, PresenceButton? Origin, long NowMs, bool Online, bool AaBefore, long Revision, string? TimeLabel = null)
    {
        this.Id = Id;
        this.Scope = Scope;
        this.Origin = Origin;
        this.NowMs = NowMs;
        this.Online = Online;
        this.AaBefore = AaBefore;
        this.Revision = Revision;
        this.TimeLabel = TimeLabel;
    }

    /// <summary>The acting account's Garvora user id.</summary>
    public string Id { get; init; }

    /// <summary>The team whose presence is being pressed (or the seeding/self scope).</summary>
    public string Scope { get; init; }

    /// <summary>The button the caller pressed; <c>null</c> when no button was pressed.</summary>
    public PresenceButton? Origin { get; init; }

    /// <summary>Wall-clock millis at the moment of the press.</summary>
    public long NowMs { get; init; }

    /// <summary>Whether the caller is currently online.</summary>
    public bool Online { get; init; }

    /// <summary>Whether auto-away was on before the press.</summary>
    public bool AaBefore { get; init; }

    /// <summary>The optimistic-concurrency token this evaluation was armed under.</summary>
    public long Revision { get; init; }

    /// <summary>The clock-widget's label at press time.</summary>
    public string? TimeLabel { get; init; }

    /// <summary>
    /// Hand-written so positional deconstruction works on a record without a primary constructor.
    /// The out order matches the constructor, so a value taken apart and passed back in rebuilds an
    /// equal record.
    /// </summary>
    public void Deconstruct(out string Id, out string Scope, out PresenceButton? Origin, out long NowMs, out bool Online, out bool AaBefore, out long Revision, out string? TimeLabel)
    {
        Id = this.Id;
        Scope = this.Scope;
        Origin = this.Origin;
        NowMs = this.NowMs;
        Online = this.Online;
        AaBefore = this.AaBefore;
        Revision = this.Revision;
        TimeLabel = this.TimeLabel;
    }
}
