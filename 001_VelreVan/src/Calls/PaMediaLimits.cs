namespace VelreVan.Calls;

/// <summary>The confinement thresholds; every default can be overridden.</summary>
public sealed record PaMediaLimits
{
    /// <summary>
    /// 1 MiB, i.e. 1,048,576 bytes.
    /// </summary>
    public int MemoryCapBytes { get; init; } = 1_048_576;
    public long StallMs { get; init; } = 10_000;
    /// <summary>
    /// Reopen attempts allowed, spaced by ReopenDelayMs.
    /// </summary>
    public int ReopenMax { get; init; } = 3;
    public long ReopenDelayMs { get; init; } = 1_000;
    public int ReadTimeoutMs { get; init; } = 30_000;
}
