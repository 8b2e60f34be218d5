/*
 * Declares the enums and interfaces shared by the signaling, media, relay and PA code. Nothing
 * here is implemented; these are only the contracts and the value sets passed between them.
 */
namespace Garvora.Voip;

public enum ConnDropReason
{
    NetworkChanged, AddrChanged, KeepaliveTimeout, ServerEof, ConnReset, SocketAborted, ConnTimeout,
    TlsError, WriteError, ReadError, RegisterTimeout, PushWake, ProcessStart, AccountChanged
}

public enum GatherOutcome { Complete, Usable, Timeout }

public enum MediaPath { Direct, TurnUdp, TurnTcp, TurnTls }

public enum PaDir { C2S, S2C }

public enum PaPhoneSessionState { Idle, Ticket, Connecting, Open, Waiting, Stopped }

public enum PaTransport { Sip, Wss }

public enum RelayGrantFailureKind { Refused, Unauthorized, Unavailable }

public enum SignalingFailureKind
{
    ConnectFailed, ConnectTimeout, HandshakeFailed, StreamLost, KeepaliveTimeout, RegisterTimeout,
    PinMismatch, AuthRejected, PbxOffline, Refused, NoNetwork
}

public enum SignalingPath { DirectTls, DirectTcp, RelayWss, DirectWss }

public enum SipTransportErrorKind { Generic, TlsPinMismatch, Tls, Timeout, Relay }

public enum SipTransportKind { Tcp, Tls }

public enum SipUaRegistrationState { None, InProgress, Registered, Failed, Unregistered }

public enum VoipCallState { Calling, Incoming, Ringing, EarlyMedia, Connected, HeldLocal, HeldRemote, Ended }

public interface IEchoProbeMedia
{
    Task<bool> EchoArmAsync(EchoProbeSpec spec);
    Task<EchoProbeLive> EchoLiveAsync();
    Task EchoStartAsync();
    Task<EchoProbeCapture> EchoFinishAsync();
    void EchoCancel();
}

public interface IMediaFactory
{
    /// <summary>
    /// A session is created with its ICE servers, video and relay-only flags, and the callbacks it
    /// reports through.
    /// </summary>
    IMediaSession Create(IReadOnlyList<IceServer> iceServers, bool video, bool relayOnly, MediaCallbacks callbacks);
}

public interface IMediaSession
{
    Task<string> CreateOfferAsync(bool hold, bool iceRestart);
    Task<string> CreateAnswerAsync(string remoteOffer, bool hold);
    Task SetRemoteAnswerAsync(string sdp, bool provisional);
    Task RollbackAsync();
    /// <summary>
    /// Defaults to relayOnly false, matching an unrestricted session.
    /// </summary>
    bool SetIceServers(IReadOnlyList<IceServer> iceServers, bool relayOnly = false);
    void SetMuted(bool muted);
    void SetVideoEnabled(bool enabled);
    bool InsertDtmf(string tones, int durationMs, int gapMs);
    Task<MediaStats> StatsAsync();
    void Close();
}

public interface IPaDownloadSink
{
    /// <summary>
    /// Each write carries its own offset, so data is placed by position rather than appended.
    /// Complete ends the transfer with a success flag and an error text.
    /// </summary>
    void Write(long offset, ReadOnlySpan<byte> data);
    void Complete(bool ok, string error);
}

public interface IPaLoop
{
    long NowMs();
    long WallMs();
    void Post(Action a);
    /// <summary>
    /// Returns an IDisposable handle for the delayed action.
    /// </summary>
    IDisposable Later(long delayMs, Action a);
}

public interface IPbxSocket
{
    void SendText(string text);
    void SendBinary(byte[] frame);
    /// <summary>
    /// Defaults to close code 1000, WebSocket normal closure, with no reason.
    /// </summary>
    void Close(int code = 1000, string? reason = null);
}

public interface IPbxSocketFactory
{
    IPbxSocket Open(PbxWssEndpoint ep, string path, string subprotocol, PbxSocketEvents events);
}

public interface IRelayConnector
{
    ISipConnection Open(SignalingFallbackSpec spec, SipConnectionSink sink, Action<string> log);
}

public interface IRelayGrantSource
{
    Task<RelayGrantResult> RelayGrantAsync(CancellationToken ct = default);
}

public interface IRelaySocket
{
    void Send(string text);
    void Ping();
    void Close();
}

public interface IRelaySocketFactory
{
    IRelaySocket Open(Uri url, string bearer, RelaySocketEvents events);
}

public interface ISipConnection
{
    string LocalAddress { get; }
    int LocalPort { get; }
    string Proto { get; }
    void Send(SipMessage msg);
    void Ping();
    void Close();
}

/// <summary>
/// Adds NetworkChanged to a connection, so callers can type-test an ISipConnection to see whether
/// it supports it.
/// </summary>
public interface IResumableSipConnection : ISipConnection
{
    void NetworkChanged();
}

public interface ISignalingPathInfo
{
    SignalingPath Path { get; }
}

public interface ISipConnector
{
    /// <summary>
    /// Besides host and port, callers choose TLS and pass a SHA-256 pin string, a sink for
    /// connection events and a log callback.
    /// </summary>
    ISipConnection Open(string host, int port, bool tls, string tlsPinSha256, SipConnectionSink sink, Action<string> log);
}
