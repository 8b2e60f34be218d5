namespace VelreVan.Device;

/// Why this device lost its place.
public enum PlaceLossReason { LocationDeleted, StaffRemoved, DeviceRevoked }
