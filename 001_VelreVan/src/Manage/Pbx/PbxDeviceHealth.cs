using System.Collections.Generic;

namespace VelreVan.Manage.Pbx;

/// <summary>
/// Health of one operator device (one row of the health report).
/// <paramref name="Problems"/> names what is wrong with the device.
/// </summary>
public sealed record PbxDeviceHealth(
    string ConnectionId,
    string OperatorId,
    string Platform,
    bool Enabled,
    string Health,
    IReadOnlyList<string> Problems,
    string AppVersion);
