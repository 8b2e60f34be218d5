using System.Drawing;
using System.IO;
using System.Text;
using Microsoft.Web.WebView2.Core;
using Garvora.Voip.Rtc;

namespace Garvora.Voip.Windows;

/// <summary>
///     Страница медиа на Windows на движке WebView2 (Chromium). Страница отдаётся встроенным ресурсом
///     по адресу https://voip.garvora.local/voip-media.html. Это https-адрес, поэтому Chromium считает
///     его secure context, и getUserMedia/getDisplayMedia разрешены без дополнительных флагов.
///
///     Потоки: события страницы приходят из WebMessageReceived на UI-потоке хоста.
///     Post отправляет сообщения через захваченный SynchronizationContext, поэтому вызовы WebView2
///     выполняются на UI-потоке.
/// </summary>
public sealed class WebView2RtcHost : IRtcHost, IDisposable
{
    /// <summary>Хост страницы медиа.</summary>
    public const string Host = "voip.garvora.local";

    /// <summary>Происхождение страницы медиа. Запросы к нему обслуживает WebResourceRequested.</summary>
    public static readonly string Origin = "https://" + Host + "/";

    /// <summary>
    ///     Аргументы Chromium: автоплей без жеста пользователя и отказ от замедления фоновых таймеров
    ///     и рендерера, а также скрытых окон.
    /// </summary>
    public const string BrowserArguments = "--autoplay-policy=no-user-gesture-required " +
                                           "--disable-background-timer-throttling " +
                                           "--disable-renderer-backgrounding " +
                                           "--disable-backgrounding-occluded-windows";

    private readonly CoreWebView2Controller _controller;
    private readonly Action<string>         _log;
    private readonly SynchronizationContext _ui;   // UI-поток хоста: через него выполняется Post

    private bool _disposed;

    private WebView2RtcHost(CoreWebView2Controller controller, SynchronizationContext ui, Action<string> log)
    {
        _controller = controller;
        _ui         = ui;
        _log        = log;
    }

    /// <inheritdoc />
    public event Action<string>? Message;

    /// <inheritdoc />
    public event Action<string>? Lost;   // процесс WebView2 завершился аварийно

    /// <summary>Ядро WebView2 страницы медиа.</summary>
    public CoreWebView2 Core => _controller.CoreWebView2;

    /// <summary>Версия установленного Evergreen-рантайма (null, если WebView2 Runtime не установлен).</summary>
    public static string? RuntimeVersion()
    {
        // GetAvailableBrowserVersionString throws when no runtime is installed; that case is
        // returned as null.
        try
        {
            return CoreWebView2Environment.GetAvailableBrowserVersionString();
        }
        catch (WebView2RuntimeNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    ///     Создаёт скрытый контроллер WebView2 в окне <paramref name="parentHwnd"/> и открывает страницу медиа.
    ///     <paramref name="userDataFolder"/> задаёт каталог профиля WebView2.
    /// </summary>
    public static async Task<WebView2RtcHost> CreateAsync(nint parentHwnd, string userDataFolder, Action<string> log)
    {
        // Must be called on a thread with a SynchronizationContext; the captured context is later
        // used by Post.
        SynchronizationContext ui = SynchronizationContext.Current
                                 ?? throw new InvalidOperationException("WebView2RtcHost: нужен UI-поток");

        CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(
            userDataFolder: userDataFolder,
            options:        new CoreWebView2EnvironmentOptions(BrowserArguments));

        CoreWebView2Controller controller = await env.CreateCoreWebView2ControllerAsync(parentHwnd);
        // Hidden until ShowVideo gives it an area; the media page still runs while hidden.
        controller.IsVisible = false;

        WebView2RtcHost host = new WebView2RtcHost(controller, ui, log);
        // Handlers are attached before Navigate so the first request for the page is already
        // served from memory.
        host.Wire(env);

        controller.CoreWebView2.Navigate(Origin + "voip-media.html");

        return host;
    }

    // --- File host ---------------------------------------------------------

    private void Wire(CoreWebView2Environment env)
    {
        CoreWebView2 core = _controller.CoreWebView2;

        CoreWebView2Settings settings = core.Settings;
        settings.AreDevToolsEnabled                    = false;
        settings.AreDefaultContextMenusEnabled          = false;
        settings.IsStatusBarEnabled                     = false;
        settings.AreBrowserAcceleratorKeysEnabled       = false;

        // The page is encoded once here and reused for every request and for reloads after a
        // crash.
        byte[] html = Encoding.UTF8.GetBytes(RtcMediaFactory.PageHtml());

        // Страница медиа отдаётся из памяти для подставного https-хоста, прочие адреса хоста получают 404.
        core.AddWebResourceRequestedFilter(Origin + "*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += (_, e) =>
        {
            // Ordinal prefix match, so query strings after the page name still get the page; every
            // other path under the origin gets an empty 404.
            bool own = e.Request.Uri.StartsWith(Origin + "voip-media.html", StringComparison.Ordinal);

            e.Response = own
                ? env.CreateWebResourceResponse(new MemoryStream(html), 200, "OK", "Content-Type: text/html; charset=utf-8")
                : env.CreateWebResourceResponse(null, 404, "Not Found", "");
        };

        // Аргументы Chromium (--autoplay-policy=...) задаются в среде, см. CreateAsync.

        // Микрофон и камера разрешены только своему происхождению, прочие запросы отклоняются.
        core.PermissionRequested += (_, e) =>
        {
            bool own = e.Uri.StartsWith(Origin, StringComparison.Ordinal);

            // Only the microphone and camera are allowed, and only for the page origin; every
            // other kind, screen capture included, is denied.
            e.State = own && (e.PermissionKind == CoreWebView2PermissionKind.Microphone
                              || e.PermissionKind == CoreWebView2PermissionKind.Camera)
                          ? CoreWebView2PermissionState.Allow
                          : CoreWebView2PermissionState.Deny;

            // Handled suppresses the default permission prompt, so the decision above is final.
            e.Handled = true;
        };

        // Странице медиа не нужны ни чужие адреса, ни новые окна.
        core.NavigationStarting += (_, e) =>
        {
            // Cancels any navigation leaving the origin, so the page cannot be replaced by an
            // outside address.
            if (!e.Uri.StartsWith(Origin, StringComparison.Ordinal))
                e.Cancel = true;   // чужой адрес отменяем
        };
        // New windows are swallowed without opening anything.
        core.NewWindowRequested += (_, e) => e.Handled = true;

        core.WebMessageReceived += (_, e) =>
        {
            // Only messages whose source is the media page reach Message; anything else that
            // managed to load is ignored.
            if (!e.Source.StartsWith(Origin, StringComparison.Ordinal)) return;

            Message?.Invoke(e.WebMessageAsJson);
        };

        // О любом сбое процесса сообщается через Lost. Если упал или завис процесс рендера,
        // страница медиа перезагружается.
        core.ProcessFailed += (_, e) =>
        {
            _log($"webview2: процесс {e.ProcessFailedKind} ({e.Reason}) — страница медиа заново");
            Lost?.Invoke(e.ProcessFailedKind.ToString());

            // Lost is raised for every failure kind, but only a render process that exited or hung
            // is reloaded; other kinds are only reported and logged.
            if (e.ProcessFailedKind is CoreWebView2ProcessFailedKind.RenderProcessExited
                                       or CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
            {
                try
                {
                    // Reload can throw if the browser process itself is gone; the error is logged
                    // so the failure handler does not fail itself.
                    core.Reload();
                }
                catch (Exception ex)
                {
                    _log("webview2: reload " + ex.Message);
                }
            }
        };
    }

    /// <summary>Host → Page: отправка выполняется на UI-потоке.</summary>
    public void Post(string json)
    {
        if (_disposed) return;

        // Post may be called from any thread, but WebView2 calls must run on the UI thread
        // captured in CreateAsync, so the send is queued there and the caller is not blocked.
        _ui.Post(_ =>
        {
            // Checked again inside the queued callback because Dispose can run between Post and
            // the callback; without it PostWebMessageAsJson would hit a closed controller.
            if (_disposed) return;

            try
            {
                _controller.CoreWebView2.PostWebMessageAsJson(json);
            }
            catch (Exception ex)
            {
                _log("webview2: post " + ex.Message);
            }
        }, null);
    }

    /// <summary>
    ///     Показывает или скрывает контроллер. Без <paramref name="bounds"/> он скрыт.
    ///     Если <paramref name="bounds"/> задан, окно страницы ставится в эту область и становится видимым.
    /// </summary>
    public void ShowVideo(Rectangle? bounds)
    {
        if (_disposed) return;

        // Bounds is set before IsVisible so the window does not briefly appear at its old
        // position.
        if (bounds is { } r)
        {
            _controller.Bounds  = r;
            _controller.IsVisible = true;
        }
        else
        {
            _controller.IsVisible = false;
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (_disposed) return;

        // Set before Close so that later Post and ShowVideo calls and queued callbacks return
        // early, even if Close throws.
        _disposed = true;
        try
        {
            _controller.Close();
        }
        catch
        {
            // best-effort релиз
        }
    }
}
