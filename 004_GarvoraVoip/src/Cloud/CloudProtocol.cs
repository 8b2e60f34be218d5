using System.Text.RegularExpressions;

namespace Garvora.Voip.Cloud;

/// <summary>Everything the cloud needs to come online for this device. Immutable.</summary>
public sealed record CloudLineConfig(
    string WsUrl, string Brand, string Cloud, string DeviceId,
    IReadOnlyList<string> Locations, IReadOnlyList<string> ProbeStun, IReadOnlyList<string> Ext)
{
    /// Hard cap on advertised locations.
    public const int MaxLocations = 10;

    /// <summary>
    /// Compares everything except Cloud, so two configs differing only in Cloud count as the same
    /// connection.
    /// </summary>
    public bool SameAs(CloudLineConfig? o) =>
        o is not null && o.WsUrl == WsUrl && o.Brand == Brand && o.DeviceId == DeviceId
        && o.Locations.SequenceEqual(Locations) && o.ProbeStun.SequenceEqual(ProbeStun)
        && o.Ext.SequenceEqual(Ext);

    /// Gathers the enabled lines' offers into one connection for this device, or null when
    /// there is nothing to connect: no offer allows the device, or the device id cannot be
    /// clamped to a safe shape.
    public static CloudLineConfig? Of(
        IEnumerable<(string Location, CloudLineOffer Offer)> offers, string? rawDeviceId)
    {
        // Cleaning runs before any offer is read, so a bad device id yields null however many
        // lines are enabled.
        var device = CloudDeviceId.Of(rawDeviceId);
        if (device.Length == 0) return null;
        CloudLineOffer? first = null;
        var locations = new List<string>();
        foreach (var (location, offer) in offers)
        {
            if (offer is null || !offer.DeviceAllowed || location.Length == 0) continue;
            // The first allowed offer fixes the URL, brand, cloud, STUN and extension lists for
            // the whole connection.
            first ??= offer;
            // Offers pointing at a different URL are dropped, never merged: one device keeps one
            // socket.
            if (offer.WsUrl != first.WsUrl) continue;
            // Duplicate locations are skipped and anything past MaxLocations is silently dropped,
            // keeping first-seen order.
            if (!locations.Contains(location) && locations.Count < MaxLocations) locations.Add(location);
        }
        // Null also when offers were allowed but every one had an empty location.
        return first is not null && locations.Count > 0
            ? new CloudLineConfig(first.WsUrl, first.Brand, first.Cloud, device, locations, first.ProbeStun, first.Ext)
            : null;
    }
}

/// <summary>Cleans a raw device id into the 8-64 char <c>[A-Za-z0-9_-]</c> shape the cloud
/// accepts, or "" when nothing survives.</summary>
public static partial class CloudDeviceId
{
    /// <summary>
    /// The final check after cleaning; a 5-char id like "ab-12" is too short and fails here.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_-]{8,64}$")]
    private static partial Regex Valid();

    [GeneratedRegex("[^A-Za-z0-9_-]")]
    private static partial Regex Bad();

    public static string Of(string? raw)
    {
        // Every disallowed char becomes one "_", so length is kept: "dev:1234" becomes "dev_1234",
        // and null becomes "" and fails.
        var s = Bad().Replace(raw ?? "", "_");
        // Longer ids are cut to 64 rather than rejected, so two ids sharing a 64-char prefix clean
        // to the same value.
        if (s.Length > 64) s = s[..64];
        return Valid().IsMatch(s) ? s : "";
    }
}
