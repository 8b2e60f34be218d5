/*
 * Runs the media side of one audio call over UDP: it binds an RTP/RTCP port pair, builds and
 * answers SDP offers, installs the negotiated codec, SRTP contexts and remote endpoint, and then
 * moves audio in both directions. Signalling calls, the 20 ms tick, the watchdog and RTCP sends
 * are posted as jobs to one worker queue. Per-socket receive threads sort each datagram into STUN,
 * RTP or RTCP and feed the jitter buffer, statistics and DTMF detector. Audio-thread callbacks
 * encode microphone frames under _txLock and pull playout from the jitter buffer. Apply swaps in
 * new immutable Tx and Rx records, and Close ends the queue and disposes the sockets and SRTP
 * contexts, after which no queued work runs.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace Garvora.Voip.Rtp;

/// <summary>
/// Peer‑to‑peer RTP/RTCP/SRTP.
/// <para/>
/// Threading: one background worker drains a work queue and owns <c>_tx</c> / <c>_rx</c>, so
/// signalling code never races the send/receive paths. Capture callbacks arrive on the audio
/// thread and run under <c>_txLock</c>; playout runs on the audio output thread.
/// Transport (<c>_remoteRtp</c>, learn‑from‑source) is the one deliberate exception:
/// it is written by the worker and the receive threads and read from the audio threads, so its fields
/// are volatile and it is always replaced, never mutated in place.
/// </summary>
public sealed class RtpMediaSession : IMediaSession, RtpAudioHub.IOwner
{
	private readonly RtpMediaConfig _cfg;
	private readonly RtpAudioHub _hub;
	private readonly MediaCallbacks _cb;
	private readonly Action<RtpMediaEvent> _ev;
	private readonly Action<string> _log;
	/// <summary>
	/// Clock in milliseconds, injectable through the constructor; all deadlines, learn windows and
	/// RTCP delays are measured with it.
	/// </summary>
	private readonly Func<long> _now;
	/// <summary>
	/// Jobs added by Post and Run; only _worker takes from it, which serialises signalling, ticks
	/// and RTCP.
	/// </summary>
	private readonly BlockingCollection<Action> _queue = [];
	private readonly Thread _worker;
	/// <summary>
	/// _tick fires every 20 ms and _watch once per second, and both only post work to the queue.
	/// </summary>
	private readonly Timer _tick, _watch;
	/// <summary>
	/// One-shot timer that is replaced after every RTCP send, so each interval is drawn again.
	/// </summary>
	private Timer? _rtcpTimer;
	private volatile bool _closed;

	// ---------------------------------------------------------------- identity / keys
	private readonly long _sessionId =
		RandomNumberGenerator.GetInt32(1, int.MaxValue) * 32768L + RandomNumberGenerator.GetInt32(32768);

	/// <summary>
	/// Our SDES master key: it is offered in SDP and used for every outbound SRTP context.
	/// </summary>
	private readonly SrtpMasterKey _ourKey = SrtpMasterKey.Random();
	private readonly Lock _txLock = new();
	/// <summary>
	/// Random 32-bit SSRC; the unchecked cast keeps negative ints as the high half of the uint
	/// range.
	/// </summary>
	private readonly uint _ssrc = unchecked((uint)RandomNumberGenerator.GetInt32(int.MinValue, int.MaxValue));
	private readonly string _cname = "garvora-" + Bytes.Hex(RandomNumberGenerator.GetBytes(5));
	/// <summary>
	/// Starts at a random value below 32768 and wraps at 16 bits in NextSeq.
	/// </summary>
	private int _seq = RandomNumberGenerator.GetInt32(32768);
	private uint _nextTs = unchecked((uint)RandomNumberGenerator.GetInt32(int.MinValue, int.MaxValue));
	private bool _marker = true; // first packet of the talkspurt
	/// <summary>
	/// Resampled microphone samples waiting until they fill a whole ptime frame.
	/// </summary>
	private readonly PcmFifo _capFifo = new();

	// ---------------------------------------------------------------- sockets / mapping
	private volatile Socket? _rtpSock, _rtcpSock;
	private (string Ip, int Port)? _mapped; // STUN‑advertised RTP endpoint
	/// <summary>
	/// STUN-mapped port of the RTCP socket, advertised in SDP when known.
	/// </summary>
	private int? _mappedRtcpPort;

	// ---------------------------------------------------------------- SDP
	private long _sdpVersion;
	/// <summary>
	/// Offer waiting for its answer; a final answer, a locally built answer or RollbackAsync clear
	/// it.
	/// </summary>
	private SdpLocalOffer? _offer;

	// ---------------------------------------------------------------- negotiated media
	private volatile Negotiation.Ok? _cur;
	private volatile bool _localHold;
	/// <summary>
	/// True while the applied answer is provisional; the watchdog ignores early media.
	/// </summary>
	private volatile bool _early;

	/// <summary>
	/// Replaced as a whole under _txLock, so readers take one reference and use it consistently.
	/// </summary>
	private volatile Tx? _tx;
	/// <summary>
	/// Digits waiting to be played; it is filled and drained only under _txLock.
	/// </summary>
	private readonly Queue<DtmfItem> _dtmfQueue = new();
	private long _lastSentMs;     // wall‑clock of last send (starvation / DTX gap detection)
	private long _lastCaptureSendMs; // wall‑clock of last frame sent from capture
	private long _timerDue;          // scheduled deadline for simplex frame emission
	private PolyResampler? _capRes;
	private volatile bool _muted;
	private long _packetsSent, _bytesSent, _payloadBytesSent;
	private double _levelOut;
	/// <summary>
	/// Packets of the RFC 4733 event being sent, the index of the next one, and the one timestamp
	/// that all packets of that event share.
	/// </summary>
	private List<Rfc4733.Event>? _evPayloads;
	private int _evIdx;
	private uint _evTs;
	/// <summary>
	/// Silence still owed after the last digit before the next one starts; the RFC 4733 and in-band
	/// paths share it.
	/// </summary>
	private int _gapLeftMs;
	/// <summary>
	/// In-band digit being played, samples still to play, and the running sample position that
	/// keeps the tone phase continuous across frames.
	/// </summary>
	private char? _inbandChar;
	private int _inbandLeft;
	private long _inbandPos;

	// ---------------------------------------------------------------- remote receive
	private volatile Rx? _rx;
	/// <summary>
	/// Guards the learn window, the candidate source and its hit count, and the RTCP-learned flag.
	/// </summary>
	private readonly Lock _learnLock = new();
	private volatile IPEndPoint? _remoteRtp, _remoteRtcp;
	private volatile bool _rtcpMux;
	/// <summary>
	/// Zero means the window has not started; the first matching RTP packet, or the first candidate
	/// packet, sets it to now plus LearnWindowMs.
	/// </summary>
	private long _learnDeadline;
	private IPEndPoint? _learnCandidate;
	private int _learnCount;
	private bool _rtcpLearned;
	/// <summary>
	/// -1 until the first RTP packet arrives; it is read and written with Interlocked because
	/// audio, worker and receive threads all touch it.
	/// </summary>
	private long _rxSsrc = -1;
	/// <summary>
	/// Guards _stats, the interval counters and the last sender-report fields used to build report
	/// blocks.
	/// </summary>
	private readonly Lock _statsLock = new();
	private RtpReceiveStats _stats = new();
	private readonly JitterEstimator _jitter = new();
	/// <summary>
	/// Recreated when the codec changes; it is volatile so that the playout thread picks up the new
	/// buffer and its rate together.
	/// </summary>
	private volatile JitterBuffer _jb;
	private Rfc4733.Detector _detector = new();
	private long _lastRxMs;
	private volatile bool _firstPacket;
	private long _bytesReceived;
	private double _levelIn;
	private readonly PcmFifo _playFifo = new();
	private PolyResampler? _playRes;
	/// <summary>
	/// Counters updated with Interlocked from the receive threads.
	/// </summary>
	private long _foreign, _authFail;
	/// <summary>Datagrams from an unexpected source (the learn window had already closed).</summary>
	public long ForeignPackets => Interlocked.Read(ref _foreign);
	/// <summary>SRTP authentication failures.</summary>
	public long AuthFailures => Interlocked.Read(ref _authFail);

	/// <summary>
	/// Start of the no-media window, reset by every non-early Apply so that silence before it never
	/// counts.
	/// </summary>
	private long _watchStartMs;
	private volatile bool _warned, _timedOut;

	// ---------------------------------------------------------------- RTT
	private readonly ConcurrentDictionary<string, Action<(string, int)>> _stunWait = new();
	/// <summary>
	/// Middle 32 bits of the NTP time in the last sender report received, echoed back as LSR.
	/// </summary>
	private uint _lastSrMiddle;
	private long _lastSrArrivalMs;
	/// <summary>
	/// Expected and received counts at the previous report, so that fraction lost covers only one
	/// interval.
	/// </summary>
	private long _prevExpected, _prevReceived;
	private double? _rttMs;
	private double? _remoteFractionLost;
	/// <summary>
	/// Packets-sent count at the previous report; if it has grown, the next report is an SR,
	/// otherwise an RR.
	/// </summary>
	private long _lastRtcpPacketsSent;

	/// <summary>
	/// Starts the worker before binding, so the receive threads and timers that post work always
	/// find a consumer running.
	/// </summary>
	public RtpMediaSession(
		RtpMediaConfig cfg, RtpAudioHub hub, MediaCallbacks callbacks,
		Action<RtpMediaEvent>? onEvent = null, Action<string>? log = null, Func<long>? now = null)
	{
		_cfg = cfg;
		_hub = hub;
		_cb = callbacks;
		_ev = onEvent ?? (_ => { });
		_log = log ?? (_ => { });
		_now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
		_sdpVersion = _sessionId; // versions start at the session id

		// Placeholder buffer at 8000 Hz until Apply installs one sized for the negotiated codec.
		_jb = new JitterBuffer(8000, 8000, cfg.JitterMinMs, cfg.JitterMaxMs);
		_worker = new Thread(Work) { IsBackground = true, Name = "rtp-session" };
		_worker.Start();
		BindSockets();

		// Both timers run on the thread pool and only post to the queue, so Tick and Watchdog run
		// on the worker.
		_tick = new Timer(_ => Post(TickSafe), null, 20, 20);
		_watch = new Timer(_ => Post(Watchdog), null, 1000, 1000);
		ScheduleRtcp();
	}

	/// <summary>The RTP port of the sockets this session currently owns.</summary>
	public int LocalRtpPort => (_rtpSock?.LocalEndPoint as IPEndPoint)?.Port ?? 0;
	/// <summary>"rfc4733" / "sipInfo" / "inband" from the negotiated answer.</summary>
	public string DtmfMode => _cur?.Dtmf ?? _cfg.Line.DtmfMode;

	// ---------------------------------------------------------------- worker

	private void Work()
	{
		try
		{
			// Blocks until a job arrives, and the loop ends once Close calls CompleteAdding and
			// the queue is drained.
			foreach (var job in _queue.GetConsumingEnumerable())
				{
					// A failing job is logged and skipped, so one exception cannot stop the
					// worker.
					try { job(); }
					catch (Exception e) { _log($"rtp: {e.GetType().Name}: {e.Message}"); }
				}
		}
		catch (ObjectDisposedException) { }
	}

	private void Post(Action a)
	{
		// The wrapper checks _closed again because Close may run between enqueueing and execution;
		// Add throws InvalidOperationException after CompleteAdding, and that is swallowed.
		if (_closed) return;
		try { _queue.Add(() => { if (!_closed) a(); }); } catch (InvalidOperationException) { }
	}

	/// <summary>
	/// Marshals f onto the worker and completes the task with its result or exception; asynchronous
	/// continuations keep awaiting callers off the worker thread.
	/// </summary>
	private Task<T> Run<T>(Func<T> f)
	{
		var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
		if (_closed) { tcs.SetException(new InvalidOperationException("closed")); return tcs.Task; }
		try
		{
			_queue.Add(() =>
			{
				try { if (_closed) throw new InvalidOperationException("closed"); tcs.SetResult(f()); }
				catch (Exception e) { tcs.SetException(e); }
			});
		}
		catch (Exception) { tcs.TrySetException(new InvalidOperationException("closed")); }
		return tcs.Task;
	}

	// ---------------------------------------------------------------- signalling

	public Task<string> CreateOfferAsync(bool hold, bool iceRestart) => Run(() =>
	{
		if (_closed) throw new InvalidOperationException("closed");
		// An ICE restart binds fresh ports and drops the STUN mapping before the new address is
		// advertised.
		if (iceRestart)
		{
			Rebind();
			_ev(new RtpMediaEvent.EndpointChanged());
		}
		// May block the worker for up to StunTimeoutMs plus twice that, across two attempts.
		EnsureStun();
		_localHold = hold;
		// Names are upper-cased and deduplicated, and names with no factory are dropped; for
		// example, pcmu, PCMU and an unknown name give one PCMU entry.
		var codecs = _cfg.Line.CodecList.Select(c => c.ToUpperInvariant()).Distinct()
			.Select(RtpCodecs.Factory).Where(f => f != null)
			.Select(f => new SdpCodec(f!.Name, f.DefaultPt, f.Clock, f.Channels, f.Fmtp)).ToList();
		if (codecs.Count == 0) throw new RtpNegotiationException(488, "no-common-codec");

		// Any Srtp setting other than "off" puts an SDES crypto line in the offer, and only
		// "sdesMandatory" also switches the profile to SAVP.
		var encrypt = _cfg.Line.Srtp != "off";
		// A held offer asks the peer for sendonly; this value is stored in the pending offer along
		// with the telephone-event map, keyed by clock rate.
		var peerDir = hold ? "sendonly" : "sendrecv";
		var teMap = Sdp.OfferTelephoneEvents(codecs);
		_offer = new SdpLocalOffer(codecs, teMap.TryGetValue(8000, out var tePt) ? tePt : null,
			peerDir, encrypt, teMap);
		// Crypto tag 1 with AES_CM_128_HMAC_SHA1_80 and our master key; the 8000 Hz
		// telephone-event PT is the one listed with events 0-16.
		return BuildSdp(codecs, teMap.TryGetValue(8000, out var teptt) ? teptt : null, "0-16", peerDir,
			encrypt ? (1, SrtpSuite.AesCm128HmacSha1_80, _ourKey) : null,
			_cfg.Line.Srtp == "sdesMandatory", false, _cfg.Line.PtimeMs,
			tePts: teMap);
	});

	public Task<string> CreateAnswerAsync(string remoteOffer, bool hold) => Run(() =>
	{
		if (_closed) throw new InvalidOperationException("closed");
		var offer = Sdp.Parse(remoteOffer, true);
		var nr = Sdp.Negotiate("answerer", _cfg.Line, offer, null, RtpCodecs.Supported, RtpCodecs.Clocks());
		if (nr is Negotiation.Fail f) throw new RtpNegotiationException(f.Status, f.Reason);
		if (nr is not Negotiation.Ok raw) throw new RtpNegotiationException(488, "sdp");
		EnsureStun();
		_localHold = hold;
		// Answering replaces any pending local offer.
		_offer = null;
		// Hold narrows the direction: sendrecv becomes sendonly and recvonly becomes inactive.
		var dir = hold ? HoldDir(raw.LocalDirection) : raw.LocalDirection;
		// Receiving follows the final direction alone, while sending also needs the negotiator's
		// Send flag.
		var n = raw with { LocalDirection = dir, Send = raw.Send && CanSend(dir), Recv = CanRecv(dir) };

		// Instantiate codecs from the negotiated subset only.
		var m = offer.Media[n.AudioIndex];
		// Builds receive decoders for every offered payload type we support at the same clock, so
		// that a peer switching among its offered PTs can still be decoded.
		var map = new Dictionary<int, IAudioCodec>();
		foreach (var pt in m.Fmts)
		{
			var rm = Sdp.CodecOf(m, pt);
			if (rm == null) continue;
			var factory = RtpCodecs.Factory(rm.Name);
			if (factory != null && factory.Clock == rm.Clock) map[pt] = factory.Create();
		}
		// The remote fmtp of the chosen PT configures the send codec.
		Apply(n, map, n.TelephoneEvent?.Pt, false, m.Fmtp.GetValueOrDefault(n.Codec.Pt));

		var fac = RtpCodecs.Factory(n.Codec.Name);
		// The answer carries only the chosen codec, with our channel count and fmtp; media order
		// and the rejected protocols keep the other m-lines in step with the offer.
		return BuildSdp(
			[n.Codec with { Channels = fac?.Channels ?? 1, Fmtp = fac?.Fmtp }],
			n.TelephoneEvent?.Pt, n.TelephoneEvent?.Events ?? "0-16", dir,
			n.Srtp == null ? null : (n.Srtp.Tag, SrtpSuite.Of(n.Srtp.Suite), _ourKey),
			m.Proto.Equals("RTP/SAVP", StringComparison.OrdinalIgnoreCase),
			n.Remote.RtcpMux, n.PtimeMs,
			offer.Media.Select(x => x.Type).ToList(), n.AudioIndex,
			[.. offer.Media.Where((_, i) => i != n.AudioIndex).Select(x => x.Proto)],
			tePts: n.TelephoneEvent == null
				? new Dictionary<int, int>()
				: new Dictionary<int, int> { [n.Codec.Clock] = n.TelephoneEvent.Pt });
	});

	public Task SetRemoteAnswerAsync(string sdp, bool provisional) => Run(() =>
	{
		if (_closed) throw new InvalidOperationException("closed");
		// An answer is valid only against the offer we sent.
		var offer = _offer ?? throw new InvalidOperationException("answer without offer");
		var answer = Sdp.Parse(sdp, true);
		var nr = Sdp.Negotiate("offerer", _cfg.Line, answer, offer, RtpCodecs.Supported, RtpCodecs.Clocks());
		if (nr is Negotiation.Fail f) throw new RtpNegotiationException(f.Status, f.Reason);
		if (nr is not Negotiation.Ok n) throw new RtpNegotiationException(488, "sdp");
		var map = new Dictionary<int, IAudioCodec>();
		// Decoders are keyed by the PTs we offered, since the answerer must reuse them.
		foreach (var c in offer.Codecs)
		{
			var codec = RtpCodecs.Of(c.Name);
			if (codec != null) map[c.Pt] = codec;
		}
		// Receive side uses the telephone-event PT we offered at the chosen codec's clock.
		var tePt = n.TelephoneEvent != null && offer.TelephoneEventPts.TryGetValue(n.Codec.Clock, out var pt)
			? pt : (int?)null;
		// A provisional answer applies media as early media and keeps the offer pending for the
		// final answer.
		Apply(n, map, tePt, provisional,
			answer.Media[n.AudioIndex].Fmtp.GetValueOrDefault(n.Codec.Pt));
		if (!provisional) _offer = null; // the final answer consumed the pending offer
		return true;
	});

	public Task RollbackAsync() => Run(() => { _offer = null; return true; });

	/// <summary>
	/// ICE servers are not supported here, and the false return says so to the caller.
	/// </summary>
	public bool SetIceServers(IReadOnlyList<IceServer> iceServers, bool relayOnly = false) => false;
	public void SetMuted(bool muted) => _muted = muted;
	public void SetVideoEnabled(bool enabled) { }

	public bool InsertDtmf(string tones, int durationMs, int gapMs)
	{
		var mode = _cur?.Dtmf;
		if (mode == null || mode == "sipInfo") return false; // engine falls back to SIP INFO
		// Characters with no RFC 4733 event are dropped, and duration and gap are clamped to
		// 40..2000 ms; for example, "1x#" with 20 ms gives digits 1 and # at 40 ms each.
		var items = tones.Where(ch => Rfc4733.EventOf(ch) != null)
			.Select(ch => new DtmfItem(char.ToUpperInvariant(ch),
				Math.Clamp(durationMs, 40, 2000), Math.Clamp(gapMs, 40, 2000))).ToList();
		if (items.Count == 0) return false;
		// Queued under _txLock because SendFrame drains the queue from the capture and tick paths.
		lock (_txLock) { foreach (var it in items) _dtmfQueue.Enqueue(it); }
		return true; // played in order, paced to real time
	}

	/// <summary>
	/// Reads volatile snapshots and locked counters directly on the caller's thread, without going
	/// through the worker.
	/// </summary>
	public Task<MediaStats> StatsAsync()
	{
		var n = _cur;
		var tx = _tx;
		var rx = _rx;
		long received, lost;
		bool started;
		lock (_statsLock)
		{
			received = _stats.Received;
			lost = _stats.Lost;
			started = _stats.Started;
		}
		var received2 = _jb; // snapshot: a concurrent codec switch must not read a half-updated pair
		var inbandSsrc = Interlocked.Read(ref _rxSsrc);
		// Jitter is converted from RTP clock units to ms (for example, 80 units at 8000 Hz is 10
		// ms), and the ICE state is derived from the watchdog flags.
		var s = new MediaStats
		{
			Codec = n == null ? null : "audio/" + n.Codec.Name,
			RttMs = _rttMs,
			JitterMs = rx == null ? null : _jitter.Jitter * 1000.0 / rx.Clock,
			PacketsLost = started ? lost : null,
			PacketsReceived = received,
			PacketsSent = Interlocked.Read(ref _packetsSent),
			BytesReceived = Interlocked.Read(ref _bytesReceived),
			BytesSent = Interlocked.Read(ref _bytesSent),
			AudioLevelIn = Volatile.Read(ref _levelIn),
			MicLevel = Volatile.Read(ref _levelOut),
			IceState = n == null ? "new" : _timedOut ? "failed" : _warned ? "disconnected" : "connected",
			SelectedLocalType = _mapped != null ? "srflx" : "host",
			RemoteRttMs = _rttMs,
			InboundSsrc = inbandSsrc < 0 ? null : inbandSsrc,
			OutboundSsrc = tx == null ? null : unchecked((long)_ssrc),
			ConcealedSamples = received2.ConcealedSamples,
			TotalSamplesReceived = received2.TotalSamples,
			JitterBufferDelaySec = received2.DelaySumSec,
			JitterBufferEmittedCount = received2.Emitted,
			RemoteFractionLost = _remoteFractionLost,
		};
		return Task.FromResult(s);
	}

	public void Close()
	{
		if (_closed) return;
		// BYE goes out first, while the sockets still exist and the transmit state is intact.
		try { SendRtcp(bye: true); } catch (Exception) { }
		_closed = true;
		// Detaching from the hub stops capture and playout callbacks.
		_hub.Detach(this);
		_tick.Dispose();
		_watch.Dispose();
		_rtcpTimer?.Dispose();
		// Ends the worker loop; queued jobs still run through the wrapper but skip their work
		// because _closed is set.
		_queue.CompleteAdding();
		// Disposing the sockets makes blocked ReceiveFrom calls throw, which ends the receive
		// threads.
		try { _rtpSock?.Dispose(); } catch (Exception) { }
		try { _rtcpSock?.Dispose(); } catch (Exception) { }
		_rx?.Srtp?.Dispose();
		_tx?.Srtp?.Dispose();
		_cb.OnState("closed");
	}

	private static bool CanSend(string d) => d is "sendrecv" or "sendonly";
	private static bool CanRecv(string d) => d is "sendrecv" or "recvonly";
	private static string HoldDir(string d) => d switch { "sendrecv" => "sendonly", "recvonly" => "inactive", _ => d };

	private string BuildSdp(IReadOnlyList<SdpCodec> codecs, int? tePt, string teEvents, string dir,
		(int Tag, SrtpSuite S, SrtpMasterKey Key)? crypto, bool savp, bool rtcpMux, int ptime,
		IReadOnlyList<string>? mediaOrder = null, int audioIndex = 0,
		IReadOnlyList<string>? rejectedProtos = null,
		IReadOnlyDictionary<int, int>? tePts = null)
	{
		var (ip, port) = Advertised();
		// Each build increments the version, so the first SDP carries the session id itself and
		// later ones count up from it.
		return Sdp.Build(_sessionId, _sdpVersion++, ip, port, codecs, tePt, teEvents, dir, ptime, crypto,
			savp, rtcpMux, _mappedRtcpPort, mediaOrder, audioIndex, rejectedProtos, tePts);
	}

	/// <summary>
	/// Literals are used as given; a host name resolves through DNS with IPv4 addresses preferred,
	/// and First throws if none come back.
	/// </summary>
	private static IPAddress Resolve(string host)
		=> IPAddress.TryParse(host, out var a) ? a
			: Dns.GetHostAddresses(host).OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1).First();

	private void Apply(Negotiation.Ok n, Dictionary<int, IAudioCodec> ptMap, int? rxTePt, bool early,
		string? remoteFmtp)
	{
		// A negotiated codec name with no implementation rejects the answer with 488.
		var codec = RtpCodecs.Of(n.Codec.Name) ?? throw new RtpNegotiationException(488, "no-common-codec");
		codec.ConfigureRemote(remoteFmtp);

		// "none"/unspecified destination -> no RTP flows until a real address is
		// learned from incoming traffic on the port.
		IPEndPoint? rtp = null, rtcp = null;
		if (n.Remote.Addr != "0.0.0.0" && n.Remote.Addr != "::")
		{
			var ip = Norm(Resolve(n.Remote.Addr));
			rtp = new IPEndPoint(ip, n.Remote.Port);
			rtcp = new IPEndPoint(ip, n.Remote.RtcpPort);
		}
		var prev = _cur;
		// Learning is reset only when the remote address or port changes or no address is known,
		// so a re-INVITE to the same endpoint keeps a source already learned.
		if (prev == null || prev.Remote.Addr != n.Remote.Addr || prev.Remote.Port != n.Remote.Port
			|| rtp == null)
			lock (_learnLock)
			{
				_remoteRtp = rtp;
				_remoteRtcp = rtcp;
				_learnDeadline = 0;
				_learnCandidate = null;
				_learnCount = 0;
				_rtcpLearned = false;
			}
		// Mux decides both where RTCP goes and whether RTP-socket datagrams are tested for RTCP.
		_rtcpMux = n.Remote.RtcpMux;

		// Reuse the stream's own context when the negotiated crypto is unchanged.
		var old_rx = _rx;
		var old_tx = _tx;
		// The receive context is kept when the negotiated crypto compares equal to the previous
		// one, which preserves its running state; otherwise a new context is keyed from the peer's
		// key and salt.
		var rxs = n.Srtp == null ? null
			: old_rx?.Srtp != null && prev?.Srtp == n.Srtp ? old_rx.Srtp
			: new SrtpContext(SrtpSuite.Of(n.Srtp.Suite)!, new SrtpMasterKey(Bytes.Unhex(n.Srtp.KeyHex), Bytes.Unhex(n.Srtp.SaltHex)));
		var txs = n.Srtp == null ? null : SrtpSuite.Of(n.Srtp.Suite);
		// Our sending key never changes, so the send context is reused whenever the suite is the
		// same.
		var ctx = txs == null ? null
			: old_tx?.Srtp?.Suite == txs ? old_tx.Srtp
			: new SrtpContext(txs, _ourKey);
		// Local hold stops sending even when the answer allows it.
		var txActive = n.Send && !_localHold;

		// Only a codec change replaces the jitter buffer, so a re-negotiation with the same codec
		// keeps buffered audio.
		if (prev == null || prev.Codec.Name != n.Codec.Name)
			_jb = new JitterBuffer(codec.SampleRate, codec.Clock, _cfg.JitterMinMs, _cfg.JitterMaxMs);
		// If no decoders were built, at least the chosen codec decodes its own PT.
		if (ptMap.Count == 0) ptMap[n.Codec.Pt] = RtpCodecs.Of(n.Codec.Name)!;
		_rx = new Rx(ptMap, rxTePt, rxs, n.Recv && !_localHold, codec.Clock);
		// Swapped under _txLock so OnCapture never encodes with half-updated state; the fifo is
		// emptied while inactive so stale audio is not sent on resume.
		lock (_txLock)
		{
			_tx = new Tx(codec, n.Codec.Pt, n.TelephoneEvent?.Pt, codec.PtimeFor(n.PtimeMs), ctx, txActive, n.Dtmf);
			if (!txActive) _capFifo.Clear();
		}
		_cur = n;
		_early = early;
		// Only final media starts the no-media watchdog and clears its flags.
		if (!early)
		{
			_watchStartMs = _now();
			_warned = _timedOut = false;
		}
		// The session joins the audio hub only when it may send or receive and is not on local
		// hold.
		if (!_localHold && (n.Send || n.Recv)) _hub.Attach(this);
		else _hub.Detach(this);
		_ev(new RtpMediaEvent.MediaReady(n.Codec.Name, rxs != null, n.PtimeMs, n.Dtmf, n.RemoteHold, early));
		_cb.OnState("connected");
	}

	/// <summary>
	/// Dual-mode sockets report IPv4 peers as IPv4-mapped IPv6 addresses, and converting them lets
	/// them compare equal to addresses taken from SDP.
	/// </summary>
	private static IPAddress Norm(IPAddress a) => a.IsIPv4MappedToIPv6 ? a.MapToIPv4() : a;
	private static IPEndPoint Norm(IPEndPoint e) => e.Address.IsIPv4MappedToIPv6 ? new IPEndPoint(e.Address.MapToIPv4(), e.Port) : e;

	// ---------------------------------------------------------------- sockets

	private Socket NewSocket(int port)
	{
		Socket s;
		var configured = _cfg.BindAddress;
		// A configured bind address fixes both the family and the interface.
		if (configured != null)
		{
			s = new Socket(configured.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
			s.Bind(new IPEndPoint(configured, port));
		}
		else
		{
			// One dual-mode IPv6 socket receives both families, so one
			// listener serves IPv4-only, dual-stack and IPv6-only reachability.
			try
			{
				s = new Socket(AddressFamily.InterNetworkV6, SocketType.Dgram, ProtocolType.Udp) { DualMode = true };
				s.Bind(new IPEndPoint(IPAddress.IPv6Any, port));
			}
			catch (SocketException e) when (e.SocketErrorCode != SocketError.AddressAlreadyInUse)
			{
				// No IPv6 stack on this host.
				s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
				s.Bind(new IPEndPoint(IPAddress.Any, port));
			}
		}
		// Ignore Port‑Unreachable ICMP bouncing back as connection resets.
		if (OperatingSystem.IsWindows())
			try { s.IOControl(unchecked((int)0x9800000C), new byte[4], null); } catch (Exception) { }
		// The receive buffer is raised to at least 256 KiB and is never lowered.
		s.ReceiveBufferSize = Math.Max(s.ReceiveBufferSize, 262144);
		return s;
	}

	private void BindSockets()
	{
		// RTP/RTCP run on consecutive ports of a per-call random even RTP base.
		var baseP = _cfg.PortMin + (_cfg.PortMin & 1);
		// The base is rounded up to even, and span counts the even slots; for example, PortMin
		// 10001 and PortMax 10100 give base 10002, span 49, and RTP ports 10002..10098 with RTCP
		// on the next odd port.
		var span = Math.Max(1, (_cfg.PortMax - baseP) / 2);
		for (var i = 0; i < 64; i++)
		{
			var port = baseP + 2 * RandomNumberGenerator.GetInt32(span);
			// Ports below 1024 are skipped.
			if (port < 1024) continue;
			Socket a;
			try { a = NewSocket(port); } catch (SocketException) { continue; }
			Socket b;
			// If the RTCP port is taken, the RTP socket is released before the next random try.
			try { b = NewSocket(port + 1); } catch (SocketException) { a.Dispose(); continue; }
			Install(a, b);
			return;
		}
		// Pair unavailable: let the OS choose.
		Install(NewSocket(0), NewSocket(0));
	}

	private void Install(Socket a, Socket b)
	{
		_rtpSock = a;
		_rtcpSock = b;
		StartReceiver(a, false);
		// Each socket gets its own receive thread, and the flag tells OnDatagram which socket a
		// datagram arrived on.
		StartReceiver(b, true);
	}

	private void Rebind()
	{
		var old1 = _rtpSock; var old2 = _rtcpSock;
		// The fields are cleared before disposal so senders read null and skip sending; the old
		// receive threads end on disposal.
		_rtpSock = _rtcpSock = null;
		try { old1?.Dispose(); } catch (Exception) { }
		try { old2?.Dispose(); } catch (Exception) { }
		// The STUN mapping and learn state belong to the old ports, but the remote endpoints are
		// kept.
		_mapped = null;
		_mappedRtcpPort = null;
		lock (_learnLock)
		{
			_learnDeadline = 0; _learnCandidate = null; _learnCount = 0; _rtcpLearned = false;
		}
		BindSockets();
	}

	/// <summary>
	/// The configured host wins, then the STUN mapping with its mapped port, then a local address
	/// with the bound port.
	/// </summary>
	private (string Ip, int Port) Advertised()
	{
		var port = LocalRtpPort;
		if (_cfg.AdvertisedHost != null) return (_cfg.AdvertisedHost, port);
		if (_mapped is var m and not null) return m.Value;
		return (LocalAddress(), port);
	}

	/// <summary>Source address chosen by the routing table towards the registrar.</summary>
	private string LocalAddress()
	{
		if (_cfg.RouteHint is { } hint)
			try
			{
				// Connecting a UDP socket sends nothing, but it makes the OS pick the source
				// address towards the hint; port 5060 only serves that route lookup.
				var target = Resolve(hint);
				using var s = new Socket(target.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
				s.Connect(new IPEndPoint(target, 5060));
				// Wildcard and loopback results are rejected, and any IPv6 zone suffix after '%'
				// is stripped.
				if (s.LocalEndPoint is IPEndPoint l && !l.Address.Equals(IPAddress.Any)
					&& !l.Address.Equals(IPAddress.IPv6Any) && !IPAddress.IsLoopback(l.Address))
					return Norm(l.Address).ToString().Split('%')[0];
			}
			catch (Exception) { }
		// Fallback: first usable interface address.
		try
		{
			// The fallback considers only IPv4 addresses on interfaces that are up and not
			// loopback.
			foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
				if (ni.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
					&& ni.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
					foreach (var ua in ni.GetIPProperties().UnicastAddresses)
						if (ua.Address.AddressFamily == AddressFamily.InterNetwork
							&& !IPAddress.IsLoopback(ua.Address))
							return ua.Address.ToString();
		}
		catch (Exception) { }
		return "127.0.0.1";
	}

	private void EnsureStun()
    {
        // Runs at most once until Rebind clears the mapping; only the first parsable server is
        // used.
        if (_mapped != null || _cfg.StunServers.Count == 0) return;
        var first = _cfg.StunServers.Select(StunBinding.HostPortOf).FirstOrDefault(x => x != null);
        if (first == null) return;
        IPEndPoint dst;
        try { dst = new IPEndPoint(Resolve(first.Value.Host), first.Value.Port); } catch (Exception) { return; }
        var t0 = _now();
        // Two attempts: the first exchange primes a symmetric NAT mapping.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // One signal is expected per socket, and a socket that is missing signals at once so
            // the wait is not stuck on it.
            using var done = new CountdownEvent(2);
            (string Ip, int Port)? gotRtp = null, gotRtcp = null;
            void Ask(Socket? sock, Action<(string Ip, int Port)> store)
            {
                if (sock == null) { done.Signal(); return; }
                var tx = RandomNumberGenerator.GetBytes(12);
                // Keyed by the hex transaction id, which OnStun on a receive thread matches;
                // Signal is guarded because a late reply may arrive after the countdown is
                // disposed.
                _stunWait[Bytes.Hex(tx)] = r => { store(r); try { done.Signal(); } catch (Exception) { } };
                try { sock.SendTo(StunBinding.Request(tx), dst); } catch (Exception) { }
            }
            Ask(_rtpSock, r => gotRtp = r);
            Ask(_rtcpSock, r => gotRtcp = r);
            // The second attempt waits twice as long, for example 500 ms and then 1000 ms.
            done.Wait(_cfg.StunTimeoutMs * (attempt + 1));
            // Late replies to this attempt are ignored from now on.
            _stunWait.Clear();
            // Success needs the RTP mapping, while the RTCP port is optional.
            if (gotRtp != null)
            {
                _mapped = gotRtp;
                _mappedRtcpPort = gotRtcp?.Port;
                _ev(new RtpMediaEvent.StunResult(true, _now() - t0));
                return;
            }
        }
        _ev(new RtpMediaEvent.StunResult(false, _now() - t0));
    }

	// ---------------------------------------------------------------- receive

	private void StartReceiver(Socket sock, bool rtcp)
	{
		var th = new Thread(() =>
		{
			var buf = new byte[2048];
			// The wildcard endpoint has the socket's family, so ReceiveFrom accepts it.
			EndPoint any = sock.AddressFamily == AddressFamily.InterNetworkV6
				? new IPEndPoint(IPAddress.IPv6Any, 0)
				: new IPEndPoint(IPAddress.Any, 0);
			while (!_closed)
				try
				{
					EndPoint from = any;
					var n = sock.ReceiveFrom(buf, ref from);
					OnDatagram(buf, n, Norm((IPEndPoint)from), rtcp);
				}
				catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset) { }
				catch (SocketException) { break; }
				catch (ObjectDisposedException) { break; }
				catch (Exception e) { _log("rtp: приём: " + e.GetType().Name); }
		})
		{ IsBackground = true, Name = rtcp ? "rtp-rx-rtcp" : "rtp-rx", Priority = ThreadPriority.AboveNormal };
		th.Start();
	}

	private void OnDatagram(byte[] b, int len, IPEndPoint src, bool rtcpSocket)
	{
		// Shorter datagrams cannot hold any of the three headers.
		if (len < 4) return;
		// The top two bits of the first byte: 0 is handled as STUN, 2 as RTP/RTCP version 2, and
		// anything else is dropped.
		var v = b[0] >> 6;
		if (v == 0) { OnStun(b.AsSpan(0, len)); return; }
		if (v != 2) return;
		// Datagrams on the RTCP socket are always RTCP; with mux, RTCP packets on the RTP socket
		// are recognised by their header.
		if (rtcpSocket || (_rtcpMux && Rtcp.LooksLikeRtcp(b.AsSpan(0, len))))
			OnRtcp(b.AsSpan(0, len), src);
		else
			OnRtp(b.AsSpan(0, len), src);
	}

	private void OnStun(ReadOnlySpan<byte> b)
	{
		var key = StunBinding.TxKey(b);
		// TryRemove consumes the transaction, so a duplicate reply is ignored and only a reply
		// that parses reaches the waiter.
		if (key != null && _stunWait.TryRemove(key, out var w) && StunBinding.Parse(b, Bytes.Unhex(key)) is { } r) w(r);
	}

	/// <summary>Lock-on-first-source learning RTP and RTCP learn the destination independently.</summary>
	private bool AcceptSource(IPEndPoint src, bool rtcp)
	{
		lock (_learnLock)
		{
			var now = _now();
			// Until an RTCP address is known, RTCP is matched against the RTP endpoint.
			var expected = rtcp ? (_remoteRtcp ?? _remoteRtp) : _remoteRtp;
			if (src.Equals(expected))
			{
				// The first RTP packet from the expected source opens the learn window.
				if (!rtcp && _learnDeadline == 0) _learnDeadline = now + _cfg.LearnWindowMs;
				if (rtcp) _rtcpLearned = true;
				return true;
			}
			// While the learn window is open an unexpected source may take over the stream;
			// once it has closed, traffic from anywhere else is foreign and dropped.
			var learnOpen = _learnDeadline == 0 || now < _learnDeadline;
			if (rtcp)
			{
				// An RTCP source is adopted on its first packet, while learning is open or
				// whenever no RTCP address exists.
				if ((!_rtcpLearned && learnOpen) || _remoteRtcp == null)
				{
					var prev = _remoteRtcp;
					_remoteRtcp = src;
					_rtcpLearned = true;
					_ev(new RtpMediaEvent.RemoteLearned(!Equals(prev?.Address, src.Address), prev?.Port != src.Port, true));
					return true;
				}
				Interlocked.Increment(ref _foreign);
				return false;
			}
			if (!learnOpen) { Interlocked.Increment(ref _foreign); return false; } // window closed
			// Candidate path. Require two hits from the same source before re-homing so a
			// single foreign packet cannot hijack the media path.
			if (src.Equals(_learnCandidate)) _learnCount++; else { _learnCandidate = src; _learnCount = 1; }
			_learnDeadline = _learnDeadline == 0 ? now + _cfg.LearnWindowMs : _learnDeadline;
			if (_learnCount >= 2)
			{
				var prevRtp = _remoteRtp;
				_remoteRtp = src;
				// If RTCP was not learned separately, it follows RTP: the same port with mux,
				// otherwise the port plus one (for example, 40000 gives 40001).
				if (!_rtcpLearned) _remoteRtcp = _rtcpMux ? src : new IPEndPoint(src.Address, src.Port + 1);
				_ev(new RtpMediaEvent.RemoteLearned(!Equals(prevRtp?.Address, src.Address), prevRtp?.Port != src.Port, false));
			}
			return true;
		}
	}

	/// <summary>
	/// Marks receive activity; it reports the first packet once and undoes any no-media warning or
	/// timeout.
	/// </summary>
	private void Alive()
	{
		Interlocked.Exchange(ref _lastRxMs, _now());
		if (!_firstPacket)
		{
			_firstPacket = true;
			_ev(new RtpMediaEvent.FirstPacket());
		}
		if (_warned || _timedOut)
		{
			var fatal = _timedOut;
			_warned = false;
			_timedOut = false;
			_ev(new RtpMediaEvent.MediaRestored());
			// Only a timeout had reported "failed", so only that case reports "connected" again.
			if (fatal) _cb.OnState("connected");
		}
	}

	private void OnRtp(ReadOnlySpan<byte> b, IPEndPoint src)
	{
		var rx = _rx;
		if (rx == null) return; // not negotiated yet
		byte[] plain;
		var ctx = rx.Srtp;
		if (ctx != null)
		{
			try
			{
				var u = ctx.UnprotectRtp(b);
				// A null from UnprotectRtp drops the packet without counting it as an
				// authentication failure.
				if (u == null) return;
				plain = u;
			}
			catch (SrtpAuthException) { Interlocked.Increment(ref _authFail); return; }
			catch (RtpException) { return; }
		}
		else plain = b.ToArray();
		RtpPacket p;
		try { p = RtpPacket.Parse(plain); } catch (RtpException) { return; }
		var codec = rx.PtMap.GetValueOrDefault(p.Pt);
		var isDtmf = rx.TePt is { } tpt && p.Pt == tpt;
		// PT 13 is comfort noise; it is accepted so that it keeps the stream alive, but it is
		// never decoded.
		var isCng = p.Pt == 13;
		// PTs are checked before AcceptSource, so unrelated traffic cannot drive learning.
		if (codec == null && !isDtmf && !isCng) return; // foreign PT: dropped
		if (!AcceptSource(src, false)) return;
		Alive();
		Interlocked.Add(ref _bytesReceived, b.Length);
		// A new SSRC resets loss statistics, interval counters, jitter and DTMF detection.
		if (Interlocked.Read(ref _rxSsrc) != p.Ssrc)
		{
			// New sender (or the first one): its sequence space and jitter start over.
			Interlocked.Exchange(ref _rxSsrc, p.Ssrc);
			lock (_statsLock) { _stats = new(); _prevExpected = 0; _prevReceived = 0; }
			_jitter.Reset();
			_detector = new();
		}
		// Sequence statistics count DTMF and comfort-noise packets too.
		lock (_statsLock) _stats.Update(p.Seq);
		if (isDtmf)
		{
			// Event payloads shorter than 4 bytes are ignored, and the detector reports a digit
			// through the newest press.
			if (p.Payload.Length >= 4 && _detector.Accept(p.Timestamp, p.Payload))
			{
				var press = _detector.Presses[^1];
				if (press.Digit != null) _ev(new RtpMediaEvent.DtmfReceived(press.Digit));
			}
			return;
		}
		if (isCng || codec == null || p.Payload.Length == 0) return; // comfort noise or empty payload
		// Arrival time is converted to RTP clock units; for example, 1000 ms at 8000 Hz is 8000.
		_jitter.Update(_now() * rx.Clock / 1000, p.Timestamp);
		_jb.SetJitter(_jitter.Jitter);
		// Jitter keeps updating while receive is off, but no audio is buffered.
		if (!rx.Recv) return;
		_jb.Put(p.Timestamp, p.Payload, codec);
	}

	private void OnRtcp(ReadOnlySpan<byte> b, IPEndPoint src)
	{
		var rx = _rx;
		if (rx == null) return;
		byte[] plain;
		var ctx = rx.Srtp;
		if (ctx != null)
		{
			try { var u = ctx.UnprotectRtcp(b); if (u == null) return; plain = u.Value.rtcp; }
			catch (SrtpAuthException) { Interlocked.Increment(ref _authFail); return; }
			catch (RtpException) { return; }
		}
		else plain = b.ToArray();
		List<RtcpPacket> pkts;
		try { pkts = Rtcp.Parse(plain); } catch (RtpException) { return; }
		// Source learning happens only after authentication and parsing succeed.
		if (!AcceptSource(src, true)) return;
		Alive();
		var nowMs = _now();
		// Arrival time as the middle 32 bits of NTP, the form that RTT calculation needs.
		var (ntpSec, ntpFrac) = Rtcp.NtpOf(nowMs);
		var arrOn32 = Rtcp.NtpMiddle(ntpSec, ntpFrac);
		foreach (var pkt in pkts)
		{
			IReadOnlyList<ReportBlock> reports;
			if (pkt is RtcpPacket.Sr sr)
			{
				lock (_statsLock)
				{
					_lastSrMiddle = Rtcp.NtpMiddle(sr.NtpSec, sr.NtpFrac);
					_lastSrArrivalMs = nowMs;
				}
				reports = sr.Reports;
			}
			else if (pkt is RtcpPacket.Rr rr)
				reports = rr.Reports;
			else
				continue;
			// Only the report block about our own SSRC matters.
			var mine = reports.FirstOrDefault(r => r.Ssrc == _ssrc);
			if (mine != null)
			{
				// Fraction lost is 8-bit fixed point, so 64 means 0.25; the send codec is told
				// about it.
				_remoteFractionLost = mine.FractionLost / 256.0;
				_tx?.Codec.OnRemoteLoss(mine.FractionLost / 256.0);
				if (Rtcp.RttMs(arrOn32, mine.Lsr, mine.Dlsr) is { } rtt)
					_rttMs = rtt;
			}
		}
	}

	// ---------------------------------------------------------------- capture → wire

	/// <summary>Microphone frames (audio thread): resample, then send on the codec's own ptime grid.</summary>
	public void OnCapture(short[] pcm, int rate)
	{
		if (_closed) return;
		// The microphone level is measured before mute or hold checks.
		Volatile.Write(ref _levelOut, Tones.Rms(pcm) / 32768.0);
		lock (_txLock)
		{
			var tx = _tx;
			if (tx == null || !tx.Send) return;
			var res = _capRes;
			// The resampler is rebuilt whenever either the device rate or the codec rate changes.
			if (res == null || res.From != rate || res.To != tx.Codec.SampleRate)
				res = _capRes = new PolyResampler(rate, tx.Codec.SampleRate);
			_capFifo.Append(res.Process(pcm));
			// Samples per frame: for example, 8000 Hz × 20 ms / 1000 gives 160.
			var frame = tx.Codec.SampleRate * tx.PtimeMs / 1000;
			while (_capFifo.Count >= frame)
			{
				SendFrame(tx, _capFifo.Take(frame));
				// Recording the capture time tells Tick that mic frames are flowing, so it does
				// not add silence frames.
				_lastCaptureSendMs = _now();
			}
			// Keep the fifo bounded if capture outruns the send clock (e.g. a timer wedge).
			if (_capFifo.Count > 3 * frame) _capFifo.KeepLast(frame);
		}
	}

	/// <summary>Output frames (audio thread): one jitter-buffer pull per callback.</summary>
	public void FillPlayout(short[] output, int rate)
	{
		var rx = _rx;
		// The rate is read from the same snapshot as the buffer.
		var jb = _jb; // snapshot: switches replace the buffer and its tap rate together
		var jr = jb.Rate;
		var res = _playRes;
		if (res == null || res.From != jr || res.To != rate) res = _playRes = new PolyResampler(jr, rate);
		// The loop pulls 10 ms chunks until the request can be filled; for example, 80 samples at
		// 8000 Hz resample to 480 at 48000 Hz.
		while (_playFifo.Count < output.Length)
		{
			var pcm = rx != null && rx.Recv && !_closed
				? jb.Pull(jr / 100) // exactly 10 ms at the jitter buffer's native rate
				: new short[jr / 100];
			_playFifo.Append(res.Process(pcm));
		}
		// Resampled samples beyond the request stay in the fifo for the next callback.
		_playFifo.TakeInto(output);
		Volatile.Write(ref _levelIn, Tones.Rms(output) / 32768.0);
	}

	// ---------------------------------------------------------------- the clock

	private void TickSafe() { try { Tick(); } catch (Exception e) { _log("rtp: такт: " + e.GetType().Name); } }

	private void Tick()
	{
		var tx = _tx;
		if (tx == null) return;
		var now = _now();
		// When mic frames have stopped for three ptimes, silence is sent on a timer; mic frames
		// cancel that timer, and a non-sending session sends only keepalives.
		lock (_txLock)
		{
			// Simplex: no capture frames arriving -> timer-driven silence frames so the
			// remote side never starves.
			if (tx.Send && now - _lastCaptureSendMs >= 3 * tx.PtimeMs)
			{
				// First simplex frame after a trigger: establish the timer deadline.
				if (_timerDue == 0 || now - _timerDue > 10 * tx.PtimeMs)
					_timerDue = now;
				// Emit every frame that is now due (at most 5 per tick).
				var guard = 0;
				// Catch-up is bounded per tick; for example, with ptime 20, _timerDue 60 and now
				// 100, frames go at 60, 80 and 100, and _timerDue becomes 120.
				while (now >= _timerDue && guard++ < 5)
				{
					SendFrame(tx, new short[tx.Codec.SampleRate * tx.PtimeMs / 1000]);
					_timerDue += tx.PtimeMs;
				}
			}
			else if (tx.Send)
			{
				// Duplex: mic frames are arriving – reset timer for the next simplex trigger.
				_timerDue = 0;
			}
			else if (_remoteRtp != null && now - _lastSentMs >= _cfg.KeepaliveMs)
			{
				// Not sending media: keep the NAT pinhole open.
				SendRaw(tx, new RtpPacket { Pt = tx.Pt, Seq = NextSeq(), Timestamp = _nextTs, Ssrc = _ssrc }.Build());
			}
		}
	}

	/// <summary>
	/// Returns the current number and wraps at 16 bits, so 65535 is followed by 0.
	/// </summary>
	private int NextSeq() { var s = _seq; _seq = (_seq + 1) & 0xFFFF; return s; }

	private void SendFrame(Tx t, short[] pcmIn)
	{
		// Without a destination the timestamp still advances, so the timeline stays continuous
		// once a destination is learned.
		if (_remoteRtp == null) { _nextTs += (uint)t.Frame; return; }
		var now = _now();
		// After a gap of more than four ptimes, the timestamp jumps by the gap; for example, 200
		// ms with ptime 20 at 8000 Hz adds 1440 before the usual 160.
		if (_lastSentMs != 0 && now - _lastSentMs > 4 * t.PtimeMs)
		{
			_nextTs += (uint)((now - _lastSentMs - t.PtimeMs) * t.Codec.Clock / 1000);
			_marker = true; // re-arm so resuming talkspurt sets M
		}
		if (t.Dtmf == "rfc4733" && t.TePt != null)
		{
			// A DTMF packet takes this frame's slot, and the voice timestamp still advances one
			// frame.
			if (DtmfStep(t)) { _nextTs += (uint)t.Frame; return; }
		}
		// Muting sends encoded silence instead of stopping the stream.
		var pcm = _muted ? new short[pcmIn.Length] : pcmIn;
		if (t.Dtmf == "inband") pcm = InbandStep(t, pcm);
		var pkt = new RtpPacket { Marker = _marker, Pt = t.Pt, Seq = NextSeq(), Timestamp = _nextTs, Ssrc = _ssrc, Payload = t.Codec.Encode(pcm) }.Build();
		_marker = false;
		Interlocked.Add(ref _payloadBytesSent, pcm.Length);
		SendRaw(t, pkt);
		_nextTs += (uint)t.Frame;
	}

	/// <summary>One tick's worth of RFC 4733 telephone-event traffic; false -> a normal frame is due.</summary>
	private bool DtmfStep(Tx t)
	{
		var payloads = _evPayloads;
		if (payloads == null)
		{
			// The gap after a digit is paid off one ptime per frame before the next digit starts.
			if (_gapLeftMs > 0) { _gapLeftMs -= t.PtimeMs; return false; }
			if (!_dtmfQueue.TryDequeue(out var next)) return false;
			payloads = _evPayloads = Rfc4733.EventPayloads(Rfc4733.EventOf(next.C)!.Value, next.DurationMs, 10, t.PtimeMs, t.Codec.Clock);
			_evIdx = 0;
			// Every packet of one event carries the timestamp at which the event began.
			_evTs = _nextTs;
			_gapLeftMs = next.GapMs;
		}
		var e = payloads[_evIdx];
		SendRaw(t, new RtpPacket { Marker = _evIdx == 0, Pt = t.TePt!.Value, Seq = NextSeq(), Timestamp = _evTs, Ssrc = _ssrc, Payload = Rfc4733.Encode(e) }.Build());
		// After the last event packet, the next voice packet carries the marker bit again.
		if (++_evIdx >= payloads.Count) { _evPayloads = null; _marker = true; }
		return true;
	}

	/// <summary>In-band DTMF: the outgoing PCM is replaced by the tone while a digit plays.</summary>
	private short[] InbandStep(Tx t, short[] pcm)
	{
		if (_inbandChar == null)
		{
			if (_gapLeftMs > 0) { _gapLeftMs -= t.PtimeMs; return pcm; }
			if (!_dtmfQueue.TryDequeue(out var next)) return pcm;
			_inbandChar = next.C;
			// The digit length in samples: for example, 100 ms at 8000 Hz gives 800.
			_inbandLeft = t.Codec.SampleRate * next.DurationMs / 1000;
			_inbandPos = 0;
			_gapLeftMs = next.GapMs;
		}
		var c = _inbandChar.Value;
		// On the last frame of a digit the tone is shorter than the frame, and the rest of the
		// frame is left silent.
		var n = Math.Min(pcm.Length, _inbandLeft);
		var tone = Tones.Dtmf(c, t.Codec.SampleRate, _inbandPos, n);
		var outBuf = new short[pcm.Length];
		Array.Copy(tone, outBuf, n);
		_inbandPos += n;
		_inbandLeft -= n;
		if (_inbandLeft <= 0) _inbandChar = null;
		return outBuf;
	}

	private void SendRaw(Tx t, byte[] rtp)
	{
		var dst = _remoteRtp;
		var sock = _rtpSock;
		// Destination and socket are snapshots, so a concurrent Rebind or learn cannot change them
		// mid-send.
		if (dst == null || sock == null) return;
		var wire = t.Srtp?.ProtectRtp(rtp) ?? rtp;
		// Send errors are ignored, and counters and _lastSentMs change only after a successful
		// send.
		try { sock.SendTo(wire, dst); Interlocked.Increment(ref _packetsSent); Interlocked.Add(ref _bytesSent, wire.Length); _lastSentMs = _now(); }
		catch (Exception) { }
	}

	// ---------------------------------------------------------------- RTCP

	private void ScheduleRtcp()
	{
		if (_closed) return;
		// The delay is randomised between 0.5 and 1.5 intervals; for example, 5000 ms gives
		// 2500..7500 ms.
		var due = (long)(_cfg.RtcpIntervalMs * (0.5 + Random.Shared.NextDouble()));
		var old = _rtcpTimer;
		_rtcpTimer = new Timer(_ => Post(() =>
		{
			try { SendRtcp(false); } catch (Exception e) { _log("rtp: rtcp: " + e.GetType().Name); }
			ScheduleRtcp();
		}), null, due, Timeout.Infinite);
		// The previous timer is disposed only after its replacement exists.
		old?.Dispose();
	}

	private void SendRtcp(bool bye)
	{
		var tx = _tx;
		if (tx == null) return; // nothing sent -> nothing to describe
		// With mux, RTCP shares the RTP socket and destination.
		var dst = _rtcpMux ? _remoteRtp : _remoteRtcp;
		var sock = _rtcpMux ? _rtpSock : _rtcpSock;
		if (dst == null || sock == null) return;
		var now = _now();
		var blocks = new List<ReportBlock>();
		var inSsrc = Interlocked.Read(ref _rxSsrc);
		// A report block is added only once some sender has been heard.
		if (inSsrc >= 0)
		{
			lock (_statsLock)
			{
				var exp = _stats.Expected;
				var rcv = _stats.Received;
				// Loss covers only the interval since the previous report.
				var frac = Rtcp.FractionLost(exp - _prevExpected, rcv - _prevReceived);
				_prevExpected = exp;
				_prevReceived = rcv;
				// DLSR is in 1/65536 s units, so 500 ms since the last SR gives 32768; it is zero
				// if no SR has arrived.
				var dlsr = _lastSrArrivalMs == 0 ? 0 : (uint)((now - _lastSrArrivalMs) * 65536 / 1000);
				// Cumulative loss is clamped to the signed 24-bit range of the report field.
				blocks.Add(new ReportBlock(Ssrc: (uint)inSsrc, FractionLost: frac,
					CumulativeLost: (int)Math.Clamp(_stats.Lost, -8388608, 8388607), ExtHighestSeq: (uint)_stats.ExtendedMax,
					Jitter: (uint)_jitter.Jitter, Lsr: _lastSrMiddle, Dlsr: dlsr));
			}
		}
		var pkts = Interlocked.Read(ref _packetsSent);
		// An SR is sent only if packets went out since the last report.
		var includeSr = pkts > _lastRtcpPacketsSent;
		_lastRtcpPacketsSent = pkts;
		byte[] compound;
		if (includeSr)
		{
			var (s, f) = Rtcp.NtpOf(now);
			compound = Rtcp.BuildSr(new RtcpPacket.Sr(_ssrc, s, f, _nextTs, (uint)pkts,
				(uint)Interlocked.Read(ref _payloadBytesSent), blocks));
		}
		else
			compound = Rtcp.BuildRr(new RtcpPacket.Rr(_ssrc, blocks));
		// SDES CNAME is appended to each compound packet, and BYE is appended last when closing.
		compound = Combine(compound, Rtcp.BuildSdesCname(_ssrc, _cname));
		if (bye) compound = Combine(compound, Rtcp.BuildBye(_ssrc));
		var wire = tx.Srtp?.ProtectRtcp(compound) ?? compound;
		try { sock.SendTo(wire, dst); } catch (Exception) { }
	}

	private static byte[] Combine(byte[] a, byte[] b)
	{
		var o = new byte[a.Length + b.Length];
		a.CopyTo(o, 0);
		b.CopyTo(o, a.Length);
		return o;
	}

	// ---------------------------------------------------------------- health

	private void Watchdog()
	{
		var n = _cur;
		// There is no check before media is negotiated, during early media, or before final media
		// starts the window.
		if (n == null || _early || _watchStartMs == 0) return;
		var rx = _rx;
		if (rx == null) return;
		// Hold in either direction or receive-off means silence is expected, so any warning is
		// cleared.
		if (!rx.Recv || n.RemoteHold || _localHold)
		{
			_warned = false;
			return;
		}
		// Silence is measured from the later of the last packet and the window start, so a fresh
		// answer gets the full grace period.
		var silence = _now() - Math.Max(Interlocked.Read(ref _lastRxMs), _watchStartMs);
		if (silence >= _cfg.NoMediaWarnMs && !_warned)
		{
			_warned = true;
			_log($"rtp: нет пакетов собеседника {silence / 1000} с");
			_ev(new RtpMediaEvent.NoMediaWarning(silence));
		}
		// A timeout reports "failed" once, and Alive reverses it if packets return.
		if (silence >= _cfg.NoMediaTimeoutMs && !_timedOut)
		{
			_timedOut = true;
			_log($"rtp: таймаут медиа {silence / 1000} с");
			_ev(new RtpMediaEvent.MediaTimeout(silence));
			_cb.OnState("failed");
		}
	}

	private sealed record Tx(IAudioCodec Codec, int Pt, int? TePt, int PtimeMs, SrtpContext? Srtp, bool Send, string Dtmf)
	{
		/// <summary>
		/// Frame length in RTP clock units: for example, clock 8000 with ptime 20 gives 160.
		/// </summary>
		public int Frame => Codec.Clock * PtimeMs / 1000;
	}

	private sealed record DtmfItem(char C, int DurationMs, int GapMs);

	/// <summary>
	/// PT-to-decoder map, telephone-event PT, receive SRTP context, whether audio is buffered, and
	/// the clock used for jitter.
	/// </summary>
	private sealed record Rx(IReadOnlyDictionary<int, IAudioCodec> PtMap, int? TePt, SrtpContext? Srtp, bool Recv, int Clock);
}
