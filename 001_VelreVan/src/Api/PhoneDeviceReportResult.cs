using Garvora.Core.Interop;

namespace VelreVan.Api;

/// <summary>
/// What the coordinator answered to a device report, as one type for every consumer.
/// </summary>
/// <param name="AtMs">
/// Server millis of the last applied report, or null when the coordinator kept nothing
/// from this device.
/// </param>
/// <param name="Health">
/// The coordinator's view of this device, <c>unknown</c> when not given. Open set — read it
/// tolerantly; never switch/exhaustive on it.
/// </param>
/// <param name="Problems">Problems the coordinator kept from this report (null when none).</param>
/// <param name="Warnings">The per-field warnings of the response (null when none).</param>
/// <param name="DiagRequest">Set only when the coordinator asked for a diagnostic.</param>
/// <param name="NextReportSec">The server's hint for the next report, in seconds, when it sent one.</param>
/// <param name="SupportCode">The node's support code when the response carried one. Null otherwise.</param>
public sealed record PhoneDeviceReportResult(
    long?                         AtMs           = null,
    string                        Health         = "unknown",
    IReadOnlyList<PhoneReportProblem>? Problems  = null,
    IReadOnlyList<string>?        Warnings       = null,
    PhoneDiagRequest?             DiagRequest    = null,
    int?                          NextReportSec  = null,
    string?                       SupportCode    = null)
{
    /// <summary>Problems as a never-null list (empty when none).</summary>
    public IReadOnlyList<PhoneReportProblem> ProblemList => Problems ?? [];
}
