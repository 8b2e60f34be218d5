namespace VelreVan.Intercom;

using System.Text.Json;
using VelreVan.Api;
using Garvora.Voip.Cloud;
using Garvora.Voip.Rtc;

/// <see cref="TalkEntry"/> – what the intercom screen button shows: hidden,
/// greyed with its reason, or live.
/// <param name="Visible">False when the button is not shown.</param>
/// <param name="ExplainKey">Why it is greyed – <see langword="null"/> = live.</param>
/// <param name="OpenCount">Open channels in its AOR — the screen’s kicker.</param>
public sealed record TalkEntry(bool Visible, string? ExplainKey, int OpenCount)
{
	/// <summary>Not the intercom now: its button hides.</summary>
	public static readonly TalkEntry Hidden = new(false, null, 0);
}

/// <see cref="TalkStartResult"/> – the outcome of <see cref="TalkHub.StartAsync"/>.
/// <param name="Session">The opened session; <c>null</c> on any failure.</param>
/// <param name="ErrorKey">The alert’s message key; <c>null</c> on success.</param>
public sealed record TalkStartResult(TalkSession? Session, string? ErrorKey);

/// <see cref="TalkHub"/> – the intercom rooms of one stand: the device link, the
/// invites that arrived, and the one talk on the air.
public sealed class TalkHub(
	PhoneApi api,
	Func<CancellationToken, Task<IntercomPlace?>> placeOf,
	Func<RtcMediaFactory?> media,
	Func<CancellationToken, Task<string?>> idToken,
	ICloudSocketFactory? sockets = null,
	TimeProvider? time = null,
	Action<string>? log = null) : IDisposable
{
	/// Invites older than this fall off the ring-tone list.
	public static readonly TimeSpan InviteTtl = TimeSpan.FromSeconds(60);

	readonly Action<string> _log = log ?? (static _ => { });
	readonly TimeProvider _time = time ?? TimeProvider.System;
	readonly Lock _lock = new();
	readonly List<(TalkInvite Invite, DateTimeOffset At)> _invites = [];

	TalkLink? _link;
	IntercomPlace? _place;
	TalkMedia? _bridge;
	RtcMediaFactory? _bridgeOf;
	ITimer? _sweep;

	public event Action? Changed;
	public event Action<TalkInvite>? InviteArrived;

	/// The screen button: hidden, greyed with its reason, or live.
	public TalkEntry Entry { get; private set; } = TalkEntry.Hidden;

	/// The roster the last fetch produced (the picker’s source).
	public TalkRoster Roster { get; private set; } = TalkRoster.None;

	/// This device’s remembered stands and the stand policy.
	public TalkStands Stands { get; private set; } = TalkStands.None;

	/// Every open channel in the AOR — the swipe-down sheet's rows.
	/// Empty when nothing is open.
	public IReadOnlyList<TalkChannel> OpenTalks { get; private set; } = [];

	/// The session this hub currently holds.
	public TalkSession? Session { get; private set; }

	/// The device link’s state; no link ⇒ <see cref="TalkLinkStatus.Off"/>.
	public TalkLinkStatus LinkStatus => _link?.Status ?? TalkLinkStatus.Off;

	/// Device’s own code (for its sheet) or <see langword="null"/>.
	public string? LinkCode => _link?.Code;

	/// The current device link, or <see langword="null"/> when there is none.
	public TalkLink? Link => _link;

	/// Invites still worth a ring, newest first.
	public IReadOnlyList<TalkInvite> Invites
	{
		get
		{
			lock (_lock)
			{
				// _invites is appended in arrival order, so Reverse yields newest first; the copy
				// is taken under _lock so callers get a snapshot.
				return [.. _invites.Select(x => x.Invite).Reverse()];
			}
		}
	}

	/// Refresh the screen button: the verdict, and whether the device should link.
	public async Task RefreshEntryAsync(CancellationToken ct = default)
	{
		IntercomPlace? p = await placeOf(ct).ConfigureAwait(false);
		if (p is null)
		{
			StopLink();
			SetEntry(TalkEntry.Hidden);
			return;
		}
		try
		{
			TalkRoster r = await api.TalkRosterAsync(p.OwnerId, p.LocationId, ct).ConfigureAwait(false);
			Roster = r;
			string? explain = r.Available ? null : TalkKeys.ExplainKey(r.Reason);
			int open = 0;
			IReadOnlyList<TalkChannel> talks = [];
			if (r.Available)
			{
				EnsureLink(p);
				try
				{
					talks = await api.TalkListAsync(p.OwnerId, p.LocationId, ct).ConfigureAwait(false);
					open = talks.Count;
				}
				catch (PhoneApiException ex) { _log($"рация: каналы — {ex.Status} {ex.Code}"); }
				// Not awaited. LoadStandsAsync logs its own API failures, and the stands land
				// later through Changed.
				_ = LoadStandsAsync(p, ct);
			}
			else if (Session is null)
			{
				//Not available and no open session — the link closes;
				//an open session keeps its own.
				StopLink();
			}
			bool talksChanged = !talks.Select(c => c.TalkId).SequenceEqual(OpenTalks.Select(c => c.TalkId));
			OpenTalks = talks;
			// Visible when available, or when unavailable with a key to explain it (greyed). If
			// ExplainKey maps the reason to null, the button hides: (false, null, 0).
			TalkEntry e = new(r.Available || explain is not null, explain, open);
			// SetEntry skips equal entries, so a changed channel list behind an unchanged entry
			// needs its own Changed. The id comparison is order-sensitive.
			if (e == Entry && talksChanged)
			{
				Changed?.Invoke();
			}
			else
			{
				SetEntry(e);
			}
		}
		catch (PhoneApiException ex)
		{
			//No verdict — the button hides.
			_log($"рация: вердикт — {ex.Status} {ex.Code}");
			OpenTalks = [];
			SetEntry(TalkEntry.Hidden);
		}
	}

	/// The screen opened: HTTP alone for its stands and one verdict; the link
	/// is started when the roster is available.
	public async Task LoadRosterAsync(CancellationToken ct = default)
	{
		IntercomPlace? p = await placeOf(ct).ConfigureAwait(false);
		if (p is null) { return; }
		try
		{
			// The roster request starts before stands are awaited so both calls overlap; a roster
			// failure surfaces only after the stands finish.
			Task<TalkRoster> rosterTask = api.TalkRosterAsync(p.OwnerId, p.LocationId, ct);
			await LoadStandsAsync(p, ct).ConfigureAwait(false);
			Roster = await rosterTask.ConfigureAwait(false);
			if (Roster.Available) { EnsureLink(p); }
		}
		catch (PhoneApiException ex) { _log($"рация: список — {ex.Status} {ex.Code}"); }
		Changed?.Invoke();
	}

	async Task LoadStandsAsync(IntercomPlace p, CancellationToken ct)
	{
		try
		{
			Stands = await api.IntercomStandsAsync(p.OwnerId, p.LocationId, ct).ConfigureAwait(false);
			Changed?.Invoke();
		}
		catch (PhoneApiException ex) { _log($"рация: стойки — {ex.Status} {ex.Code}"); }
	}

	/// `true` when `extension` is a colleague in the available roster (the picker filter).
	public bool CanTalkTo(string extension) => Roster.Available && Roster.Colleagues.Any(c => c.Ext == extension);

	/// Start a colleague channel or a group one: open it, and join if a socket is
	/// there. Returns the live session, or the alert’s key.
	public async Task<TalkStartResult> StartAsync(string extension, string? group, CancellationToken ct = default)
	{
		IntercomPlace? p = await placeOf(ct).ConfigureAwait(false);
		if (p is null) { return new TalkStartResult(null, "CtrTkErrGeneric"); }
		TalkLink? link = EnsureLink(p);
		if (link is null) { return new TalkStartResult(null, "CtrTkErrGeneric"); }
		if (link.Status == TalkLinkStatus.Refused && link.Code == "caps_required")
		{
			return new TalkStartResult(null, "CtrTkErrUnsupported");
		}
		// An empty extension (a group start) skips the self check.
		if (!string.IsNullOrEmpty(extension) && extension == Roster.MyExt)
		{
			return new TalkStartResult(null, "CtrTkErrSelf");
		}
		TalkChannel ch;
		try
		{
			ch = await api.TalkStartAsync(p.OwnerId, p.LocationId, extension, group, p.UiLang, ct).ConfigureAwait(false);
		}
		catch (PhoneApiException ex)
		{
			_log($"рация: start — {ex.Status} {ex.Code}");
			// A "reason" in the error body takes precedence over the status code.
			string? reason = ex.Body is { } b ? IntercomDevice.Str(b, "reason") : null;
			return new TalkStartResult(null, TalkKeys.ErrorKey(reason ?? ex.Code));
		}
		TalkSession? session = await OpenAsync(p, link, ch).ConfigureAwait(false);
		return new TalkStartResult(session, session?.View.ErrorKey);
	}

	/// Accept an invite: the channel by id, then the room.
	public async Task<TalkStartResult> AcceptAsync(TalkInvite inv, CancellationToken ct = default)
	{
		// The invite stops ringing first, even if fetching or opening the channel then fails.
		Drop(inv.TalkId);
		IntercomPlace? p = await placeOf(ct).ConfigureAwait(false);
		TalkLink? link = p is null ? null : EnsureLink(p);
		if (link is null) { return new TalkStartResult(null, "CtrTkErrGeneric"); }
		TalkChannel ch;
		try
		{
			// p is non-null here: link is only non-null when p was.
			ch = await api.TalkGetAsync(p!.OwnerId, p.LocationId, inv.TalkId, ct).ConfigureAwait(false);
		}
		catch (PhoneApiException ex)
		{
			_log($"рация: канал — {ex.Status} {ex.Code}");
			// A 404 means the channel no longer exists and maps to the talk_gone key.
			return new TalkStartResult(null, TalkKeys.ErrorKey(ex.Status == 404 ? "talk_gone" : ex.Code));
		}
		TalkSession? session = await OpenAsync(p, link, ch).ConfigureAwait(false);
		return new TalkStartResult(session, session?.View.ErrorKey);
	}

	/// The “back into my talk” entries: the held session first, then every
	/// other open channel in the AOR, each by id.
	public IReadOnlyList<IntercomEntryTalk> EntryTalks()
	{
		List<IntercomEntryTalk> r = [];
		if (Session is { View: { Ended: null } } s)
		{
			r.Add(new IntercomEntryTalk(s.TalkId, TalkName(s.Channel)));
		}
		foreach (TalkChannel c in OpenTalks)
		{
			// The held session may also be in OpenTalks; ids keep it listed once.
			if (r.All(x => x.TalkId != c.TalkId)) { r.Add(new IntercomEntryTalk(c.TalkId, TalkName(c))); }
		}
		return r;
	}

	/// The session title of a channel: the group’s name, or the other member’s.
	public static string TalkName(TalkChannel c)
	{
		if (c.Group) { return c.GroupName ?? c.GroupCode ?? ""; }
		TalkMember? other = c.Members.FirstOrDefault(m => m.Id != c.Member);
		// The other member is anyone whose id differs from c.Member; an empty label falls back to
		// the extension, then "".
		return other?.Label is { Length: > 0 } label ? label : other?.Ext ?? "";
	}

	/// Tap a row of the sheet: the held session when it is that one, otherwise
	/// enter it like an accepted invite.
	public async Task<TalkStartResult> JoinAsync(string talkId, CancellationToken ct = default)
	{
		// Tapping the held live session returns it without reopening or refetching.
		if (Session is { View.Ended: null } held && held.TalkId == talkId) { return new TalkStartResult(held, null); }
		Drop(talkId);
		IntercomPlace? p = await placeOf(ct).ConfigureAwait(false);
		TalkLink? link = p is null ? null : EnsureLink(p);
		if (link is null) { return new TalkStartResult(null, "CtrTkErrGeneric"); }
		TalkChannel ch;
		try
		{
			ch = await api.TalkGetAsync(p!.OwnerId, p.LocationId, talkId, ct).ConfigureAwait(false);
		}
		catch (PhoneApiException ex)
		{
			_log($"рация: канал — {ex.Status} {ex.Code}");
			return new TalkStartResult(null, TalkKeys.ErrorKey(ex.Status == 404 ? "talk_gone" : ex.Code));
		}
		TalkSession? session = await OpenAsync(p, link, ch).ConfigureAwait(false);
		return new TalkStartResult(session, session?.View.ErrorKey);
	}

	/// Decline an invite: the head is told, the offer forgotten.
	public void Decline(TalkInvite inv)
	{
		Drop(inv.TalkId);
		_link?.Fire("decline", inv.TalkId);
	}

	/// Claim a stand for this device, then reload the stands.
	public async Task<string?> ClaimStandAsync(string deviceId, CancellationToken ct = default)
	{
		IntercomPlace? p = await placeOf(ct).ConfigureAwait(false);
		if (p is null) { return "CtrTkErrGeneric"; }
		try
		{
			_ = await api.IntercomStandClaimAsync(p.OwnerId, p.LocationId, deviceId, ct).ConfigureAwait(false);
			_ = LoadStandsAsync(p, ct);
			return null;
		}
		catch (PhoneApiException ex)
		{
			_log($"рация: стойка — {ex.Status} {ex.Code}");
			return TalkKeys.ErrorKey(ex.Code is "own_stand" ? "self" : ex.Code);
		}
	}

	async Task<TalkSession?> OpenAsync(IntercomPlace p, TalkLink link, TalkChannel ch)
	{
		// One session at a time: the held one is disposed first, even when no media factory
		// follows and null is returned.
		Close();
		RtcMediaFactory? f = media();
		if (f is null) { return null; }
		// The media bridge survives across sessions while media() returns the same factory
		// instance; a new instance rebuilds it.
		if (_bridge is null || !ReferenceEquals(_bridgeOf, f))
		{
			_bridge?.Dispose();
			_bridge = new TalkMedia(f, _log);
			_bridgeOf = f;
		}
		TalkSession s = new(
			api, p, link, _bridge, ch, Roster.MyLang,
			() => Stands.Policy, _time, _log);
		s.Changed += OnSessionChanged;
		Session = s;
		Changed?.Invoke();
		if (link.Status == TalkLinkStatus.Ready)
		{
			_ = await s.JoinAsync().ConfigureAwait(false);
		}
		else
		{
			//Join once the link comes up, if this is still the session.
			link.Ready += Pending;
			// Runs once, unhooking itself on the first Ready, and joins only if s is still the
			// held session.
			void Pending()
			{
				link.Ready -= Pending;
				if (ReferenceEquals(Session, s)) { _ = s.JoinAsync(); }
			}
		}
		return s;
	}

	void OnSessionChanged(TalkView v)
	{
		// Only the session's end is forwarded; other view changes stay with the session.
		if (v.Ended is not null) { Changed?.Invoke(); }
	}

	public void Close()
	{
		TalkSession? s = Session;
		if (s is null) { return; }
		// Session is cleared before disposal and Changed, so listeners already see no session.
		Session = null;
		s.Changed -= OnSessionChanged;
		s.Dispose();
		Changed?.Invoke();
	}

	TalkLink EnsureLink(IntercomPlace p)
	{
		TalkLink l;
		lock (_lock)
		{
			TalkLinkConfig cfg = new(p.WsUrl, p.Brand, TalkLinkConfig.SocketDeviceId(p.InstallId), p.LocationId);
			// An equal config keeps the current link and its socket.
			if (_link is { } cur && cur.Config == cfg)
			{
				return cur;
			}
			_link?.Dispose();
			if (_link is not null)
			{
				_link.Event -= OnLinkEvent;
				_link.StatusChanged -= OnLinkStatus;
			}
			l = new(cfg, idToken, sockets, _time, _log);
			_link = l;
			_place = p;
			//The invite TTL sweeps on a timer instead of inside every lock.
			_sweep ??= _time.CreateTimer(static o => ((TalkHub)o!).Sweep(), this, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
		}
		// Handlers are attached and the link started after _lock is released, so nothing the link
		// raises runs while _lock is held.
		l.Event += OnLinkEvent;
		l.StatusChanged += OnLinkStatus;
		l.Start();
		return l;
	}

	void StopLink()
	{
		TalkLink? l;
		lock (_lock)
		{
			l = _link;
			_link = null;
			// Invites arrived over this link, so they go with it.
			_invites.Clear();
		}
		if (l is null) { return; }
		l.Event -= OnLinkEvent;
		l.StatusChanged -= OnLinkStatus;
		l.Dispose();
	}

	void OnLinkStatus(TalkLinkStatus _) => Changed?.Invoke();

	void OnLinkEvent(string t, JsonElement m)
	{
		// Only talk.invite events count; an invite for the held session is ignored.
		if (t != "talk.invite" || TalkInvite.Parse(m) is not { } inv
		    || Session?.TalkId == inv.TalkId)
		{
			return;
		}
		lock (_lock)
		{
			// A repeat invite for the same talk replaces the old entry, restarting its age and
			// moving it to newest.
			_invites.RemoveAll(x => x.Invite.TalkId == inv.TalkId);
			_invites.Add((inv, _time.GetUtcNow()));
		}
		InviteArrived?.Invoke(inv);
		Changed?.Invoke();
	}

	void Drop(string talkId)
	{
		bool hit;
		lock (_lock) { hit = _invites.RemoveAll(x => x.Invite.TalkId == talkId) > 0; }
		if (hit) { Changed?.Invoke(); }
	}

	void Sweep()
	{
		DateTimeOffset now = _time.GetUtcNow();
		bool hit;
		lock (_lock)
		{
			hit = _invites.RemoveAll(x =>
				now - x.At > InviteTtl
				|| (x.Invite.ExpiresAt > 0 && x.Invite.ExpiresAt <= now.ToUnixTimeMilliseconds())) > 0;
		}
		if (hit) { Changed?.Invoke(); }
	}

	void SetEntry(TalkEntry e)
	{
		if (e == Entry) { return; }
		Entry = e;
		Changed?.Invoke();
	}

	public void Dispose()
	{
		// The session is disposed before the link it was joined through.
		Close();
		StopLink();
		_sweep?.Dispose();
		_sweep = null;
		_bridge?.Dispose();
		_bridge = null;
	}
}
