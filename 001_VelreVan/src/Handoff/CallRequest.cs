namespace VelreVan.Handoff;

/// <summary>
/// A number to call, where the request came from, and the optional context
/// a dial link carried with it.
/// </summary>
public sealed record CallRequest(
    string Number,
    CallOrigin Origin,
    string? DisplayName = null,
    string? Source = null,
    string? SourceRef = null,
    string? OwnerId = null,
    string? LocationId = null)
{
    /// <summary>
    /// Only tel:, callto: and sip: origins count as links; the app's own call URL does not.
    /// </summary>
    public bool IsLink => Origin is CallOrigin.Tel or CallOrigin.Sip;
}
