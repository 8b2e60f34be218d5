using VelreVan.UiModel;
using Garvora.UiPersonalization;

namespace VelreVan.Ui;

/// <summary>
/// Тонкий переходник между параметрами вида телефона и конвертом платформы
/// (<see cref="PhoneViewAdapter"/>): телефон только переводит свои id пресетов
/// (<see cref="PhoneUiPresets.Id"/>).
/// </summary>
public static class PhoneViewBridge
{
    /// <summary>Активный вид телефона → пресет платформы.</summary>
    public static string ViewPresetOf(PhoneUiPrefs p) =>
        PhoneViewAdapter.ViewPresetOf(PhoneUiPresets.Id(p.Preset), p.IsCustomized);

    /// <summary>
    /// Облачный документ → наш <see cref="PhoneUiPrefs"/>. Неизвестный вид — остаётся
    /// прежний свой пресет.
    /// </summary>
    public static PhoneUiPrefs Merge(PhoneUiPrefs local, WindowEnvelope doc)
    {
        var preset = PhoneViewAdapter.PhonePresetFromDoc(doc);
        var value = preset is not null ? PhoneUiPresets.Of(preset) : null;
        // A missing or unknown view in the document leaves the local prefs untouched.
        if (value is not { } nv) return local;
        // If the preset matches and has no customizations, nothing changes. If it matches but is
        // customized, it still goes through SelectPreset.
        if (nv == local.Preset && !local.IsCustomized) return local;   // нет дельты
        return local.SelectPreset(nv);
    }

    /// <summary>Вид платформы → локальные параметры; чужой вид не меняет ничего.</summary>
    public static PhoneUiPrefs MergePreset(PhoneUiPrefs local, string viewPreset)
    {
        // A view preset with no phone mapping is ignored.
        if (!PhoneViewAdapter.ViewToPhone.TryGetValue(viewPreset, out var id))
            return local;                       // чужой вид — вида нет
        var value = PhoneUiPresets.Of(id);
        // Same rule as Merge: reselect when the preset differs or the local one is customized.
        return value is { } nv && (nv != local.Preset || local.IsCustomized)
            ? local.SelectPreset(nv) : local;
    }

    /// <summary>
    /// Общее устройство — по данным токена: вход по коду или служебный адрес устройства.
    /// </summary>
    public static bool IsSharedDevice(string idToken) =>
        Garvora.Core.Net.Jwt.Claim(idToken, "login_method") == "code"
        || (Garvora.Core.Net.Jwt.Claim(idToken, "email")
            ?.EndsWith("@devices.invalid", StringComparison.OrdinalIgnoreCase) ?? false);

    /// <summary>
    /// Ключ синхронизации документа настроек (<see cref="PrefKeys"/>); пусто без бренда
    /// или без опознанного субъекта.
    /// </summary>
    public static string? IdentityKey(string brand, string owner, string sub)
        => string.IsNullOrEmpty(brand) || !PrefKeys.IsSubject(sub)
            ? null
            : PrefKeys.IdentityKey(brand,
                PrefKeys.IsSubject(owner) ? owner : sub, sub, "native-sip-phone");
}
