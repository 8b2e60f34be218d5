/*
 * Static display helpers shared by the intercom pages. They turn language codes, pairing states
 * and reason codes into localized text from PhoneStrings, filling {lang} and {device} placeholders
 * with ordinal replacement. They also build the QR canvas, the transcript feed and the language
 * list. No state is kept: each call builds new strings or elements.
 */
namespace VelreVan.Ui;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using VelreVan.CallTranslate;
using VelreVan.Intercom;
using VelreVan.Strings;
using Garvora.UI.Controls;
using Garvora.UI.Localization;

/// <summary>インターコム画面で共有する表示ヘルパー。</summary>
internal static class IntercomUi
{
    /// <summary>
    /// Read on each call, so labels follow a change of UI language.
    /// </summary>
    public static string UiTag => GarvoraLanguage.Current;

    public static string LangName(string? code) =>
        CallTranslateLanguages.ByCode(code) is { } l ? CallTranslateLogic.Label(l, UiTag) : code ?? "";

    public static string PeerLangText(IntercomView v) =>
        PhoneStrings.Table.Get(IntercomKeys.PeerLangKey(v.PeerLang is null ? null : v.PeerLangSource))
            .Replace("{lang}", LangName(v.PeerLang), StringComparison.Ordinal);

    public static string PairText(IntercomPairState s, string? label) =>
        PhoneStrings.Table.Get(IntercomKeys.LabelKey(s))
            .Replace("{device}", string.IsNullOrEmpty(label) ? PhoneStrings.CtrIcPointTitle : label, StringComparison.Ordinal);

    /// <summary>理由コードを表示文に変える。説明キーがあれば表から引き、無ければコードをそのまま返す。</summary>
    public static string? ReasonText(string? reason) => reason switch
    {
        null or "" => null,
        "intercom_off" => PhoneStrings.CtrIcWhyOff,
        var r when IntercomKeys.ExplainKey(r) is { } key => PhoneStrings.Table.Get(key),
        _ => reason
    };

    /// <summary>QR コードをキャンバスに描く。ネットワークにも外部ライブラリにも触れない。</summary>
    public static FrameworkElement? Qr(string payload, double size = 200)
    {
        // When Matrix returns null, no element is built.
        if (VelreVan.Intercom.IntercomQr.Matrix(payload) is not { } matrix) return null;
        var (n, dark) = matrix;
        // The size is split into n + 8 cells, leaving a four-cell margin on each side; for
        // example, size 200 with n 21 gives a cell of 200/29 ≈ 6.9.
        var cell = size / (n + 8);
        var canvas = new Canvas { Width = size, Height = size, Background = System.Windows.Media.Brushes.White };
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                // dark is row-major, so the cell at (x, y) is at index y * n + x.
                if (!dark[y * n + x]) continue;
                // Each square is 0.3 wider than a cell, so neighbours overlap and fractional
                // positions leave no gaps.
                var r = new System.Windows.Shapes.Rectangle { Width = cell + 0.3, Height = cell + 0.3, Fill = System.Windows.Media.Brushes.Black };
                Canvas.SetLeft(r, (x + 4) * cell);
                Canvas.SetTop(r, (y + 4) * cell);
                canvas.Children.Add(r);
            }
        return canvas;
    }

    /// <summary>書き取りの列。大きい表示では直近 6 件、それ以外は直近 30 件を出す。</summary>
    public static StackPanel Feed(IReadOnlyList<IntercomLine> lines, bool big, string testId)
    {
        var box = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        // TakeLast keeps the newest lines in their original order.
        foreach (var line in lines.TakeLast(big ? 6 : 30))
        {
            var row = new StackPanel { Margin = new Thickness(0, 6, 0, 0) }.TestId(line.Mine ? "icom-feed-me" : "icom-feed-peer");
            if (!big) row.Children.Add(Kit.Caption(line.Mine ? PhoneStrings.CtrIcMe : PhoneStrings.CtrIcPeer));
            // In big mode the peer's lines show their source text, dimmed; otherwise the
            // translation is preferred, falling back to the source when it is empty.
            var body = Kit.Text(big && !line.Mine ? line.Source : line.Translated.Length > 0 ? line.Translated : line.Source, big ? "Garvora.Text.Title" : "Garvora.Text.Body");
            body.TextWrapping = TextWrapping.Wrap;
            if (big && !line.Mine) body.Opacity = 0.7;
            row.Children.Add(body);
            // The source appears as a second caption only in normal mode and only when both texts
            // are non-empty.
            if (!big && line.Translated.Length > 0 && line.Source.Length > 0)
            {
                var original = Kit.Caption(line.Source);
                original.TextWrapping = TextWrapping.Wrap;
                row.Children.Add(original);
            }
            box.Children.Add(row);
        }
        return box.TestId(testId);
    }

    /// <summary>言語の一覧。固定の選択肢であって、自由文字列の入力欄ではない。</summary>
    public static StackPanel LangList(string? current, Action<string?> pick, bool withAuto, string testId, string autoTestId = "icom-lang-auto")
    {
        var list = new StackPanel();
        if (withAuto)
            list.Children.Add(Kit.TextButton((current is null ? "✓ " : "") + PhoneStrings.CtrIcPointAuto, autoTestId, () => pick(null)));
        foreach (var l in CallTranslateLanguages.All)
        {
            // Languages the link cannot carry are skipped.
            if (!Garvora.Voip.Intercom.IcomLink.IsWireLang(l.Code)) continue;
            var button = Kit.TextButton((l.Code == current ? "✓ " : "") + l.SelfName, "icom-lang-" + l.Code, () => pick(l.Code));
            button.HorizontalContentAlignment = HorizontalAlignment.Left;
            // Each button shows the language's own name but announces it in the UI language.
            AutomationProperties.SetName(button, CallTranslateLogic.Label(l, UiTag));
            list.Children.Add(button);
        }
        return list.TestId(testId);
    }
}
