namespace VelreVan.Intercom;

/// Keeps the pairing secret of an intercom per owner and location.
public interface IIntercomSecrets
{
    (string, string)? Load(string ownerId, string locationId);
    /// <summary>
    /// Load returns null when nothing is saved, otherwise a pair of values.
    /// </summary>
    void Save(string ownerId, string locationId, string deviceId, string secret);
}

/// <summary>
/// The two muted states tell a mic muted for playback from one muted while the peer talks.
/// </summary>
public enum IntercomMicState { Off, Listening, MutedPlayback, MutedPeerTalking }

/// <summary>
/// PeerOffline keeps the pairing but marks the other side as unreachable.
/// </summary>
public enum IntercomPairState { None, Paired, PeerOffline }

public enum IntercomTalkState { Idle, Talking, PeerTalking }
