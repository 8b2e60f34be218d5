namespace VelreVan.Api {

    /// <summary>An edit to a persisted connection's label and schedule.</summary>
    public sealed record PhoneConnectionChange(
        string ConnectionId,
        string? Label = null,
        PhoneSchedule? Schedule = null);
}
