/*
 * Drives one media session in a page-hosted WebRTC engine by sending JSON commands tagged with
 * this session's id through the owning factory. Call sends a command and awaits the reply; Fire
 * sends it without waiting. Creating an offer or answer goes through SetLocalAsync, which sets the
 * local description and then parks the caller. The caller stays parked until the GatherTracker for
 * that ICE credential set reaches a decision; only then is the final local SDP fetched. Page
 * events arrive through OnEvent, update the current tracker under _lock, and call Evaluate, which
 * either arms a one-shot re-check timer or releases that generation's waiters. The current
 * tracker, the waiter list, the finished reports and the closed flag are all shared state guarded
 * by _lock, and release actions run outside it.
 */
using System.Text.Json.Nodes;

namespace Garvora.Voip.Rtc;

public sealed class RtcMediaSession : IMediaSession, IEchoProbeMedia
{
	/// <summary>
	/// Carries every command to the page, and is told through Forget to drop this session when it
	/// closes.
	/// </summary>
	private readonly RtcMediaFactory _owner;
	private readonly MediaCallbacks _callbacks;
	/// <summary>
	/// Passed into each new GatherTracker; records whether ICE servers were configured when the
	/// session was created.
	/// </summary>
	private readonly bool _serversConfigured;
	private readonly Lock _lock = new();
	/// <summary>
	/// Maps each ufrag to the report of its first real resolution; this class only ever adds
	/// entries.
	/// </summary>
	private readonly Dictionary<string, GatherReport> _finished = [];
	/// <summary>
	/// One entry per caller parked in SetLocalAsync, paired with the tracker generation it waits on
	/// and the action that completes its gate.
	/// </summary>
	private readonly List<(GatherTracker Gather, Action Release)> _waiters = [];
	/// <summary>
	/// The tick at construction, used to backdate the start time of the first gather.
	/// </summary>
	private readonly int _poolStartedAt = Clock();
	private bool _closed;
	/// <summary>
	/// The last ICE connection state reported by the page, set to "failed" when the host is lost;
	/// StatsAsync falls back to it.
	/// </summary>
	private string _iceState;
	private GatherTracker? _tracker;
	/// <summary>
	/// A one-shot timer that re-runs Evaluate after a Wait decision; each new Wait replaces it.
	/// </summary>
	private Timer? _gatherTimer;

	private const int PoolSurfaceMs = 1500;

	/// <summary>
	/// Backdates the first gather to when the pool started, but by no more than 6500 ms. For
	/// example, poolStartedAt=1000 and now=10000 give max(1000, 3500) = 3500. If the pool tick is
	/// ahead of now, as after the masked clock wraps, the result is now.
	/// </summary>
	internal static int FirstGatherStart(int poolStartedAt, int now)
	{
		return poolStartedAt > now ? now : Math.Max(poolStartedAt, now - (5000 + PoolSurfaceMs));
	}

	public string Id { get; }
	public bool Video { get; }

	/// <summary>A local ICE candidate line the page gathered (trickle ICE).</summary>
	public event Action<string>? LocalCandidate;

	internal RtcMediaSession(RtcMediaFactory owner, string id, bool serversConfigured, bool video, MediaCallbacks callbacks)
	{
		_owner = owner;
		Id = id;
		_serversConfigured = serversConfigured;
		Video = video;
		_callbacks = callbacks;
	}

	/// <summary>
	/// Masks the 64-bit tick count to a non-negative int, so the value wraps roughly every 24.8
	/// days.
	/// </summary>
	private static int Clock() => (int)(Environment.TickCount64 & int.MaxValue);

	private bool IsClosed
	{
		get { lock (_lock) return _closed; }
	}

	/// <summary>
	/// The base command: the op name plus this session's id under "s".
	/// </summary>
	private JsonObject Cmd(string op) => new() { ["op"] = op, ["s"] = Id };

	public async Task<string> CreateOfferAsync(bool hold, bool iceRestart)
	{
		if (IsClosed)
			throw new VoipException("media closed");
		var cmd = Cmd("offer");
		cmd["hold"] = hold;
		cmd["iceRestart"] = iceRestart;
		// The SDP the page creates is not returned directly; SetLocalAsync returns the description
		// as it stands after gathering. iceRestart also acts as the "fresh" flag, which forces a
		// new gather generation.
		var jsep = (await _owner.Call(cmd).ConfigureAwait(false)).GetString() ?? throw new VoipException("createOffer");
		return await SetLocalAsync("offer", jsep, iceRestart).ConfigureAwait(false);
	}

	public async Task<string> CreateAnswerAsync(string remoteOffer, bool hold)
	{
		if (IsClosed)
			throw new VoipException("media closed");
		var cmd = Cmd("answer");
		cmd["sdp"] = remoteOffer;
		cmd["hold"] = hold;
		var jsep = (await _owner.Call(cmd).ConfigureAwait(false)).GetString() ?? throw new VoipException("createAnswer");
		// An answer is never fresh, so repeating an answer under the same ufrag reuses the current
		// tracker.
		return await SetLocalAsync("answer", jsep, false).ConfigureAwait(false);
	}

	public async Task SetRemoteAnswerAsync(string sdp, bool provisional)
	{
		if (IsClosed)
			throw new VoipException("media closed");
		var cmd = Cmd("setRemote");
		// A provisional answer is applied as type "pranswer".
		cmd["type"] = provisional ? "pranswer" : "answer";
		cmd["sdp"] = sdp;
		await _owner.Call(cmd).ConfigureAwait(false);
	}

	public async Task RollbackAsync()
	{
		if (IsClosed)
			return;
		// Anyone still parked in SetLocalAsync belongs to the generation the rollback is
		// discarding — letting the dialogue task return would offer an SDP the engine no longer
		// holds, so it is resolved here
		ReleaseWaiters();
		await _owner.Call(Cmd("rollback")).ConfigureAwait(false);
	}

	public bool SetIceServers(IReadOnlyList<IceServer> iceServers, bool relayOnly = false)
	{
		if (IsClosed)
			return false;
		var cmd = Cmd("setConfig");
		cmd["ice"] = RtcMediaFactory.IceJson(iceServers);
		cmd["relay"] = relayOnly;
		// Sent without awaiting a reply; true only means the session was open when the command
		// went out.
		_owner.Fire(cmd);
		return true;
	}

	public void SetMuted(bool muted)
	{
		var cmd = Cmd("mute");

		cmd["on"] = muted;
		_owner.Fire(cmd);
	}

	public void SetVideoEnabled(bool enabled)
	{
		var cmd = Cmd("camera");

		cmd["on"] = enabled;
		_owner.Fire(cmd);
	}

	public bool InsertDtmf(string tones, int durationMs, int gapMs)
	{
		if (IsClosed)
			return false;
		var cmd = Cmd("dtmf");
		cmd["tones"] = tones;
		cmd["dur"] = durationMs;
		cmd["gap"] = gapMs;
		_owner.Fire(cmd);
		return true;
	}

	public async Task<MediaStats> StatsAsync()
	{
		if (IsClosed)
			throw new VoipException("media closed");
		var json = await _owner.Call(Cmd("stats")).ConfigureAwait(false);
		var entries = json.TryGetProperty("entries", out var e)
			? StatsSummary.FromJson(e) : [];
		string ice;
		lock (_lock)
			ice = _iceState;
		// A string "ice" value in the reply replaces the cached state; otherwise the cached state
		// is kept.
		if (json.TryGetProperty("ice", out var i) && i.ValueKind == System.Text.Json.JsonValueKind.String)
			ice = i.GetString();
		return StatsSummary.Summarize(entries, ice);
	}

	/// <summary>The page's raw getStats() entries.</summary>
	public async Task<IReadOnlyList<StatEntry>> RawStatsAsync()
	{
		if (IsClosed)
			throw new VoipException("media closed");
		var json = await _owner.Call(Cmd("stats")).ConfigureAwait(false);
		return json.TryGetProperty("entries", out var e) ? StatsSummary.FromJson(e) : [];
	}

	/// <summary>Hands a remote ICE candidate line (trickle ICE) to the page.</summary>
	public async Task AddRemoteCandidateAsync(string candidate)
	{
		if (IsClosed)
			return;
		var cmd = Cmd("candidate");
		cmd["cand"] = candidate;
		await _owner.Call(cmd).ConfigureAwait(false);
	}

	public async Task<bool> EchoArmAsync(EchoProbeSpec spec)
	{
		if (IsClosed)
			return false;
		var cmd = Cmd("echoArm");
		cmd["spec"] = new JsonObject
		{
			["bursts"] = spec.Bursts,
			["periodMs"] = spec.PeriodMs,
			["chirpMs"] = spec.ChirpMs,
			["leadMs"] = spec.LeadMs,
			["tailMs"] = spec.TailMs,
			["amplitude"] = spec.Amplitude
		};
		var v = await _owner.Call(cmd).ConfigureAwait(false);
		// Only a JSON true counts as armed; any other reply, including a missing one, gives false.
		return v.ValueKind == System.Text.Json.JsonValueKind.True;
	}

	public async Task<EchoProbeLive> EchoLiveAsync()
	{
		if (IsClosed)
			return new EchoProbeLive(false, false, -1, false);
		var v = await _owner.Call(Cmd("echoLive")).ConfigureAwait(false);
		return new EchoProbeLive(
			IsTrue(v, "rxFlowing"),
			IsTrue(v, "heard"),
			v.ValueKind == System.Text.Json.JsonValueKind.Object && v.TryGetProperty("quietMs", out var q) && q.ValueKind == System.Text.Json.JsonValueKind.Number ? (long)q.GetDouble() : -1,
			IsTrue(v, "done"));
	}

	public Task EchoStartAsync() => IsClosed ? Task.CompletedTask : _owner.Call(Cmd("echoStart"));

	public async Task<EchoProbeCapture?> EchoFinishAsync()
	{
		if (IsClosed)
			return null;
		var v = await _owner.Call(Cmd("echoFinish")).ConfigureAwait(false);
		return ParseCapture(v);
	}

	public void EchoCancel() { if (!IsClosed) _owner.Fire(Cmd("echoCancel")); }

	public async Task<bool> EchoServeAsync(bool on, int delayMs = 0)
	{
		var cmd = Cmd("echoServe");
		cmd["on"] = on;
		cmd["delayMs"] = delayMs;
		var v = await _owner.Call(cmd).ConfigureAwait(false);
		return v.ValueKind == System.Text.Json.JsonValueKind.True;
	}

	public static EchoProbeCapture? ParseCapture(System.Text.Json.JsonElement v)
	{
		if (v.ValueKind != System.Text.Json.JsonValueKind.Object)
			return null;
		// rec is base64 of little-endian 16-bit PCM. Each byte pair becomes a signed sample stored
		// unscaled as a float; for example, bytes 0xFF, 0x7F give 32767.
		var rec = v.TryGetProperty("rec", out var e) && e.ValueKind == System.Text.Json.JsonValueKind.String ? Convert.FromBase64String(e.GetString() ?? "") : [];
		// Integer division drops an odd trailing byte.
		var pcm = new float[rec.Length / 2];
		for (var k = 0; k < pcm.Length; k++)
			pcm[k] = (short)(rec[2 * k] | rec[2 * k + 1] << 8);
		// Each non-numeric burst entry becomes -1.
		var bursts = v.TryGetProperty("bursts", out var b) && b.ValueKind == System.Text.Json.JsonValueKind.Array ? b.EnumerateArray().Select(x => x.ValueKind == System.Text.Json.JsonValueKind.Number ? x.GetDouble() : -1.0).ToList() : [];
		// Defaults are rate 48000 and step 6, and step is clamped to at least 1.
		return new(I(v, "rate", 48000), Math.Max(1, I(v, "step", 6)), pcm, bursts, B(v, "heard"), B(v, "rxFlowing"));
		static int I(System.Text.Json.JsonElement g, string k, int d) => g.TryGetProperty(k, out var x) && x.ValueKind == System.Text.Json.JsonValueKind.Number ? (int)x.GetDouble() : d;
		static bool B(System.Text.Json.JsonElement g, string k) => g.TryGetProperty(k, out var x) && x.ValueKind == System.Text.Json.JsonValueKind.True;
	}

	public void Close()
	{
		List<Action> release;
		lock (_lock)
		{
			// The _closed flag makes repeated calls return at once.
			if (_closed)
				return;
			_closed = true;
			_tracker?.Supersede();
			release = [.. _waiters.Select(w => w.Release)];
			_waiters.Clear();
			// Cleared under the lock, so no timer wake-up is pending after close; Evaluate also
			// checks _closed itself.
			_gatherTimer?.Dispose();
			_gatherTimer = null;
		}
		// Released callers resume in SetLocalAsync and find the tracker superseded or the session
		// closed.
		foreach (var r in release)
			r();
		_owner.Fire(Cmd("close"));
		_owner.Forget(Id);
	}

	// The channel went away without a goodbye — the one case close notifies no one.
	internal void OnHostLost()
	{
		lock (_lock)
		{
			if (_closed)
				return;
			// The state is set and the callback fires only for a session not yet closed.
			_iceState = "failed";
		}
		_callbacks.OnState("failed");
	}

	// ---- negotiation ---------------------------------------------------------------

	private async Task<string> SetLocalAsync(string type, string sdp, bool fresh)
	{
		// The ufrag read from the SDP names the credential generation; it may be null.
		var ufrag = GatherTracker.UfragOfSdp(sdp);
		GatherTracker gather;
		bool settled;
		GatherTracker.Decision decision;
		List<Action> superseded = [];
		// Already settled under the same ufrag is the identical type repeated, not a new
		// generation; ICE renewal keeps credentials, ICE restart mints them anew.
		lock (_lock)
		{
			var current = _tracker;
			if (!fresh && current != null && current.Ufrag == ufrag && !current.IsSuperseded)
			{
				gather = current;
			}
			else if (!fresh && ufrag != null && _finished.TryGetValue(ufrag, out var revisited))
			{
				// A glare loser re-offers with the winner's credentials: this generation's
				// own result is still known, there is nothing left to wait for
				gather = new GatherTracker(ufrag, Clock(), _serversConfigured, false, GatherTracker.SrflxGraceMs, GatherTracker.CeilingMs);
				gather.Adopt(revisited);
			}
			else
			{
				// Fresh or new credentials: the old tracker is superseded and its waiters
				// detached. Their releases are collected here and run after the lock is left.
				current?.Supersede();
				foreach (var w in _waiters.Where(w => ReferenceEquals(w.Gather, current)))
					superseded.Add(w.Release);
				_waiters.RemoveAll(w => ReferenceEquals(w.Gather, current));
				var now = Clock();
				// The first generation starts at the backdated pool time and later ones start now;
				// the fourth argument passes whether an earlier tracker existed.
				gather = new GatherTracker(ufrag, current == null ? FirstGatherStart(_poolStartedAt, now) : now, _serversConfigured, current != null, GatherTracker.SrflxGraceMs, GatherTracker.CeilingMs);
				_tracker = gather;
			}
		}
		foreach (var r in superseded)
			r();
		var cmd = Cmd("setLocal");
		cmd["type"] = type;
		cmd["sdp"] = sdp;
		await _owner.Call(cmd).ConfigureAwait(false);
		// Setting the description may synchronously drain over stale candidates and settle
		// whatever the caller arrived with — that verdict is what tells the caller to keep
		// waiting rather than ship an incomplete SDP
		var gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
		lock (_lock)
		{
			// A generation counts as settled if it already has a result, is no longer the current
			// tracker, or the session has closed.
			settled = gather.Done != null || !ReferenceEquals(gather, _tracker) || _closed;
			// The waiter is registered under the same lock as the check, so an Evaluate cannot
			// resolve the generation between the two steps unseen.
			if (!settled)
				_waiters.Add((gather, () => gate.TrySetResult()));
		}
		if (settled)
			gate.TrySetResult();
		else
			Evaluate();
		await gate.Task.ConfigureAwait(false);
		lock (_lock)
			decision = gather.Decide(Clock());
		if (decision is GatherTracker.Decision.Done d)
		{
			if (d.Report.NoPath)
				throw new IceNoPathException(d.Report);
			if (IsClosed)
				throw new VoipException("media closed");
			// Fetches the final local description from the page; a null or non-string reply is
			// reported as "media closed".
			return await _owner.Call(Cmd("local")).ConfigureAwait(false) is { } local
				? local.GetString() ?? throw new VoipException("media closed")
				: throw new VoipException("media closed");
		}
		throw new VoipException("gather superseded");
	}

	// Must not be held while `release` runs and must not be re-entered from inside one: the
	// continuations it gates read back into the engine already
	private void ReleaseWaiters()
	{
		List<Action> release;
		lock (_lock)
		{
			// Releases every waiter, whatever generation it belongs to.
			release = [.. _waiters.Select(w => w.Release)];
			_waiters.Clear();
		}
		foreach (var r in release)
			r();
	}

	// ---- gather tracking -----------------------------------------------------------

	// Recomputes under the lock and schedules the timer wake-up; release runs outside the lock.
	private void Evaluate()
	{
		GatherTracker gather;
		GatherTracker.Decision decision;
		bool firstEvent;
		List<Action> release = [];
		lock (_lock)
		{
			if (_tracker == null || _closed)
				return;
			gather = _tracker;
			// Read before Decide, so OnGather fires and _finished is written only on a
			// generation's first resolution.
			firstEvent = gather.Done == null;
			decision = gather.Decide(Clock());
			if (decision is GatherTracker.Decision.Wait wait)
			{
				_gatherTimer?.Dispose();
				// A pending wake-up is replaced. Any decision other than Wait leaves the existing
				// timer alone.
				_gatherTimer = new Timer(_ => Evaluate(), null, wait.Ms, Timeout.Infinite);
				return;
			}
			// Only waiters of the current generation are released.
			foreach (var w in _waiters.Where(w => ReferenceEquals(w.Gather, gather)))
				release.Add(w.Release);
			_waiters.RemoveAll(w => ReferenceEquals(w.Gather, gather));
			// A genuine resolution (never a superseded generation), remembered so a glare
			// loser re-offering with the same credentials finds its outcome instead of
			// waiting out a second full settle
			if (decision is GatherTracker.Decision.Done done && firstEvent && gather.Ufrag != null)
				_finished[gather.Ufrag] = done.Report;
		}
		// The gather callback runs outside the lock, before the waiters resume.
		if (decision is GatherTracker.Decision.Done d && firstEvent)
			_callbacks.OnGather?.Invoke(d.Report);
		foreach (var r in release)
			r();
	}

	// ---- events --------------------------------------------------------------------

	internal void OnEvent(string ev, System.Text.Json.JsonElement m)
	{
		switch (ev)
		{
			case "ice":
				{
					var s = m.GetProperty("state").GetString() ?? "unknown";
					bool closed;
					lock (_lock)
					{
						_iceState = s;
						closed = _closed;
					}
					// After close the cached state still updates, but the callback is suppressed.
					if (!closed)
						_callbacks.OnState(s);
					break;
				}
			case "gathering":
				lock (_lock)
				{
					if (_tracker is { } gather)
						gather.OnState(m.GetProperty("state").GetString() ?? "new");
				}
				Evaluate();
				break;
			case "cand":
				{
					var c = m.GetProperty("cand").GetString() ?? "";
					string? u = m.TryGetProperty("url", out var x) && x.ValueKind == System.Text.Json.JsonValueKind.String ? x.GetString() : null;
					lock (_lock)
					{
						if (_tracker is { } gather)
							gather.OnCandidate(c, u, Clock());
					}
					Evaluate();
					// An empty candidate string is passed to the tracker but is not forwarded as a
					// local candidate.
					if (c.Length > 0 && !IsClosed)
						LocalCandidate?.Invoke(c);
				}
				break;
			case "canderr":
				{
					var url = m.TryGetProperty("url", out var u) && u.ValueKind == System.Text.Json.JsonValueKind.String ? u.GetString() : null;
					// When the code is absent or not a number, it becomes 0.
					var code = m.TryGetProperty("code", out var c) && c.ValueKind == System.Text.Json.JsonValueKind.Number ? c.GetInt32() : 0;
					var text = m.TryGetProperty("text", out var t) && t.ValueKind == System.Text.Json.JsonValueKind.String ? t.GetString() : null;
					lock (_lock)
					{
						// With no tracker yet, the error is dropped and OnEvent returns.
						if (_tracker is not { } gather)
							return;
						gather.OnError(url, code, text);
					}
					// An error alone moves nothing — only the settle timer reads the verdict off
					// the ledger
					break;
				}
			case "video":
				{
					// Video toggles are ignored for audio-only sessions.
					if (Video)
						_callbacks.OnRemoteVideo(m.TryGetProperty("on", out var o) && o.ValueKind == System.Text.Json.JsonValueKind.True);
					break;
				}
		}
	}

	/// <summary>
	/// True only when v is an object whose property k is the JSON literal true.
	/// </summary>
	internal static bool IsTrue(System.Text.Json.JsonElement v, string k) => v.ValueKind == System.Text.Json.JsonValueKind.Object && v.TryGetProperty(k, out var x) && x.ValueKind == System.Text.Json.JsonValueKind.True;
}
