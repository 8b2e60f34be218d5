namespace Garvora.Voip;

/// <summary>The DECISION behind ICE transports, promoted to a loggable value: every metric
/// NAMES its policy (<see cref="Id" />), and the numbers are what one policy produced. The
/// policy controls BEHAVIOR; the id is a dimension on telemetry for longitudinal aggregation -
/// "is the switch failure rate higher under X" is something no software-version string can answer.
/// </summary>
public sealed record MediaTransportPolicy(string Id, bool TurnsOnlyMode, bool TurnsOnlyFallback)
{
    /// <summary>The legacy policy: neither relay-only gathering (<c>TurnsOnlyMode</c>) nor a
    /// relay-first fallback (<c>TurnsOnlyFallback</c>).</summary>
    public static readonly MediaTransportPolicy Legacy = new("legacy", TurnsOnlyMode: false, TurnsOnlyFallback: false);
}
