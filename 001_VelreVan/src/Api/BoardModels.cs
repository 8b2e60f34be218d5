namespace VelreVan.Api;

/// <summary>
/// Набор показателей очереди за день. Потребители их не пересчитывают,
/// только рендерят.
/// </summary>
public sealed record BoardMetrics(
    int? Offered = null,
    int? Answered = null,
    int? Missed = null,
    int? Abandoned = null,
    double? SlaPct = null,
    bool SlaJudgeable = false,
    int? AsaSec = null,
    int? MaxWaitSec = null,
    int? Ai = null,
    int? Outbound = null,
    int? CsatCount = null,
    double? CsatAvg = null,
    int? SlaSec = null,
    int? TargetPct = null);

/// <summary>Показатели одной очереди.</summary>
/// <param name="Queue">Номер очереди/группы.</param>
/// <param name="GroupExtension">Внутренний телефон группы.</param>
/// <param name="Metrics">Показатели очереди.</param>
public sealed record BoardQueueMetrics(
    string Queue, string GroupExtension, BoardMetrics Metrics);

/// <summary>
/// Работа сотрудника. Поля могут быть пустыми.
/// </summary>
/// <param name="Extension">Телефон сотрудника.</param>
/// <param name="Answered">Принятых звонков за день.</param>
/// <param name="TalkSec">Секунд в разговоре.</param>
public sealed record BoardAgentMetrics(
    string Extension, int? Answered, int? TalkSec);

/// <summary>
/// Строка нарушения: ключ + ярлыки + значение.
/// </summary>
/// <param name="Key">Ключ алерта.</param>
/// <param name="Scope">Область правила.</param>
/// <param name="ScopeName">Имя/номер объекта в области.</param>
/// <param name="Rule">Правило.</param>
/// <param name="Value">Фактическое значение.</param>
/// <param name="Limit">Порог.</param>
public sealed record BoardBreach(
    string Key,
    string Scope,
    string ScopeName,
    string Rule,
    double? Value,
    double? Limit);
