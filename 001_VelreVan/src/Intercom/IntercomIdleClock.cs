namespace VelreVan.Intercom;

/// <summary>The kiosk's idle-sleep clock: the public stand sleeps after 15 idle minutes, with a 10-second notice
/// before that. Marks are <see cref="DateTimeOffset"/>s taken from the injected <see cref="TimeProvider"/>.</summary>
public sealed class IntercomIdleClock(TimeProvider time)
{
    /// <summary>After this long untouched the stand sleeps.</summary>
    public const int AfterMin = 15;

    public static readonly TimeSpan After = TimeSpan.FromMinutes(AfterMin);

    /// <summary>The countdown before <see cref="After"/> — the "you're about to sleep, tap to cancel" window.</summary>
    public static readonly TimeSpan Notice = TimeSpan.FromSeconds(10);

    /// <summary>
    /// A new clock counts from its construction, so it first becomes due 15 minutes after creation.
    /// </summary>
    private DateTimeOffset _last = time.GetUtcNow();

    /// <summary>The last touch.</summary>
    public DateTimeOffset Last => _last;

    /// <summary>
    /// Every touch restarts the full period. Due turns true at exactly 15 minutes.
    /// </summary>
    public void Touch() => _last = time.GetUtcNow();

    /// <summary>Due, not executing a sleep — the caller owns the transition.</summary>
    public bool Due => time.GetUtcNow() - _last >= After;
}
