namespace VelreVan.UiModel;

/// <summary>
/// Исключение из общего правила листинга (PhoneUiModel.Exceptions): на одной
/// платформе пункт не показывается вовсе — добавление на следующую платформу
/// обязано обновить листинг (тот же принцип, что у
/// PhonePanelException). Синтаксис записи (COMMON_PRINCIPLES.md «Типы») и сбор
/// массива с явным типом элементов (правила C# — устранение неоднозначности).
/// </summary>
public sealed record PhoneUiException(
    string Element,
    PhoneUiPlatform Platform,
    string Reason);
