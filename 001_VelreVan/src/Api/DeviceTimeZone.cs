namespace VelreVan.Api;

/// <summary>
/// Helpers for the device time zone as an IANA id (e.g. "America/Los_Angeles").
/// Technician On Duty slots ride as wall-clock times the peer can't convert itself,
/// so it sends its time zone and the web converts from that.
/// </summary>
public static class DeviceTimeZone
{
    /// <summary>The peer's time zone as IANA, or null if it can't be determined.</summary>
    public static string? IanaId() => IanaOf(TimeZoneInfo.Local);

    /// <summary>
    /// Maps a <see cref="TimeZoneInfo"/> to IANA, converting Windows ids via the ICU map.
    /// Never throws — falls back to null.
    /// </summary>
    public static string? IanaOf(TimeZoneInfo tz)
    {
        // Id conversion can throw on some platforms. Every exception except OutOfMemoryException
        // becomes null.
        try
        {
            // The id is already IANA, so only the shape check applies.
            if (tz.HasIanaId) return Valid(tz.Id);
            return TimeZoneInfo.TryConvertWindowsIdToIanaId(tz.Id, out var iana) ? Valid(iana) : null;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return null; }
    }

    /// <summary>Resolves an IANA id to a <see cref="TimeZoneInfo"/>, or <see cref="TimeZoneInfo.Utc"/> if unknown.</summary>
    public static TimeZoneInfo Find(string? iana)
    {
        if (string.IsNullOrWhiteSpace(iana)) return TimeZoneInfo.Utc;
        // Any lookup failure yields UTC, so an unrecognized id silently gives UTC offsets.
        try { return TimeZoneInfo.FindSystemTimeZoneById(iana); }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException or ArgumentException)
        { return TimeZoneInfo.Utc; }
    }

    /// <summary>
    /// Accepts only ids containing '/' or exactly "UTC". "Etc/UTC" passes, while a bare "GMT"
    /// returns null.
    /// </summary>
    private static string? Valid(string id) => id.Contains('/') || id == "UTC" ? id : null;
}
