namespace Garvora.Peer;


//Сопряжённый абонент: ключи, имя, ключ маяка, отметка проверки и время сопряжения
public sealed record PairedPeer(PeerKeys Keys, string Name, byte[]? BeaconKey, bool Verified, long PairedAt)
{
    public byte[] PeerId => Keys.PeerId;
    public string Hex => P2pBytes.Hex(Keys.PeerId);
}

//Хранилище в памяти под одной блокировкой
public sealed class MemoryPeerStore : IPeerStore
{
    /// <summary>
    /// Keys are compared ordinally, so Remove needs the same hex casing that PairedPeer.Hex
    /// produces.
    /// </summary>
    private readonly Dictionary<string, PairedPeer> _peers = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _state = new(StringComparer.Ordinal);
    private readonly Lock _lock = new();

    //id: List возвращает снимок, взятый под блокировкой

    public IReadOnlyList<PairedPeer> List() { using (_lock.EnterScope()) return [.. _peers.Values]; }
    /// <summary>
    /// A peer with the same PeerId replaces the earlier entry.
    /// </summary>
    public void Put(PairedPeer p) { using (_lock.EnterScope()) _peers[p.Hex] = p; }
    public void Remove(string peerHex) { using (_lock.EnterScope()) _peers.Remove(peerHex); }
    /// <summary>
    /// An unknown name returns null.
    /// </summary>
    public string? LoadState(string name) { using (_lock.EnterScope()) return _state.GetValueOrDefault(name); }
    public void SaveState(string name, string text) { using (_lock.EnterScope()) _state[name] = text; }
}
