namespace VelreVan.Manage.Pbx;

/// <summary>
/// Security settings of a PBX: the trusted source addresses and
/// the entries that have been unblocked.
/// </summary>
public sealed record PbxSecurity(
    IReadOnlyList<string> TrustedIps,
    IReadOnlyList<PbxUnblocked> Unblocked);
