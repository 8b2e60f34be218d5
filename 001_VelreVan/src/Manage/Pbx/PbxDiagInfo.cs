namespace VelreVan.Manage.Pbx;

/// <summary>
/// Outbound-call diagnostic status — safe counters plus an opaque pending id. No
/// destination, no caller name.
/// </summary>
public sealed record PbxDiagInfo(
    string PendingId, string PendingAt, string LastAt,
    int UsedToday, int PerDay, int MinIntervalSec);
