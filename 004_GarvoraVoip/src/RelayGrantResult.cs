namespace Garvora.Voip;

/// <summary>
/// The outcome of a grant request. Exactly one branch is present: a `Grant`
/// on admit, or a `Failure` when the relay refused the attach.
/// </summary>
public sealed record RelayGrantResult(RelayGrant? Grant, RelayGrantFailure? Failure)
{
    /// <summary>
    /// Success carries only the grant; Failure is always null on this branch, so callers can test
    /// either field.
    /// </summary>
    public static RelayGrantResult Ok(RelayGrant g) => new(g, null);
    /// <summary>
    /// Failure carries only the refusal; Grant is always null here, keeping exactly one branch
    /// present.
    /// </summary>
    public static RelayGrantResult Fail(RelayGrantFailure f) => new(null, f);
}

/// <summary>What a relay socket's end meant, once the transport failure itself was consumed.</summary>
public abstract record RelaySocketEnd
{
    /// <summary>
    /// The attach was refused. `Status` is `null` when the close gave no
    /// status code.
    /// </summary>
    public sealed record Rejected(int? Status) : RelaySocketEnd;

    /// <summary>The transport closed.</summary>
    public sealed record Closed : RelaySocketEnd;
}
