namespace VelreVan.Coach;

/// <summary>String keys the coach views start from, before a status is known.</summary>
public static class Wording
{
    /// <summary>The status line while the capture is still being attached.</summary>
    public const string StatusChecking = "LaAttaching";
}
