using Garvora.Voip;

namespace Garvora.Peer;

public delegate bool FieldCheck(object v);

/// <summary>The P-256 key-agreement seam. Each platform supplies its own implementation
/// behind this one narrow interface.</summary>
public interface IDhKey
{
    /// <summary>Uncompressed public point, 0x04 ‖ X ‖ Y — 65 bytes (X9.62/SEC1).</summary>
    byte[] Pub { get; }
    /// <summary>
    /// Key agreement between this key and peerPub; both peers derive the same secret.
    /// </summary>
    byte[] Dh(byte[] peerPub);
}

/// <summary>Execution and time operations that are injected into the engine. Whoever drives
/// the engine supplies this.</summary>
public interface IP2pExec
{
    void Post(Action task);                          // engine queue
    Action? Schedule(long delayMs, Action task);     // returns cancel (null cancel = no-op)
    long NowSec();
    long NowMs();
    void Io(Action task);                            // background hop
    bool OnNodeThread { get; }
}

/// <summary>The peer persistence surface: paired peers plus named local node-state blobs
/// kept as text.</summary>
public interface IPeerStore
{
    /// <summary>
    /// SecretPeerStore keys peers by Hex, so Put replaces a peer with the same key.
    /// </summary>
    IReadOnlyList<PairedPeer> List();
    void Put(PairedPeer p);
    void Remove(string peerHex);
    string? LoadState(string name);
    void SaveState(string name, string text);
}

/// <summary>The native media seam: one peer-media object answers the engine's
/// createOffer/createAnswer/setRemoteAnswer/addRemoteCandidate/setMuted/selectedPair
/// calls and reports ICE results back through <see cref="IPeerMediaEvents"/>.
/// </summary>
public interface IPeerMedia
{
    Task<string> CreateOfferAsync();
    Task<string> CreateAnswerAsync(string remoteOffer);
    Task SetRemoteAnswerAsync(string sdp);
    Task AddRemoteCandidateAsync(string candidate);
    void SetMuted(bool muted);
    Task<SelectedPair> SelectedPairAsync();
    void Close();
}

/// <summary>
/// Callbacks through which the media object reports ICE state changes and each local candidate it
/// gathers.
/// </summary>
public interface IPeerMediaEvents
{
    void OnIceState(string state);
    void OnLocalCandidate(string candidate);
}

/// <summary>
/// Each Create builds a new media object that reports through the given events.
/// </summary>
public interface IPeerMediaFactory
{
    /// <param name="iceServers">the ICE servers to use</param>
    /// <param name="relayOnly">use relay candidates only</param>
    IPeerMedia Create(IReadOnlyList<IceServer> iceServers, bool relayOnly, IPeerMediaEvents events);
}
