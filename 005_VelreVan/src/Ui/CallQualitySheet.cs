/*
 * Builds an in-feed sheet showing call quality: a header with a close button that calls the given
 * action, a gauge, a "measuring" caption, one labelled row per quality field, and a note, all
 * inside a scroll viewer. Update either fills the gauge and every row from one set of figures or
 * resets them all when there are none. Format turns one field's value into text for the right
 * column, and Unit appends the unit.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using VelreVan.Calls;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>Лист качества — прямо в ленте, а не в попапе; закрывается своей кнопкой.</summary>
internal sealed class CallQualitySheet : UserControl {
  private readonly StackPanel _rows = new();
  private readonly QualityGauge _gauge = new() { Margin = new(0, 8, 0, 8) };
  private readonly TextBlock _measuring = Kit.Caption(PhoneStrings.LaMeasuring, 4);
  /// <summary>Числа в правом столбце — по одному на строку.</summary>
  private readonly Dictionary<PhoneLiveAssistQualityField, TextBlock> _values = [];

  public CallQualitySheet(Action close) {
    this.TestId("call.qualitySheet").A11yName(PhoneStrings.CqTitle);
    var root = new StackPanel();
    var header = new DockPanel();
    // The button shows only a glyph, so its accessible name is set separately.
    var x = Kit.TextButton("✕", "quality-sheet-close", close);
    AutomationProperties.SetName(x, PhoneStrings.FormClose);
    // The close button is added before the title so the title, as the last child, fills the rest
    // of the header.
    DockPanel.SetDock(x, Dock.Right);
    header.Children.Add(x);
    header.Children.Add(Kit.Text(PhoneStrings.CqTitle, "Garvora.Text.Title"));
    root.Children.Add(header);
    root.Children.Add(_gauge);
    root.Children.Add(_measuring);
    // Each enum value gets a row in enum order, and its value block is stored by field so Update
    // can reach it.
    foreach(var f in Enum.GetValues<PhoneLiveAssistQualityField>()) {
      var value = new TextBlock { TextAlignment = TextAlignment.Right, TextWrapping = TextWrapping.Wrap, MaxWidth = 200 };
      _values[f] = value;
      var row = new DockPanel { Margin = new(0, 6, 0, 0) };
      DockPanel.SetDock(value, Dock.Right);
      row.Children.Add(value);
      var name = PhoneStrings.Table.Get(PhoneLiveAssistQualityFields.LabelKey(f));
      row.Children.Add(Kit.Caption(name, 0));
      _rows.Children.Add(UiaGroup.Of(row, PhoneLiveAssistQualityFields.Anchor(f), name));
    }
    root.Children.Add(_rows);
    var note = Kit.Caption(PhoneStrings.LaQualitySheetNote, 12);
    note.TextWrapping = TextWrapping.Wrap;
    root.Children.Add(note);
    Content = new ScrollViewer {
      VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
      Content = new Border { Padding = new(16, 12, 20, 16), Child = root },
    };
  }

  public void Update(LiveQualityFigures? f) {
    _measuring.Visibility = f is null ? Visibility.Visible : Visibility.Collapsed;
    // The 0–5 score is scaled to the gauge's 0–4.5 range, so a score of 4 gives 3.6.
    _gauge.Mos = f is null ? null : f.Score / 5d * 4.5;
    // With no figures, every row shows a dash and the measuring caption stays visible.
    foreach(var (field, block) in _values) block.Text = f is null ? "—" : Format(f, field);
  }

  /// <summary>Значение строки листа — текстом для правого столбца.</summary>
  internal static string Format(LiveQualityFigures f, PhoneLiveAssistQualityField field) {
    var c = System.Globalization.CultureInfo.CurrentCulture;
    // Case order matters: the "score" case must precede the general number case, and encrypted
    // must precede plain encryption.
    return f.Value(field) switch {
      LiveQualityValue.Number { Value: var v } when PhoneLiveAssistQualityFields.Unit(field) == "score" =>
        v.ToString("0.0", c) + "/5 · " + PhoneStrings.Table.Get(PhoneLiveAssistQualityLevels.LabelKey(PhoneLiveAssistModel.Level(f.Score))),
      LiveQualityValue.Number { Value: var v, Decimals: var d } => Unit(PhoneLiveAssistQualityFields.Unit(field), v.ToString(d == 0 ? "0" : "0.0", c)),
      LiveQualityValue.Text { Value: var text } => text,
      LiveQualityValue.Key { Value: var key } => PhoneStrings.Table.Get(key),
      LiveQualityValue.Encryption { Encrypted: true } => PhoneStrings.LaEncrypted("SRTP"),
      LiveQualityValue.Encryption => PhoneStrings.LaNotEncrypted,
      _ => PhoneStrings.LaNoData,
    };
  }

  /// <summary>
  /// An unknown unit returns the bare number. With Decimals 0, a value of 12.6 in "ms" becomes "13"
  /// passed to CqMs.
  /// </summary>
  private static string Unit(string unit, string n) => unit switch {
    "ms" => PhoneStrings.CqMs(n), "pct" => PhoneStrings.CqPct(n), "kbps" => PhoneStrings.LaKbps(n), _ => n
  };
}
