using System.Diagnostics;
using System.Linq;
using Garvora.Platform;
using VelreVan.Contacts;
using Windows.ApplicationModel.Contacts;
using Windows.Security.Authorization.AppCapabilityAccess;

namespace VelreVan.Platform;

/// <summary>
/// Телефонная книга Windows: системный запрос доступа к контактам, набор телефонов и ссылка на
/// нужный раздел параметров, когда доступ закрыт. Без packaging identity обращение к контактам
/// бросает исключение, поэтому в непакетной сборке книга недоступна и запрос не выполняется.
/// </summary>
public sealed class WindowsContactBook
{
    public const string PrivacySettings = "ms-settings:privacy-contacts";

    private IReadOnlyList<SearchItem>? _items;

    /// <summary>Загруженная книга или null до загрузки.</summary>
    public IReadOnlyList<SearchItem>? Items => _items;

    /// <summary>Доступ к контактам без запроса.</summary>
    public PhoneBookAccess Access()
    {
        // Without package identity, any call into the contacts capability throws, so this returns
        // before touching the capability.
        if (!WindowsAppPaths.Package().IsPackaged) return PhoneBookAccess.Unavailable;

        try
        {
            // Only Allowed counts as granted; UserPromptRequired still allows a call to
            // RequestAsync, while both denial kinds point the user to OpenSettings.
            return AppCapability.Create("contacts").CheckAccess() switch
            {
                AppCapabilityAccessStatus.Allowed => PhoneBookAccess.Allowed,
                AppCapabilityAccessStatus.UserPromptRequired => PhoneBookAccess.Ask,
                AppCapabilityAccessStatus.DeniedBySystem or AppCapabilityAccessStatus.DeniedByUser => PhoneBookAccess.Denied,
                _ => PhoneBookAccess.Unavailable,
            };
        }
        catch (Exception)
        {
            return PhoneBookAccess.Unavailable;
        }
    }

    /// <summary>Просить доступ; после него возвращает Access().</summary>
    public async Task<PhoneBookAccess> RequestAsync()
    {
        try
        {
            // The request result is ignored and any failure is swallowed; the real state is read
            // back through Access() below.
            await AppCapability.Create("contacts").RequestAccessAsync();
        }
        catch (Exception)
        {
        }

        return Access();
    }

    /// <summary>
    /// Загружает книгу. Без доступа или при ошибке — null.
    /// </summary>
    public async Task<IReadOnlyList<SearchItem>> LoadAsync(bool force = false)
    {
        // A cached list is returned only when not forced; a null cache always triggers a fresh
        // load.
        if (!force && _items is not null) return _items;
        // With access gone, the cache is cleared so a stale list never outlives revoked
        // permission; the declared non-null result is then null.
        if (Access() != PhoneBookAccess.Allowed)
        {
            _items = null;
            return _items!;
        }

        try
        {
            var store = await ContactManager.RequestStoreAsync(ContactStoreAccessType.AllContactsReadOnly);
            if (store is null)
            {
                _items = null;
                return _items!;
            }
            var contacts = await store.FindContactsAsync();

            // Contacts without any non-blank number are dropped. Numbers are trimmed and
            // duplicates removed, so " 123" and "123" become one entry. The key uses the first
            // number, and a nameless contact shows that number as its name.
            _items = contacts
                .Select(c => (name: c.DisplayName ?? "",
                    numbers: c.Phones.Select(p => p.Number?.Trim() ?? "").Where(n => n.Length > 0).Distinct().ToList()))
                .Where(c => c.numbers.Count > 0)
                .Select(c => new SearchItem(
                    "phone:" + c.name + "|" + c.numbers[0],
                    c.name.Length > 0 ? c.name : c.numbers[0],
                    c.numbers))
                .OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
        catch (Exception)
        {
            _items = null;
        }

        return _items!;
    }

    /// <summary>Открывает нужный раздел параметров конфиденциальности.</summary>
    public static void OpenSettings()
    {
        try
        {
            // The ms-settings URI opens only through the shell, so UseShellExecute must be true. A
            // launch failure is silently ignored.
            Process.Start(new ProcessStartInfo(PrivacySettings) { UseShellExecute = true });
        }
        catch (Exception)
        {
        }
    }
}
