namespace VelreVan.Calls;

public interface IPeerCallOps
{
    string Dial(string peerHex);

    void Answer(string callId);

    void Decline(string callId);

    void Hangup(string callId);

    /// <summary>
    /// Hold and SetMuted take the state to set, not a toggle.
    /// </summary>
    void Hold(string callId, bool on);

    void SetMuted(string callId, bool muted);

    void Block(string peerHex);
}
