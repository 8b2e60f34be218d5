/*
 * Declares the nested data types that the SIP agent keeps: a public Timing record of configurable
 * windows and backoffs, and private records and classes holding state per connection, per client
 * transaction, per call leg, per outgoing message and per line subscription. Most are plain
 * holders with mutable public fields that the agent's other members update in place. The only
 * logic is CallLeg's constructor, which picks the starting state and a local tag, and LineSub's
 * computed Key.
 */
using System.Buffers.Binary;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;

namespace Garvora.Voip;

/// <summary>
/// Клиентский SIP-агент: транспортно-независимое ядро поверх <see cref="ISipConnection"/>.
/// </summary>
public sealed partial class SipUserAgent : IDisposable
{
  /// <summary>
  /// Все транспортные окна и бэкоффы агента — один объект; значения в миллисекундах.
  /// </summary>
  public sealed record Timing
  {
    /// <summary>
    /// Every property is init-only on a record, so a caller overrides just the values it needs,
    /// e.g. new Timing { TxTimeoutMs = 16_000 } or a with-expression on an existing instance keeps
    /// every other default.
    /// </summary>
    public int TxTimeoutMs { get; init; } = 32_000;
    public int ReconnectBaseMs { get; init; } = 1000;
    public int ReconnectMaxMs { get; init; } = 60_000;
    public int IdleProbeMs { get; init; } = 75_000;
    public int ProbeTimeoutMs { get; init; } = 10_000;
    public int RingingProbeMs { get; init; } = 10_000;
    public int IncomingMaxRingMs { get; init; } = 180_000;
    public int StableConnMs { get; init; } = 30_000;
    /// <summary>
    /// This is the only entry here without a default, so it stays null unless a caller sets it.
    /// </summary>
    public int? KeepaliveMs { get; init; }
    public int EndedLingerMs { get; init; } = 32_000;
    /// <summary>
    /// GlareMinMs and GlareMaxMs form a pair of bounds, 500 to 2000 ms by default.
    /// </summary>
    public int GlareMinMs { get; init; } = 500;
    public int GlareMaxMs { get; init; } = 2000;
    public int ShutdownLingerMs { get; init; } = 1500;
    public int FreshCredentialsGraceMs { get; init; } = 120_000;
    public int FreshCredentialsRetryMs { get; init; } = 5000;
    public int IceDisconnectGraceMs { get; init; } = 2500;
    public int IceRestartMaxAttempts { get; init; } = 3;
    public int IceRestartBudgetMs { get; init; } = 15_000;
    public int IceStableResetMs { get; init; } = 30_000;
    public int IceConnectDeadlineMs { get; init; } = 6000;
    public int IceRestartRetryMs { get; init; } = 2000;
    public int TurnWaitMs { get; init; } = 1500;
    public int TurnRotateLeadMs { get; init; } = 60_000;
    /// <summary>
    /// Like ReconnectBaseMs and ReconnectMaxMs, this pair is a base and a ceiling: 5000 and 300000
    /// ms by default.
    /// </summary>
    public int LineRetryBaseMs { get; init; } = 5000;
    public int LineRetryMaxMs { get; init; } = 300_000;
    /// <summary>Share of the refresh interval that <see cref="RefreshAfterSec"/> gives which is waited before re-registering.</summary>
    public int ExpiresThresholdPercent { get; init; } = 100;
    /// <summary>A REGISTER granted without any challenge is checked again after this long.</summary>
    public int SuspiciousGrantRecheckSec { get; init; } = 60;
  }

  /// <summary>
  /// Pairs a connection with the int generation it was created under.
  /// </summary>
  private sealed record Prepared(ISipConnection Conn, int Gen);

  /// <summary>
  /// Keeps a connection together with its generation and the SignalingPath it served.
  /// </summary>
  private sealed record Retiring(
    ISipConnection Conn,
    int Gen,
    SignalingPath Path
  );

  /// <summary>
  /// Gen and CallId are fixed at construction; Conn and Timer are plain fields that start null and
  /// are assigned afterwards.
  /// </summary>
  private sealed class ProbeRun(int gen, string callId)
  {
    public int Gen { get; } = gen;
    public string CallId { get; } = callId;
    public ISipConnection? Conn;
    public Cancelable? Timer;
  }

  /// <summary>
  /// The request, response callback and optional account are fixed when the transaction is built;
  /// Via, Timer, AuthTried and FinalSeen start null or false and are filled in later.
  /// </summary>
  private sealed class ClientTx(
    SipMessage request,
    Action<SipMessage> onResponse,
    SipUaAccount? authAcc = null
  )
  {
    public SipMessage Request { get; } = request;
    public Action<SipMessage> OnResponse { get; } = onResponse;
    public SipUaAccount? AuthAcc { get; } = authAcc;
    public ISipConnection? Via;
    public Cancelable? Timer;
    public bool AuthTried;
    public bool FinalSeen;
  }
  private sealed class CallLeg
  {
    public VoipCallState State;
    public readonly string LocalTag;
    public string? RemoteTag;
    public NameAddr LocalUri = new(null, "");
    public NameAddr RemoteUri = new(null, "");
    public string RemoteTarget = "";
    public List<(
      string Name,
      string Value
    )> InviteHeaders = [];
    public List<string> RouteSet = [];
    public int LocalCseq;
    public int RemoteCseq;
    public SipMessage? Invite;
    public bool InviteSent;
    public string? EarlySdp;
    public bool LocalHold;
    public bool Negotiating;
    public int NegGen;
    public bool RecoverAfterReinvite;
    public string? PendingIceRestart;
    public string? IceState;
    public bool EverConnected;
    public int IceAttempts;
    public long IceSeriesAt;
    public bool IceGaveUp;
    public int IceRestarts;
    /// <summary>
    /// Four separate Cancelable handles, each null until something assigns it.
    /// </summary>
    public Cancelable? IceDiscTask, IceStableTask, IceConnectTask, TurnTask;
    public long RingAt;
    public Cancelable? RingWatch;
    public DateTimeOffset? TurnExpiresAt;
    public bool TurnRotateWanted;
    public bool TurnWait;
    public Action? AfterTurn;
    public bool AnswerRequested;
    public bool AnswerVideo;
    public IReadOnlyList<(string Name, string Value)>? AnswerHeaders;
    public GatherReport? LastGather;
    public bool TurnsOnly;
    public (CallMetric.MediaSwitch Direction, long At)? MediaSwitch;
    public MediaPath? MediaPath;
    public bool PathReported;
    public bool PendingOfferIn200;
    public bool ReferInFlight;
    public string? LocalSdp;
    public bool AwaitingAck;
    public string Id { get; }
    public bool Outgoing { get; }
    public IMediaSession Media { get; }
    public bool Video { get; }
    public CallLeg(
      string id,
      bool outgoing,
      IMediaSession media,
      bool video
    )
    {
      Id = id;
      Outgoing = outgoing;
      Media = media;
      Video = video;
      // The starting state follows only from direction: outgoing legs begin as Calling, incoming
      // ones as Incoming.
      State = outgoing
        ? VoipCallState.Calling
        : VoipCallState.Incoming;
      // LocalTag is readonly and set only here, so a leg keeps the same tag for its whole life.
      LocalTag = Digest.Token(6);
    }
  }
  /// <summary>
  /// The account, target, content type, body and optional extra headers describe one message, and
  /// Done receives an int.
  /// </summary>
  private sealed record OutMessage(
    SipUaAccount Acc,
    string Target,
    string ContentType,
    string Body,
    IReadOnlyList<(string Name, string Value)>? Headers,
    Action<int> Done
  );

  private sealed class LineSub(string target, string ev)
  {
    public string Target { get; } = target;
    public string Event { get; } = ev;
    /// <summary>
    /// Key is rebuilt on every read, e.g. Event "presence" and Target "100" give "presence:100", so
    /// two subscriptions with the same event and target share a key.
    /// </summary>
    public string Key => Event + ":" + Target;
    public string CallId = "";
    public string LocalTag = "";
    public string? RemoteTag;
    /// <summary>
    /// The null! initializer only silences the nullable warning; the field still holds null until
    /// it is assigned.
    /// </summary>
    public string RemoteTarget = null!;
    public List<string> RouteSet = [];
    public int Cseq;
    public int Gen;
    public bool Active;
    public bool Unsupported;
    public int Failures;
    public Cancelable? Task;
  }
}
