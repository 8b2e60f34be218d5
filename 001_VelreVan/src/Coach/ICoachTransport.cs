using Garvora.Core.Net;

namespace VelreVan.Coach;

/// What the operator has already decided about the assist consent.
public enum AiConsentState { Unknown, Granted, Declined }

/// Opens the web socket the coach talks over.
public interface ICoachTransport
{
    /// <summary>
    /// The origin is passed to the transport so it can be sent with the socket handshake.
    /// </summary>
    Task<IWsConnection> ConnectAsync(Uri uri, string origin, CancellationToken ct);
}
