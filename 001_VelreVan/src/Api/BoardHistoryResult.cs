namespace VelreVan.Api;

/// <summary>Вибірка історії за одну дату.</summary>
/// <param name="Day">Дата вибірки.</param>
/// <param name="Known">Чи знайдено день у сховищі.</param>
/// <param name="Total">Загальні цифри дня.</param>
/// <param name="Queues">Цифри у розрізі черг.</param>
/// <param name="Agents">Цифри у розрізі операторів.</param>
public sealed record BoardHistoryDay(string Day, bool Known, BoardHistoryDigits Total,
    IReadOnlyDictionary<string, BoardHistoryDigits> Queues,
    IReadOnlyDictionary<string, int> Agents) : IBoardHistorySet;

/// <summary>Вибірка історії за період.</summary>
/// <param name="KnownDays">Число днів вибірки, за якими зібрано рядки.</param>
/// <param name="Total">Загальні цифри.</param>
/// <param name="Queues">Цифри у розрізі черг.</param>
/// <param name="Agents">Цифри у розрізі операторів.</param>
public sealed record BoardHistoryPeriod(int KnownDays, BoardHistoryDigits Total,
    IReadOnlyDictionary<string, BoardHistoryDigits> Queues,
    IReadOnlyDictionary<string, int> Agents) : IBoardHistorySet;
