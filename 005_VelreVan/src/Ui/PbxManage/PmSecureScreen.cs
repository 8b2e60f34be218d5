using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace VelreVan.Ui.PbxManage;

/// <summary>The screen-capture guard: the secure surface must not be
/// capturable or shareable — <c>WDA_EXCLUDEFROMCAPTURE</c> via
/// <c>user32!SetWindowDisplayAffinity</c>. Every failure degrades quietly, never
/// a crash.</summary>
internal static class PmSecureScreen
{
    private const uint WdaNone = 0x00000000;
    private const uint WdaExcludeFromCapture = 0x00000011;

    /// <summary>Whether the capture guard is available on this platform.</summary>
    public const bool CaptureGuardSupported = true;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowDisplayAffinity(nint hWnd, uint dwAffinity);

    /// <summary>Excludes the window's surface from screen capture (and recording).
    /// Returns false when the platform refuses — callers degrade quietly.</summary>
    public static bool Protect(Window? window, bool on)
    {
        if (window is null)
        {
            return false;
        }
        // The handle stays zero until the window's source exists, usually before it is first
        // shown.
        nint handle = new WindowInteropHelper(window).Handle;
        if (handle == nint.Zero)
        {
            return false;
        }
        try
        {
            // False here means the system refused the affinity, and callers carry on unprotected.
            return SetWindowDisplayAffinity(handle, on ? WdaExcludeFromCapture : WdaNone);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }

    /// <summary>Whether any of the application's windows is active.</summary>
    public static bool AppActive() =>
        Application.Current is { } app && app.Windows.OfType<Window>().Any(w => w.IsActive);

    /// <summary>Reads clipboard TEXT only; null when there is none or the clipboard
    /// cannot be read.</summary>
    public static Task<string?> PasteTextAsync(UIElement? anchor)
    {
        try
        {
            // Only text is read, and other clipboard formats give null.
            return Task.FromResult(Clipboard.ContainsText() ? Clipboard.GetText() : null);
        }
        catch (Exception e) when (e is COMException or InvalidOperationException)
        {
            return Task.FromResult<string?>(null); // the platform's still-in-use case
        }
    }

    /// <summary>Copies text to the clipboard; returns whether it did.</summary>
    public static bool Copy(string text)
    {
        try
        {
            // Fails the same way when the clipboard is held elsewhere, and reports false.
            Clipboard.SetText(text);
            return true;
        }
        catch (Exception e) when (e is COMException or InvalidOperationException)
        {
            return false;
        }
    }
}
