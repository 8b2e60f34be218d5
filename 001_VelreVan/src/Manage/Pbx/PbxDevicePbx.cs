namespace VelreVan.Manage.Pbx;

/// <summary>
/// The device's own PBX-side registration fact.
///
/// <paramref name="StatusKnown"/> marks that the PBX has reported at all. <paramref name="LastEventKind"/> stays raw.
/// </summary>
public sealed record PbxDevicePbx(bool StatusKnown, bool Registered, string? LastEventKind, string? LastEventAt);
