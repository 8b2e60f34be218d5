using VelreVan.Calls;
using Garvora.Voip;
using Garvora.Voip.Blf;
using Garvora.Voip.Local;

namespace VelreVan.LocalSip;

/// <summary>
/// Связка своих SIP‑линий с движком: хранилище линий, их состояние, журнал звонков
/// и кэш ламп.
/// </summary>
public sealed class LocalSipHub
{
	private readonly Func<LocalLine, SipUserAgent> _uaFactory;
	private readonly Action<string> _log;
	private PhoneEngine? _engine;

	public LocalLampTracker Tracker { get; } = new();

	/// <param name="uaFactory">Фабрика SipUserAgent для линии.</param>
	public LocalSipHub(LocalLineStore store, Func<LocalLine, SipUserAgent> uaFactory, Action<string>? log = null)
	{
		Store = store;
		_uaFactory = uaFactory;
		// With no log given, messages are dropped.
		_log = log ?? (_ => { });
		Log = new(store.Directory);
		Lamps = new(store.Directory);
		// Every saved, deleted or wiped line is pushed to the engine, if one is attached.
		store.Changed += Sync;
	}

	public LocalLineStore Store { get; }
	public LocalCallLog Log { get; }
	public LocalLampStore Lamps { get; }
	public PhoneEngine? Engine => _engine;

	/// <summary>Что‑то в состоянии ламп своих линий изменилось.</summary>
	public event Action? LampsChanged;

	public event Action? LinesChanged;

	/// <summary>
	/// Подключить свои линии к движку; повторный вызов с тем же движком ничего не делает.
	/// </summary>
	public void Attach(PhoneEngine engine)
	{
		// A different engine replaces the current one.
		if (ReferenceEquals(_engine, engine)) return;
		_engine = engine;

		engine.AttachLocal(_uaFactory);
		engine.LocalLog = Log;
		engine.LocalLamp += (line, e) =>
		{
			Tracker.On(line, e);
			LampsChanged?.Invoke();
		};
		// Движок просит пересинхронизацию — отдаём ему линии и лампы заново.
		engine.LocalResyncNeeded += Sync;
		// Линии, потерявшие регистрацию, гасят свои лампы.
		engine.LocalLinesChanged += () =>
		{
			// Lamps of lines without registration are dropped from the tracker, so stale states do
			// not stay lit.
			foreach (var view in engine.LocalLineStates.Where(v => v.Registered == false)) Tracker.LineLost(view.Id);
			LinesChanged?.Invoke();
		};
		// Runs after the handlers are in place, so the engine's reaction to the first sync is not
		// lost.
		Sync();
	}

	/// <summary>Отдать движку линии с секретами и лампы каждой линии под наблюдение.</summary>
	public void Sync()
	{
		var engine = _engine;
		if (engine == null) return;
		var lines = Store.List();
		// Secrets are handed over as a reader by id, not as values.
		engine.SetLocalLines(lines, Store.Secrets.Read);
		// Each line is given its full target list, not a delta.
		foreach (var line in lines) engine.WatchLocal(line.Id, Lamps.OfLine(line.Id).Select(l => l.Target));
		LinesChanged?.Invoke();
	}

	/// <summary>Состояния линий от движка, а пока их нет — из хранилища.</summary>
	public IReadOnlyList<LocalLineView> States =>
		_engine?.LocalLineStates is { Count: > 0 } live ? live :
		new List<LocalLineView>(Store.List().Select(l => new LocalLineView(l, l.Enabled ? LocalLineStatus.Registering : LocalLineStatus.Disabled)));

	/// <summary>Линия для исходящего: первая зарегистрированная.</summary>
	public LocalLine? DefaultLine => States.FirstOrDefault(s => s.Registered)?.Line;

	// ---- выгрузка светом -----------------------------------------------------

	/// <summary>Все лампы своих линий с их состоянием.</summary>
	public IReadOnlyList<LampRow> Rows()
	{
		// Lamps whose line no longer exists are left out. ToDictionary throws if two files carry
		// the same id.
		var lines = Store.List().ToDictionary(l => l.Id, StringComparer.Ordinal);
		return new List<LampRow>(Lamps.All()
			.Where(lamp => lines.ContainsKey(lamp.LineId))
			.Select(lamp => new LampRow(
				lamp.LineId + "/" + lamp.Target, LampSource.Local, lamp.Target,
				lamp.Name.Length > 0 ? lamp.Name : lamp.Target,
				lamp.LineId, lines[lamp.LineId].Domain,
				Tracker.View(lamp.LineId, lamp.Target), false, Tracker.Peer(lamp.LineId, lamp.Target))));
	}

	/// <summary>Добавить лампу в своё же, сразу отдав её движку под наблюдение.</summary>
	public bool PutLamp(LocalLamp lamp)
	{
		var line = Store.Find(lamp.LineId);
		// Put can refuse, for example at the line's BlfMaxTargets. In that case the engine is not
		// told anything.
		if (line == null || Lamps.Put(lamp, line.BlfMaxTargets) == false) return false;
		// Without an engine the lamp is only stored. It is watched on the next Sync after Attach.
		_engine?.WatchLocal(line.Id, Lamps.OfLine(line.Id).Select(l => l.Target));
		LampsChanged?.Invoke();
		return true;
	}

	public void RemoveLamp(string lineId, string target)
	{
		Lamps.Remove(lineId, target);
		_engine?.WatchLocal(lineId, Lamps.OfLine(lineId).Select(l => l.Target));
		LampsChanged?.Invoke();
	}

	public void DeleteLine(string id)
	{
		Store.Delete(id);
		Tracker.Forget(id);
		Log.Clear(id);
		_log($"своя линия {id}: удалена");
	}

	/// <summary>Стереть всё: линии, секреты, свет.</summary>
	public void WipeAll()
	{
		// The engine is emptied first, so it stops using lines before their files and secrets
		// disappear.
		_engine?.SetLocalLines(Array.Empty<LocalLine>(), _ => null);
		// Taken before the wipe, because afterwards there are no ids left to forget.
		var lines = Store.List();
		Store.WipeAll(); // удаляет линии и секреты; кэш света лежит в этом же каталоге
		foreach (var view in lines) Tracker.Forget(view.Id);
		_log("свои линии стёрты");
		LampsChanged?.Invoke();
	}

	/// <summary>Действие подхвата для своей линии, если такая линия есть.</summary>
	public BlfActions.Pickup? PickupOf(string? lineId)
	{
		if (lineId == null) return null;
		var line = Store.Find(lineId);
		return line == null ? null : LampBoard.PickupOf(line);
	}
}
