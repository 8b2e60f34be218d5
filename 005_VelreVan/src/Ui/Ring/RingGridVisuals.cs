/*
 * Builds WPF element trees for the ring grid from a RingGridView and keeps no state of its own, so
 * each public method returns new elements on every call. Line draws one comparison row as a
 * four-column Grid and is reused by Compact, by CallBlock for kinds without a chart, and by
 * Outcome. Chart is the private timeline that CallBlock uses for the Grid and Flat kinds. Outcome
 * asks RingGrid.Compact for rows and marks still-ringing ones as Done before passing them to Line.
 * Elements get TestIds and automation names so tests and screen readers can find them.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using VelreVan.Ring;
using VelreVan.Strings;
using Garvora.UI.Controls;

namespace VelreVan.Ui.Ring;

/// <summary>
/// Presentational render of the ring grid: row lines, the compact partner
/// block, the pending skeleton, the call block with its chart, and the
/// answered outcome.
/// </summary>
internal static class RingGridVisuals
{
    /// <summary>One comparison row: optional ✓ mark, name, status and, when
    /// compact, the cell strip. <paramref name="nameWidth"/> is the width of
    /// the name column. <paramref name="dimAll"/> greys every row except the
    /// answered one.</summary>
    public static FrameworkElement Line(GridRow r, RingGridView v, bool compact,
        double nameWidth = 112, bool dimAll = false)
    {
        // Two dimming modes. With dimAll, only the Answered row stays at full opacity. Otherwise a
        // row dims when it is Done, or when the call was answered by another row. For example,
        // with v.Answered true, a Ringing row drops to 0.55 opacity.
        bool nq = dimAll
            ? r.Status != GridRowStatus.Answered
            : r.Status == GridRowStatus.Done
              || (v.Answered && r.Status != GridRowStatus.Answered);

        var grid = new Grid { MinHeight = 28, Opacity = nq ? 0.55 : 1 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(nameWidth) });
        // The status and cells columns trade space. When compact and the row has cells, status
        // takes its natural width and the strip takes the star width. Otherwise status takes the
        // star width and the cells column collapses to zero.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = compact && r.CellList.Count > 0 ? GridLength.Auto : new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = compact && r.CellList.Count > 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(0) });

        // The mark has no Grid.SetColumn call, so it lands in column 0. That Auto column stays
        // zero-width for rows that are not Answered.
        if (r.Status == GridRowStatus.Answered)
            grid.Children.Add(new TextBlock
            {
                Text = "✓", Foreground = Kit.Green, FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center
            });

        // NoWrap with CharacterEllipsis keeps long names on one line inside the fixed nameWidth
        // column.
        var name = Kit.Text(RingText.Name(r), "Garvora.Text.Body");
        name.TextWrapping = TextWrapping.NoWrap;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        name.VerticalAlignment = VerticalAlignment.Center;
        if (r.Me) name.FontWeight = FontWeights.SemiBold;
        Grid.SetColumn(name, 1);
        grid.Children.Add(name);

        var status = Kit.Caption(RingText.Status(r));
        status.TextWrapping = TextWrapping.NoWrap;
        status.TextTrimming = TextTrimming.CharacterEllipsis;
        status.VerticalAlignment = VerticalAlignment.Center;
        status.Margin = new Thickness(6, 0, 6, 0);
        Grid.SetColumn(status, 2);
        grid.Children.Add(status);

        // This test matches the column-width test above, so the strip is only added when column 3
        // has star width.
        if (compact && r.CellList.Count > 0)
        {
            var cells = new GridCellsStrip(r.CellList, v.SlotSec, v.CursorSec)
            {
                Height = 12, MinWidth = 60, VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(cells, 3);
            grid.Children.Add(cells);
        }

        // Each row gets a TestId keyed by extension. Its automation name comes from RingText.A11y
        // rather than from the separate visible texts.
        grid.TestId("ring_grid_row_" + r.Extension);
        AutomationProperties.SetName(grid, RingText.A11y(r));
        return grid;
    }

    /// <summary>
    /// The robot prefix appears only in the visible caption. The automation name is set to the
    /// plain fallback text.
    /// </summary>
    public static FrameworkElement FallbackLine(GridFallback f)
    {
        var line = Kit.Caption("🤖 " + RingText.Fallback(f));
        AutomationProperties.SetName(line, RingText.Fallback(f));
        return line;
    }

    /// <summary>The shared partner block: rows + "+N more" + fallback tail.
    /// Null when there is nothing to show.</summary>
    public static FrameworkElement? Compact(RingGridView v, GridCompact c)
    {
        // The block returns null when there are no rows and no fallback, even if More is above
        // zero.
        if (c.Rows.Count == 0 && c.Fallback is null) return null;
        var box = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        // Partner rows always render in compact form with the default 112 px name column.
        foreach (var r in c.Rows) box.Children.Add(Line(r, v, true));
        if (c.More > 0) box.Children.Add(Kit.Caption(PhoneStrings.GridMore(c.More)));
        if (c.Fallback is { } f) box.Children.Add(FallbackLine(f));
        return box;
    }

    /// <summary>Until the view-model lands, pending comparison skeletons.</summary>
    public static FrameworkElement Pending()
    {
        // The skeleton has two bars, at 0.9 and 0.7 of 300 px, which gives 270 and 210 px.
        string label = PhoneStrings.GridSheetTitle + "…";
        var box = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        box.Children.Add(Kit.Caption(label));
        foreach (var w in new[] { 0.9, 0.7 })
        {
            var bar = new Border
            {
                Height = 12, CornerRadius = new CornerRadius(6),
                Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Left,
                Width = 300 * w
            };
            // SetResourceReference looks up the brush dynamically, so the bar follows later
            // changes to that resource.
            bar.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
            box.Children.Add(bar);
        }
        box.TestId("call_ring_grid_pending");
        AutomationProperties.SetName(box, label);
        return box;
    }

    /// <summary>The card's grid block for a call: header, queue wait and
    /// result line, then the chart (ring/group) or the row lines, the no-plan
    /// note and the fallback line. <paramref name="numbered"/> is passed on
    /// to the header.</summary>
    public static FrameworkElement CallBlock(RingGridView v, bool numbered)
    {
        var box = new StackPanel();
        string header = RingText.Header(v, numbered);
        // An empty header string means no header element is added.
        if (header.Length > 0) box.Children.Add(Kit.Text(header, "Garvora.Text.Section"));
        // The queue wait appears only for queue calls whose wait is known. Milliseconds are
        // formatted by RingWho.Clock.
        if (v.Queue && v.QueueWaitMs is { } qw)
            box.Children.Add(Kit.Caption(PhoneStrings.GridQueueWait(RingWho.Clock(qw))));

        var result = RingText.Result(v);
        if (result is not null)
            box.Children.Add(Kit.Colored(Kit.Text(result, "Garvora.Text.Section", 4),
                "Garvora.Brand.Brand.Brush").TestId("ring_grid_result"));

        // Grid and Flat kinds get the timeline chart. Every other kind, including None, gets plain
        // row lines with a wider 160 px name column.
        switch (v.Kind)
        {
            case GridKind.Grid or GridKind.Flat:
                box.Children.Add(Chart(v));
                break;
            default:
                foreach (var r in v.RowList) box.Children.Add(Line(r, v, false, 160));
                break;
        }

        // For None, the no-plan note follows the row lines added above.
        if (v.Kind == GridKind.None)
            box.Children.Add(Kit.Caption(PhoneStrings.GridNoPlan, 4));
        // The fallback line is shown only while the call is unanswered and not handed to anyone.
        if (!v.Answered && v.HandedTo is null && v.Fallback is { } fb)
            box.Children.Add(FallbackLine(fb));

        var card = Kit.Card(box, 10);
        card.TestId("ring_grid_call_" + v.Key);
        return card;
    }

    /// <summary>
    /// The grid has a star-width label column and an Auto column holding a scrollable timeline
    /// capped at 240 px.
    /// </summary>
    private static FrameworkElement Chart(RingGridView v)
    {
        var grid = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The 18 px top margin equals the axis Canvas height, so the first label lines up with the
        // first strip. Each 40 px label cell matches a strip's 20 px height plus its 10 px top and
        // bottom margins, which keeps rows aligned.
        var labels = new StackPanel { Margin = new Thickness(0, 18, 8, 0) };
        foreach (var r in v.RowList)
        {
            // This is the same dimming rule as Line when dimAll is off.
            bool nq = r.Status == GridRowStatus.Done
                      || (v.Answered && r.Status != GridRowStatus.Answered);
            var cell = new StackPanel { Height = 40, VerticalAlignment = VerticalAlignment.Center };
            var name = Kit.Text((r.Status == GridRowStatus.Answered ? "✓ " : "") + RingText.Name(r), "Garvora.Text.Body");
            name.TextWrapping = TextWrapping.NoWrap;
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            if (r.Me) name.FontWeight = FontWeights.SemiBold;
            cell.Children.Add(name);
            var status = Kit.Caption(RingText.Status(r));
            status.TextWrapping = TextWrapping.NoWrap;
            status.TextTrimming = TextTrimming.CharacterEllipsis;
            cell.Children.Add(status);
            cell.Opacity = nq ? 0.55 : 1;
            cell.TestId("ring_grid_row_" + r.Extension);
            AutomationProperties.SetName(cell, RingText.A11y(r));
            labels.Children.Add(cell);
        }
        grid.Children.Add(labels);

        // Each slot is 22 px wide. For example, 12 slots give 264 px, which is more than the 240
        // px MaxWidth, so a horizontal scrollbar appears.
        double width = 22.0 * v.Slots;
        var column = new StackPanel { Width = width };

        var axis = new Canvas { Height = 18, Width = width };
        // A tick goes on every second slot at i × 22 px, labelled with that slot's start time in
        // milliseconds. For example, with SlotSec 15 and i = 2, the label is Clock(30000).
        for (int i = 0; i < v.Slots; i += 2)
        {
            var tick = Kit.Caption(RingWho.Clock(i * v.SlotSec * 1000L));
            tick.TextWrapping = TextWrapping.NoWrap;
            Canvas.SetLeft(tick, i * 22.0);
            axis.Children.Add(tick);
        }
        column.Children.Add(axis);

        foreach (var r in v.RowList)
        {
            var strip = new GridCellsStrip(r.CellList, v.SlotSec, v.CursorSec)
            {
                Height = 20, Width = width, Margin = new Thickness(0, 10, 0, 10)
            };
            column.Children.Add(strip);
        }

        // Vertical scrolling is disabled because the label column sets the height. Focusable false
        // keeps the viewer itself from taking keyboard focus.
        var scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            MaxWidth = 240,
            Content = column,
            Focusable = false
        };
        Grid.SetColumn(scroll, 1);
        grid.Children.Add(scroll);
        return grid;
    }

    /// <summary>The answered outcome body: headline plus the still-ringing
    /// rows shown as settled.</summary>
    public static FrameworkElement Outcome(RingOutcome o, RingGridView? view)
    {
        var box = new StackPanel { Margin = new Thickness(16, 24, 16, 24) };
        var headline = Kit.Text(RingText.Outcome(o), "Garvora.Text.Title");
        headline.TextAlignment = TextAlignment.Center;
        headline.HorizontalAlignment = HorizontalAlignment.Center;
        headline.TestId("ring_grid_outcome_text");
        box.Children.Add(headline);

        // Settled rows appear only for the Grid and Flat kinds. A null view or any other kind
        // shows just the headline.
        if (view is { Kind: GridKind.Grid or GridKind.Flat })
        {
            var c = RingGrid.Compact(view, 4);
            var settled = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
            foreach (var r in c.Rows)
            {
                // The record copy turns Ringing and Soon rows into Done and clears SoonInSec and
                // RunLeftSec. That way the status text no longer describes a ring that has ended.
                var row = r.Status is GridRowStatus.Ringing or GridRowStatus.Soon
                    ? r with { Status = GridRowStatus.Done, SoonInSec = null, RunLeftSec = null }
                    : r;
                // dimAll makes the answering row the only one left at full opacity.
                settled.Children.Add(Line(row, view, true, 112, dimAll: true));
            }
            box.Children.Add(settled);
        }
        box.TestId("ring_grid_outcome");
        AutomationProperties.SetName(box, RingText.Outcome(o));
        // A polite live setting lets screen readers announce the outcome without interrupting
        // current speech.
        AutomationProperties.SetLiveSetting(box, AutomationLiveSetting.Polite);
        return box;
    }
}
