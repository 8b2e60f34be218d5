/*
 * Opens a relay socket to a URL with a bearer token and event callbacks.
 */
namespace Garvora.Voip;

public interface IRelaySocketFactory
{
    IRelaySocket Open(Uri url, string bearer, RelaySocketEvents events);
}
