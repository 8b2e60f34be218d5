/*
 * Keeps the cloud's push installations for this device in step with the accounts that reach it,
 * with one installation per owner. SyncAsync runs under a one-slot semaphore. It groups the given
 * accounts by owner with ByOwner and calls DropAsync for each stored record whose owner and device
 * id match no group. It then registers each owner whose stored record no longer matches or is
 * older than RefreshIntervalMs. Owners whose registration was rejected are kept in _rejected with
 * their inputs and time, so the same request waits out the interval. Kept and new records are
 * written back with one SaveAll.
 */
using System.Globalization;
using System.Linq;
using VelreVan.Api;
using VelreVan.Device;

namespace VelreVan.Push;

public sealed partial class PhonePushRegistrar(Api.PhoneApi api, IPhonePushStore store, Func<IPhonePushChannel> channel, string appId, string appVersion, Func<string> locale = null, Func<long> nowMs = null, Action<string> log = null, Func<CancellationToken, Task<PhonePushHealth>> health = null)
{
    /// <summary>
    /// 43,200,000 ms is 12 hours. A matching record older than this is registered again, and a
    /// cached rejection older than this is retried.
    /// </summary>
    public const long RefreshIntervalMs = 43200000L;
    private readonly Func<string> _locale = locale ?? (() => CultureInfo.CurrentUICulture.Name);
    private readonly Func<long> _now = nowMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    private readonly Action<string> _log = log ?? (_ => { });
    /// <summary>
    /// Serializes SyncAsync so two syncs cannot interleave their load, change and save of the
    /// store.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    private bool _phonesUnsupported;
    /// <summary>
    /// Counts the primary plus its other places, which is why OtherPlaces takes at most MaxPlaces -
    /// 1 = 19 others.
    /// </summary>
    public const int MaxPlaces = 20;
    /// <summary>
    /// Keyed by owner id. Key is the cacheKey built in SyncAsync and At the rejection time in
    /// milliseconds.
    /// </summary>
    private readonly Dictionary<string, (string Key, long At)> _rejected = new(StringComparer.Ordinal);

    public PhonePushRecord Current => store.Load();
    /// <summary>
    /// Owner ids of all stored records, deduplicated ordinally, in first-seen order.
    /// </summary>
    public IReadOnlyList<string> RegisteredOwners => store.LoadAll().Select(r => r.OwnerId).Distinct(StringComparer.Ordinal).ToList();

    /// <summary>Other places of the same owner, excluding the primary account's connection.</summary>
    public static IReadOnlyList<(string LocationId, string ConnectionId)> OtherPlaces(PhoneDeviceAccount primary, IEnumerable<PhoneDeviceAccount> others)
        => (others ?? []).Where(o => o.OwnerId == primary.OwnerId && !string.IsNullOrEmpty(o.ConnectionId) && o.ConnectionId != primary.ConnectionId)
            .DistinctBy(o => o.ConnectionId, StringComparer.Ordinal)
            .OrderBy(o => o.LocationId, StringComparer.Ordinal).ThenBy(o => o.ConnectionId, StringComparer.Ordinal).Take(MaxPlaces - 1)
            .Select(o => (o.LocationId, o.ConnectionId))
            .ToList();

    /// <summary>One entry per owner: the first account of an owner is its primary,
    /// the owner's other places ride along with it.</summary>
    public static IReadOnlyList<OwnerPlaces> ByOwner(PhoneDeviceAccount view, IReadOnlyList<PhoneDeviceAccount> others)
    {
        // view goes first so that, if it has both ids, it becomes its owner's primary. Accounts
        // lacking an owner or connection id are skipped entirely.
        var all = (view is null ? new List<PhoneDeviceAccount>() : new List<PhoneDeviceAccount> { view }).Concat(others ?? []).Where(a => !string.IsNullOrEmpty(a.OwnerId) && !string.IsNullOrEmpty(a.ConnectionId)).ToList();
        // Groups follow first appearance. For example, A1 (owner X), B1 (owner Y) and A2 (owner X,
        // another connection) yield X with primary A1 and places [A2], then Y with primary B1 and
        // no places.
        return all.Select(a => a.OwnerId).Distinct(StringComparer.Ordinal)
            .Select(owner => all.First(a => a.OwnerId == owner))
            .Select(primary => new OwnerPlaces(primary, OtherPlaces(primary, all)))
            .ToList();
    }

    public sealed record OwnerPlaces(PhoneDeviceAccount Primary, IReadOnlyList<(string LocationId, string ConnectionId)> Places)
    {
        public string OwnerId => Primary.OwnerId;

        /// <summary>
        /// Places (l1, c2) and (l3, c4) give "l1/c2,l3/c4", and no places gives null. OtherPlaces
        /// sorts them, so the same set always yields the same key.
        /// </summary>
        public string PhonesKey => Places.Count == 0 ? null : string.Join(",", Places.Select(p => p.LocationId + "/" + p.ConnectionId));
    }

    private async Task<bool> PutAsync(PhoneDeviceAccount account, string provider, string token, PhonePushHealth h, IReadOnlyList<(string LocationId, string ConnectionId)> places, CancellationToken ct)
        => await api.PutPushInstallationAsync(account.DeviceId, provider, token, account.OwnerId, account.LocationId, account.ConnectionId, appId, appVersion, _locale(), ct, h?.ToJson(), places);
    public async Task<PhonePushSyncResult> SyncAsync(PhoneDeviceAccount account, bool force = false, CancellationToken ct = default, IReadOnlyList<PhoneDeviceAccount> others = null)
    {
        // Acquired before the try, so a wait cancelled by ct never reaches the Release in finally.
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var all = store.LoadAll().ToList();
            var groups = ByOwner(account, others);
            // Empty when account is null and others is empty, or when no account has both an owner
            // and a connection id.
            if (groups.Count == 0)
            {
                // No owner reaches this device any more: drop every installation
                // and the miss cache; records whose drop failed are kept.
                _rejected.Clear();
                if (all.Count == 0)
                    return PhonePushSyncResult.Idle;
                var remaining = new List<PhonePushRecord>();
                foreach (var record in all)
                    if (!await DropAsync(record, ct).ConfigureAwait(false))
                        remaining.Add(record);
                store.SaveAll(remaining);
                // NoChannel means every record was dropped. Failed means at least one drop failed
                // and its record was kept.
                return remaining.Count == 0 ? PhonePushSyncResult.NoChannel : PhonePushSyncResult.Failed;
            }

            var ch = channel();
            var token = ch is null ? null : await ch.TokenAsync(ct).ConfigureAwait(false);

            // Returning here leaves the store untouched, so nothing is dropped while no token
            // exists.
            if (ch is null || string.IsNullOrEmpty(token))
                return PhonePushSyncResult.NoChannel;

            var failed = false;
            var dropped = false;
            var kept = new List<PhonePushRecord>();
            // Records whose owner no longer reaches this device are dropped;
            // a record whose drop failed is kept.
            foreach (var record in all.Where(r => !groups.Any(g => g.OwnerId == r.OwnerId && g.Primary.DeviceId == r.InstallationId)))
                if (await DropAsync(record, ct).ConfigureAwait(false))
                    dropped = true;
                else
                {
                    failed = true;
                    kept.Add(record);
                }

            // Forgets rejections of owners that left the groups, so a returning owner is tried
            // again at once.
            var rejectedKeys = _rejected.Keys.Where(o => groups.All(g => g.OwnerId != o)).ToList();
            foreach (var o in rejectedKeys) _rejected.Remove(o);
            // Read once per sync and shared by every owner's request. Its Key() is compared with
            // each record's HealthKey.
            var h = await ReadHealthAsync(ct).ConfigureAwait(false);
            var key = h?.Key();
            var changed = false;
            var rejected = false;
            // One PUT per owner.
            foreach (var g in groups)
            {
                var a = g.Primary;
                var r = all.FirstOrDefault(x => x.OwnerId == g.OwnerId && x.InstallationId == a.DeviceId);
                var now = _now();

                var phones = g.PhonesKey;
                // Reused only if every input matches, force is off and the age lies in [0,
                // RefreshIntervalMs). A clock that moved backwards, so that now < AtMs, triggers a
                // new registration.
                if (r is not null && r.LocationId == a.LocationId && r.ConnectionId == a.ConnectionId && r.Provider == ch.Provider && r.Token == token && r.HealthKey == key && r.PhonesKey == phones && now >= r.AtMs && now - r.AtMs < RefreshIntervalMs && !force)
                {
                    kept.Add(r);
                    continue;
                }

                var cacheKey = $"{g.Primary.DeviceId}|{a.LocationId}|{a.ConnectionId}|{ch.Provider}|{token}|{key}|{phones}";
                // Applies only when no record is stored. The owner is then skipped and adds
                // nothing to kept.
                if (r is null && _rejected.TryGetValue(g.OwnerId, out var miss) && miss.Key == cacheKey && now >= miss.At && now - miss.At < RefreshIntervalMs)
                    continue;

                switch (await RegisterAsync(g, ch.Provider, token, h, ct).ConfigureAwait(false))
                {
                    case PhonePushSyncResult.Registered:
                        _rejected.Remove(g.OwnerId);
                        // Stores now, the health key and the phones key so that the next sync can
                        // compare against them.
                        kept.Add(new PhonePushRecord(a.DeviceId, a.OwnerId, a.LocationId, a.ConnectionId, ch.Provider, token, now, key, phones));
                        changed = true; break;
                    case PhonePushSyncResult.Rejected:
                        _rejected[g.OwnerId] = (cacheKey, now); rejected = true; break;
                    default:
                        failed = true;
                        if (r is not null) kept.Add(r); // the cloud still had it; a bare network error is not proof it is gone
                        break;
                }
            }

            store.SaveAll(kept);
            // Registered wins over Failed, Failed over Rejected, Rejected over NoChannel
            // (something dropped), and that over Idle.
            return changed ? PhonePushSyncResult.Registered : failed ? PhonePushSyncResult.Failed : rejected ? PhonePushSyncResult.Rejected : dropped ? PhonePushSyncResult.NoChannel : PhonePushSyncResult.Idle;
        }
        finally { _lock.Release(); }
    }

    private async Task<PhonePushHealth> ReadHealthAsync(CancellationToken ct)
    {
        if (health is null)
            return null;
        // Cancellation propagates. Any other exception is logged by type name and treated as
        // having no health.
        try { return await health(ct).ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _log("здоровье ПК не прочитано: " + e.GetType().Name);
            return null;
        }
    }

    private async Task<bool> DropAsync(PhonePushRecord prev, CancellationToken ct)
    {
        try
        {
            await api.DeletePushInstallationAsync(prev.InstallationId, prev.OwnerId, ct).ConfigureAwait(false);
        }
        catch (PhoneApiException e) when (e.Status is 401 or 403 or 404)
        {
            // 401, 403 and 404 count as dropped: DropAsync returns true and the record is
            // forgotten.
            _log($"снятие канала: {e.Status} — запись забыта");
        }
        catch (PhoneApiException e)
        {
            // Any other PhoneApiException returns false so that the caller keeps the record. Other
            // exception types leave SyncAsync, and finally still releases the lock.
            _log($"снятие канала не дошло: {e.Status} {e.Code}");
            return false;
        }

        _log("канал пробуждения снят (кабинет " + prev.OwnerId + ")");
        return true;
    }
}
