/*
 * Shows live call-quality figures as a gauge plus one labelled value row for each quality field,
 * with a "measuring" caption while no figures exist. The constructor builds every row once and
 * keeps each value TextBlock in a dictionary keyed by field. Update rewrites only those texts, the
 * caption's visibility and the gauge value. Format turns one field's value into display text by
 * its kind and unit, and Unit appends the unit suffix.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using VelreVan.Calllog;
using VelreVan.Calls;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;
using Garvora.UI.Localization;

namespace VelreVan.Ui;

/// Detailansicht der Live-Gesprächsqualität: Gauge plus eine Zeile je Qualitätsfeld.
internal sealed class CallQualitySheet : UserControl
{
    /// <summary>
    /// Holds one grouped row per quality field, in enum order, below the gauge.
    /// </summary>
    private readonly StackPanel _rows = new();
    private readonly QualityGauge _gauge = new() { Margin = new Thickness(0, 8, 0, 8) };
    private readonly TextBlock _measuring = Kit.Caption(PhoneStrings.LaMeasuring, 4);
    /// <summary>
    /// Filled once by the constructor; Update walks it, so every field gets a text on each update.
    /// </summary>
    private readonly Dictionary<PhoneLiveAssistQualityField, TextBlock> _values = [];

    public CallQualitySheet(Action close)
    {
        this.TestId("call.qualitySheet").A11yName(PhoneStrings.CqTitle);
        StackPanel column = new();

        DockPanel header = new();
        // The close button is added before the title and docked right, so the title takes the
        // space left over in the header.
        var closeButton = Kit.TextButton("✕", "quality-sheet-close", close);
        AutomationProperties.SetName(closeButton, PhoneStrings.FormClose);
        DockPanel.SetDock(closeButton, Dock.Right);
        header.Children.Add(closeButton);
        header.Children.Add(Kit.Text(PhoneStrings.CqTitle, "Garvora.Text.Title", 0));
        column.Children.Add(header);

        column.Children.Add(_gauge);
        column.Children.Add(_measuring);

        // Builds a row for every enum value, so a new field shows up here without other changes.
        foreach (PhoneLiveAssistQualityField field in Enum.GetValues<PhoneLiveAssistQualityField>())
        {
            TextBlock value = new() { TextAlignment = TextAlignment.Right, TextWrapping = TextWrapping.Wrap, MaxWidth = 200 };
            _values[field] = value;
            DockPanel row = new() { Margin = new Thickness(0, 6, 0, 0) };
            DockPanel.SetDock(value, Dock.Right);
            row.Children.Add(value);
            // The same localized label serves as the row caption and as the UI Automation group
            // name.
            string label = PhoneStrings.Table.Get(PhoneLiveAssistQualityFields.LabelKey(field));
            row.Children.Add(Kit.Caption(label));
            _rows.Children.Add(UiaGroup.Of(row, PhoneLiveAssistQualityFields.Anchor(field), label));
        }
        column.Children.Add(_rows);

        var note = Kit.Caption(PhoneStrings.LaQualitySheetNote, 12);
        note.TextWrapping = TextWrapping.Wrap;
        column.Children.Add(note);

        // Scrolling appears only when the rows and note are taller than the sheet.
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new Border { Child = column, Padding = new Thickness(16, 12, 20, 16) }
        };
        Content = scroll;
    }

    /// <summary>
    /// Null means no figures yet: the caption shows, the gauge is cleared and every row reads "—".
    /// </summary>
    public void Update(LiveQualityFigures? f)
    {
        _measuring.Visibility = f == null ? Visibility.Visible : Visibility.Collapsed;
        // Rescales the 0–5 score onto the gauge: a score of 5 gives 4.5, and 2.5 gives 2.25.
        _gauge.Mos = f == null ? null : f.Score / 5.0 * 4.5;
        foreach ((PhoneLiveAssistQualityField field, TextBlock value) in _values)
            value.Text = f == null ? "—" : Format(f, field);
    }

    /// <summary>
    /// Score fields read as one decimal plus "/5 · " and a level label; the level comes from
    /// f.Score, not from the field's own number.
    /// </summary>
    internal static string Format(LiveQualityFigures f, PhoneLiveAssistQualityField field)
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        return f.Value(field) switch
        {
            LiveQualityValue.Number n when PhoneLiveAssistQualityFields.Unit(field) == "score" =>
                n.Value.ToString("0.0", culture) + "/5 · " + PhoneStrings.Table.Get(PhoneLiveAssistQualityLevels.LabelKey(PhoneLiveAssistModel.Level(f.Score))),
            LiveQualityValue.Number n =>
                Unit(PhoneLiveAssistQualityFields.Unit(field), n.Value.ToString(n.Decimals == 0 ? "0" : "0.0", culture)),
            LiveQualityValue.Text t => t.Value,
            LiveQualityValue.Key k => PhoneStrings.Table.Get(k.Value),
            LiveQualityValue.Encryption e => e.Encrypted ? PhoneStrings.LaEncrypted("SRTP") : PhoneStrings.LaNotEncrypted,
            _ => PhoneStrings.LaNoData
        };
    }

    /// ms / pct / kbps als Zahl plus Unit-Suffix; alles andere bleibt die blanke Zahl.
    private static string Unit(string unit, string n) => unit switch
    {
        "ms" => PhoneStrings.CqMs(n),
        "pct" => PhoneStrings.CqPct(n),
        "kbps" => PhoneStrings.LaKbps(n),
        _ => n
    };
}
