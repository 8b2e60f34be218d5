using System.Linq;

namespace VelreVan.Manage.Pbx;

/// <summary>
/// Политика перевода (callTranslate.set): включение, кто переводится, роли,
/// подложка оригинала, объявление, лимит трат в месяц, запись до удержания,
/// перевод при русском с обеих сторон.
/// </summary>
/// <param name="Enabled">Включён ли перевод.</param>
/// <param name="Who">Кто именно переводится.</param>
/// <param name="Roles">Ключи выбранных ролей.</param>
/// <param name="OriginalAudio">Подложка оригинала.</param>
/// <param name="Disclose">Объявление разговора до перевода.</param>
/// <param name="MonthlyCapUsd">Лимит трат в месяц; <c>null</c> — без лимита.</param>
/// <param name="Preroll">Запись до снятия на удержание.</param>
/// <param name="AllowRu">Разрешить перевод, когда обе стороны говорят по-русски.</param>
public sealed record PbxTranslatePolicy(
    bool Enabled, string Who, IReadOnlyList<string> Roles, string OriginalAudio,
    bool Disclose, decimal? MonthlyCapUsd, bool Preroll, bool AllowRu)
{
    /// <summary>Совпадают ли политики по значениям, роли — поэлементно.</summary>
    public bool Same(PbxTranslatePolicy o) =>
        Enabled == o.Enabled && Who == o.Who && Roles.SequenceEqual(o.Roles)
        && OriginalAudio == o.OriginalAudio && Disclose == o.Disclose
        && MonthlyCapUsd == o.MonthlyCapUsd && Preroll == o.Preroll && AllowRu == o.AllowRu;
}

/// <summary>
/// Политика интеркома; записывается той же командой, что и перевод.
/// </summary>
/// <param name="Enabled">Интерком включён.</param>
/// <param name="DefaultGuestLang">«Постоянный гость»: язык по умолчанию; пусто — нет.</param>
/// <param name="Journal">Запись объявлений в журнал.</param>
/// <param name="Stand">«Откуда объявлять».</param>
/// <param name="StandRoles">Ключи ролей «Стоянки».</param>
/// <param name="Denoise">«Шумоподавление».</param>
/// <param name="AutoVolume">«Уравнивать громкость у разных людей».</param>
/// <param name="Listen">«Каждый гость слышен» по умолчанию.</param>
/// <param name="Zone">«Объявлять в эту зону» по умолчанию.</param>
public sealed record PbxIntercomPolicy(
    bool Enabled, string? DefaultGuestLang, bool Journal, string Stand, IReadOnlyList<string> StandRoles,
    string Denoise, bool AutoVolume, string Listen, string Zone)
{
    /// <summary>«Принимать постоянного гостя» по умолчанию.</summary>
    public bool GuestEnabled { get; init; }

    /// <summary>Совпадают ли политики по значениям, роли — поэлементно.</summary>
    public bool Same(PbxIntercomPolicy o) =>
        Enabled == o.Enabled && DefaultGuestLang == o.DefaultGuestLang && Journal == o.Journal
        && Stand == o.Stand && StandRoles.SequenceEqual(o.StandRoles) && Denoise == o.Denoise
        && AutoVolume == o.AutoVolume && Listen == o.Listen && Zone == o.Zone && GuestEnabled == o.GuestEnabled;

    /// <summary>Значение по умолчанию.</summary>
    public static readonly PbxIntercomPolicy Default = new(
        Enabled: false, DefaultGuestLang: null, Journal: false, Stand: "none",
        StandRoles: System.Array.Empty<string>(), Denoise: "auto", AutoVolume: true, Listen: "near", Zone: "normal");
}
