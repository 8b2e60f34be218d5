using static VelreVan.Calls.VoiceQuality;
using VelreVan.UiModel;

namespace VelreVan.Diag;

/// <summary>Метрики сети. <paramref name="RttMs"/>/<paramref name="JitterMs"/> — <c>null</c>, если значение неизвестно.</summary>
/// <param name="RttMs">Обход сети, мс; <c>null</c> — неизвестен.</param>
/// <param name="JitterMs">Джиттер, мс; <c>null</c> — неизвестен.</param>
/// <param name="LossPct">Потеря пакетов, %.</param>
public sealed record NetMetrics(double? RttMs, double? JitterMs, double LossPct);

/// <summary>Модель прибора качества связи.</summary>
/// <param name="Source">Источник данных прибора (<c>null</c> — нет данных).</param>
/// <param name="Estimate">Оценка качества голоса.</param>
/// <param name="Mos">Числовое MOS (<c>null</c> — нет значения).</param>
/// <param name="Level">Категория качества (<c>null</c> — нет значения).</param>
/// <param name="NoEcho">Признак отсутствия эха.</param>
public sealed record QualityGaugeModel(
    QualitySource? Source, Estimate Estimate, double? Mos,
    Level? Level, bool NoEcho);

/// <summary>Строка прибора «Качество»: имя и значение; <see cref="Bad"/> — подсветка неблагополучия.</summary>
/// <param name="LabelKey">Ключ имени в локализации.</param>
/// <param name="Value">Уже форматированное значение.</param>
/// <param name="Bad">Подсветка неблагополучия.</param>
public sealed record QualityFigure(string LabelKey, string Value, bool Bad = false);

/// <summary>
/// Строка пройденного этапа проверки связи: этап <see cref="PhoneCheckStep"/> и его факт.
/// </summary>
/// <param name="Step">Этап проверки.</param>
/// <param name="Value">Тело факта.</param>
/// <param name="Bad">Итог этапа — провал.</param>
public sealed record QualityStepFigure(PhoneCheckStep Step, string Value, bool Bad);
