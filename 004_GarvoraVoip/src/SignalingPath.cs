namespace Garvora.Voip;

public enum SignalingPath { DirectTls, DirectTcp, RelayWss, DirectWss, DirectUdp }

/// <summary>
/// ConnectFailed is 0 and is what an unset failure kind reads as.
/// </summary>
public enum SignalingFailureKind
{
    ConnectFailed,
    ConnectTimeout,
    HandshakeFailed,
    StreamLost,
    KeepaliveTimeout,
    RegisterTimeout,
    PinMismatch,
    AuthRejected,
    PbxOffline,
    Refused,
    NoNetwork,
}

public interface ISignalingPathInfo
{
    SignalingPath Path { get; }
}
