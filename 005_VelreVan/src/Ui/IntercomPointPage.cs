/*
 * Shows an intercom point session from the host's hub as a page whose body is rebuilt from the
 * session's view on every change. Open pushes the page before the session exists, so the first
 * render shows a connecting caption. It then awaits the session, subscribes to Changed and renders
 * again. Change events are batched onto the dispatcher. Render picks the first matching state:
 * connecting, unavailable, pairing code, or feed with disclosure and language picker. Closing the
 * page closes the hub.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

using VelreVan.Intercom;
using VelreVan.UiModel;
using Garvora.UI.Controls;

using PS = VelreVan.Strings.PhoneStrings;

namespace VelreVan.Ui;

/// <summary>The single-code Point screen. Shows the pairing code as text and a small QR, then the
/// conversation feed and an optional guest-language picker; nothing here can start a call.</summary>
public sealed class IntercomPointPage : StackPage
{
    readonly StackPanel _body = new();
    IntercomHub _hub = null!;
    IntercomSession? _s;
    bool _queued, _discloseSeen;

    public static async void Open(PhoneShell shell)
    {
        // Without an intercom hub no page is pushed at all.
        if (shell.Host.Intercom is not { } hub) return;
        var page = new IntercomPointPage { _hub = hub };
        shell.Pages.Push(page);
        // If OpenPoint returns null, no handler is attached and the page keeps showing the
        // connecting caption.
        page._s = await hub.OpenPoint(Environment.MachineName, default(CancellationToken));
        if (page._s is not null) page._s.Changed += _ => page.Queue();
        page.Render();
    }

    IntercomPointPage()
    {
        Title = PS.CtrIcPointTitle;
        this.TestId("icom-point");
        Content = new ScrollViewer
        {
            Focusable = false, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new Border { MaxWidth = PhonePage.MaxBodyWidth, Padding = new Thickness(16, 12, 20, 24), Child = _body }
        };
        Render();
    }

    void Queue()
    {
        // While a render is already posted, further Changed events are dropped, so a burst of
        // changes causes one Render.
        if (_queued) return;
        _queued = true;
        // The flag is cleared before rendering, so a change raised during Render queues another
        // pass.
        Dispatcher.BeginInvoke(() => { _queued = false; Render(); });
    }

    protected override void OnClosed() => _hub?.Close();

    void Render()
    {
        // Every pass discards all children and rebuilds them from the current view.
        _body.Children.Clear();
        var s = _s;
        if (s is null || s.View.Loading)
        {
            _body.Children.Add(Kit.Caption(PS.CtrIcConnecting));
            return;
        }

        var v = s.View;
        if (!v.Available)
        {
            _body.Children.Add(Kit.Text(IntercomUi.ReasonText(v.Reason) ?? PS.CtrIcWhyOff));
            return;
        }

        var muted = Kit.Text("● " + PS.Table.Get(IntercomKeys.LabelKey(v.Mic)));
        muted.SetResourceReference(TextBlock.ForegroundProperty,
            v.Mic == IntercomMicState.Listening ? "Garvora.Brand.Success.Brush" : "Garvora.Text.Secondary.Brush");
        _body.Children.Add(muted.TestId(PhoneUiElements.Id(PhoneUiElement.IntercomPointMic)));

        if (v.Code is { } code)
        {
            var box = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
            box.Children.Add(Kit.Text(PS.CtrIcWaitPair));
            // Hyphens are removed only in the QR payload. For example, code AB-12 encodes as
            // garvora-icom:1:AB12, while the text line keeps AB-12.
            var qr = IntercomUi.Qr("garvora-icom:1:" + code.Replace("-", "", StringComparison.Ordinal), 200);
            if (qr is not null) { qr.Margin = new Thickness(0, 12, 0, 0); qr.HorizontalAlignment = HorizontalAlignment.Left; box.Children.Add(qr.TestId("icom-point-qr")); }
            box.Children.Add(Kit.Text(PS.CtrIcPairCode(code), "Garvora.Text.Title", 12).TestId("icom-point-code"));
            // The countdown appears only for a positive expiry, which is compared with the current
            // Unix time in milliseconds.
            if (v.CodeExpiresAt > 0)
                box.Children.Add(Kit.Caption(IntercomCode.Countdown(IntercomCode.SecondsLeft(v.CodeExpiresAt, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())), 4));
            _body.Children.Add(box.TestId(PhoneUiElements.Id(PhoneUiElement.IntercomPointPairCode)));
            // While a code is shown, the feed and picker are left out.
            return;
        }

        if (v.Mode)
        {
            // The first render in this mode shows the full disclosure lines as body text, or the
            // default text if the list is empty. Later renders show only the default text as a
            // caption.
            var d = Kit.Text(_discloseSeen ? PS.CtrIcDisclosure : string.Join("\n", v.Disclose.Count > 0 ? v.Disclose : new System.Collections.Generic.List<string> { PS.CtrIcDisclosure }), _discloseSeen ? "Garvora.Text.Caption" : "Garvora.Text.Body", 12);
            d.TextWrapping = TextWrapping.Wrap;
            _body.Children.Add(d.TestId(PhoneUiElements.Id(PhoneUiElement.IntercomPointDisclosure)));
            _discloseSeen = true;
        }

        _body.Children.Add(IntercomUi.Feed(v.Feed, big: true, PhoneUiElements.Id(PhoneUiElement.IntercomPointFeed)));

        var picker = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
        picker.Children.Add(Kit.Label(PS.CtrIcPointPick));
        // The current language is preselected only when its source is "picked"; otherwise null is
        // passed.
        picker.Children.Add(IntercomUi.LangList(v.PeerLangSource == "picked" ? v.PeerLang : null,
            l => s.PickGuestLang(l), true, "icom-point-langs", "icom-point-auto"));
        _body.Children.Add(picker.TestId(PhoneUiElements.Id(PhoneUiElement.IntercomPointLang)));
    }
}
