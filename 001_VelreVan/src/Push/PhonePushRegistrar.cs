using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Core.Config;
using VelreVan.Api;
using VelreVan.Device;

namespace VelreVan.Push;

/// <summary>
/// Держит канал пробуждения этого устройства на каждом кабинете, где владелец
/// зашёл: входящий вызов приходит от кабинета, к которому мобильный не привязан,
/// и без записи там канал не ищется. Один кабинет может обслуживать и
/// <i>несколько брендов</i> (<see cref="PhonePushRecord.Brand"/>): запись бренда
/// идёт через API этого бренда, неизвестный бренд — через основной. Разбор мест —
/// в <see cref="ByOwner"/> и <see cref="OwnerPlaces"/>.
/// <para/>
/// Память о записях — в <see cref="IPhonePushStore"/>.
/// </summary>
public sealed partial class PhonePushRegistrar
{
    /// <summary>
    /// 12 * 3600 * 1000 = 43,200,000 ms.
    /// </summary>
    public const long RefreshIntervalMs = 12L * 3600 * 1000; // 12 ч на место при неизменном ключе записи

    private readonly PhoneApi _api;
    private readonly IPhonePushStore _store;
    private readonly Func<IPhonePushChannel> _channel;
    private readonly string _appId;
    private readonly string _appVersion;
    private readonly Func<CancellationToken, Task<PhonePushHealth?>>? _health;
    private readonly Func<string, PhoneApi?>? _apiFor;

    private readonly Func<string> _locale; // культура UI

    private readonly Func<long> _now;
    private readonly Action<string> _log;
    private readonly SemaphoreSlim _lock = new(1, 1);

    // Отказы кабинета по паре бренд+кабинет: ту же попытку с тем же ключом
    // не повторяем, пока не пройдёт интервал обновления; запись чистится при
    // успешной регистрации или когда пара уходит из набора.
    private readonly System.Collections.Generic.Dictionary<string, (string Key, long At)> _rejected = new(StringComparer.Ordinal);

    private bool _phonesUnsupported;

    // Сколько мест всего регистрирует синхронизация: по порядку, от главного.
    public const int MaxPlaces = 20;

    public PhonePushRegistrar(PhoneApi api, IPhonePushStore store, Func<IPhonePushChannel> channel,
        string appId, string appVersion, Func<string>? locale = null, Func<long>? nowMs = null,
        Action<string>? log = null, Func<CancellationToken, Task<PhonePushHealth?>>? health = null,
        Func<string, PhoneApi?>? apiFor = null)
    {
        _api = api;
        _store = store;
        _channel = channel;
        _appId = appId;
        _appVersion = appVersion;
        _health = health;
        _apiFor = apiFor;
        _locale = locale ?? (() => CultureInfo.CurrentUICulture.Name);
        // Milliseconds since the Unix epoch in UTC, the same scale as the stored AtMs.
        _now = nowMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _log = log ?? (_ => { });
    }

    // ------------------------------------------------------------------
    //  Разбор
    // ------------------------------------------------------------------

    /// <summary>
    /// Прочие места того же кабинета и бренда, что у <paramref name="primary"/>:
    /// по одному на соединение, по порядку места и соединения.
    /// </summary>
    public static IReadOnlyList<(string LocationId, string ConnectionId)> OtherPlaces(PhoneDeviceAccount primary,
        IEnumerable<PhoneDeviceAccount>? others)
        => (others ?? [])
            .Where(o => o.OwnerId == primary.OwnerId && o.Brand == primary.Brand
                && !string.IsNullOrEmpty(o.ConnectionId) && o.ConnectionId != primary.ConnectionId)
            .DistinctBy(o => o.ConnectionId)
            .OrderBy(o => o.LocationId, StringComparer.Ordinal)
            .ThenBy(o => o.ConnectionId, StringComparer.Ordinal)
            .Take(MaxPlaces - 1)
            .Select(o => (o.LocationId, o.ConnectionId))
            .ToList();

    /// <summary>
    /// Как <see cref="OtherPlaces"/>, но от <i>каждого</i> кабинета со входом:
    /// устройство может иметь входы к нескольким номерам, и канал нужен у всех.
    /// Первая группа — главного вида; всего мест не больше <see cref="MaxPlaces"/>.
    /// </summary>
    public static IReadOnlyList<OwnerPlaces> ByOwner(PhoneDeviceAccount view,
        IReadOnlyList<PhoneDeviceAccount> others)
    {
        // главный — и по бренду: один и тот же номер под разными брендами —
        // разные кабинеты
        var all = (view is null ? new List<PhoneDeviceAccount>() : [view])
            .Concat(others ?? [])
            .Where(a => !string.IsNullOrEmpty(a.OwnerId) && !string.IsNullOrEmpty(a.ConnectionId))
            .ToList();

        // кабинеты по порядку: главный первым, дальше по списку брендов —
        // при нехватке мест обрезается конец списка
        var pairs = all.Select(a => (a.Brand, a.OwnerId)).Distinct().ToList();
        // This is null when the view was filtered out for an empty owner or connection, and then
        // no group is pinned first.
        var viewPair = view is null || !pairs.Contains((view.Brand, view.OwnerId))
            ? (ValueTuple<string?, string>?)null
            : (view.Brand, view.OwnerId);
        var ordered = pairs
            .OrderBy(p => viewPair is { } v && v.Item1 == p.Item1 && v.Item2 == p.Item2 ? 0 : 1)
            .ThenBy(p => p.Item1 is null ? -1 : BrandRank(p.Item1))
            .ToList();

        var groups = new List<OwnerPlaces>();
        int capacity = MaxPlaces;
        foreach (var (brand, owner) in ordered)
        {
            if (capacity <= 0) break;
            // This is the first account of the pair in list order, so the view account is the
            // primary when it belongs to the pair.
            var primary = all.First(a => a.OwnerId == owner && a.Brand == brand);
            // Capacity bounds the extras. Starting at 20, a group with four extras leaves 15, so
            // the next group gets at most 14 extras. At capacity 1 only the primary fits.
            var extra = OtherPlaces(primary, all).Take(capacity - 1).ToList();
            groups.Add(new OwnerPlaces(primary, extra));
            capacity -= 1 + extra.Count;
        }
        return groups;
    }

    // Бренд задаётся доменом (как у <see cref="PhoneDeviceAccount.Brand"/>):
    // порядок — по списку <see cref="Brands.All"/>, неизвестный позади него.
    private static int BrandRank(string brand)
    {
        int index = Brands.All.ToList().FindIndex(b => b.Domain == brand);
        return index >= 0 ? index : int.MaxValue;
    }

    // Вызов бренда — в его кабинет, а не в кабинет по умолчанию под тем же
    // номером: иначе регистрация второго бренда писала бы запись, на которую
    // ответит не кабинет этого бренда. Неизвестный бренд — как и прежде,
    // основной.
    private PhoneApi ApiOf(string? brand) =>
        brand is { Length: > 0 } b && _apiFor?.Invoke(b) is { } forBrand ? forBrand : _api;

    /// <summary>
    /// Сохранённая запись канала; все кабинеты — <see cref="RegisteredOwners"/>.
    /// </summary>
    public PhonePushRecord? Current => _store.Load();

    /// <summary>
    /// Все кабинеты, где у устройства есть сохранённая запись канала.
    /// </summary>
    public IReadOnlyList<string> RegisteredOwners =>
        _store.LoadAll().Select(r => r.OwnerId).Distinct(StringComparer.Ordinal).ToList();

    /// <summary>
    /// То же по парам <c>бренд+кабинет</c>: один кабинет под разными брендами —
    /// отдельные цели.
    /// </summary>
    public IReadOnlyList<(string? Brand, string OwnerId)> RegisteredPairs =>
        _store.LoadAll().Select(r => (r.Brand, r.OwnerId)).Distinct().ToList();

    /// <summary>
    /// Синхронизировать запись на каждом кабинете устройства. <paramref name="account"/>
    /// — главное место, <paramref name="others"/> — выбранные места. Записи кабинетов,
    /// которых больше нет в наборе, снимаются; неизменная запись повторяется не чаще
    /// <see cref="RefreshIntervalMs"/>, если не задан <paramref name="force"/>.
    /// </summary>
    public async Task<PhonePushSyncResult> SyncAsync(PhoneDeviceAccount account, bool force = false,
        CancellationToken ct = default, IReadOnlyList<PhoneDeviceAccount>? others = null)
    {
        // Syncs are serialized because the store and _rejected are read, changed and written back
        // as one step.
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var prior = _store.LoadAll().ToList();
            var groups = ByOwner(account, others);

            // With no places left, every record is deleted. Those whose delete did not go through
            // are saved again so the next sync retries them.
            if (groups.Count == 0)
            {
                _rejected.Clear();
                if (prior.Count == 0) return PhonePushSyncResult.Idle;

                var left = new List<PhonePushRecord>();
                foreach (var r in prior)
                {
                    if (!await DropAsync(r, ct).ConfigureAwait(false)) left.Add(r);
                }
                _store.SaveAll(left);
                return left.Count == 0 ? PhonePushSyncResult.Removed : PhonePushSyncResult.Failed;
            }

            var channel = _channel();
            string? token = channel is null ? null : await channel.TokenAsync(ct).ConfigureAwait(false);
            // Without a channel or token it returns before dropping or saving, so stale records
            // and rejection memory stay as they were.
            if (channel is null || string.IsNullOrEmpty(token)) return PhonePushSyncResult.NoChannel;

            bool failed = false;
            bool dropped = false;
            var kept = new List<PhonePushRecord>();

            // записи кабинетов, которых больше нет в наборе, — снять
            foreach (var r in prior)
            {
                // A record stays if a group has the same owner and installation and either the
                // same brand or no brand at all. A brand-less record thus matches any brand of
                // that owner and is not dropped here.
                if (groups.Any(g => g.OwnerId == r.OwnerId && (r.Brand is null || g.Brand == r.Brand)
                        && g.Primary.DeviceId == r.InstallationId))
                    continue;

                if (await DropAsync(r, ct).ConfigureAwait(false))
                {
                    dropped = true;
                }
                else
                {
                    failed = true;
                    kept.Add(r);
                }
            }

            // Rejections are kept only for pairs still in the set.
            foreach (var key in _rejected.Keys.Where(k => groups.All(g => g.PairKey != k)).ToList())
                _rejected.Remove(key);

            var health = await ReadHealthAsync(ct).ConfigureAwait(false);
            var healthKey = health?.Key();
            bool registered = false;
            bool rejected = false;

            foreach (var g in groups)
            {
                var a = g.Primary;
                var prev = prior.FirstOrDefault(r => r.OwnerId == g.OwnerId && r.Brand == g.Brand
                    && r.InstallationId == a.DeviceId);
                // запись того же кабинета без бренда — от прежней версии
                var legacy = g.Brand is null
                    ? null
                    : prior.FirstOrDefault(r => r.OwnerId == g.OwnerId && r.Brand is null
                        && r.InstallationId == a.DeviceId && !kept.Contains(r));
                long now = _now();
                var phonesKey = g.PhonesKey;

                // The check now >= prev.AtMs makes a stored time ahead of the clock count as
                // stale. With AtMs = 1000, the record is reused up to now = 43,200,999 and
                // re-registered from 43,201,000.
                if (prev is not null && prev.LocationId == a.LocationId && prev.ConnectionId == a.ConnectionId
                    && prev.Provider == channel.Provider && prev.Token == token && prev.HealthKey == healthKey
                    && prev.PhonesKey == phonesKey && now >= prev.AtMs && now - prev.AtMs < RefreshIntervalMs
                    && !force)
                {
                    kept.Add(prev);
                    continue;
                }

                // Every input of the call goes into the key, so a new token, health or place list
                // allows a retry at once, before the interval ends.
                var attemptKey = $"{a.DeviceId}|{a.LocationId}|{a.ConnectionId}|{channel.Provider}|{token}|{healthKey}|{phonesKey}";
                // Rejection memory applies only when no record is stored for this pair. A matching
                // key within the interval skips the call, and a legacy record, if any, survives
                // unchanged.
                if (prev is null && _rejected.TryGetValue(g.PairKey, out var last) && last.Key == attemptKey
                    && now >= last.At && now - last.At < RefreshIntervalMs)
                {
                    if (legacy is not null) kept.Add(legacy);
                    continue;
                }

                switch (await RegisterAsync(g, channel.Provider, token, health, ct).ConfigureAwait(false))
                {
                    case PhonePushSyncResult.Registered:
                        _rejected.Remove(g.PairKey);
                        kept.Add(new PhonePushRecord(a.DeviceId, a.OwnerId, a.LocationId, a.ConnectionId,
                            channel.Provider, token, now, healthKey, phonesKey, g.Brand));
                        registered = true;
                        break;
                    case PhonePushSyncResult.Rejected:
                        // The rejected key and time are stored so the same attempt waits out the
                        // interval.
                        _rejected[g.PairKey] = (attemptKey, now);
                        rejected = true;
                        if (legacy is not null) kept.Add(legacy);
                        break;
                    default:
                        failed = true;
                        // On failure the old record is kept with its old time, so the next sync
                        // tries again.
                        if (prev is not null) kept.Add(prev);
                        if (legacy is not null) kept.Add(legacy);
                        break;
                }
            }

            // SaveAll replaces the whole set. Anything not added to kept, including dropped
            // records and superseded legacy ones, is forgotten.
            _store.SaveAll(kept);
            // A single success outweighs any failure, a failure outweighs a rejection, and a
            // removal is reported only when nothing else happened.
            if (registered) return PhonePushSyncResult.Registered;
            if (failed) return PhonePushSyncResult.Failed;
            if (rejected) return PhonePushSyncResult.Rejected;
            return dropped ? PhonePushSyncResult.Removed : PhonePushSyncResult.Unchanged;
        }
        finally { _lock.Release(); }
    }

    private Task<bool> PutAsync(PhoneDeviceAccount account, string provider, string token,
        PhonePushHealth? h, IReadOnlyList<(string LocationId, string ConnectionId)> places, CancellationToken ct)
        => ApiOf(account.Brand).PutPushInstallationAsync(account.DeviceId, provider, token,
            account.OwnerId, account.LocationId, account.ConnectionId, _appId, _appVersion,
            _locale(), ct, h?.ToJson(), places);

    /// <summary>One installation PUT for an owner group: success is Registered, a refusal by the
    /// cloud (4xx) Rejected, and an offline or server failure Failed.</summary>
    private async Task<PhonePushSyncResult> RegisterAsync(OwnerPlaces g, string provider, string token,
        PhonePushHealth? h, CancellationToken ct)
    {
        try
        {
            await PutAsync(g.Primary, provider, token, h, g.Places, ct).ConfigureAwait(false);
            _log($"канал пробуждения зарегистрирован (кабинет {g.OwnerId})");
            return PhonePushSyncResult.Registered;
        }
        catch (PhoneApiException ex) when (ex.Status is >= 400 and < 500)
        {
            _log($"канал пробуждения отклонён: {ex.Status} {ex.Code}");
            return PhonePushSyncResult.Rejected;
        }
        catch (PhoneApiException ex)
        {
            _log($"канал пробуждения не зарегистрирован: {ex.Status} {ex.Code}");
            return PhonePushSyncResult.Failed;
        }
    }

    private async Task<PhonePushHealth?> ReadHealthAsync(CancellationToken ct)
    {
        if (_health is null) return null;
        // Cancellation still propagates. Any other error only drops health from the call.
        try { return await _health(ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // цель без состояния ПК — как и прежде, телефон шлёт её без health
            _log($"здоровье ПК не прочитано: {ex.GetType().Name}");
            return null;
        }
    }

    private async Task<bool> DropAsync(PhonePushRecord prev, CancellationToken ct)
    {
        try { await ApiOf(prev.Brand).DeletePushInstallationAsync(prev.InstallationId, prev.OwnerId, ct).ConfigureAwait(false); }
        catch (PhoneApiException ex) when (ex.Status is 401 or 403 or 404)
        {
            _log($"снятие канала: {ex.Status} — запись забыта");
        }
        catch (PhoneApiException ex)
        {
            _log($"снятие канала не дошло: {ex.Status} {ex.Code}");
            return false;
        }
        _log($"канал пробуждения снят (кабинет {prev.OwnerId})");
        return true;
    }

    /// <summary>
    /// Один кабинет (бренд+владелец): главное место и прочие места того же кабинета.
    /// </summary>
    public sealed record OwnerPlaces(PhoneDeviceAccount Primary,
        IReadOnlyList<(string LocationId, string ConnectionId)> Places)
    {
        public string OwnerId => Primary.OwnerId;

        public string? Brand => Primary.Brand;

        /// <summary>
        /// A null brand concatenates as empty, giving "|" followed by the owner.
        /// </summary>
        public string PairKey => Brand + "|" + OwnerId;

        /// <summary>
        /// Example "L1/C1,L2/C2". The order comes from OtherPlaces, so the same places always give
        /// the same key. Null means there are no extra places.
        /// </summary>
        public string? PhonesKey => Places.Count != 0
            ? string.Join(",", Places.Select(p => p.LocationId + "/" + p.ConnectionId))
            : null;
    }
}
