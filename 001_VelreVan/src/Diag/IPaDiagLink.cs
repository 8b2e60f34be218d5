namespace VelreVan.Diag;

/// <summary>
/// Outcome of one diagnostics upload: either the stored file's ref, or the failure code,
/// whether retrying is worthwhile and an optional retry delay.
/// </summary>
public sealed record PaDiagPutResult(bool Stored, string? Ref = null, string? Code = null,
                                     bool Retry = false, long? RetryAfterMs = null);

/// <summary>
/// The diagnostics-client's view of the companion stream + file store.
/// <see cref="Ready"/> = pa-wss-v1 AND pa-files-v1 both negotiated; Ready=false means the
/// app doesn't offer diagnostics.
/// </summary>
public interface IPaDiagLink
{
    /// <summary>
    /// False when the session is missing or either capability is absent; callers should then not
    /// call PutAsync at all.
    /// </summary>
    bool Ready { get; }

    /// Upload one file to the selected store and return its ref or why it failed.
    Task<PaDiagPutResult> PutAsync(string kind, byte[] bytes, CancellationToken ct);
}
