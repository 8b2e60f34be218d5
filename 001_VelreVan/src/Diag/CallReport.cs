namespace VelreVan.Diag;

/// <summary>
/// The binding a finished call report is filed under: owner, location, device
/// and connection.
/// </summary>
public sealed record CallReportBinding(
  string OwnerId,
  string LocationId,
  string DeviceId,
  string ConnectionId);

/// <summary>Outcome of filing one call report: whether it was a duplicate, and the warning count.</summary>
public sealed record PhoneCallReportResult(bool Duplicate, int Warnings);
