using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui.SipMode;

/// <summary>A row action as the operator sees it — the labelled buttons the
/// gestures and the menu run. Local to <see cref="RowActions.Wrap"/>.</summary>
public sealed record RowAction(string Id, string Label, Action Run);

/// <summary>Gesture-driven wrapping for a row: a swipe slides the card
/// (<see cref="LocalSip.SwipeRules"/> decides the intent, only when the
/// settings allow), a right-click shows the actions in a menu, and hover or
/// keyboard focus reveals the buttons. The body stays a child of its own so
/// the item's test ids/labels are unchanged.</summary>
internal static class RowActions
{
    /// <summary><paramref name="ownChrome"/> for rows that already draw their
    /// own action chrome: the generic buttons and the right-click menu would
    /// duplicate it.</summary>
    public static FrameworkElement Wrap(
        FrameworkElement row,
        string testId,
        string name,
        RowAction? start,
        RowAction? end,
        LocalSip.GestureSettings g,
        IReadOnlyList<RowAction>? more = null,
        bool ownChrome = false)
    {
        // Focusable so keyboard focus reveals the buttons and KeyDown arrives. The transparent
        // background makes the whole cell hit-testable for hover and touch, which a null
        // background would not be.
        var grid = new Grid { Focusable = true, Background = Brushes.Transparent, FocusVisualStyle = null };
        grid.ColumnDefinitions.Add(

            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The body never takes focus, so focus lands on the grid. Its TranslateTransform is what
        // the swipe moves; AttachTouch casts to it.
        var body = new ContentControl
        {
            Content = row,
            Focusable = false,
            RenderTransform = new TranslateTransform(),
        };
        grid.Children.Add(body);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed,
        };
        // Per side: a side without an action shows no button.
        foreach (var a in (ownChrome ? [] : new[] { start, end }).OfType<RowAction>())
        {
            var b = Kit.TextButton(a.Label, testId + "-" + a.Id, a.Run);
            b.Padding = new Thickness(8, 4, 8, 4);
            buttons.Children.Add(b);
        }
        Grid.SetColumn(buttons, 1);
        grid.Children.Add(buttons);
        // One reveal rule for both doors (mouse hover, keyboard focus): idle
        // rows stay clean, engaged ones name the allowed actions.
        void Reveal(bool on) =>
            buttons.Visibility = on && buttons.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        grid.MouseEnter += (_, _) => Reveal(true);
        grid.MouseLeave += (_, _) => Reveal(grid.IsKeyboardFocusWithin);
        grid.GotKeyboardFocus += (_, _) => Reveal(true);
        // Focus moving to one of the row's own buttons keeps IsKeyboardFocusWithin true, so the
        // buttons stay shown.
        grid.LostKeyboardFocus += (_, _) => Reveal(grid.IsMouseOver || grid.IsKeyboardFocusWithin);

        // Distinct by Id (first wins): the menu must not show an action twice.
        var acts = new[] { start, end }.OfType<RowAction>().Concat(more ?? []).GroupBy(a => a.Id).Select(x => x.First()).ToList();
        // ownChrome suppresses the menu even when extra actions were given.
        if (acts.Count > 0 && !ownChrome)
        {
            var menu = new ContextMenu();
            foreach (var a in acts)
            {
                var item = new MenuItem { Header = a.Label }.TestId(testId + "-menu-" + a.Id);
                item.Click += (_, _) => a.Run();
                menu.Items.Add(item);
            }
            grid.ContextMenu = menu;
        }

        // Keyboard: Enter = start, Delete = end when the end action deletes
        // or removes.
        grid.KeyDown += (_, e) =>
        {
            // Enter runs any start action; Delete runs only an end action with id delete or
            // remove, so other end actions never fire from that key.
            if (e.Key == Key.Enter && start is not null)
            { start.Run(); e.Handled = true; }
            else if (e.Key == Key.Delete && end is not null && end.Id is "delete" or "remove")
            { end.Run(); e.Handled = true; }
        };

        AttachTouch(grid, body, start, end, g);
        grid.TestId(testId);
        grid.Tag = PhoneUiElements.Id(PhoneUiElement.GlobalSwipeActions);
        AutomationProperties.SetName(grid, name);
        return grid;
    }

    private static void AttachTouch(Grid grid, ContentControl body, RowAction? start, RowAction? end,
        LocalSip.GestureSettings g)
    {
        // With swipes off, no touch handlers are attached and the row does not own touch, so the
        // scroller pans as usual.
        if (!g.SwipeEnabled) return;
        // Own the move: the enclosing ScrollViewer must not claim the touch
        // pan itself. Mouse is untouched.
        Garvora.UI.Theme.TouchScrolling.SetOwnsTouch(grid, true);
        // Null means no press in progress; move and up events are ignored then.
        Point? origin = null;
        // Scrolling the list instead: a vertical-dominant move hands the
        // gesture to the enclosing scroller — one move must not be both
        // navigation and a swipe.
        ScrollViewer? list = null;
        double listOrigin = 0, listOffset = 0;
        var scrolling = false;
        var shift = (TranslateTransform)body.RenderTransform;
        // Read once when attached; the zone math mirrors for right-to-left layouts.
        var rtl = grid.FlowDirection == FlowDirection.RightToLeft;
        (LocalSip.SwipeZone, LocalSip.SwipeDir?) Classify(Point p) =>
            LocalSip.SwipeRules.Zone(grid.ActualWidth, origin!.Value.X, p.X - origin.Value.X, p.Y - origin.Value.Y, rtl, g.SwipeFull,
                start is not null, end is not null, 8);
        grid.TouchDown += (_, e) =>
        {
            origin = e.GetTouchPoint(grid).Position;
            // Virtualization owns which descendant exists: hold the press's
            // position in the scroller and the scroller's offset, since the
            // row's slot is not stable.
            list = ListOf(grid);
            listOrigin = list == null ? 0 : e.GetTouchPoint(list).Position.Y;
            listOffset = list?.VerticalOffset ?? 0;
            scrolling = false;
            // Capture so moves and the release still reach this row once the finger leaves it.
            grid.CaptureTouch(e.TouchDevice);
        };
        grid.TouchMove += (_, e) =>
        {
            if (origin == null) return;
            if (scrolling)
            {
                // The content follows the finger: offset 300 with the finger 40 lower gives 260.
                // The list is non-null here because scrolling is only set when a list exists.
                list!.ScrollToVerticalOffset(listOffset - (e.GetTouchPoint(list!).Position.Y - listOrigin));
                return;
            }
            var p = e.GetTouchPoint(grid).Position;
            var dx = p.X - origin.Value.X; var dy = p.Y - origin.Value.Y;
            // Intent and feedback are ONE decision: the card moves exactly
            // while a swipe is being claimed, never together with a list pan.
            if (list != null && list.ScrollableHeight > 0 && Math.Abs(dy) >= 8 && Math.Abs(dy) > Math.Abs(dx))
            {
                scrolling = true;
                shift.X = 0;
                // Hand the pan to the scroller: drop the mouse capture so it
                // does not keep claiming every later move.
                Mouse.Capture(null);
                return;
            }
            // A claimed horizontal drag shifts the card even below the
            // release threshold — a tap's tiny wobble stays home.
            var (z, _) = Classify(p);
            shift.X = z is LocalSip.SwipeZone.Reveal or LocalSip.SwipeZone.Settled or LocalSip.SwipeZone.Full ? dx : 0;
        };
        grid.TouchUp += (_, e) =>
        {
            if (origin == null) return;
            // Classify before clearing origin, because Classify dereferences it.
            var (zone, dir) = Classify(e.GetTouchPoint(grid).Position);
            origin = null;
            grid.ReleaseTouchCapture(e.TouchDevice);
            shift.X = 0;
            // A gesture that became a scroll never fires or reveals.
            if (scrolling) { scrolling = false; return; }
            var chosen = dir == LocalSip.SwipeDir.Start ? start : dir == LocalSip.SwipeDir.End ? end : null;
            switch (LocalSip.SwipeRules.OnRelease(zone, chosen?.Id))
            {
                case LocalSip.SwipeRelease.Perform:
                    chosen!.Run();
                    break;
                // The half-swipe IS the reveal: keyboard focus moves to the
                // row, which shows its buttons like any other focus does.
                case LocalSip.SwipeRelease.Reveal:
                    grid.Focus();
                    break;
            }
        };
    }
    private static ScrollViewer? ListOf(DependencyObject from)
    {
        // The walk starts at the parent, so the row itself is never taken for the list.
        for (var d = VisualTreeHelper.GetParent(from); d != null;
             d = VisualTreeHelper.GetParent(d))
        {
            // The nearest scroller that can scroll vertically; a horizontal-
            // only one is not the list.
            if (d is ScrollViewer s
                && s.VerticalScrollBarVisibility != ScrollBarVisibility.Disabled)
                return s;
        }
        return null;
    }

    public static string Label(string id) => Strings.PhoneStrings.Table.Get(LocalSip.SwipeRules.LabelKey(id));
}
