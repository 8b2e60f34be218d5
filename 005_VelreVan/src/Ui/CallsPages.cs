/*
 * Opens call-record pages from any tab. A detail or number card page either replaces the whole
 * page stack or, when stacked, goes on top of it. Callbacks and AllCalls first switch to the Calls
 * tab and then act on its view once layout has loaded.
 */
using VelreVan.Calllog;
using Garvora.UI.Controls;
using VelreVan.Calls;
using VelreVan.UiModel;

namespace VelreVan.Ui;

/// Notice/reminder entries opening record stack pages from any shell tab.
public static class CallsPages
{
    public static void Detail(PhoneShell shell, LogItem item, bool focusRecording = false,
        bool stacked = false)
    {
        // Without stacked, earlier pages are cleared and the new page becomes the only one.
        if (!stacked) shell.Pages.PopAll();
        shell.Pages.Push(new CallDetailView(shell, item, focusRecording));
    }

    public static void NumberCard(PhoneShell shell, string number, string? name,
        string? line, bool stacked = false)
    {
        if (!stacked) shell.Pages.PopAll();
        shell.Pages.Push(new NumberCardView(shell, number, name, line));
    }

    public static void Callbacks(PhoneShell shell) => WithCalls(shell, v => v.ShowCallbacks());

    public static void AllCalls(PhoneShell shell, string number) => WithCalls(shell, v => v.ShowNumber(number));

    private static void WithCalls(PhoneShell shell, Action<CallsView> act)
    {
        shell.OpenTab(PhoneTab.Calls);
        // Deferred to Loaded priority so the Calls view exists after the tab switch. If there is
        // still no view, the action is dropped.
        shell.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (CallsView.Of(shell) is { } view) act(view);
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }
}
