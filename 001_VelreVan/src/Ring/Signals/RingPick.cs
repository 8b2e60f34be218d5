namespace VelreVan.Ring.Signals;

using System.Linq;
using Garvora.Voip;

/// <summary>Выбор сигнала к звонку — чистая логика от состояния кэша и системы.
/// Кэш — источник истины: запись есть ⇒ файл есть, нет — следующий кандидат.</summary>
public static class RingPick
{
    /// <summary>Путь файла сигнала к звонку или null. <paramref name="others"/> — состояния остальных
    /// аккаунтов. <paramref name="primary"/> — состояние текущего аккаунта приложения, его смотрим первым.</summary>
#pragma warning disable CA1062
    public static string? FileFor(string? signal, RingAssetsState? primary,
        IEnumerable<RingAssetsState> others, Func<string?, string?> cached) => Pick(signal, primary, others, cached)?.Path;
#pragma warning restore CA1062

    /// <summary>Тот же выбор, но с источником — KIND, id ассета и запрошенный сигнал.</summary>
#pragma warning disable CA1062
    public static RingSelection? Pick(string? signal, RingAssetsState? primary,
        IEnumerable<RingAssetsState> others, Func<string?, string?> cached)
    {
        // An invalid or missing signal yields null, which sends Choose on to the Windows ring.
        var kind = PbxRing.ValidSignal(signal);
        if (kind is null) return null;

        // The primary state goes first and is skipped among the others, so its assets win when
        // several accounts define the same signal.
        var states = (primary is null ? [] : new[] { primary })
            .Concat(others.Where(s => s != primary)).ToList();
        // The first state holding the asset id wins; later states are not consulted for it.
        RingAsset? Asset(string x) => states.Select(s => s.Asset(x)).FirstOrDefault(a => a is not null);

        var asset = Asset(kind);
        if (asset is not null)
        {
            // A null path means the file is not cached; the asset still counts as found, so its
            // fallback is tried next.
            var path = cached(asset.Sha256);
            if (path is not null) return new(path, RingSelection.Pbx, asset.Id, kind);
        }
        // The fallback is only followed one step: if its own file is missing the result is null,
        // not its fallback's fallback.
        var fallback = asset?.Fallback is { } f ? Asset(f) : null;
        if (fallback is null) return null;
        var fallbackPath = cached(fallback.Sha256);
        return fallbackPath is null ? null : new(fallbackPath, RingSelection.Fallback, fallback.Id, kind);
    }
#pragma warning restore CA1062

    /// <summary>Решение по приходу вызова: сигнал АТС, если включено и файл есть в кэше, иначе
    /// <paramref name="systemRing"/> — живой звонок Windows, иначе ничего.</summary>
    public static RingSelection Choose(bool enabled, PbxRing? ring, RingAssetsState? primary,
        IEnumerable<RingAssetsState> others, Func<string?, string?> cached, string? systemRing)
    {
        // The signal is validated even when disabled so the check is uniform, but Wanted is
        // reported only when enabled.
        var signal = PbxRing.ValidSignal(ring?.Signal);
        if (enabled)
        {
            var selection = Pick(signal, primary, others, cached);
            if (selection is not null) return selection;
        }
        // An empty system ring path counts as none; Wanted keeps the requested signal so Select
        // can detect a cache miss.
        return systemRing is { Length: > 0 }
            ? new(systemRing, RingSelection.System, Wanted: enabled ? signal : null)
            : new(null, RingSelection.None, Wanted: enabled ? signal : null);
    }

    /// <summary>«Вид · группа» для окна вызова; имени группы нет — только вид.</summary>
#pragma warning disable CA1062
    public static string? Label(PbxRing? ring, IReadOnlyDictionary<string, string> groupNames, Func<string?, string?> kindName)
    {
        var kind = kindName(ring?.Kind);
        if (kind is null) return null;
        // A blank group name is treated as absent, giving the kind alone.
        var title = ring?.Group is { } g && groupNames.TryGetValue(g, out var name) && !string.IsNullOrWhiteSpace(name) ? name : null;
        return title is null ? kind : kind + " · " + title;
    }
#pragma warning restore CA1062

    /// <summary>Нужно ли перечитать набор по hash из status: hash пустой или некорректный — нет;
    /// состояния нет или hash другой — да.</summary>
#pragma warning disable CA1062
    public static bool NeedsRefresh(RingAssetsState? state, string? statusHash)
    {
        // The hash is normalised before comparison, so "ABC" from status matches a stored "abc".
        var h = statusHash?.Trim().ToLowerInvariant();
        // A malformed hash never triggers a refresh, which keeps bad status data from causing a
        // fetch loop.
        if (!RingAssetsJson.IsHash(h)) return false;
        return state is null || state.RingSetHash != h;
    }
#pragma warning restore CA1062

    /// <summary>Приложению велено брать сигналы АТС (AppOverride = pbx).</summary>
    public static bool OverContact(RingAssetsState? state) => state?.AppOverride == "pbx";

    /// <summary>«Новый набор» для <c>PUT …/ring-signals</c>. Шлём карту целиком; null = сброс
    /// к сигналам АТС.</summary>
    public static IReadOnlyDictionary<string, string>? NextSet(IReadOnlyDictionary<string, string>? current,
        string key, string? value, bool oneForAll)
    {
        // The map is first reshaped to the current mode, so switching modes and editing one key
        // happen together.
        var work = new Dictionary<string, string>(ForMode(current, oneForAll), StringComparer.Ordinal);
        if (value is null) work.Remove(key); else work[key] = value;
        // An empty map becomes null, which the server treats as a reset to exchange signals.
        return work.Count > 0 ? work : null;
    }

    /// <summary>Набор в виде режима: «на всё» — только <c>all</c> (свой <c>all</c> или первый заданный
    /// вид), «по видам» — каждый вид из <see cref="PbxRing.Kinds"/>, недостающие берут <c>all</c>.</summary>
    public static IReadOnlyDictionary<string, string> ForMode(IReadOnlyDictionary<string, string>? current, bool oneForAll)
    {
        var set = current ?? new Dictionary<string, string>();
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (oneForAll)
        {
            // In one-for-all mode an existing "all" wins; otherwise the first kind in
            // PbxRing.Kinds order that has a value is used.
            var one = set.GetValueOrDefault("all")
                ?? PbxRing.Kinds.Select(k => set.GetValueOrDefault(k)).FirstOrDefault(v => v is not null);
            if (one is not null) result["all"] = one;
            return result;
        }
        var all = set.GetValueOrDefault("all");
        foreach (var kind in PbxRing.Kinds)
        {
            // Per-kind mode expands "all" into every kind without its own value, and "all" itself
            // is dropped; for example {all:a, x:b} becomes {x:b, y:a} for kinds x and y.
            var value = set.GetValueOrDefault(kind) ?? all;
            if (value is not null) result[kind] = value;
        }
        return result;
    }

    /// <summary>Задан ли набор по видам — есть ли в нём ключ хоть одного вида.</summary>
    public static bool IsByKind(IReadOnlyDictionary<string, string>? own) =>
        own is not null && own.Keys.Any(k => PbxRing.Kinds.Contains(k));

    /// <summary>Совпадают ли наборы.</summary>
    public static bool SameSet(IReadOnlyDictionary<string, string>? a, IReadOnlyDictionary<string, string>? b) =>
        RingAssetsState.DictEq(a, b);
}
