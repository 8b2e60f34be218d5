namespace VelreVan.Contacts;

/// <summary>
/// How a save ended, with the name of the saved contact.
/// </summary>
public abstract record SaveDone(string Name)
{
    /// <summary>Sent to Quick Clients.</summary>
    public sealed record ForBusiness(string Name) : SaveDone(Name);

    /// <summary>Sent to the designer's own contacts.</summary>
    public sealed record ForMe(string Name) : SaveDone(Name);

    /// <summary>A note was added to the client's card on Quick Clients.</summary>
    public sealed record NoteAdded(string Name) : SaveDone(Name);
}

/// <summary>
/// The one step the host is told to take.
/// </summary>
public abstract record SaveStep
{
    /// <summary>
    /// The private constructor means only the records nested here can derive from SaveStep, so Stay
    /// and Done are the whole set of steps. A host that handles those two has handled every step it
    /// can be given.
    /// </summary>
    private SaveStep()
    {
    }

    /// <summary>Stay for the designer's edits — the host renders the state.</summary>
    public sealed record Stay(SaveContactState State) : SaveStep;

    /// <summary>The save finished with this result.</summary>
    public sealed record Done(SaveDone Result) : SaveStep;
}
