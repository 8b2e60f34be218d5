namespace Garvora.Voip;

public enum SignalingPath { DirectTls, DirectTcp, RelayWss, DirectWss, DirectUdp }

/// <summary>How a push wake reaches the PBX: straight on the active path, or on the primary with the
/// fallback prepared in time for the push deadline.</summary>
public enum SignalingMode { Direct, VoipPush }

public interface ISignalingPathInfo
{
    SignalingPath Path { get; }
}
