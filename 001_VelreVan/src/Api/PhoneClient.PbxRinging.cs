namespace VelreVan.Api;

/// <summary>
/// Snapshot of the ringing calls as served by the phone app: the blocks
/// plus the PBX revision and timestamp.
/// </summary>
public sealed record PhonePbxRinging(string LocationId,
    long? Rev,
    long? At,
    IReadOnlyList<PhoneRingingBlock>? Ringing,
    string? AnsweredByDisplay = null);
