using System.Runtime.CompilerServices;
using VelreVan.Api;
using VelreVan.CallTranslate;
using VelreVan.Device;
using VelreVan.Settings;
using VelreVan.Transfer;
using VelreVan.UiModel;

namespace VelreVan.Ui;

/// <summary>
/// Состояние вкладки перевода, на всё окно, как у ColleagueOrderHub: вкладка
/// открыл — закрыл, список и язык не теряются. Ключ списка — форма (location, sub, ext):
/// сменился аккаунт или регистрация — репо другой и список перечитывается.
/// Язык привязан к locationId сам: по смене места тут же null, без второго сравнения.
/// </summary>
internal sealed class XferHub
{
    // репо (а с ним и HTTP-запросы на закрытый сабмит) держат только пока
    // жив экран свёрнутого хаба, как верх стека в AppHosts — сбор мусора
    // заодно закрывает и циклическую ссылку репо→Action→хаб
    private static readonly ConditionalWeakTable<PhoneShell, XferHub> All = new();
    /// <summary>
    /// One hub per shell via the weak table, so the list and language survive the tab closing and
    /// reopening.
    /// </summary>
    private readonly PhoneShell _shell;
    private (string Location, string Sub, string Ext)? _scope;
    private TransferFavoritesRepo? _repo;
    /// <summary>
    /// Location the current Lang belongs to; starts empty so the first refresh always records one.
    /// </summary>
    private string _langLocation = "";

    private XferHub(PhoneShell shell) => _shell = shell;

    public static XferHub Of(PhoneShell shell) => All.GetValue(shell, s => new XferHub(s));

    private PhoneHost Host => _shell.Host;

    /// <summary>базовый поток — любой; готово — только тело</summary>
    public event Action? Changed;

    /// <summary>
    /// Marshalled to the shell dispatcher because repo and API callbacks may arrive on any thread,
    /// and subscribers touch the UI.
    /// </summary>
    private void Notify() => _shell.Dispatcher.BeginInvoke(
        () => Changed?.Invoke());

    public TransferFavoritesRepo? Favorites
    {
        get
        {
            // Scope is recomputed on every get; a changed (location, sub, ext) drops the old repo,
            // and a null scope leaves no repo at all.
            var scope = ColleagueOrderUi.Scope(Host);
            if (scope == _scope) return _repo;
            // Unhook first, so the dropped repo can no longer raise Changed on this hub.
            if (_repo is not null) _repo.Changed -= Notify;
            _scope = scope;
            _repo = null;
            if (scope is not var (location, sub, ext)) return null;
            var prefs = Host.Prefs;
            // The repo starts from the prefs cache for this exact scope and writes its JSON back
            // under the same key.
            _repo = new(new ApiTransferFavoritesBackend(Host.Api, sub, ext),
                prefs.TransferFavoritesCache(location, sub, ext),
                json => prefs.SetTransferFavoritesCache(location, sub, ext, json));
            _repo.Changed += Notify;
            return _repo;
        }
    }

    /// <summary>Тест вмешивается в пейн ДО рендера (запись режима): над
    /// общим Prefs бегущее приложение иначе молча выкинуло бы правку.
    /// Дальше как обычный ключ: репо сменится сам на сохранённом.</summary>
    internal void UseRepoForTests(TransferFavoritesRepo repo)
    {
        // _scope is left unchanged, so the next Favorites get with a different scope replaces this
        // repo.
        _repo = repo;
        repo.Changed += Notify;
    }

    /// <summary>Сеть перед показом: репо сразу с кэша, ошибку репо оставляет молча</summary>
    public async Task RefreshFavoritesAsync()
    {
        if (Favorites is { } fav) await fav.RefreshAsync();
    }

    /// <summary>язык перевода места консоли; закрытый вход не шлёт запрос вовсе:
    /// пустой префикс «/sub/account/…» у API — открытая выдача (apps/telephony)</summary>
    public MyTranslateLang? Lang { get; private set; }

    public async Task RefreshLangAsync()
    {
        var account = Host.Connector.Account;
        if (account is null || !CallTranslateLogic.CloudAllowed(Host.Api.ApiRoot))
        {
            Lang = null;
            Notify();
            return;
        }
        // A location change clears the old language before the request, so another place's value
        // is never shown while loading or after a failure.
        if (_langLocation != account.LocationId) Lang = null;
        _langLocation = account.LocationId;
        try
        {
            Lang = await Host.Api.MyTranslateLangAsync(account.OwnerId, account.LocationId);
        }
        catch (PhoneApiException e)
        {
            Host.Log.Warn("xfer", $"язык для перевода: {e.Status} {e.Code}");
            // 404 means no language is stored for this place; other errors keep the last known
            // value.
            if (e.Status == 404) Lang = null;
        }
        Notify();
    }

    /// <summary>запись языка назад; при ошибке состояние не трогают (дроп снова откроет старое)</summary>
    public async Task<PhoneApiException?> SetLangAsync(string lang)
    {
        var account = Host.Connector.Account;
        // Without an account the caller gets an error object instead of an exception, in the same
        // shape as an API failure.
        if (account is null) return new PhoneApiException(404, "no_extension", "no place");
        try
        {
            var saved = await Host.Api.SetMyTranslateLangAsync(account.OwnerId, account.LocationId, lang);
            Lang = saved;
            // запоминаем и живой разговор (см. PhoneHost): здешний запрос одноразовый
            TranslateLangSettings.Remember(
                new PrefsTranslateMemory(Host.Prefs, () => Host.Sub), saved);
            Notify();
            return null;
        }
        catch (PhoneApiException e)
        {
            Host.Log.Warn("xfer", $"запись языка для перевода: {e.Status} {e.Code}");
            return e;
        }
    }
}
