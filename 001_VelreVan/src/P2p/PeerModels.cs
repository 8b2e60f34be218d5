using Garvora.Peer;
using Garvora.Voip.Blf;
using System.Net;

namespace VelreVan.P2p;

/// <summary>
/// One paired device in the peer screen: its key, its name and
/// optional alias, whether it is verified, its lamp state, how it is
/// reached, and when it was paired.
/// </summary>
public sealed record PeerDevice(
    string Hex, string Name, string? Alias, bool Verified,
    BlfLamp.State Lamp, string? Reach, long PairedAt)
{
    /// <summary>
    /// The name shown: the operator alias when there is one, the
    /// device's own name otherwise.
    /// </summary>
    public string Shown => Alias is { Length: > 0 } a ? a : Name;
}

/// <summary>
/// One device found on the local network that is not paired, seen
/// through mDNS: its instance key, its name, the sockets it
/// advertised, and the paired device it matches when there is one.
/// </summary>
public sealed record PeerNearby(
    string Key, string Name, IReadOnlyList<IPEndPoint> Endpoints,
    string? PairedHex);

/// <summary>
/// The whole peer screen in one value: the enabled flag, an unreadable
/// peer key, the postman id with its short code, the LAN port the
/// inbound listener is bound to, an mDNS problem the screen must show
/// (null when healthy), whether the device has internet at all, the
/// contour line to show (null when there is nothing to say), the
/// paired devices, the unpaired ones found on the LAN, the SAS state,
/// whether the Add screen is open, and how many inbound pairs were
/// turned away.
/// </summary>
public sealed record PeerHubState(
    bool Enabled, bool KeyError, string? Postman, string? PostmanCode,
    int LanPort, string? MdnsError, bool InternetAvailable, string? Contour,
    IReadOnlyList<PeerDevice> Devices, IReadOnlyList<PeerNearby> Nearby,
    PeerNode.SasState Sas, bool AddDeviceOpen, int Rejects);

/// <summary>
/// The Phone app's shell over the library's mDNS discovery, passing
/// every member through unchanged.
/// </summary>
public sealed class PeerMdnsDiscovery : IPeerDiscovery
{
    /// <summary>
    /// The wrapper owns this instance: disposing the wrapper disposes it, so whoever disposes the
    /// wrapper also stops the discovery.
    /// </summary>
    private readonly PeerMdns _m;

    /// <summary>
    /// Take the mDNS discovery.
    /// </summary>
    /// <param name="m">The instance.</param>
    public PeerMdnsDiscovery(PeerMdns m) => _m = m;

    /// <summary>
    /// Why the mDNS discovery failed, when it did.
    /// </summary>
    public string? Error => _m.Error;

    /// <summary>
    /// The discovery's change event.
    /// </summary>
    public event Action? Changed
    {
        // Handlers go straight onto the inner event, so the mDNS instance holds and raises them.
        // The wrapper keeps no list of its own.
        add => _m.Changed += value;
        // Removal goes to the same inner event, so a handler added through the wrapper can be
        // removed through it or directly on the instance.
        remove => _m.Changed -= value;
    }

    /// <summary>
    /// Advertise.
    /// </summary>
    /// <param name="txt">The txt.</param>
    /// <param name="port">The port.</param>
    public void Advertise(IReadOnlyDictionary<string, string> txt, int port)
        => _m.Advertise(txt, port);

    /// <summary>
    /// The instances seen.
    /// </summary>
    public IReadOnlyList<PeerMdns.Seen> Adverts => _m.Adverts;

    /// <summary>
    /// Dispose.
    /// </summary>
    public void Dispose() => _m.Dispose();
}
