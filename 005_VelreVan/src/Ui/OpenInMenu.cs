using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using VelreVan.Contacts;
using VelreVan.Strings;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>"Open in" on a number's menu: one item per messenger enabled on this PC
/// (<see cref="MessengerLinks"/>), opening the chat with the number in the app when it is installed,
/// else on the web.</summary>
internal static class OpenInMenu
{
    /// <summary>The submenu, or null when the number can't be put in international form (the home
    /// code comes from <paramref name="line"/>'s own number, else from this PC's region) or no
    /// messenger is enabled.</summary>
    public static MenuItem? MenuItem(PhoneShell shell, string number, string? line)
    {
        var digits = MessengerLinks.Digits(number, MessengerLinks.HomeCode(line, RegionInfo.CurrentRegion.TwoLetterISORegionName));
        if (digits is null) return null;
        var apps = MessengerLinks.Enabled(MessengerLinks.Windows, shell.Host.Prefs.OpenInMessengers);
        if (apps.Count == 0) return null;
        var root = new MenuItem { Header = PhoneStrings.BrdOpenIn };
        foreach (var m in apps)
        {
            var target = MessengerLinks.Target(m, digits);
            var item = new MenuItem { Header = m.Name }.TestId("open_in-" + m.Id);
            item.Click += (_, _) => Open(shell, target);
            root.Items.Add(item);
        }
        return root;
    }

    private static void Open(PhoneShell shell, MessengerTarget t)
    {
        // A copy-and-open messenger finds chats by a pasted number: the number goes to the clipboard first.
        if (t.Messenger.Mode == MessengerMode.CopyOpen)
        {
            Clipboard.SetText("+" + t.Digits);
            GarvoraToasts.Show(shell, PhoneStrings.BrdOpenInMaxCopied);
        }
        if (MessengerLinks.DesktopUri(t, Installed(MessengerLinks.AppScheme(t.Messenger))) is not { } uri)
        {
            GarvoraToasts.Show(shell, PhoneStrings.BrdOpenInNotInstalled(t.Messenger.Name));
            return;
        }
        try { using var p = Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            GarvoraToasts.Show(shell, PhoneStrings.BrdOpenInNotInstalled(t.Messenger.Name));
        }
    }

    /// <summary>An app is taken as installed when Windows has a handler for its URL scheme.</summary>
    private static bool Installed(string? scheme)
    {
        if (scheme is null) return false;
        using var key = Registry.ClassesRoot.OpenSubKey(scheme);
        return key?.GetValue("URL Protocol") is not null;
    }
}
