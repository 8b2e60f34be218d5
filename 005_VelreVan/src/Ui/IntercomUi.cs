/*
 * Provides shared WPF builders for the intercom screens. A border helper sets guest or staff
 * surface brushes. IntercomUi turns hub state into localized strings by reading PhoneStrings.Table
 * and replacing placeholders, and it draws QR canvases, message feeds, the guest QR button with
 * its reason dialog, and language lists. IntercomHomeRow shows the intercom entry row, with an
 * optional guest QR button; it merges hub and talk Changed events into one dispatcher update.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Threading.Tasks;
using VelreVan.CallTranslate;
using VelreVan.Intercom;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;
using Garvora.UI.Localization;
using Garvora.Voip.Intercom;

namespace VelreVan.Ui;

internal static class SoloSideStyle
{
    public static Border WithBrushes(this Border b, bool guest)
    {
        // Guest sides get the alternate surface brush and staff sides the plain one; both share
        // the border brush.
        b.SetResourceReference(Border.BackgroundProperty, guest ? "Garvora.Brand.SurfaceAlt.Brush" : "Garvora.Brand.Surface.Brush");
        b.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
        return b;
    }
}

internal static class IntercomUi
{
    /// <summary>Текущий UI-код для локализации имён языков.</summary>
    public static string UiTag => GarvoraLanguage.Current;

    public static string LangName(string? code)
    {
        var l = CallTranslateLanguages.ByCode(code);
        // An unknown code is returned as it stands, and null becomes an empty string.
        return l == null ? code ?? "" : CallTranslateLogic.Label(l, UiTag);
    }

    /// <summary>Строка о языке собеседника; ключ зависит от источника языка.</summary>
    public static string PeerLangText(IntercomView v)
    {
        // The language source decides the key only when a peer language is known; with no
        // language, null is passed instead.
        var key = IntercomKeys.PeerLangKey(v.PeerLang == null ? null : v.PeerLangSource);
        return PhoneStrings.Table.Get(key).Replace("{lang}", LangName(v.PeerLang), StringComparison.Ordinal);
    }

    public static string PairText(IntercomPairState s, string? label)
    {
        // An empty or null label falls back to the point title before {device} is replaced.
        var name = string.IsNullOrEmpty(label) ? PhoneStrings.CtrIcPointTitle : label;
        return PhoneStrings.Table.Get(IntercomKeys.LabelKey(s)).Replace("{device}", name, StringComparison.Ordinal);
    }

    /// <summary>Код отказа — вежливой строкой.</summary>
    public static string? ReasonText(string? reason) =>
        reason switch
        {
            "" or null => null,
            "intercom_off" => PhoneStrings.CtrIcWhyOff,
            "suspicious" => PhoneStrings.CtrIcGuestSilent,
            _ => IntercomKeys.ExplainKey(reason) is { } key ? PhoneStrings.Table.Get(key) : reason,
        };

    /// <summary>QR из матрицы: тёмные модули — нативными прямоугольниками; тихая зона — светлый холст вокруг.</summary>
    public static FrameworkElement? Qr(string payload, double size = 200)
    {
        // A payload that yields no matrix gives null, so callers show no QR.
        if (IntercomQr.Matrix(payload) is not (var n, var dark)) return null;
        // n + 8 leaves a quiet zone of four modules on each side. For n = 25 and size 264, a cell
        // is 8 and the first module starts at 32.
        var cell = size / (n + 8);
        var canvas = new Canvas { Width = size, Height = size, Background = Brushes.White };
        for (var r = 0; r < n; r++)
        {
            for (var c = 0; c < n; c++)
            {
                // The matrix is row-major, so module (r, c) sits at index r * n + c.
                if (!dark[r * n + c]) continue;
                // The extra 0.3 makes neighbouring modules overlap slightly.
                var rect = new Rectangle { Width = cell + 0.3, Height = cell + 0.3, Fill = Brushes.Black };
                Canvas.SetLeft(rect, (c + 4) * cell);
                Canvas.SetTop(rect, (r + 4) * cell);
                canvas.Children.Add(rect);
            }
        }
        return canvas;
    }

    /// <summary>Лента линий: перевод показывается рядом с оригиналом.</summary>
    public static StackPanel Feed(IReadOnlyList<IntercomLine> lines, bool big, string testId)
    {
        var list = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        // The big layout keeps only the last 6 lines; the normal layout keeps the last 30.
        foreach (var ln in lines.TakeLast(big ? 6 : 30))
        {
            var line = new StackPanel { Margin = new Thickness(0, 6, 0, 0) }.TestId(ln.Mine ? "icom-feed-me" : "icom-feed-peer");
            if (!big) line.Children.Add(Kit.Caption(ln.Mine ? PhoneStrings.CtrIcMe : PhoneStrings.CtrIcPeer));
            // In the big layout, peer lines show their source, dimmed; other lines show the
            // translation, or the source when the translation is empty.
            var text = Kit.Text(big && !ln.Mine ? ln.Source : (ln.Translated.Length > 0 ? ln.Translated : ln.Source), big ? "Garvora.Text.Title" : "Garvora.Text.Body");
            text.TextWrapping = TextWrapping.Wrap;
            if (big && !ln.Mine) text.Opacity = 0.7;
            line.Children.Add(text);
            if (ln.Original) line.Children.Add(Kit.Caption(PhoneStrings.CtrIcFeedOriginal).TestId("icom-feed-original"));
            // The normal layout adds the source under the translation only when both are present.
            if (!big && ln.Translated.Length > 0 && ln.Source.Length > 0)
            {
                var source = Kit.Caption(ln.Source);
                source.TextWrapping = TextWrapping.Wrap;
                line.Children.Add(source);
            }
            list.Children.Add(line);
        }
        return list.TestId(testId);
    }

    /// <summary>Строка причины отказа гостя.</summary>
    public static string GuestReasonText(string? reason, bool owner)
    {
        // A second key, when present, is appended after a period and a space.
        var (k1, k2) = IntercomGuest.ReasonKeys(reason, owner);
        var t = PhoneStrings.Table.Get(k1);
        return k2 != null ? t + ". " + PhoneStrings.Table.Get(k2) : t;
    }

    /// <summary>Кнопка QR гостя: доступно — страница кода, нельзя — объяснение причины за тап.</summary>
    /// <param name="wide">Расширенная строка; иначе — тонкая кнопка.</param>
    /// <param name="fromEntry">Передаётся странице кода гостя.</param>
    public static FrameworkElement GuestQrButton(PhoneShell shell, IntercomGuestAvail g, bool owner, bool wide, bool fromEntry)
    {
        // When available, it opens the code page with next false; otherwise it opens the
        // explanation dialog without awaiting it.
        void G()
        {
            if (g.Available) IntercomGuestCodePage.Open(shell, fromEntry, false);
            else IntercomUi.GuestWhy(shell, g.Reason, owner);
        }
        Button b;
        if (wide)
        {
            b = Kit.Button(PhoneStrings.CtrIcGuestQr, false, "icom-guest-qr", G);
            b.Margin = new Thickness(0, 8, 0, 0);
        }
        else
        {
            b = new Button { Content = new GarvoraIcon { Concept = "codes", FontSize = 18 }, Width = 40, Height = 40, Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            b.SetResourceReference(FrameworkElement.StyleProperty, "Garvora.Style.IconButton");
            b.ToolTip = PhoneStrings.CtrIcGuestQr;
            b.Click += (_, __) => G();
            b.TestId("icom-guest-qr");
        }
        b.A11yName(PhoneStrings.CtrIcGuestQr);
        AutomationProperties.SetHelpText(b, g.Available ? PhoneStrings.CtrIcGuestQrHint : IntercomUi.GuestReasonText(g.Reason, owner));
        // An unavailable button is dimmed but stays clickable, so a tap can show the reason.
        if (!g.Available) b.Opacity = 0.45;
        var hold = new Border { Child = b, VerticalAlignment = VerticalAlignment.Center };
        if (wide) hold.HorizontalAlignment = HorizontalAlignment.Stretch;
        return hold.TestId(PhoneUiElements.Id(PhoneUiElement.IntercomGuestQr));
    }

    /// <summary>Запертая кнопка гостя — полная причина одним диалогом.</summary>
    public static async Task GuestWhy(FrameworkElement anchor, string? reason, bool owner)
    {
        // Both dialog buttons carry the close text, so either one just dismisses the dialog.
        var dlg = new GarvoraDialog
        {
            Title = PhoneStrings.CtrIcGuestQr,
            Content = GarvoraDialogs.Message(GuestReasonText(reason, owner)),
            PrimaryText = PhoneStrings.CtrIcGuestClose,
            SecondaryText = PhoneStrings.CtrIcGuestClose,
            PrimaryTestId = "icom-guest-qr-why-ok", SecondaryTestId = "icom-guest-qr-why-close",
        }.TestId("icom-guest-qr-why");
        await GarvoraDialogs.ShowAsync(anchor, dlg);
    }

    /// <summary>Список языков voip-слова; withAuto ставит «авто» первым.</summary>
    public static StackPanel LangList(string? current, Action<string?> pick, bool withAuto, string testId, string autoTestId = "icom-lang-auto")
    {
        // A check mark marks the current choice; with withAuto, the auto entry comes first and is
        // checked when current is null.
        var panel = new StackPanel();
        if (withAuto)
            panel.Children.Add(Kit.TextButton((current == null ? "✓ " : "") + PhoneStrings.CtrIcPointAuto,
                autoTestId, () => pick(null)));
        foreach (var l in CallTranslateLanguages.All)
        {
            // Only languages accepted by IcomLink.IsWireLang are offered.
            if (!IcomLink.IsWireLang(l.Code)) continue;                        // не voip-слово — не предлагать
            var b = Kit.TextButton((l.Code == current ? "✓ " : "") + l.SelfName, "icom-lang-" + l.Code, () => pick(l.Code));
            b.HorizontalContentAlignment = HorizontalAlignment.Left;
            // The visible text is the language's own name, while screen readers get the label in
            // the UI language.
            AutomationProperties.SetName(b, CallTranslateLogic.Label(l, UiTag));
            panel.Children.Add(b);
        }
        return panel.TestId(testId);
    }
}

/// <summary>Строка входа в intercom; скрыта, пока вход недоступен.</summary>
public sealed class IntercomHomeRow : ContentControl
{
    private readonly PhoneShell _shell;
    private bool _queued;

    public IntercomHomeRow(PhoneShell shell)
    {
        _shell = shell;
        Visibility = Visibility.Collapsed;
        // On load, it subscribes to hub and talk and starts a refresh of each without awaiting;
        // results arrive through Changed and Queue.
        Loaded += (_, _) =>
        {
            var hub = _shell.Host.Intercom;
            if (hub != null)
            {
                hub.Changed += Queue;
                _ = hub.RefreshEntryAsync();
            }
            var talk = _shell.Host.Talk;
            if (talk != null)
            {
                talk.Changed += Queue;
                _ = talk.RefreshEntryAsync();
            }
            Update();
        };
        Unloaded += (_, _) =>
        {
            var hub = _shell.Host.Intercom;
            if (hub != null) hub.Changed -= Queue;
            var talk = _shell.Host.Talk;
            if (talk != null) talk.Changed -= Queue;
        };
    }

    /// <summary>Несколько последовательных Changed склеиваются в одно обновление на диспетчере.</summary>
    private void Queue()
    {
        if (_queued) return;
        _queued = true;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _queued = false;
            Update();
        }));
    }

    private void Update()
    {
        var hub = _shell.Host.Intercom;
        // The hub builds the entry view from the talk entries; with no hub, the Hidden view
        // applies.
        var view = hub?.EntryView(_shell.Host.Talk?.EntryTalks()) ?? IntercomEntryView.Hidden;
        if (hub == null || !view.Visible)
        {
            Content = null;
            Visibility = Visibility.Collapsed;
            return;
        }
        var sub = view.Subtitle == null ? null : IntercomSimpleUi.Text(view.Subtitle);
        var btn = Kit.NavRow(PhoneStrings.CtrIcTitle, sub, PhoneUiElements.Id(PhoneUiElement.IntercomEntry),
            () => IntercomSimpleUi.Tap(_shell, view), c => c.TestId("icom-entry-state"));
        // The QR button is docked right only when the view does not hide the QR and the policy has
        // guest data; Entry.Owner selects the reason wording.
        if (view.Qr != IntercomEntryQr.Hidden && hub.Overview?.Policy.Guest is { } g)
        {
            var dock = new DockPanel();
            var qb = IntercomUi.GuestQrButton(_shell, g, hub.Entry.Owner, false, true);
            DockPanel.SetDock(qb, Dock.Right);
            dock.Children.Add(qb);
            dock.Children.Add(btn);
            Content = dock;
        }
        else Content = btn;
        Visibility = Visibility.Visible;
    }
}
