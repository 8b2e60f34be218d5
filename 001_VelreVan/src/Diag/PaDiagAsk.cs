namespace VelreVan.Diag;

/// <summary>
/// A system-originated diag.state.ask delivery. The phone does NOT auto-send on this: it
/// surfaces the kind choice, and the user chooses — ignore means no traffic at all.
/// </summary>
public sealed record PaDiagAsk(string RequestId,
                               IReadOnlyList<string> Kinds,
                               long? ExpiresAtMs,
                               string? Reason);
