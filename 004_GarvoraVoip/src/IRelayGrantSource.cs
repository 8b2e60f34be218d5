/*
 * Failure kinds for relay grants, and an asynchronous, cancellable source of grant results.
 */
namespace Garvora.Voip;

public enum RelayGrantFailureKind { Refused, Unauthorized, Unavailable }

public interface IRelayGrantSource
{
    Task<RelayGrantResult> RelayGrantAsync(CancellationToken ct = default);
}
