namespace VelreVan.Manage.Pbx;

/// <summary>
/// One operator device and whether it is registered — one row of the
/// registration report.
/// </summary>
public sealed record PbxRegDevice(
    string ConnectionId,
    string OperatorId,
    string Extension,
    bool Registered,
    string Since);
