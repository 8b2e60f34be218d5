using System.Net.WebSockets;
using System.Text.Json;
using VelreVan.Api;
using Garvora.Voip.Cloud;

namespace VelreVan.Intercom;

/// <summary>
/// Запросы посетителей: карточка на экране, очередь ожидающих запросов и сверка с журналом сервера.
/// Запросы приходят по сокету и из обзора; журнал — источник истины, сверка убирает исчезнувшие запросы.
/// </summary>
public sealed class IntercomKnockHub : IDisposable
{
	/// <summary> Период таймера карточки. </summary>
	public static readonly TimeSpan TickEvery = TimeSpan.FromSeconds(1);

	/// <summary> Фоновая сверка с журналом — каждые 20 с. </summary>
	public static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(20);

	public const int NoticeLifeSec = 60;

	/// <summary> Сколько живёт заметка на карточке, мс. </summary>
	public const long NoteMs = 6_000;

	/// <summary> Пол между фоновыми сверками, мс. </summary>
	public const long ResyncMinMs = 3_000;
	/// <summary> Запрос, которого нет в обзоре, убирается не раньше этого срока после его появления, мс. </summary>
	public const long ReconcileGraceMs = 5_000;

	/// <summary>
	/// Порог расхождения часов с сервером: меньшее расхождение не учитывается. </summary>
	public const long SkewMinMs = 30_000;

	private readonly PhoneApi _api;
	private readonly IntercomHub _hub;
	private readonly Func<CancellationToken, Task<string>> _idToken;
	private readonly ICloudSocketFactory? _sockets;
	private IntercomKnockLink? _link;
	private IntercomOverview? _seen;
	private ITimer? _tick;
	private ITimer? _poll;
	private long _cardSeenAt;
	private long _noteAt;
	private long _resyncAt = long.MinValue;
	private bool _started;
	private bool _disposed;
	private IntercomKnockCard? _rang;
	private string? _settled;

	/// <summary> Расхождение часов устройства с сервером, мс. </summary>
	private long _skew;

	public IntercomKnockHub(PhoneApi api, IntercomHub hub, Func<CancellationToken, Task<string>> idToken,
		ICloudSocketFactory? sockets = null, TimeProvider? time = null, Action<string>? log = null, Func<bool>? hold = null)
	{
		_api = api;
		_hub = hub;
		_idToken = idToken;
		_sockets = sockets;
		_time = time ?? TimeProvider.System;
		_log = log ?? (static _ => { });
		_hold = hold ?? (static () => false);
	}

	/// <summary>
	/// Карточка, которая <em>сейчас</em> показана на экране; <see cref="IntercomKnockCard.None"/> — запросов нет.
	/// Меняется только через хаб.
	/// </summary>
	public IntercomKnockCard Card { get; private set; } = IntercomKnockCard.None;

	/// <summary>Ключ ошибки для показа на карточке.</summary>
	public string? ErrorKey { get; private set; }

	/// <summary>Карточек в очереди: сколько ещё ждёт после этой.</summary>
	public int Waiting
	{
		get { lock (_lock) return _queue.Count; }
	}

	/// <summary>Текущая ссылка на сокет запросов; null — ссылки нет.</summary>
	public IntercomKnockLink? Link
	{
		get { lock (_lock) return _link; }
	}

	/// <summary>Любое изменение <see cref="Card"/> или очереди — UI перерисовывает карточку и чип.</summary>
	public event Action? Changed;

	/// <summary>
	/// Карточка <b>только что</b> появилась <em>на экране</em> — одна за жизнь запроса.
	/// </summary>
	public event Action<IntercomKnockCard>? Rang;

	/// <summary>
	/// Живая карточка закрылась или сменилась другой; передаётся id её запроса.
	/// </summary>
	public event Action<string>? Settled;

	private readonly TimeProvider _time;

	private readonly Action<string> _log;

	/// <summary>Пока возвращает true, новые карточки из очереди не показываются.</summary>
	private readonly Func<bool> _hold;

	private readonly Lock _lock = new();

	/// <summary>Ожидающие запросы и локальное время их получения.</summary>
	private readonly List<(IntercomKnockInfo Info, long GotAt)> _queue = [];

	/// <summary>
	/// Закрытые запросы: поздний кадр или сверка их не оживят.
	/// Карта id → срок, чистим тиком.
	/// </summary>
	private readonly Dictionary<string, long> _done = new(StringComparer.Ordinal);

	/// <summary>
	/// Старт: фоновая сверка и подписка на изменения хаба. Идемпотентен.
	/// </summary>
	public void Start()
	{
		lock (_lock)
		{
			if (_started || _disposed) return;
			_started = true;
			_poll = _time.CreateTimer(static state => ((IntercomKnockHub)state!).OnPoll(), this, PollEvery, PollEvery);
		}
		_hub.Changed += OnHubChanged;
		// The current place and overview apply at once, without waiting for a hub change.
		OnHubChanged();
	}

	/// <summary>
	/// Время по часам сервера: локальное время минус расхождение.
	/// </summary>
	private long Now() => _time.GetUtcNow().ToUnixTimeMilliseconds() - Volatile.Read(in _skew);

	/// <summary>
	/// Хаб изменился: привязать ссылку к месту и сверить очередь с новым обзором.
	/// </summary>
	private void OnHubChanged()
	{
		if (_disposed) return;
		var ov = _hub.Overview;
		EnsureLink(_hub.Place, ov);
		IReadOnlyList<IntercomKnockInfo>? list = null;
		lock (_lock)
			if (ov is not null && !ReferenceEquals(ov, _seen))
			{
				_seen = ov;
				list = ov.Knocks;
			}
		if (list is not null) Reconcile(list);
		Promote();
	}

	/// <summary>Привязать ссылку к месту: при смене конфигурации старая закрывается, новая открывается.</summary>
	/// <param name="ov">Null при живом месте — обзора ещё нет, ссылку не трогаем.</param>
	private void EnsureLink(IntercomPlace? place, IntercomOverview? ov)
	{
		// A place with no overview yet keeps the current link untouched.
		if (place is not null && ov is null) return;
		// A link exists only for an available place with guest poster codes above zero; with no
		// place, cfg is null and the link closes.
		var bound = place is not null && ov is { Available: true, Policy.Guest.PosterCodes: > 0 };
		IntercomKnockLink? old = null, new_ = null;
		lock (_lock)
		{
			if (_disposed) return;
			var cfg = bound ? new IntercomKnockLinkConfig(place!.WsUrl, place.Brand, IntercomKnockLinkConfig.SocketDeviceId(place.InstallId), place.LocationId) : null;
			// Record equality compares all four fields, so any change replaces the link.
			if (_link is not null && _link.Config != cfg)
			{
				old = _link;
				_link = null;
			}
			if (cfg is not null && _link is null)
			{
				_link = new_ = new IntercomKnockLink(cfg, _idToken, _sockets, _time, _log);
				new_.Frame += OnFrame;
				new_.Ready += OnLinkReady;
			}
		}
		// Handlers are detached before Dispose, so late frames from the old link are ignored; both
		// run outside the lock.
		if (old is not null) { old.Frame -= OnFrame; old.Ready -= OnLinkReady; old.Dispose(); }
		new_?.Start();
	}

	/// <summary>
	/// Ссылка готова — сразу сверяемся с журналом.
	/// </summary>
	private void OnLinkReady() => Resync(force: true);

	private void OnPoll()
	{
		IntercomKnockLink? lk;
		lock (_lock)
		{
			if (_disposed) return;
			lk = _link;
		}
		// Обзора ещё нет — сверка без пола и без ссылки.
		if (_hub.Overview is null)
		{
			_ = ResyncAsync();
			return;
		}
		// A Ready socket delivers frames itself, so polling is needed only while it is not ready.
		if (lk is null || lk.Status == IntercomKnockLinkStatus.Ready) return;
		Resync(force: false);
	}

	/// <summary>
	/// Сверка с журналом с полом <see cref="ResyncMinMs"/>; force — без пола.
	/// </summary>
	public void Resync(bool force = false)
	{
		var now = _time.GetUtcNow().ToUnixTimeMilliseconds();
		lock (_lock)
		{
			if (_disposed || _link is null) return;
			// Calls at 0 and 2 000 ms run only the first; force skips the floor but still sets
			// _resyncAt.
			if (!force && _resyncAt != long.MinValue && now - _resyncAt < ResyncMinMs) return;
			_resyncAt = now;
		}
		_ = ResyncAsync();
	}

	/// <summary>
	/// Перечитать обзор места; ошибка только пишется в лог.
	/// </summary>
	private async Task ResyncAsync()
	{
		try
		{
			// The task is discarded, so every exception except OutOfMemoryException is caught and
			// logged.
			await _hub.RefreshEntryAsync().ConfigureAwait(false);
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			_log($"запросы посетителей: сверка — {ex.GetType().Name}");
		}
	}

	/// <summary>Кадр сокета: новый запрос (с поправкой часов) или закрытие запроса.</summary>
	private void OnFrame(IntercomKnockFrame f)
	{
		if (f.Knock is { } k)
		{
			if (k.CreatedAt > 0)
			{
				// A zero CreatedAt leaves the previous skew in place.
				var d = _time.GetUtcNow().ToUnixTimeMilliseconds() - k.CreatedAt;
				// Below SkewMinMs the difference counts as zero, so delivery delay alone never
				// shifts expiry checks; a device 45 000 ms ahead gets skew 45 000, and Now() then
				// reads server time.
				Volatile.Write(ref _skew, Math.Abs(d) < SkewMinMs ? 0 : d);
			}
			OnKnock(k);
		}
		else if (f.ClosedId is { } cid) OnClosed(cid, f.Reason ?? "");
	}

	/// <summary>
	/// Новый запрос: просроченные, закрытые и уже известные пропускаются, остальные встают в очередь.
	/// </summary>
	public void OnKnock(IntercomKnockInfo k)
	{
		var now = Now();
		lock (_lock)
		{
			// ExpiresAt is compared in server time; ids in _done are never queued again.
			if (_disposed || now >= k.ExpiresAt || _done.ContainsKey(k.Id)) return;
			if (Card.Id == k.Id && Card.State != IntercomKnockState.None) return;
			if (_queue.Any(q => q.Info.Id == k.Id)) return;
			// GotAt uses local time, not server time, because the reconcile grace is measured on
			// the local clock.
			_queue.Add((k, GotAt: _time.GetUtcNow().ToUnixTimeMilliseconds()));
		}
		Promote();
		Changed?.Invoke();
	}

	/// <summary>
	/// Запрос закрыт: гасим его карточку или убираем из очереди и запоминаем как закрытый.
	/// Закрытие «accepted» во время принятия считается принятием.
	/// </summary>
	public void OnClosed(string knockId, string reason)
	{
		var changed = false;
		lock (_lock)
		{
			if (_disposed) return;
			if (Card.Id == knockId && Card.Live)
			{
				// An "accepted" close means acceptance only while our own accept is in flight;
				// AcceptAsync then records the id on success.
				var accepted = reason == "accepted" && Card.State == IntercomKnockState.Accepting;
				changed = true;
				if (!accepted) _done[knockId] = Card.ExpiresAt;
				ApplyLocked(IntercomKnockEvent.Closed(knockId, reason, accepted));
			}
			else
			{
				var qi = _queue.FindIndex(q => q.Info.Id == knockId);
				if (qi >= 0)
				{
					_done[knockId] = _queue[qi].Info.ExpiresAt;
					_queue.RemoveAt(qi);
					changed = true;
				}
				else _done[knockId] = Now() + 120_000;
			}
		}
		// Flush emits the closed card's Settled before Promote can ring the next card.
		if (!changed) return;
		Flush();
		Promote();
		Changed?.Invoke();
	}

	/// <summary>
	/// Сверка с обзором: новые запросы добавляются, а карточка и запросы очереди, которых в обзоре нет,
	/// убираются по истечении <see cref="ReconcileGraceMs"/>.
	/// </summary>
	private void Reconcile(IReadOnlyList<IntercomKnockInfo> list)
	{
		foreach (var k in list) OnKnock(k);
		var ids = list.Select(k => k.Id).ToHashSet(StringComparer.Ordinal);
		var local = _time.GetUtcNow().ToUnixTimeMilliseconds();
		bool changed;
		lock (_lock)
		{
			if (_disposed) return;
			// Only a Ringing card is removed, so an accept in flight is not cut off. _cardSeenAt
			// is the receipt time, so a card that waited in the queue may go at once.
			if (Card.State == IntercomKnockState.Ringing && !ids.Contains(Card.Id)
				&& local - _cardSeenAt >= ReconcileGraceMs)
			{
				_done[Card.Id] = Card.ExpiresAt;
				ApplyLocked(IntercomKnockEvent.Closed(Card.Id, "", mine: false));
				changed = true;
			}
			else
				changed = false;
			// The grace covers knocks that came by socket before the overview includes them.
			changed |= _queue.RemoveAll(q => !ids.Contains(q.Info.Id)
				&& (local - q.GotAt) >= ReconcileGraceMs) > 0;
		}
		if (!changed) return;
		Flush();
		Promote();
		Changed?.Invoke();
	}

	/// <summary>
	/// Применить событие к карточке через <see cref="IntercomKnockRules.Reduce"/> и отложить события
	/// <see cref="Rang"/> и <see cref="Settled"/> до <see cref="Flush"/>.
	/// Вызывать под _lock.
	/// </summary>
	private void ApplyLocked(IntercomKnockEvent e)
	{
		var old = Card;
		var next = IntercomKnockRules.Reduce(old, e);
		if (next == old) return;
		Card = next;
		if (next.State != IntercomKnockState.Ringing || next.ErrorKey is null) ErrorKey = null;
		if (next.Note && !old.Note) _noteAt = _time.GetUtcNow().ToUnixTimeMilliseconds();
		// Rang is queued only when a different id starts ringing, which gives one Rang per knock.
		if (next.State == IntercomKnockState.Ringing && old.Id != next.Id) _rang = next;
		// A live card that ends or is replaced yields Settled for its id.
		if (old.Live && (!next.Live || next.Id != old.Id)) _settled = old.Id;
		EnsureTickLocked();
	}

	/// <summary>
	/// Выпустить отложенные события вне блокировки: обработчик может снова войти в хаб.
	/// </summary>
	private void Flush()
	{
		IntercomKnockCard? rang;
		string? settled;
		lock (_lock)
		{
			rang = _rang;
			settled = _settled;
			_rang = null;
			_settled = null;
		}
		// Settled goes first, so the UI closes the old card before the new one rings.
		if (settled is not null) Settled?.Invoke(settled);
		if (rang is not null) Rang?.Invoke(rang);
	}

	/// <summary>
	/// Экран свободен → показать следующий запрос из очереди; просроченные выбрасываются.
	/// </summary>
	private void Promote()
	{
		var changed = false;
		// While held, the queue waits but the tick keeps running, so Tick retries Promote and
		// expiries still apply.
		if (_hold())
		{
			lock (_lock) EnsureTickLocked();
			return;
		}
		var now = Now();
		lock (_lock)
		{
			if (_disposed) return;
			_queue.RemoveAll(q => now >= q.Info.ExpiresAt);
			// This loops because Reduce may leave the card Idle on a Rang; the next queued knock
			// is then tried.
			while (Card.State == IntercomKnockState.None && _queue.Count > 0)
			{
				var (info, gotAt) = _queue[0];
				_queue.RemoveAt(0);
				ApplyLocked(IntercomKnockEvent.Rang(info, now));
				if (Card.State == IntercomKnockState.Ringing)
				{
					_cardSeenAt = gotAt;
					changed = true;
				}
			}
			EnsureTickLocked();
		}
		Flush();
		if (changed) Changed?.Invoke();
	}

	/// <summary>Таймер нужен, пока есть карточка или очередь. Вызывать под _lock.</summary>
	private void EnsureTickLocked()
	{
		if (!_disposed && (Card.State != IntercomKnockState.None || _queue.Count > 0))
		{
			_tick ??= _time.CreateTimer(_ => Tick(), null, TickEvery, TickEvery);
		}
		else
		{
			_tick?.Dispose();
			_tick = null;
		}
	}

	/// <summary>
	/// Такт: истечение карточки, закрытие заметки через <see cref="NoteMs"/>, чистка очереди и старых закрытых запросов.
	/// </summary>
	public void Tick()
	{
		var now = Now();
		var wall = _time.GetUtcNow().ToUnixTimeMilliseconds();
		var changed = false;
		lock (_lock)
		{
			if (_disposed) return;
			var before = Card;
			// This is recorded before the Tick event clears the card, so a late overview cannot
			// revive an expired knock.
			if (Card.State == IntercomKnockState.Ringing && now >= Card.ExpiresAt)
				_done[Card.Id] = Card.ExpiresAt;

			ApplyLocked(IntercomKnockEvent.Tick(now));
			// _noteAt is local time, so the note age uses the wall clock, not Now().
			if (Card.Note && wall - _noteAt >= NoteMs) ApplyLocked(IntercomKnockEvent.CloseNote);
			changed = Card != before;

			changed |= _queue.RemoveAll(q => now >= q.Info.ExpiresAt) > 0;
			// Entries go 600 000 ms after their stored time. This runs only while the tick exists,
			// that is, while there is a card or a queue.
			foreach (var k in _done.Where(d => now - d.Value > 600_000).Select(d => d.Key).ToList()) _done.Remove(k);
			EnsureTickLocked();
		}
		Flush();
		Promote();
		if (changed) Changed?.Invoke();
	}

	/// <summary>
	/// Принять запрос с карточки. Возвращает id гостевого устройства или null.
	/// </summary>
	public async Task<string?> AcceptAsync(CancellationToken ct = default)
	{
		string id;
		lock (_lock)
		{
			// The switch to Accepting happens before the call, so a second tap returns null.
			if (_disposed || Card.State != IntercomKnockState.Ringing) return null;
			id = Card.Id;
			ApplyLocked(IntercomKnockEvent.Accept);
		}
		Flush();
		Changed?.Invoke();
		string? deviceId = null;
		try
		{
			var dev = await _hub.AcceptKnockAsync(id, ct).ConfigureAwait(false);
			deviceId = dev.DeviceId;
			lock (_lock)
			{
				_done[id] = Now() + 120_000;
				// The card may have changed during the await; only the same id is updated.
				if (Card.Id == id)
				{
					ApplyLocked(IntercomKnockEvent.AcceptOk(dev.DeviceId));
					ApplyLocked(IntercomKnockEvent.CloseNote);
				}
			}
			_log($"запросы посетителей: принят {id} — гостевая пара {dev.DeviceId}");
		}
		catch (Exception ex)
			when (ex is PhoneApiException or OperationCanceledException or IOException)
		{
			var ae = ex as PhoneApiException;
			// The body's "error" field takes precedence over the exception code. "reason" feeds
			// the shown key and falls back to the code.
			var code = ae?.Body is { } bd && IntercomDevice.Str(bd, "error") is { Length: > 0 } err ? err : ae?.Code;
			var why = ae?.Body is { } bd2 && IntercomDevice.Str(bd2, "reason") is { Length: > 0 } rsn ? rsn : code;
			var status = ae?.Status ?? 0;
			_log($"запросы посетителей: принять {id} — {status} {code}");
			lock (_lock)
			{
				if (Card.Id == id)
				{
					var key = IntercomKnockRules.AcceptError(status, code);
					// A knock that is taken or gone is marked done so it does not come back.
					if (key is "knock_taken" or "knock_gone")
						_done[id] = Card.ExpiresAt;
					ApplyLocked(IntercomKnockEvent.AcceptFailed(key));
					// If Reduce kept the card ringing with an error, the key is replaced with the
					// detailed one.
					if (Card is { State: IntercomKnockState.Ringing, ErrorKey: not null })
					{
						ErrorKey = IntercomKnockRules.AcceptErrorKey(status, why);
					}
				}
			}
		}
		Flush();
		Promote();
		Changed?.Invoke();
		return deviceId;
	}

	/// <summary>
	/// «Не сейчас» — гаснет <b>только эта</b> карточка, сервер получает отказ от запроса.
	/// </summary>
	public async Task LaterAsync(CancellationToken ct = default)
	{
		string id;
		lock (_lock)
		{
			if (_disposed || Card.State != IntercomKnockState.Ringing) return;
			id = Card.Id;
			// It is marked done before the server call, so a failed dismiss, which is only logged,
			// does not bring the knock back.
			_done[id] = Card.ExpiresAt;
			ApplyLocked(IntercomKnockEvent.Later);
		}
		Flush();
		Promote();
		Changed?.Invoke();
		var place = _hub.Place;
		if (place is null) return;
		try
		{
			await _api.IntercomKnockDismissAsync(place.OwnerId, place.LocationId, id, ct).ConfigureAwait(false);
		}
		catch (Exception ex)
			when (ex is PhoneApiException or OperationCanceledException or IOException)
		{
			_log($"запросы посетителей: «не сейчас» {id} — {(ex as PhoneApiException)?.Status}");
		}
	}

	/// <summary>
	/// Аннулировать код, по которому пришёл запрос на карточке. True — код аннулирован; запрос и
	/// запросы очереди с тем же кодом закрываются.
	/// </summary>
	public async Task<bool> RevokeAsync(CancellationToken ct = default)
	{
		string codeId, id;
		lock (_lock)
		{
			if (_disposed || !Card.Live || Card.CodeId.Length == 0) return false;
			id = Card.Id;
			codeId = Card.CodeId;
		}
		var place = _hub.Place;
		if (place is null) return false;
		try
		{
			// When the server returns false, nothing changes locally.
			if (!await _api.IntercomCodeRevokeAsync(place.OwnerId, place.LocationId, codeId, ct).ConfigureAwait(false))
				return false;
		}
		catch (Exception ex)
			when (ex is PhoneApiException or OperationCanceledException or IOException)
		{
			_log($"запросы посетителей: аннулировать код — {(ex as PhoneApiException)?.Status} {(ex as PhoneApiException)?.Code}");
			return false;
		}
		lock (_lock)
		{
			_done[id] = Now() + 120_000;
			// Queued knocks issued by the same code are closed as well.
			foreach (var q in _queue.Where(q => q.Info.CodeId == codeId).ToList())
			{
				_done[q.Info.Id] = q.Info.ExpiresAt;
				_queue.Remove(q);
			}
			if (Card.Id == id) ApplyLocked(IntercomKnockEvent.RevokedByMe);
		}
		_log($"запросы посетителей: код аннулирован из карточки запроса {id}");
		Flush();
		Changed?.Invoke();
		return true;
	}

	/// <summary>Закрыть заметку на карточке.</summary>
	public void CloseNote()
	{
		lock (_lock)
		{
			if (_disposed) return;
			if (!Card.Note) return;
			ApplyLocked(IntercomKnockEvent.CloseNote);
		}
		Flush();
		Promote();
		Changed?.Invoke();
	}

	public void Dispose()
	{
		IntercomKnockLink? link;
		lock (_lock)
		{
			if (_disposed) return;
			_disposed = true;
			link = _link;
			_link = null;
			_tick?.Dispose();
			_tick = null;
			_poll?.Dispose();
			_poll = null;
			_queue.Clear();
		}
		// Only Start subscribed to the hub.
		if (_started) _hub.Changed -= OnHubChanged;
		if (link is not null) { link.Frame -= OnFrame; link.Ready -= OnLinkReady; link.Dispose(); }
	}
}
