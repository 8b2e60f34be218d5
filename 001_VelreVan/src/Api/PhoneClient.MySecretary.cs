namespace VelreVan.Api;

/// <summary>
/// «My Secretary» state of a call served by the phone app: the current
/// <see cref="Stage"/> and whether the call can be returned to the caller
/// (<see cref="CanReturn"/>).
/// </summary>
public sealed record PhoneMySecretary(string Stage,
    bool CanReturn = false)
{
    /// <summary>Consultation announced.</summary>
    public const string Announce = "announce";

    /// <summary>Transfer offered.</summary>
    public const string Offer = "offer";

    /// <summary>Consultation connected.</summary>
    public const string Connected = "connected";

    /// <summary>The secretary stages the app knows about.</summary>
    public static readonly IReadOnlySet<string> Stages = new HashSet<string>(StringComparer.Ordinal)
    {
        Announce,
        Offer,
        Connected,
    };
}
