namespace VelreVan.Api;

/// <summary>One read-only snapshot of the data-health facts.</summary>
public sealed record PaDataState(string? Key = null, string Axis = "legacy", string? Watch = null,
    bool RingWatch = false, bool DirectoryLive = false, long? AgeMs = null, bool DataExpired = false)
{
    /// <summary>
    /// Healthy needs both facts at once: a live directory without the ring watch still counts as
    /// unhealthy.
    /// </summary>
    public bool PbxHealthy => DirectoryLive && RingWatch;
}
