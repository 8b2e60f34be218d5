using System.Text.Json.Serialization;

namespace VelreVan.Api;

/// <summary>Агрегат board-ендпоінта за поточний день.</summary>
/// <param name="Day">День, за який агрегат.</param>
/// <param name="Tz">Часовий пояс дня.</param>
/// <param name="Total">Загальні лічильники дня.</param>
/// <param name="Queues">Лічильники у розрізі черг.</param>
/// <param name="Agents">Лічильники у розрізі операторів.</param>
/// <param name="Breaches">Перелік порушень SLA за день.</param>
/// <param name="Calls">Лічильник викликів; null — поле відсутнє.</param>
/// <param name="AtMs">Час агрегату, мс UTC; null — поле відсутнє.</param>
/// <param name="ServerNowMs">Серверний момент відповіді, мс UTC; null — поле відсутнє.</param>
public sealed record BoardToday(string Day, string Tz, BoardMetrics Total,
    IReadOnlyList<BoardQueueMetrics> Queues, IReadOnlyList<BoardAgentMetrics> Agents,
    IReadOnlyList<BoardBreach> Breaches, int? Calls, long? AtMs,
    long? ServerNowMs);
