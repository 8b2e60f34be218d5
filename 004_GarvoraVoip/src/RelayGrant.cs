/*
 * Holds a relay grant with its expiry, lists the failures of fetching one, and maps each failure
 * kind onto a signaling failure.
 */
namespace Garvora.Voip;

/// <summary>The relay token is short-lived; a cached grant may be reused while it still has margin.</summary>
public sealed record RelayGrant(string Token, string Url, DateTimeOffset ExpiresAt, string Cloud)
{
    /// <summary>
    /// Usable only while more than marginSec seconds remain: with the default 20, a grant expiring
    /// in 30 seconds is usable, while one expiring in 20 is not.
    /// </summary>
    public bool Usable(DateTimeOffset now, double marginSec = 20) => (ExpiresAt - now).TotalSeconds > marginSec;

    public override string ToString() => $"RelayGrant({Url}, {Cloud}, до {ExpiresAt:O})";
}

public sealed record RelayGrantFailure(RelayGrantFailureKind Kind, string Detail)
{
    public static RelayGrantFailure Refused(string reason) => new(RelayGrantFailureKind.Refused, reason);
    public static RelayGrantFailure Unauthorized() => new(RelayGrantFailureKind.Unauthorized, "unauthorized");
    public static RelayGrantFailure Unavailable(string detail) => new(RelayGrantFailureKind.Unavailable, detail);

    /// <summary>
    /// Refused keeps its detail, Unauthorized becomes AuthRejected, and Unavailable, like any other
    /// kind, becomes ConnectFailed.
    /// </summary>
    public SignalingFailure SignalingFailure => Kind switch
    {
        RelayGrantFailureKind.Refused => SignalingFailure.Refused(Detail),
        RelayGrantFailureKind.Unauthorized => SignalingFailure.AuthRejected,
        _ => SignalingFailure.ConnectFailed,
    };

    public override string ToString() => $"{Kind}({Detail})";
}
