namespace Garvora.Voip;

public enum SignalingPath { DirectTls, DirectTcp, RelayWss, DirectWss, DirectUdp }

public interface ISignalingPathInfo
{
    SignalingPath Path { get; }
}
