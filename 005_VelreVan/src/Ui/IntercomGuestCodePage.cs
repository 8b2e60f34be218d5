/*
 * Shows a guest QR code taken from the intercom hub on a page pushed onto the shell's stack. The
 * page asks the hub to start or advance a guest code and pops itself if the request ends with no
 * code. Hub changes and size changes are merged through Queue into one Render on the dispatcher. A
 * one-second timer updates the time-left text and switches the invitation to the next language
 * every third tick. While shown, the page holds a keep-awake handle. IntercomActiveStrip is a
 * separate bar that shows the point-mode state of the current session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using VelreVan.Intercom;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.Platform.Power;
using Garvora.UI.Controls;
using Garvora.UI.Localization;
using Garvora.UI.Strings;
using Garvora.Voip.Intercom;
using IntercomApi = VelreVan.Intercom.IntercomHub;

namespace VelreVan.Ui;

public sealed partial class IntercomGuestCodePage : StackPage
{
    private readonly PhoneShell _shell;
    private readonly IntercomApi _hub;
    /// <summary>
    /// Holds the QR built by Render, which replaces it only when the link or the page size changes.
    /// </summary>
    private readonly Border _qrBox = new() { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 16, 0, 0) };
    private readonly TextBlock _scan = new()
    {
        FontSize = 22, FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Black
    };
    private readonly TextBlock _ttl = new() { FontSize = 16, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 0), Foreground = Brushes.Black };
    private readonly StackPanel _status = new() { HorizontalAlignment = HorizontalAlignment.Center };
    private readonly Button _new;
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Codes of every Garvora language, computed once for the type and passed to the invitation
    /// language table.
    /// </summary>
    private static readonly IReadOnlyList<string> UiLocales = [.. GarvoraLanguages.All.Select(l => l.Code)];
    /// <summary>
    /// The current region's two-letter name, or null when RegionInfo throws; it is read once per
    /// page.
    /// </summary>
    private readonly string? _country = RegionOf();
    /// <summary>
    /// Keep-awake handle held from OnShown until OnClosed; the ??= stops a second show from taking
    /// another one.
    /// </summary>
    private IDisposable? _awake;
    /// <summary>
    /// Keeps the exact delegate given to hub.Changed so the same one can be removed; null means the
    /// page is not subscribed.
    /// </summary>
    private Action? _onHub;
    /// <summary>
    /// Link and size of the QR now drawn; Render compares against them to skip rebuilding the
    /// canvas.
    /// </summary>
    private string? _qrFor;
    private double _qrSize;
    /// <summary>
    /// Grows with no bound and is used modulo the language count, so its size never matters.
    /// </summary>
    private int _inviteIdx;
    private int _inviteTicks;
    /// <summary>
    /// Set when the page leaves through its own Close button or through Open's pop, so OnClosed
    /// does not send a second close request.
    /// </summary>
    private bool _done;
    /// <summary>
    /// Set the first time Render sees a code; after that, Open will not pop the page even if the
    /// code later disappears.
    /// </summary>
    private bool _seen;
    private bool _queued;

    /// <summary>
    /// Returns without effect when there is no hub, or when this page is already on top, so
    /// repeated taps do not stack copies. The page is pushed before the await, so the loading box
    /// shows while the server answers.
    /// </summary>
    public static async void Open(PhoneShell shell, bool fromEntry, bool next = false)
    {
        IntercomApi? hub = shell.Host.Intercom;
        if (hub == null)
        {
            return;
        }
        if (shell.Pages.Top is IntercomGuestCodePage)
        {
            return;
        }

        IntercomGuestCodePage page = new(shell, hub);
        shell.Pages.Push(page);
        if (next)
        {
            await hub.NextGuestAsync();
        }
        else
        {
            await hub.StartGuestAsync(fromEntry);
        }
        // If the call ends with no code, no code was ever rendered, and the page is still on a
        // stack, the page pops itself. It sets _done first so OnClosed does not send a close
        // request for a code that does not exist.
        if (hub.GuestCode == null && !page._seen && page.Stack != null)
        {
            page._done = true;
            page.Stack.Pop(page);
        }
    }

    /// <summary>
    /// Private so only Open builds it. It lays out the invitation, QR, time left, status and the
    /// two buttons.
    /// </summary>
    private IntercomGuestCodePage(PhoneShell shell, IntercomApi hub)
    {
        _shell = shell;
        _hub = hub;
        Title = PhoneStrings.CtrIcGuestQr;
        this.TestId(PhoneUiElements.Id(PhoneUiElement.IntercomGuestCode));
        _scan.TestId("icom-guest-code-scan").A11yName(PhoneStrings.CtrIcGuestScan);
        // Polite live setting lets screen readers announce the rotating invitation without
        // interrupting.
        AutomationProperties.SetLiveSetting(_scan, AutomationLiveSetting.Polite);
        _ttl.TestId("icom-guest-code-ttl");
        // The renewed code comes back through hub.Changed and Render, not through this click
        // handler.
        _new = Kit.Button(PhoneStrings.CtrIcNewCode, primary: true, testId: "icom-guest-code-new", onClick: () => _hub.RenewGuestAsync());
        _new.Margin = new Thickness(0, 12, 8, 0);
        Button close = Kit.Button(PhoneStrings.CtrIcGuestClose, testId: "icom-guest-code-close", onClick: Close);
        close.Margin = new Thickness(0, 12, 0, 0);
        StackPanel actions = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        actions.Children.Add(_new);
        actions.Children.Add(close);
        StackPanel body = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(24) };
        body.Children.Add(_scan);
        body.Children.Add(_qrBox);
        body.Children.Add(_ttl);
        body.Children.Add(_status);
        body.Children.Add(actions);
        Border screen = new() { Background = Brushes.White };
        screen.Child = new ScrollViewer { Focusable = false, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = body };
        Content = screen.TestId("icom-guest-code");
        _tick.Tick += (_, _) => OnTick();
        // Resizes go through Queue, so the QR is redrawn at the new size at most once per
        // dispatcher pass.
        SizeChanged += (_, _) => Queue();
    }

    private static string? RegionOf()
    {
        try
        {
            return System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// The _onHub guard keeps a page shown twice from subscribing twice. The final Queue picks up
    /// any state that changed while the page was hidden.
    /// </summary>
    protected override void OnShown()
    {
        if (_onHub == null)
        {
            _onHub = Queue;
            _hub.Changed += _onHub;
        }
        _awake ??= KeepAwake.Hold("intercom-guest-code");
        _tick.Start();
        Queue();
    }

    protected override void OnClosed()
    {
        _tick.Stop();
        if (_onHub != null)
        {
            _hub.Changed -= _onHub;
        }
        _onHub = null;
        _awake?.Dispose();
        _awake = null;
        // Leaving for a reason other than the buttons here gives the server its slot back right away
        if (!_done && _hub.GuestCode != null)
        {
            _ = _hub.CloseGuestCodeAsync();
        }
    }

    /// <summary>
    /// Marks _done before popping, so OnClosed does not repeat the close request sent here.
    /// </summary>
    private void Close()
    {
        _done = true;
        _ = _hub.CloseGuestCodeAsync();
        Stack?.Pop(this);
    }

    /// <summary>
    /// Any number of calls before the dispatcher runs produce a single Render; _queued is cleared
    /// just before rendering.
    /// </summary>
    private void Queue()
    {
        if (_queued)
        {
            return;
        }
        _queued = true;
        Dispatcher.BeginInvoke(() =>
        {
            _queued = false;
            Render();
        });
    }

    /// <summary>
    /// Draws the code the hub holds: its QR sized to the page (redrawn only when the link or the
    /// size changes), the time left, the refusal in words or a wait while the server answers.
    /// </summary>
    private void Render()
    {
        IntercomGuestCode? code = _hub.GuestCode;
        if (code != null) _seen = true;
        // The size is recomputed on every Render. Even with an unchanged link, a new size rebuilds
        // the QR.
        double size = KioskLayout.QrSize(ActualWidth, ActualHeight);
        if (code?.Url is { } url)
        {
            if (url != _qrFor || size != _qrSize) _qrBox.Child = IntercomUi.Qr(url, size);
            _qrFor = url;
            _qrSize = size;
            _ttl.Text = PhoneStrings.CtrIcCodeTtl(IntercomGuest.TtlText(code, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        }
        else
        {
            // Clearing _qrFor means the next link that arrives is always drawn, even if it equals
            // the last one.
            _qrFor = null;
            _qrBox.Child = null;
            _ttl.Text = "";
        }
        // An error is shown as readable text, or as the raw code when ReasonText has no text for
        // it. Without an error, a loading box shows while there is no code or the code is busy.
        _status.Children.Clear();
        if (code?.Error is { } err)
            _status.Children.Add(Kit.Colored(Kit.Caption(IntercomUi.ReasonText(err) ?? err, 6), "Garvora.Brand.Danger.Brush"));
        else if (code is null || code.Busy)
            _status.Children.Add(new LoadingBox());
        // The New code button stays disabled while no code exists and while the hub is busy with
        // one.
        _new.IsEnabled = code is { Busy: false };
        RenderInvite();
    }

    private void OnTick()
    {
        IntercomGuestCode? code = _hub.GuestCode;
        if (code != null)
        {
            if (code.Url != null)
            {
                _ttl.Text = PhoneStrings.CtrIcCodeTtl(IntercomGuest.TtlText(code, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
            }
        }
        // Runs every third tick. Ticks 1 and 2 only count; tick 3 resets the counter, moves
        // _inviteIdx on by one and redraws the invitation.
        if (++_inviteTicks * 1000 >= 3000)
        {
            _inviteTicks = 0;
            _inviteIdx++;
            RenderInvite();
        }
    }

    // Shows the invitation in the next language from the table, the text itself is already translated
    private void RenderInvite()
    {
        IReadOnlyList<string> langs = IntercomGuestLangs.Invite(_hub.Session?.PointDefaultLang, _country, UiLocales, 4);
        // Cycles through the returned list; with 3 languages and _inviteIdx 4 it shows langs[1].
        // An empty list falls back to the current UI language.
        string lang = langs.Count > 0 ? langs[_inviteIdx % langs.Count] : GarvoraLanguage.Current;
        _scan.Text = PhoneStrings.Table.Get(nameof(PhoneStrings.CtrIcGuestScan), lang);
        // Arabic, Hebrew, Persian and Urdu text flows right to left; every other language flows
        // left to right.
        _scan.FlowDirection = lang is "ar" or "he" or "fa" or "ur" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
    }
}

/// <summary>
/// Bar that shows the point-mode state. Loaded subscribes to hub and page-stack changes; Unloaded
/// removes them and detaches from the session through Bind(null).
/// </summary>
public sealed class IntercomActiveStrip : ContentControl
{
    private readonly PhoneShell _shell;
    private IntercomSession? _s;
    private bool _queued;

    public IntercomActiveStrip(PhoneShell shell)
    {
        _shell = shell;
        Visibility = Visibility.Collapsed;
        Margin = new Thickness(12, 4, 12, 4);
        Loaded += (_, _) =>
        {
            IntercomApi? h = _shell.Host.Intercom;
            if (h != null)
            {
                h.Changed += Queue;
            }
            _shell.Pages.Changed += OnPages;
            Update();
        };
        Unloaded += (_, _) =>
        {
            IntercomApi? h = _shell.Host.Intercom;
            if (h != null)
            {
                h.Changed -= Queue;
            }
            _shell.Pages.Changed -= OnPages;
            Bind(null);
        };
    }

    private void OnPages(object? sender, EventArgs e)
    {
        Queue();
    }

    private void Queue()
    {
        if (_queued)
        {
            return;
        }
        _queued = true;
        Dispatcher.BeginInvoke(() =>
        {
            _queued = false;
            Update();
        });
    }

    /// <summary>
    /// Moves the Changed subscription to a new session. The same reference is a no-op, so repeated
    /// Update calls never double-subscribe.
    /// </summary>
    private void Bind(IntercomSession? s)
    {
        if (ReferenceEquals(s, _s))
        {
            return;
        }
        if (_s != null)
        {
            _s.Changed -= OnSession;
        }
        _s = s;
        if (_s != null)
        {
            _s.Changed += OnSession;
        }
    }

    private void OnSession(IntercomView v)
    {
        Queue();
    }

    private void Update()
    {
        IntercomSession? session = _shell.Host.Intercom?.Session;
        // Only a session whose role is Point drives the bar; any other role unbinds it and hides
        // the bar.
        IntercomSession? mine = session?.Role == IcomRole.Point ? session : null;
        Bind(mine);
        IntercomView? view = mine?.View;
        // Hidden when there is no view, when the staff page is on top, or when neither Mode nor
        // AutoOff is set.
        if (view == null || _shell.Pages.Pages.LastOrDefault() is IntercomStaffPage || !view.Mode && !view.AutoOff)
        {
            Content = null;
            Visibility = Visibility.Collapsed;
            return;
        }

        DockPanel row = new() { MinHeight = 48 };
        StackPanel actions = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // Buttons appear only in Mode. Back opens the staff page and Off calls
        // SetModeAsync(false); the AutoOff state shows text only.
        if (view.Mode)
        {
            (string text, string id, Action run)[] buttons =
            [
                (PhoneStrings.CtrIcBarBack, "icom-active-bar-back", () => IntercomStaffPage.Open(_shell)),
                (PhoneStrings.CtrIcBarOff, "icom-active-bar-off", () => mine!.SetModeAsync(false))
            ];
            foreach ((string text, string id, Action run) in buttons)
            {
                Button b = Kit.TextButton(text, id, run);
                b.SetResourceReference(Control.ForegroundProperty, "Garvora.Brand.Bg.Brush");
                b.FontWeight = FontWeights.SemiBold;
                actions.Children.Add(b);
            }
        }
        DockPanel.SetDock(actions, Dock.Right);
        row.Children.Add(actions);
        StackPanel texts = new() { VerticalAlignment = VerticalAlignment.Center };
        // In Mode the label names the device, or the point title when the device label is empty.
        // Otherwise it shows the auto-off text built with 15.
        string label = view.Mode ? PhoneStrings.CtrIcBarOn(string.IsNullOrEmpty(view.DeviceLabel) ? PhoneStrings.CtrIcPointTitle : view.DeviceLabel!) : PhoneStrings.CtrIcAutoOff(15);
        texts.Children.Add(Kit.Colored(Kit.Text(label, "Garvora.Text.Body"), "Garvora.Brand.Bg.Brush"));
        // The peer-talking caption is left out while the engine has any active call.
        bool inCall = _shell.Host.Engine?.Calls.Any(c => c.IsActive) == true;
        if (view.Mode && view.Talk == IntercomTalkState.Talking && !inCall)
        {
            texts.Children.Add(Kit.Colored(Kit.Caption(PhoneStrings.CtrIcPeerTalking), "Garvora.Brand.Bg.Brush"));
        }
        row.Children.Add(texts);
        Border envelope = new() { Child = row, Padding = new Thickness(12, 4, 8, 4), CornerRadius = new CornerRadius(8) };
        envelope.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Success.Brush");
        AutomationProperties.SetName(envelope, label);
        Content = envelope.TestId(PhoneUiElements.Id(PhoneUiElement.IntercomActiveBar));
        Visibility = Visibility.Visible;
    }

}
