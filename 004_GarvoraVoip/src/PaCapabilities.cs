using System.Collections.Generic;

namespace Garvora.Voip;

/// <summary>
/// Immutable snapshot of what the service offers. Change it with a with-expression, which replaces
/// the whole snapshot.
/// </summary>
public sealed record PaCapabilities
{
    public enum Kind
    {
        // Initial / probe in flight.
        Unknown,
        // Contested (exhausted tiers) or probe still racing. Ordinary advanced
        // behavior gates off; the plain legacy core stays always-on.
        Probing,
        // Proven: registrar has NO PA (verified-negative), or observe-only
        // stitching (predecessor unverifiable). Byte-identical plain core.
        Legacy,
        // Cortex Personal Assistant answered a handshake: advanced features on.
        Pa,
    }

    public Kind State { get; init; }
    public string? Registrar { get; init; }
    public bool Connected { get; init; }

    // Cortex ACCEPTED Some([]) (feature-less per §3.1 HandshakeOk) and
    // absence is also this empty set; both read as "no advanced feature".
    public IReadOnlySet<string> Features { get; init; } = new HashSet<string>();

    public string? Session { get; init; }
    public string? Epoch { get; init; }
    public string? MachineEpoch { get; init; }
    public string? AuthzRev { get; init; }
    public string? AppliedConfigRev { get; init; }
    public IReadOnlyDictionary<string, string> Deadlines { get; init; } =
        new Dictionary<string, string>();
    /// <summary>
    /// Defaults to 768 when the snapshot does not set it.
    /// </summary>
    public int RequestBytes { get; init; } = 768;
    public int? SipWatchers { get; init; }
    /// <summary>
    /// Empty rather than null so readers need no null check.
    /// </summary>
    public string Reason { get; init; } = "";
    public long CheckedAtMs { get; init; }

    /// <summary>
    /// Features count only in the Pa state, so a leftover feature set never enables anything while
    /// Probing, Legacy or Unknown.
    /// </summary>
    public bool Has(string feature) => State == Kind.Pa && Features.Contains(feature);
}
