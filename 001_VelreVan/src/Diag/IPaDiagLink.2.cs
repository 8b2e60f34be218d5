namespace VelreVan.Diag;

/// The link a diagnostics report is uploaded over.
public interface IPaDiagLink
{
    /// <summary>
    /// Callers are expected to check Ready before putting a report.
    /// </summary>
    bool Ready { get; }
    /// <summary>
    /// The kind string labels the uploaded bytes so the receiver can tell reports apart.
    /// </summary>
    Task<PaDiagPutResult> PutAsync(string kind, byte[] bytes, CancellationToken ct);
}
