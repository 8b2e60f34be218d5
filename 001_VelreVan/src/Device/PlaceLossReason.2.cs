
/*
 * Three reasons a device can lose its place.
 */
namespace VelreVan.Device;

public enum PlaceLossReason
{
    LocationDeleted,

    StaffRemoved,

    DeviceRevoked,
}
