/*
 * Opens a single dialog that lists one block per call from the hub's board and rebuilds the list
 * on every hub change until the dialog closes. A static field holds the open dialog and blocks a
 * second sheet. The block whose key matches focusKey is scrolled into view once, and the owning
 * window is shown, restored and activated before the dialog appears.
 */
using System.Windows;
using System.Windows.Controls;
using Garvora.UI.Controls;
using VelreVan.Ring;
using VelreVan.Strings;

namespace VelreVan.Ui.Ring;

/// <summary>Ring-grid sheet — every call being handled and what is being done about it. The requested call's block is brought into view. One instance at a time.</summary>
internal static class RingGridSheet
{
    private static GarvoraDialog? _open;

    public static void Show(RingHub hub, string? focusKey, bool mineOnly)
    {
        // While a sheet is open, further calls return at once and their focusKey and mineOnly are
        // ignored.
        if (_open is not null) return;
        StackPanel body = new() { MaxWidth = 560 };
        ScrollViewer scroller = new() { MaxHeight = 560, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = body };
        scroller.TestId("ring_grid_sheet");
        var focused = false;

        void Fill()
        {
            IReadOnlyList<RingGridView> calls = hub.Board.Calls(mineOnly);
            body.Children.Clear();
            // A call counts as waiting when it is neither answered nor handed to someone; the
            // count is shown only from 2 upward.
            var waiting = calls.Count(c => !c.Answered && c.HandedTo is null);
            if (waiting >= 2) body.Children.Add(Kit.Text(PhoneStrings.GridCallsWaiting(waiting), "Garvora.Text.Body"));
            if (calls.Count == 0) body.Children.Add(Kit.Text(PhoneStrings.RingNobody, "Garvora.Text.Section"));
            FrameworkElement? target = null;
            foreach (RingGridView view in calls)
            {
                FrameworkElement block = RingGridVisuals.CallBlock(view, calls.Count > 1);
                if (view.Key == focusKey) target = block;
                body.Children.Add(block);
            }
            body.Children.Add(Kit.Caption(PhoneStrings.RingSheetNote, 12));
            // The flag limits scrolling to the first fill that finds the target, so later
            // refreshes keep the user's scroll position; waiting for Loaded puts the block in the
            // tree before BringIntoView runs.
            if (!focused && target is not null) { focused = true; target.Loaded += (_, _) => target.BringIntoView(); }
        }

        Fill();
        hub.Changed += Fill;
        GarvoraDialog dialog = new() { Title = PhoneStrings.GridSheetTitle, Content = scroller, ShowSecondary = false };
        _open = dialog;
        Window? win = Window.GetWindow(hub.Shell);
        if (win is not null && !win.IsVisible) win.Show();
        if (win is { WindowState: WindowState.Minimized }) win.WindowState = WindowState.Normal;
        win?.Activate();
        async Task Run()
        {
            // Whether the dialog closes normally or throws, the handler is removed and the slot
            // freed so a later Show can open a new sheet.
            try { await GarvoraDialogs.ShowAsync(hub.Shell, dialog); }
            finally { hub.Changed -= Fill; _open = null; }
        }
        // The task is discarded, so Show returns without waiting for the dialog to close.
        _ = Run();
    }
}
