using VelreVan.Api;

namespace VelreVan.Calllog;

/// <summary>The outcome of a call as shown in the call log.</summary>
public enum CallOutcomeKind
{
    Answered,        // "angenommen"
    Notreached,      // "nicht erreicht"
    NotreachedMulti, // "nicht erreicht", repeated
    Outgoing,        // "ausgehend"
    Rejected,        // "abgelehnt"
    Transferred,     // forwarded to another party
}

/// <summary>
/// Sec and TransferredTo are optional. A result built from a kind alone carries 0 and null.
/// </summary>
public sealed record CallOutcomeResult(CallOutcomeKind Kind, int Sec = 0,
    PhonePbxParty? TransferredTo = null);
