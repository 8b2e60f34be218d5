using Garvora.Voip;

namespace VelreVan.Calls;

/// <summary>
/// Живое качество звонка 0..1 (1 — идеал), потеря пакетов (%), путь медиа,
/// кодек и замеры качества.
/// </summary>
public sealed record CallQualityNow(float? Score, double? LossPct, MediaPath? Path, string? Codec, LiveQualityFigures? Figures = null);
