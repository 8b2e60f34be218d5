// Stand-in for the maker's WPF kit (Garvora.UI.Controls): shows GarvoraDialog in a small window owned
// by the caller's window and answers when it closes; plain alerts and confirmations on top of it.
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Garvora.UI.Strings;

namespace Garvora.UI.Controls;

public static class GarvoraDialogs
{
    /// <summary>Shows the dialog over the window of <paramref name="owner"/>; true when the primary
    /// action closed it.</summary>
    public static Task<bool> ShowAsync(DependencyObject? owner, GarvoraDialog dialog)
    {
        var done = new TaskCompletionSource<bool>();
        dialog.Opening();
        var ownerWindow = owner == null ? null : owner as Window ?? Window.GetWindow(owner);
        var host = DialogHost.For(ownerWindow);
        var window = new Window
        {
            Content = dialog,
            Title = dialog.Title ?? "",
            SizeToContent = SizeToContent.WidthAndHeight,
            MinWidth = 320,
            MaxWidth = 560,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStartupLocation = ownerWindow != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
        };
        if (ownerWindow is { IsLoaded: true }) window.Owner = ownerWindow;
        dialog.Closing += result =>
        {
            if (window.IsVisible) window.Close();
        };
        window.Deactivated += (_, _) =>
        {
            // A click elsewhere in the owner window is the backdrop click of this host.
            if (dialog.CloseOnBackdrop && ownerWindow is { IsActive: true }) dialog.RequestClose(false);
        };
        window.Closed += (_, _) =>
        {
            dialog.RequestClose(false);
            host?.Closed(dialog);
            done.TrySetResult(dialog.Result);
        };
        host?.Opened(dialog);
        window.Show();
        return done.Task;
    }

    /// <summary>A message with one button to acknowledge it.</summary>
    public static Task AlertAsync(DependencyObject? owner, string? title, string? text, string? okText = null) =>
        ShowAsync(owner, new GarvoraDialog
        {
            Title = title,
            Content = Message(text),
            PrimaryText = okText,
            ShowSecondary = false,
        });

    /// <summary>Asks before an action that cannot be undone; true when confirmed.</summary>
    public static Task<bool> ConfirmIrreversibleAsync(DependencyObject? owner, string? title, string? text, string? confirmText, string? cancelText = null) =>
        ShowAsync(owner, new GarvoraDialog
        {
            Title = title,
            Content = Message(text),
            PrimaryText = confirmText,
            SecondaryText = cancelText,
            ShowSecondary = true,
            IsDestructive = true,
        });

    /// <summary>The body text of a dialog.</summary>
    public static TextBlock Message(string? text) => new() { Text = text ?? "", TextWrapping = TextWrapping.Wrap };
}

/// <summary>Tracks the dialogs open over one window.</summary>
public sealed class DialogHost
{
    private static readonly ConditionalWeakTable<Window, DialogHost> Hosts = new();
    private readonly List<GarvoraDialog> _open = [];

    /// <summary>The host of the window that holds <paramref name="element"/>, or null outside a window.</summary>
    public static DialogHost? For(DependencyObject? element)
    {
        var window = element == null ? null : element as Window ?? Window.GetWindow(element);
        return window == null ? null : Hosts.GetValue(window, _ => new DialogHost());
    }

    /// <summary>Whether a dialog is open over the window.</summary>
    public bool IsOpen => _open.Count > 0;

    /// <summary>The dialog on top, if any.</summary>
    public GarvoraDialog? Current => _open.Count > 0 ? _open[^1] : null;

    internal void Opened(GarvoraDialog d) => _open.Add(d);

    internal void Closed(GarvoraDialog d) => _open.Remove(d);
}
