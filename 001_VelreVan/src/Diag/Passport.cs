namespace VelreVan.Diag;

/// <summary>
/// Координаты паспорта звонка: владелец, место и устройство.
/// </summary>
/// <param name="OwnerId">Владелец.</param>
/// <param name="LocationId">Место.</param>
/// <param name="DeviceId">Устройство.</param>
public sealed record ReportScope(string OwnerId, string LocationId, string DeviceId);

/// <summary>
/// Факты ПК к паспорту звонка.
/// </summary>
/// <param name="OsVersion">Версия ОС; <c>null</c> — неизвестна.</param>
/// <param name="Mic">Микрофон по политике приватности.</param>
/// <param name="NetworkType">Тип подключения.</param>
/// <param name="Vpn">Активен VPN-адаптер.</param>
/// <param name="Metered">Лимитная сеть.</param>
public sealed record PcFacts(
    string? OsVersion = null,
    bool? Mic = null,
    string? NetworkType = null,
    bool? Vpn = null,
    bool? Metered = null)
{
    /// <summary>Платформа в проводе.</summary>
    public const string Platform = "windows";

    /// <summary>
    /// Метка версии ОС: версия 10 со сборкой от 22000 — Windows 11,
    /// прочие версии 10 — Windows 10, остальное — Windows NT
    /// <c>major_minor</c>.
    /// </summary>
    public static string OsLabel(Version v) => v.Major == 10 && v.Build >= 22_000
        ? $"Windows 11 build {v.Build}"
        : v.Major == 10
            ? $"Windows 10 build {v.Build}"
            : $"Windows NT {v.Major}_{v.Minor} build {v.Build}";
}

/// <summary>
/// Ссылка обращения в поддержку на диагностику звонка.
/// </summary>
/// <param name="DiagId">Код диагностики звонка.</param>
/// <param name="AtMs">Конец звонка.</param>
/// <param name="Kind">Вид записи; для звонка <c>"call"</c>.</param>
public sealed record SupportRef(string DiagId, long AtMs, string? Kind = null);
