using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VelreVan.Api;
using Garvora.Voip.Cloud;

namespace VelreVan.Calls;

/// <summary>
/// Облачная линия по живым местам аккаунта. Места пере-запрашиваются по дальнему
/// таймеру и НЕМЕДЛЕННО по Kick() (смена активного подразделения).
/// </summary>
public sealed class PhoneCloudLineService
{
	/// <summary>Дальний таймер пере-запроса мест.</summary>
	public static readonly TimeSpan RefreshEvery = TimeSpan.FromMinutes(10);

	private readonly PhoneApi api;
	private readonly Func<string> deviceId;
	private readonly CloudLine line;
	private readonly Action<string> _log;
	private readonly SemaphoreSlim _kick = new(0, 1);

	public PhoneCloudLineService(
		PhoneApi api, Func<string> deviceId, CloudLine line, Action<string>? log = null)
	{
		this.api = api;
		this.deviceId = deviceId;
		this.line = line;
		_log = log ?? (_ => { });
	}

	public CloudLine Line => line;

	/// <summary>
	/// Живые места под линию: с номером, не этот аппарат, своё или общее
	/// подразделение, не больше 10. ЧИСТАЯ.
	/// </summary>
	public static IReadOnlyList<PhonePlace> Candidates(
		IEnumerable<PhonePlace> places, string? activeOwner) =>
		places.Where(p => p.Extension?.Length > 0 &&
				p is { ThisDeviceConnected: false } &&
				(string.IsNullOrEmpty(activeOwner) || p.OwnerId.Length == 0 || p.OwnerId == activeOwner))
			.Take(10).ToList();

	/// <summary>
	/// Запрашивает my-webphone по каждому месту ПАРАЛЛЕЛЬНО и сводит линию.
	/// Нет мест или носителей -> линия выключается; ни одного ответа -> линия
	/// остаётся как была.</summary>
	public async Task<CloudLineConfig?> RefreshAsync(
		IEnumerable<PhonePlace> places, string? activeOwner, CancellationToken ct = default)
	{
		var list = Candidates(places, activeOwner);
		if (list.Count == 0) { line.Stop(); return null; }
		// Read once so every parallel request and the resulting config share the same device id.
		var dev = deviceId();
		var credTasks = list.Select(async p =>
		{
			try
			{
				var offer = await api.MyCloudLineAsync(p.OwnerId, p.LocationId, dev, ct).ConfigureAwait(false);
				return (locationId: p.LocationId, offer: offer, answered: true);
			}
			catch (PhoneApiException x)
			{
				_log($"облачная линия: my-webphone {p.LocationId} — {x.Status} {x.Code}");
				// A 4xx status counts as an answer with no offer, so that place drops out of the
				// line; any other status counts as no answer.
				return (locationId: p.LocationId, offer: null, answered: x.Status is >= 400 and < 500);
			}
		});
		var resolved = await Task.WhenAll(credTasks).ConfigureAwait(false);
		// When every request failed outside the 4xx range, no place gave an answer, so the current
		// config is returned and the line is left as it was.
		if (resolved.All(r => !r.answered)) return line.Config; // ни одного ответа
		var cfg = CloudLineConfig.Of(resolved.Select(r => (r.locationId, r.offer)), dev);
		// Answers that yield no config stop the line, matching the empty-candidates case.
		if (cfg is null) { line.Stop(); return null; }
		// Returns null when Start reports failure, so callers only see a config the line accepted.
		return await line.Start(cfg).ConfigureAwait(false) ? cfg : null;
	}

	/// <summary>Немедленный пере-запрос: смена активного подразделения. Без стопора
	/// (ёмкость 1) — лишний пинок схлопывается.</summary>
	public void Kick()
	{
		// The count check makes a second Kick() while one is pending a no-op; the catch covers the
		// race where another caller releases between the check and Release.
		try { if (_kick.CurrentCount == 0) _kick.Release(); }
		catch (SemaphoreFullException) { }
	}

	/// <summary>Ведёт линию до отмены: первый запрос мест — сразу, далее по таймеру
	/// или по Kick().</summary>
	public async Task RunAsync(Func<CancellationToken, Task<PhonePlacesResult?>> places, CancellationToken ct)
	{
		while (!ct.IsCancellationRequested)
		{
			try
			{
				var p = await places(ct).ConfigureAwait(false);
				if (p is not null) await RefreshAsync(p.Places, p.OwnerId, ct).ConfigureAwait(false);
			}
			catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
			catch (Exception x) when (x is not OutOfMemoryException)
			{
				_log("облачная линия: места — " + x.GetType().Name);
			}
			// Waits up to RefreshEvery unless Kick() releases earlier; cancellation ends the loop.
			try { await _kick.WaitAsync(RefreshEvery, ct).ConfigureAwait(false); }
			catch (OperationCanceledException) { break; }
		}
	}
}
