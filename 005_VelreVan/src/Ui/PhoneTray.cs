using System.Drawing;
using VelreVan.Calls;
using VelreVan.Strings;
using WinForms = System.Windows.Forms;

namespace VelreVan.Ui;

/// <summary>
/// Status in the notification area: registration and whether a call is
/// open, with Open, End and Exit in its menu.
/// </summary>
internal sealed class PhoneTray : IDisposable
{
    private readonly WinForms.NotifyIcon _icon;
    private readonly WinForms.ToolStripItem _end;
    private bool _hinted;

    /// <summary>
    /// The three callbacks run when the menu items are clicked; open also runs on a double-click of
    /// the icon or a click on a balloon.
    /// </summary>
    public PhoneTray(Action open, Action endCalls, Action exit)
    {
        _icon = new WinForms.NotifyIcon
        {
            Icon = AppIcon(),
            Visible = true,
            Text = PhoneWindow.AppTitle,
        };

        var menu = new WinForms.ContextMenuStrip();
        menu.Items.Add(PhoneStrings.WinTrayOpen, null, (_, _) => open());
        _end = menu.Items.Add(PhoneStrings.End, null, (_, _) => endCalls());
        // End stays hidden until SetState reports at least one call.
        _end.Visible = false;
        menu.Items.Add(PhoneStrings.WinTrayExit, null, (_, _) => exit());
        _icon.ContextMenuStrip = menu;
        _icon.DoubleClick += (_, _) => open();
        _icon.BalloonTipClicked += (_, _) => open();
    }

    /// <summary>
    /// The running executable's own icon, or the stock application icon.
    /// </summary>
    private static Icon AppIcon()
    {
        try
        {
            // ProcessPath can be null, and then the stock icon is used.
            var path = Environment.ProcessPath;
            if (path is not null && Icon.ExtractAssociatedIcon(path) is { } own) return own;
        }
        catch (Exception)
        {
            // Loader refusals fall through to the stock mark below.
        }

        return SystemIcons.Application;
    }

    public void SetState(PhoneLineState line, int calls, bool autoAnswer = false)
    {
        // An open call outranks line status, and Registered outranks Reconnecting. A call shows as
        // in-call even while the line is down.
        var presence = calls > 0
            ? PhoneStrings.PresenceInCall
            : line.Registered ? PhoneStrings.ReadyForCalls
            : line.Reconnecting ? PhoneStrings.Reconnecting
            : PhoneStrings.PhoneNotConnected;
        _end.Visible = calls > 0;

        // NotifyIcon.Text accepts at most 127 characters.
        var text = PhoneWindow.AppTitle + " — " + presence +
                   (autoAnswer ? " · " + PhoneStrings.AaOnBadge : "");
        // A 140-character text is cut to its first 127 characters rather than rejected.
        _icon.Text = text.Length > 127 ? text[..127] : text;
    }

    /// <summary>
    /// Shows a balloon tip; a failure to show it is ignored.
    /// </summary>
    public void Notify(string title, string text)
    {
        try
        {
            _icon.ShowBalloonTip(10000, title, text, WinForms.ToolTipIcon.Info);
        }
        catch (Exception)
        {
            // The balloon is best-effort.
        }
    }

    /// <summary>
    /// Shown once, the first time the app is put away to the tray.
    /// </summary>
    public void Hint()
    {
        // Hint shows at most once per tray instance, even when Notify fails.
        if (_hinted) return;
        _hinted = true;
        Notify(PhoneWindow.AppTitle, PhoneStrings.WinTrayHint);
    }

    public void Dispose()
    {
        // Hiding the icon before disposing it removes it from the notification area at once.
        _icon.Visible = false;
        _icon.Dispose();
    }
}
