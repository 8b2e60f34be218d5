using System;
using System.Globalization;
namespace VelreVan.Api;

/// <summary>
/// Wire timestamp conversion for order and payment data.
/// </summary>
public static class PhoneOrderJson
{
    /// <summary>
    /// An ISO-8601 instant → epoch millis, null unless it parses.
    /// </summary>
    public static long? InstantMs(string? iso) =>
        iso != null && DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d)
            ? d.ToUnixTimeMilliseconds()
            : null;
}
