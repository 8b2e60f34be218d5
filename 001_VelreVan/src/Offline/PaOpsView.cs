using System.Text.Json.Nodes;
using VelreVan.Api;

namespace VelreVan.Offline;

/// <summary>
/// Read projection of the operations. Session not live: Fact reads absent.
/// </summary>
public sealed record PaOpsView(
    PaSelfState? Self = null,
    bool Live = false,
    IReadOnlyDictionary<string, PaOpIntent>? Intents = null)
{
    /// <summary>
    /// A null map reads as a new empty dictionary on each access.
    /// </summary>
    public IReadOnlyDictionary<string, PaOpIntent> IntentMap => Intents ?? new Dictionary<string, PaOpIntent>();

    public PaSelfState? Fact => Live ? Self : null;

    /// <summary>
    /// An intent that is present but not open reads the same as a missing one.
    /// </summary>
    public PaOpIntent? Open(string key) => IntentMap.TryGetValue(key, out var v) && v.Open ? v : null;
}

public sealed record PaOpResult(
    PaOpPhase Phase,
    PaOpPath? Path,
    string? Code = null,
    string? Detail = null,
    JsonObject? Data = null,
    PhonePaAnswer? Cloud = null,
    string? OpId = null,
    long? RetryAfterMs = null,
    bool Reused = false,
    bool Offline = false,
    Exception? Error = null)
{
    public bool Legacy => Path == PaOpPath.Cloud && Cloud is { Pa: null };

    public string? ReasonKey => Phase switch
    {
        PaOpPhase.Conflict => "paReasonChanged",
        PaOpPhase.Unknown => "paReasonUnknownResult",
        PaOpPhase.Failed when Code is not null && !Offline && (Error is null || PaOpsRules.Reasons.ContainsKey(Code))
            => PaOpsRules.CopyKeyOf(Code, Detail),
        _ => null,
    };

    public string? StringKey
    {
        get
        {
            var k = ReasonKey;
            // The first letter is uppercased, so "paReasonChanged" becomes "PaReasonChanged"; a
            // null or empty key gives null.
            return k is { Length: > 0 } ? char.ToUpperInvariant(k[0]) + k[1..] : null;
        }
    }

    public bool Refused => Phase is PaOpPhase.Conflict or PaOpPhase.Failed;
}

public sealed class PaOpException(PaOpResult result) : IOException(result.Code, result.Error)
{
    public PaOpResult Result { get; } = result;

    /// <summary>
    /// Typed error for the caller; null when the result is neither refused nor offline. An API error of an
    /// offline-queued operation keeps its original detail; other offline results read as the offline literal.
    /// </summary>
    public static Exception? Of(PaOpResult r)
    {
        if (!r.Refused && !r.Offline)
            return null;
        // An API error passes through unchanged when the result is offline or has no reason key,
        // so a refused result with a known reason key is wrapped in PaOpException instead.
        if (r.Error is PhoneApiException api && (r.Offline || r.ReasonKey is null))
            return api;
        // Offline results carry status 0.
        return r.Offline ? new PhoneApiException(0, "offline", "offline") : new PaOpException(r);
    }
}
