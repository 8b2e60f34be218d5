using System.Text.Json;
using VelreVan.Api;
using VelreVan.Device;
using Garvora.Voip;

namespace VelreVan.Ring.Signals;

/// <summary>Сигналы звонка АТС — кэш, выбор и общение с сервером. Состояние — по аккаунту:
/// у текущего и у всех известных. Кэш держит файлы всех известных аккаунтов.</summary>
public sealed partial class RingSignals(PhoneApi api, string root, Func<PhoneDeviceAccount?> account, Func<string> lang,
    Func<bool> enabled, Action<string>? log = null, Func<DateTimeOffset>? now = null,
    Func<string, CancellationToken, Task<byte[]>>? fetch = null)
{
    /// <summary>
    /// Serialises server calls that replace a state, so two refreshes do not interleave their Apply
    /// calls.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Guards only swaps of _states; the dictionary itself is never mutated once published.
    /// </summary>
    private readonly object _lock = new();
    private readonly Action<string> _log = log ?? (_ => { });
    private readonly Func<DateTimeOffset> _now = now ?? (() => DateTimeOffset.UtcNow);
    private readonly string _stateDir = Path.Combine(root, "state");
    /// <summary>Скачанные файлы сигналов.</summary>
    public RingAssetCache Cache { get; } = new(Path.Combine(root, "files"), fetch ?? api.RingFileAsync, 2097152L);
    /// <summary>Состояния с диска и с сервера — по ключу аккаунта. Только подмена целиком: читатели
    /// берут срез <see cref="States"/> и работают со своим.</summary>
    private IReadOnlyDictionary<string, RingAssetsState> _states = new Dictionary<string, RingAssetsState>();
    /// <summary>
    /// MinValue makes the first MaintainAsync call refresh at once.
    /// </summary>
    private DateTimeOffset _lastRefresh = DateTimeOffset.MinValue;
    private DateTimeOffset _lastMissRefresh = DateTimeOffset.MinValue;

    /// <summary>Полный набор — раз в 6 часов.</summary>
    public static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(6);

    /// <summary>Перечитывание после промаха по кэшу — не чаще раза в минуту.</summary>
    public static readonly TimeSpan MissRefreshInterval = TimeSpan.FromMinutes(1);

    public event Action? Changed;

    /// <summary>Все известные состояния (срез).</summary>
    public IReadOnlyDictionary<string, RingAssetsState> States { get { lock (_lock) return _states; } }

    public bool Enabled => enabled();

    /// <summary>Ключ состояния: владелец и локация аккаунта.</summary>
    public static string KeyOf(string ownerId, string locationId) => $"device:{ownerId}:{locationId}";

    public string? CurrentKey => account() is { } a ? KeyOf(a.OwnerId, a.LocationId) : null;

    /// <summary>Состояние текущего аккаунта.</summary>
    public RingAssetsState? Current => CurrentKey is { } k && States.TryGetValue(k, out var s) ? s : null;

    /// <summary>Путь файла к звонку + KIND источника: состояние текущего аккаунта, затем все остальные
    /// (<see cref="RingPick.Choose"/>). Сигнал АТС был, а файла нет — полный набор перечитываем
    /// (не чаще <see cref="MissRefreshInterval"/>).</summary>
#pragma warning disable CA1062
    public RingSelection Select(PbxRing? ring, string? systemRing)
    {
        var s = States;
        RingAssetsState? primary = CurrentKey is { } k && s.TryGetValue(k, out var v) ? v : null;
        var selection = RingPick.Choose(Enabled, ring, primary, s.Values, Cache.File, systemRing);
        // A refresh is only triggered when an exchange signal was asked for and no file was found.
        if (selection.Kind is RingSelection.System or RingSelection.None && selection.Wanted is not null)
            RefreshAfterMiss();
        return selection;
    }
#pragma warning restore CA1062

    /// <summary>«Вид (группа)» для окна вызова.</summary>
#pragma warning disable CA1062
    public string? Label(PbxRing? ring, Func<string?, string?> kindName) =>
        RingPick.Label(ring, Current?.GroupNamesOrEmpty ?? new Dictionary<string, string>(), kindName);
#pragma warning restore CA1062

    /// <summary>Полный набор текущего аккаунта; без нового набора — догрузка файлов известного.</summary>
#pragma warning disable CA1068
    public async Task<RingAssetsState?> RefreshAsync(bool choices = false, CancellationToken ct = default)
#pragma warning restore CA1068
    {
        var device = account();
        if (device is null) return null;
        var key = KeyOf(device.OwnerId, device.LocationId);
        // The previous state is read after taking the gate so its hash matches the state the reply
        // will replace.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var prev = States.GetValueOrDefault(key);
            var reply = await api.RingAssetsAsync(device.OwnerId, device.LocationId, device.DeviceId, prev?.RingSetHash, lang(), choices, ct).ConfigureAwait(false);
            // The time is recorded before the reply is applied, so a failing Apply or download
            // still waits the full interval.
            _lastRefresh = _now();
            RingAssetsState? state;
            if (reply is RingAssetsReply.Full full) state = Apply(key, full.State, false);
            else
            {
                state = prev;
                if (state is not null) await DownloadAsync(device, state, ct).ConfigureAwait(false);
            }
            return state;
        }
        finally { _gate.Release(); }
    }

    /// <summary>За событие status и по таймеру — молча.</summary>
    public async Task RefreshQuietAsync(CancellationToken ct = default)
    {
        // Only API and file errors are swallowed; cancellation and other exceptions still reach
        // the caller.
        try { await RefreshAsync(false, ct).ConfigureAwait(false); }
        catch (PhoneApiException ex) { _log($"ring-assets: {ex.Status} {ex.Code}"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _log($"ring-assets: {ex.Message}"); }
    }

    /// <summary>Фоновая проверка: полный набор молча, если с прошлого прошло не меньше
    /// <see cref="RefreshInterval"/>.</summary>
    public Task MaintainAsync(CancellationToken ct = default)
    {
        if (account() is null || _now() - _lastRefresh < RefreshInterval) return Task.CompletedTask;
        return RefreshQuietAsync(ct);
    }

    /// <summary>Промах по кэшу, а минута вышла — полный набор вперёд фонового цикла.</summary>
    private void RefreshAfterMiss()
    {
        var now = _now();
        // This check runs unlocked, so two calls racing at once may both start a refresh.
        if (now - _lastMissRefresh < MissRefreshInterval) return;
        _lastMissRefresh = now;
        // Fire-and-forget, so call handling never waits on the network.
        _ = RefreshQuietAsync();
    }

    /// <summary>Hash, принесённый status, отличается от известного состояния текущего аккаунта → полный
    /// набор в фоне молча.</summary>
    /// <returns>True — полный забор поставлен в фоне.</returns>
    public bool StatusSeen(string? ringSetHash)
    {
        if (account() is null || !RingPick.NeedsRefresh(Current, ringSetHash)) return false;
        _log("набор сигналов сменился (status) — перечитываем");
        _ = RefreshQuietAsync();
        return true;
    }

    /// <summary>Свой набор или сброс: null — сброс, карта — новый набор целиком.</summary>
#pragma warning disable CA1062, CA1068
    public async Task<RingAssetsState> SetMineAsync(IReadOnlyDictionary<string, string>? ringSignals,
        CancellationToken ct = default)
    {
        if (account() is not { } account_)
            throw new PhoneApiException(404, "device_not_connected", "device not connected");
        var key = KeyOf(account_.OwnerId, account_.LocationId);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var reply = await api.SetMyRingSignalsAsync(account_.OwnerId, account_.LocationId,
                account_.DeviceId, ringSignals, lang(), PhoneApi.NewRequestId(), ct).ConfigureAwait(false);
            // An "unchanged" reply is valid only when a state already exists; otherwise it is
            // reported as a bad response.
            return reply is RingAssetsReply.Full full
                ? Apply(key, full.State, true)
                : States.GetValueOrDefault(key) ?? throw new PhoneApiException(200, "bad_response", "unchanged without set");
        }
        finally { _gate.Release(); }
    }
#pragma warning restore CA1062, CA1068

    /// <summary>Файл выбранного сигнала для предпросмотра — скачивается, если его ещё нет.</summary>
    /// <returns>Путь файла или null.</returns>
    public Task<string?> PreviewFileAsync(RingChoice choice, CancellationToken ct = default) => Cache.EnsureAsync(choice.AsAsset(), ct);

    /// <summary>Аккаунт сменился — состояния прочих аккаунтов долой вместе с их файлами состояния,
    /// кэш прибираем.</summary>
#pragma warning disable CA1062
    public void AccountChanged()
    {
        var keep = CurrentKey;
        List<string> dropped;
        lock (_lock)
        {
            // The current key is kept even when it is null, in which case every state is dropped.
            dropped = [.. _states.Keys.Where(k => k != keep)];
            if (dropped.Count > 0)
                _states = _states.Where(kv => kv.Key == keep).ToDictionary(kv => kv.Key, kv => kv.Value);
        }
        foreach (var key in dropped) TryDelete(StateFile(key));
        // Resetting the timestamp makes the next MaintainAsync fetch the new account's set at
        // once.
        _lastRefresh = DateTimeOffset.MinValue;
        // Prune runs after the swap so the cache keeps only files of states that remain.
        Prune();
        if (dropped.Count > 0) Changed?.Invoke();
    }
#pragma warning restore CA1062

    /// <summary>Диск → память на старте. Состояния, уже известные в памяти, побеждают.</summary>
    public void LoadFromDisk()
    {
        var loaded = new Dictionary<string, RingAssetsState>(StringComparer.Ordinal);
        if (Directory.Exists(_stateDir))
            foreach (var f in Directory.EnumerateFiles(_stateDir, "*.json"))
                try
                {
                    var key = KeyOfFile(f);
                    if (key is null) continue;
                    if (RingAssetsJson.Parse(File.ReadAllText(f)) is RingAssetsReply.Full full)
                        loaded[key] = full.State;
                }
                catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or FormatException) { }
        if (loaded.Count == 0) return;
        lock (_lock)
        {
            // Entries already in memory overwrite disk ones, because they came from the server
            // this session.
            foreach (var (k, v) in _states) loaded[k] = v;
            _states = loaded;
        }
        Changed?.Invoke();
    }

    /// <summary>Догрузка файлов состояния; протухшая ссылка своего файла (403) — один полный набор
    /// и повтор.</summary>
#pragma warning disable CA1062
    internal async Task DownloadAsync(PhoneDeviceAccount a, RingAssetsState state, CancellationToken ct)
    {
        var expired = false;
        foreach (var asset in state.AssetsOrEmpty)
            try { await Cache.EnsureAsync(asset, ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only a 403 on a custom asset marks the link as expired; other failures are just
                // logged.
                if (ex is RingFileHttpException { Status: 403 } && asset.Source == "custom") expired = true;
                _log($"файл сигнала {asset.Id} не скачан: {ex.Message}");
            }
        if (!expired) return;
        try
        {
            // A null hash forces a full reply carrying fresh links; this retry happens only once.
            if (await api.RingAssetsAsync(a.OwnerId, a.LocationId, a.DeviceId, null, lang(), false, ct).ConfigureAwait(false)
                is RingAssetsReply.Full fresh)
                foreach (var asset in fresh.State.AssetsOrEmpty)
                    try { await Cache.EnsureAsync(asset, ct).ConfigureAwait(false); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    { _log($"файл сигнала {asset.Id} не скачан и со свежей ссылкой: {ex.Message}"); }
        }
        catch (PhoneApiException ex) { _log($"ring-assets (свежие ссылки): {ex.Status} {ex.Code}"); }
    }
#pragma warning restore CA1062

    /// <summary>A full set from the server for an account: swapped in whole, written to its state file,
    /// the current account's files fetched in the background. Changed fires when the state differs from
    /// the known one (<see cref="RingAssetsState.SameAs"/>), or always when <paramref name="always"/>.</summary>
    private RingAssetsState Apply(string key, RingAssetsState state, bool always)
    {
        RingAssetsState? prev;
        lock (_lock)
        {
            prev = _states.GetValueOrDefault(key);
            _states = new Dictionary<string, RingAssetsState>(_states) { [key] = state };
        }
        Directory.CreateDirectory(_stateDir);
        File.WriteAllText(StateFile(key), RingAssetsJson.ToJson(state).ToJsonString());
        Prune();
        if (account() is { } a && KeyOf(a.OwnerId, a.LocationId) == key)
            _ = DownloadAsync(a, state, CancellationToken.None);
        if (always || !state.SameAs(prev)) Changed?.Invoke();
        return state;
    }

    /// <summary>Из кэша убираем файлы, на которые не ссылается ни одно известное состояние.</summary>
    private void Prune()
    {
        Cache.Prune(States.Values.SelectMany(s => s.AssetsOrEmpty.Select(x => x.Sha256)).ToHashSet(StringComparer.Ordinal));
    }

    // имя файла состояния — ключ в hex UTF-8
    internal string StateFile(string key) => Path.Combine(_stateDir, Convert.ToHexStringLower(System.Text.Encoding.UTF8.GetBytes(key)) + ".json");

    // нечётная длина имени — не наш файл
    private static string? KeyOfFile(string path) => Path.GetFileNameWithoutExtension(path) is var h && h.Length % 2 == 0
        ? System.Text.Encoding.UTF8.GetString(Convert.FromHexString(h)) : null;

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
