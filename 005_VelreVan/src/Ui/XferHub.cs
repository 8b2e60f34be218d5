using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using VelreVan.Transfer;
using VelreVan.Api;
using VelreVan.Settings;
using Garvora.Core.Support;

namespace VelreVan.Ui;

/// <summary>
/// Перевод вызова — избранное для перевода и язык перевода текущего места.
/// </summary>
internal sealed class XferHub
{
    /// <summary>
    /// One hub per shell, released together with the shell.
    /// </summary>
    private static readonly ConditionalWeakTable<PhoneShell, XferHub> All = new();
    public static XferHub Of(PhoneShell shell) => All.GetValue(shell, static s => new XferHub(s));

    private readonly PhoneShell _shell;

    private XferHub(PhoneShell shell)
    {
        _shell = shell;
    }

    private PhoneHost Host => _shell.Host;

    /// <summary>Избранное или язык изменились.</summary>
    public event Action? Changed;
    /// <summary>
    /// Changed is always raised through the shell's dispatcher, even when the repo raises its event
    /// elsewhere.
    /// </summary>
    private void Notify() => _shell.Dispatcher.BeginInvoke(() => Changed?.Invoke());

    private (string Domain, string Scope, string Owner)? _scope;
    private TransferFavoritesRepo? _repo;

    public TransferFavoritesRepo? Favorites
    {
        get
        {
            // Скоуп считывается КАЖДЫЙ раз: при смене личности телефон остаётся тем же процессом,
            // и закреплённый при первом обращении ключ отдал бы закладки чужой личности.
            var scope = ColleagueOrderUi.Scope(Host);
            if (scope == _scope) return _repo;

            // The old repo is unsubscribed so its late changes do not notify for the new identity.
            if (_repo is not null) _repo.Changed -= Notify;
            _scope = scope;
            _repo = null;
            // A null scope is remembered as well, so repeated reads without a scope return null
            // without rebuilding.
            if (scope is not (var domain, var owner, var login)) return null;

            var prefs = Host.Prefs;
            // The backend, the cache read and the cache write all use the same scope values, so
            // identities never share a cache.
            _repo = new TransferFavoritesRepo(
                new ApiTransferFavoritesBackend(Host.Api, owner, login),
                prefs.TransferFavoritesCache(domain, owner, login),
                json => prefs.SetTransferFavoritesCache(domain, owner, login, json));
            _repo.Changed += Notify;
            return _repo;
        }
    }

    /// <summary>Подставляет репозиторий для тестов.</summary>
    internal void UseRepoForTests(TransferFavoritesRepo repo)
    {
        // _scope is left unchanged, so the injected repo is kept only while the computed scope
        // equals the stored one.
        _repo = repo;
        repo.Changed += Notify;
    }

    public async Task RefreshFavoritesAsync()
    {
        if (Favorites is { } f) await f.RefreshAsync();
    }

    /// <summary>
    /// Язык перевода для текущего места; <c>null</c>, пока не узнано или пока бэкенд его не поддерживает.
    /// </summary>
    public MyTranslateLang? Lang { get; private set; }
    private string? _langLocation;

    public async Task RefreshLangAsync()
    {
        var account = Host.Connector.Account;
        if (account is null || !CallTranslate.CallTranslateLogic.CloudAllowed(Host.Api.ApiRoot))
        {
            // Не спрашиваем — значит и не держим снимок прошлого места.
            Lang = null;
            Notify();
            return;
        }
        // Место сменилось — снимок прежнего места больше не годится.
        if (_langLocation != account.LocationId) Lang = null;
        _langLocation = account.LocationId;
        try
        {
            Lang = await Host.Api.MyTranslateLangAsync(account.OwnerId, account.LocationId);
        }
        // Язык — удобство: ошибка бэкенда не повод ронять перевод.
        catch (PhoneApiException e)
        {
            Host.Log.Warn("xfer", $"язык для перевода: {e.Status} {e.Code}");
            // Only 404 clears the language; other errors keep the last known value.
            if (e.Status == 404) Lang = null;
        }
        Notify();
    }

    /// <summary>Записывает язык перевода и запоминает принятый бэкендом выбор.</summary>
    public async Task<PhoneApiException?> SetLangAsync(string lang)
    {
        var account = Host.Connector.Account;
        // Missing account is returned as an error object, not thrown.
        if (account is null) return new PhoneApiException(404, "no_extension", "no place");
        try
        {
            var accepted = await Host.Api.SetMyTranslateLangAsync(account.OwnerId, account.LocationId, lang);
            // Keeps the value the backend returned, not the requested one.
            Lang = accepted;
            TranslateLangSettings.Remember(new PrefsTranslateMemory(Host.Prefs, () => Host.Sub), accepted);
            Notify();
            return null;
        }
        catch (PhoneApiException e)
        {
            Host.Log.Warn("xfer", $"запись языка для перевода: {e.Status} {e.Code}");
            // On failure Lang stays as it was and the error goes back to the caller.
            return e;
        }
    }
}
