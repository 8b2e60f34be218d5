/*
 * Shows a self-service manage session in a WebView2 pane and reflects the session's state on
 * screen. ManageWebSession raises StateChanged, which Render handles by placing a progress bar, a
 * browser or a message in the single-child stage, and Effect, which OnEffect handles. LoadAsync
 * builds a WebView2 for each Ready state and passes navigation, permission, message and crash
 * events through ManageWebPolicy and ManageMicGate back to the session. TearDown deletes cookies
 * and disposes the current view. It runs before each new view and when the window closes.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using VelreVan.Calls;
using VelreVan.Manage;
using VelreVan.SelfServe;
using VelreVan.Strings;
using Garvora.UI.Localization;
using Garvora.UI.Primitives;
using Garvora.UI.Recipes;

namespace VelreVan.Ui.SelfServe;

/// <summary>The WebView2 wrapper. No product behavior lives here: every decision is made by ManageWebSession/ManageWebPolicy.</summary>
internal sealed class ManageWebWindow : SsWindow
{
    private readonly ManageRequest _request;
    private readonly ManageWebSession _session;
    private readonly Grid _stage;
    /// <summary>
    /// The Sub in effect when the window opened. OnEnvironment compares the current Sub with it so
    /// the session can tell that the account has changed.
    /// </summary>
    private readonly string _openedSub;
    private WebView2? _web;
    private string? _injectId;
    /// <summary>
    /// Set to true when LoadAsync starts and cleared after the first successful navigation. Load
    /// failures are reported only while it is set, and clearing it triggers the inject-script swap.
    /// </summary>
    private bool _firstDocument;
    /// <summary>
    /// Set when the window closes, so Render and OnEffect ignore any session events that arrive
    /// later.
    /// </summary>
    private bool _closed;

    // The constructor was missing from the tree; written from its caller (PbxHub.OpenManageWeb) and
    // the members below: the session runs on the hub's manage ports, the stage holds the progress
    // bar, the WebView2 or a message, and the session ends with the window.
    public ManageWebWindow(PbxHub hub, ManageRequest request) : base(hub, SsText.T("ssManageTitle"), 980, 720)
    {
        _request = request;
        _openedSub = hub.Host.Sub!;
        _stage = new Grid();
        Scaffold.Content = _stage;
        _session = new ManageWebSession(hub.ManagePorts);
        _session.StateChanged += Render;
        _session.Effect += OnEffect;
        hub.Changed += OnEnvironment;
        Activated += (_, _) => _session.OnResumed();
        // The task is discarded, so the result of opening reaches the window only through
        // StateChanged and Effect.
        Loaded += (_, _) => _ = _session.OpenAsync(_request);
        Closed += (_, _) =>
        {
            // This is set before TearDown and _session.Close, so any state change raised during
            // the close returns early in Render.
            _closed = true;
            hub.Changed -= OnEnvironment;
            TearDown();
            _session.Close();
        };
    }

    /// <summary>
    /// The second argument becomes false once the hub's Sub differs from the one captured at
    /// construction.
    /// </summary>
    private void OnEnvironment()
        => _session.OnEnvironment(Hub.LocationId, Hub.Host.Sub == _openedSub);

    private void OnEffect(ManageEffect e)
    {
        if (_closed) return;
        switch (e)
        {
            case ManageEffect.OpenDeviceConnect: Toast(PhoneStrings.Connected); break;
            case ManageEffect.ContextChanged: Hub.RefreshAsync(); break;
        }
    }

    private void Render(ManageWebState s)
    {
        if (_closed) return;
        switch (s)
        {
            case ManageWebState.Opening:
                // Any existing view is disposed and its cookies deleted, so a retry starts with a
                // fresh WebView2.
                TearDown();
                Show(new ProgressBar { IsIndeterminate = true, Height = 4, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(16) });
                break;
            case ManageWebState.Ready ready:
                // Fire-and-forget. LoadAsync checks after its await that this view and this Ready
                // state are still current.
                _ = LoadAsync(ready);
                break;
            case ManageWebState.Failed failed:
                TearDown();
                // The outdated-WebView2 code gets its own update text, and other codes map to text
                // keys through PhoneSelfServeModel.ErrorKey. Retry is offered unless the code is
                // webview_outdated and not retryable. For example, webview_outdated with Retryable
                // false shows no button.
                ShowMessage(failed.Code == "webview_outdated" ? PhoneStrings.SettingsManageWebViewUpdate
                    : SsText.T(PhoneSelfServeError(failed.Code)), failed.Retryable || failed.Code != "webview_outdated");
                break;
            case ManageWebState.Ended ended:
                TearDown();
                switch (ended.Reason)
                {
                    case ManageEndReason.AccountChanged:
                    case ManageEndReason.Done:
                        Hub.RefreshAsync();
                        Close();
                        break;
                    // Revoked stays open with a message and no retry, unlike AccountChanged and
                    // Done, which close the window.
                    case ManageEndReason.Revoked:
                        Hub.RefreshAsync();
                        ShowMessage(SsText.T("ssManageRevoked"), false);
                        break;
                    // A crashed renderer or the user ending the session closes the window without
                    // a message.
                    case ManageEndReason.RendererGone:
                    case ManageEndReason.User:
                        Close();
                        break;
                    case ManageEndReason.Expired:
                        ShowMessage(SsText.T("sseSessionExpired"), true);
                        break;
                    // Any other reason shows the generic load failure with a retry button.
                    default:
                        ShowMessage(PhoneStrings.LoadFailed, true);
                        break;
                }
                break;
        }
    }

    private static string PhoneSelfServeError(string code) => PhoneSelfServeModel.ErrorKey(code);

    private void Show(UIElement content)
    {
        // The stage always holds at most one child, which replaces whatever was shown before.
        _stage.Children.Clear();
        _stage.Children.Add(content);
    }

    private void ShowMessage(string text, bool retry)
    {
        StackPanel panel = new() { Margin = new Thickness(24), MaxWidth = 520, VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(Kit.Text(text));
        if (retry)
        {
            Button button = RetryButton("manage-web-retry", () => _ = _session.RetryAsync());
            button.Margin = new Thickness(0, 12, 0, 0);
            panel.Children.Add(button);
            Show(panel);
            // Focus is taken after Show, so the button is already in the stage when it receives
            // keyboard focus.
            button.Focus();
        }
        else
        {
            Show(panel);
        }
    }

    private async System.Threading.Tasks.Task LoadAsync(ManageWebState.Ready r)
    {
        TearDown();
        WebView2 web = new()
        {
            CreationProperties = new CoreWebView2CreationProperties
            {
                UserDataFolder = Path.Combine(Hub.Host.Layout.Root, "webview2-manage"),
                Language = GarvoraLanguage.Current,
            },
        };
        // The view is recorded before the await, and later ReferenceEquals checks use this
        // identity to detect whether a TearDown or newer load has replaced it.
        _web = web; _firstDocument = true;
        Show(web);
        try { await web.EnsureCoreWebView2Async(); }
        catch (Exception ex)
        {
            Garvora.Core.Support.CoreLogExtensions.Warn(Hub.Host.Log, "manage", "WebView2: " + ex.Message);
            // An initialization failure counts as a renderer loss only if this view is still the
            // current one; failures of replaced views are dropped.
            if (ReferenceEquals(_web, web)) _session.OnRendererGone();
            return;
        }
        // Stop if a newer load or a teardown replaced this view, or if the session has moved past
        // this Ready state during initialization.
        if (!ReferenceEquals(_web, web) || _session.State != r) return;

        CoreWebView2 core = web.CoreWebView2;
        CoreWebView2Settings settings = core.Settings;
        // Developer tools, autofill, password saving and host objects are turned off, while the
        // context menu and zoom stay available.
        settings.AreDevToolsEnabled = false;
        settings.AreDefaultContextMenusEnabled = true;
        settings.IsStatusBarEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.AreHostObjectsAllowed = false;
        settings.IsZoomControlEnabled = true;

        // The bridge shim is registered first for every document. The inject script then carries
        // the nonce, state and code verifier, limited to the top frame, and its id is kept so it
        // can be replaced later.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(ManageWebPolicy.BridgeShimScript());
        string id = await core.AddScriptToExecuteOnDocumentCreatedAsync(
            ManageWebPolicy.TopFrameOnly(ManageWebPolicy.InjectScript(r.Binding.Nonce, r.Binding.State, r.Binding.CodeVerifier)));
        _injectId = id;

        core.WebMessageReceived += (_, e) =>
        {
            string? body;
            try { body = e.TryGetWebMessageAsString(); }
            catch (ArgumentException) { body = null; }   // A non-string message.
            _session.OnBridgeMessage(body, ManageWebPolicy.OriginOf(e.Source), isMainFrame: true);
        };
        core.NavigationStarting += (_, e) =>
        {
            // Only a Load decision lets the navigation proceed. Every other decision cancels it,
            // and SystemBrowser also opens the URI externally.
            ManageNav d = ManageWebPolicy.Navigation(e.Uri, r.Launch.Origin, e.IsUserInitiated);
            if (d == ManageNav.Load) return;
            e.Cancel = true;
            if (d == ManageNav.SystemBrowser) PbxHub.OpenExternal(e.Uri);
        };
        core.FrameNavigationStarting += (_, e) =>
        {
            // Subframe navigations are judged as not user-initiated. Any non-Load result cancels
            // them, and they are never opened externally.
            if (ManageWebPolicy.Navigation(e.Uri, r.Launch.Origin, false) != ManageNav.Load) e.Cancel = true;
        };
        core.NewWindowRequested += (_, e) =>
        {
            e.Handled = true;   // Never hand the service a second WebView2.
            // A popup opens in the system browser only when the user started it and the policy
            // does not block it.
            if (e.IsUserInitiated && ManageWebPolicy.Navigation(e.Uri, r.Launch.Origin, true) != ManageNav.Block)
                PbxHub.OpenExternal(e.Uri);
        };
        core.PermissionRequested += (_, e) =>
        {
            PhoneEngine? engine = Hub.Host.Engine;
            bool inCall = engine is not null && engine.Calls.Any(c => c.IsActive);
            ManageMicGate.Decision d = ManageMicGate.Decide(e.PermissionKind == CoreWebView2PermissionKind.Microphone,
                ManageWebPolicy.OriginOf(e.Uri), r.Launch.Origin, inCall);
            // Any decision other than Grant denies the request. The busy toast appears only when a
            // microphone request is denied during an active call.
            e.State = d == ManageMicGate.Decision.Grant ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
            if (d == ManageMicGate.Decision.Deny && inCall && e.PermissionKind == CoreWebView2PermissionKind.Microphone)
                Toast(SsText.T("brdMonBusy"));
        };
        core.DownloadStarting += (_, e) => e.Cancel = true;
        core.ProcessFailed += (_, e) =>
        {
            // Only browser or renderer exits and an unresponsive renderer end the session; other
            // failure kinds are ignored.
            if (e.ProcessFailedKind is CoreWebView2ProcessFailedKind.BrowserProcessExited
                or CoreWebView2ProcessFailedKind.RenderProcessExited or CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
                _session.OnRendererGone();
        };
        core.NavigationCompleted += async (_, e) =>
        {
            // Cancelled navigations, including those cancelled by the handlers above, are not
            // treated as failures. Failures after the first document are ignored.
            if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
            {
                if (_firstDocument) _session.OnPageLoadFailed();
                return;
            }
            if (!_firstDocument || _injectId is null) return;
            _firstDocument = false;
            // After the first document loads, the full inject script is replaced by a nonce-only
            // one, so later documents no longer receive the state and code verifier.
            core.RemoveScriptToExecuteOnDocumentCreated(_injectId);
            string id2 = await core.AddScriptToExecuteOnDocumentCreatedAsync(
                ManageWebPolicy.TopFrameOnly(ManageWebPolicy.InjectScript(r.Binding.Nonce)));
            _injectId = id2;
        };

        // All handlers are attached before this call, so the first navigation already goes through
        // the policy checks.
        core.Navigate(r.Launch.Url);
        web.Focus();   // Keyboard focus into the document without waiting for the first navigation to finish.
    }

    private void TearDown()
    {
        WebView2? web = _web;
        if (web is null) return;
        // The fields are cleared before disposal, so pending LoadAsync checks and later callers
        // see no current view.
        _web = null; _injectId = null;
        // Errors while deleting cookies are ignored, and a view that never finished initializing
        // has a null CoreWebView2, so this step is skipped for it.
        try { web.CoreWebView2?.CookieManager.DeleteAllCookies(); } catch { }
        _stage.Children.Remove(web);
        web.Dispose();   // Closes the WebView2 controller.
    }
}
