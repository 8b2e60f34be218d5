/*
 * Disposable peer discovery contract: advertises TXT pairs on a port, exposes seen adverts, the
 * last error and a change event.
 */
namespace VelreVan.P2p;

public interface IPeerDiscovery : IDisposable
{
    event Action? Changed;
    string? Error { get; }
    IReadOnlyList<Garvora.Peer.PeerMdns.Seen> Adverts { get; }
    void Advertise(IReadOnlyDictionary<string, string> txt, int port);
}
