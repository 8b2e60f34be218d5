namespace VelreVan.Api;

/// <summary>
/// Problem is null only when State is exactly "ok", for example "degraded (401)".
/// </summary>
public sealed record PhoneTurnHealth(string State, string? Code = null)
{
    /// <summary>Human-readable problem text for an Admin flag, or null when healthy.</summary>
    public string? Problem => State == "ok" ? null : State + (Code is { Length: > 0 } ? " (" + Code + ")" : "");
}
