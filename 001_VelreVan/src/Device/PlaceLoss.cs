namespace VelreVan.Device;

using System.Text.Json;
using System.Text.Json.Nodes;
using VelreVan.Api;

/// <summary>
/// The server dropping a device from a place it enrolled into: whose
/// place it was, which one, its label, and why.
/// </summary>
public sealed record PlaceLoss(
    string OwnerId, string LocationId, string LocationName,
    PlaceLossReason Reason)
{
    /// <summary>
    /// The loss a <c>403</c> names in its <c>reason</c> field - <c>null</c>
    /// for any other shape, which stays a plain failure the caller prints.
    ///
    /// <c>out_of_scope</c> is read as a staff removal too.
    /// </summary>
    public static PlaceLossReason? ReasonOf(PhoneApiException e)
    {
        // Only a 403 carrying an object body can name a loss, and any other status or body shape
        // stays a plain failure.
        if (e.Status != 403 || e.Body is not { ValueKind: JsonValueKind.Object } body) return null;
        // An absent or unknown reason word maps to null rather than to a default reason.
        return PhoneJson.Str(body, "reason") switch
        {
            "location_deleted" => PlaceLossReason.LocationDeleted,
            "staff_removed" or "out_of_scope" => PlaceLossReason.StaffRemoved,
            _ => null
        };
    }

    /// <summary>
    /// Whether the place itself was withdrawn - <c>true</c> for every
    /// reason except a revocation of this device.
    /// </summary>
    public bool Withdrawn => Reason != PlaceLossReason.DeviceRevoked;

    /// <summary>
    /// The cached form - <see cref="FromJson"/>'s inverse.
    ///
    /// The reason leaves as the enum member's name, not its number.
    /// </summary>
    internal JsonObject ToJson() => new()
    {
        ["ownerId"] = OwnerId,
        ["locationId"] = LocationId,
        ["locationName"] = LocationName,
        ["reason"] = Reason.ToString()
    };

    /// <summary>
    /// What <see cref="ToJson"/> wrote back - <c>null</c> on any gap,
    /// so a half-written or future-shaped file cannot raise where the
    /// cache is loaded.
    ///
    /// The label falls back to the id. An unreadable reason is <c>null</c>
    /// too.
    /// </summary>
    internal static PlaceLoss? FromJson(JsonElement o)
    {
        // Each check returns null rather than throwing, so a partial cache entry is skipped and
        // loading goes on.
        if (o.ValueKind != JsonValueKind.Object) return null;
        if (PhoneJson.Str(o, "ownerId") is not { } owner) return null;
        if (PhoneJson.Str(o, "locationId") is not { } location) return null;
        // ToJson writes the member name, so a member renamed or removed later turns an old entry
        // into null.
        if (!Enum.TryParse(PhoneJson.Str(o, "reason"), out PlaceLossReason reason)) return null;
        // A missing label falls back to the id, so a place stored as "loc1" with no name reads
        // back labelled "loc1".
        return new PlaceLoss(owner, location, PhoneJson.Str(o, "locationName") ?? location, reason);
    }
}
