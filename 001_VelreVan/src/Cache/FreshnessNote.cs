using System.Globalization;
using VelreVan.Api;

namespace VelreVan.Cache;

/// <summary>The single read describing what the visitor is seeing right now.</summary>
public enum FreshnessKind { Updated, CachedCopy, Failed }

/// <summary>
/// What the visitor sees about freshness: an updated read, a cached copy with its
/// last-updated time, or a failed read with its reason.
/// </summary>
public sealed record FreshnessNote(
    FreshnessKind Kind,
    long? AtMs = null,
    PhoneApiException? Error = null) {

    /// <summary>Whether the note is a failure or a degraded cached copy — the surfaces style these as problems.</summary>
    public bool Warning => Kind != FreshnessKind.Updated;

    /// <summary>
    /// Builds the note for a result from its fetch time, cache flag and error. A read with
    /// neither a fetch time nor an error has no note; a fresh hit with a background-refresh
    /// failure is still the up-to-date copy, so it reads "updated".
    /// </summary>
    public static FreshnessNote? Of(long? fetchedAtMs, bool fromCache, PhoneApiException? error) => (fetchedAtMs, fromCache, error) switch {
        ({ } at, true, { } err) => new FreshnessNote(FreshnessKind.CachedCopy, at, err),
        (null, _, { } err) => new FreshnessNote(FreshnessKind.Failed, Error: err),
        ({ } at, _, _) => new FreshnessNote(FreshnessKind.Updated, at),
        _ => null,
    };

    /// <summary>The note for a single-source cached read; null when there is no source.</summary>
    public static FreshnessNote? Of<T>(Cached<T>? c) => c is null ? null : Of(c.FetchedAtMs, c.FromCache, c.Error);

    /// <summary>
    /// The local-clock time of a millisecond timestamp; the culture's short date and time
    /// once it is not today. The date is the visitor's local date.
    /// </summary>
    public static string ShortTime(long ms, DateTimeOffset now, CultureInfo culture) {
        // The timestamp is read as Unix epoch milliseconds and moved to the device's zone before
        // the date comparison.
        var at = DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime();
        // Both sides are compared as local dates, so a read from late yesterday shows the date and
        // time; "t" is the culture's short time and "g" its short date plus short time. For
        // example, a read at 09:00 on the same local day shows only the time.
        return at.Date == now.ToLocalTime().Date ? at.ToString("t", culture) : at.ToString("g", culture);
    }
}
