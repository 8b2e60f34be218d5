/*
 * Builds the intercom home page and a strip for incoming call invitations, both rebuilt from the
 * talk hub's state whenever its Changed event fires. TalkRosterPage.Open pushes the page,
 * subscribes it to the hub and starts a roster load without awaiting it. Each change queues one
 * Render, which clears the body and redraws it from the roster, the last error and the busy flag.
 * Calls from a roster row or the keypad go through Act, which runs one call at a time and disables
 * the rows while it does. TalkIncomingStrip shows the first pending invitation and listens to the
 * hub only while it is loaded.
 */
using System.Collections.Generic;
using System.Linq;
using VelreVan.Intercom;
using VelreVan.Strings;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>
/// The intercom home page: the colleagues and groups of the roster, and a keypad.
/// </summary>
public sealed class TalkRosterPage : StackPage
{
    private readonly PhoneShell _shell;
    private readonly System.Windows.Controls.StackPanel _body = new();
    /// <summary>
    /// Created once and moved into each rebuilt keypad section, so its typed text lasts across
    /// renders; 16 characters at most.
    /// </summary>
    private readonly System.Windows.Controls.TextBox _dial = new() { FontSize = 18, MinHeight = 36, MaxLength = 16 };
    /// <summary>
    /// Text from the last failed action, shown above the roster; cleared when the next action
    /// starts.
    /// </summary>
    private string? _error;
    /// <summary>
    /// True while an Act is in progress; it blocks another action and disables every row and the
    /// dial button.
    /// </summary>
    private bool _busy;
    private bool _queued;
    /// <summary>
    /// Render rebuilds the disclosure each time, so its open state is kept here and handed back in.
    /// </summary>
    private bool _moreOpen;

    public static void Open(PhoneShell shell)
    {
        var hub = shell.Host.Talk;
        // Without a hub no page is opened at all.
        if (hub is null) return;
        var page = new TalkRosterPage(shell);
        shell.Pages.Push(page);
        // The constructor has already rendered once, so the current roster shows at once and the
        // loaded one arrives through Changed.
        hub.Changed += page.Queue;
        _ = hub.LoadRosterAsync();
    }

    private TalkRosterPage(PhoneShell shell)
    {
        _shell = shell;
        Title = PhoneStrings.CtrTkTitle;
        TestIdExtensions.TestId(this, "talk-roster");
        TestIdExtensions.A11yName(TestIdExtensions.TestId(_dial, "talk-roster-dial-number"), PhoneStrings.CtrTkDialHint);
        _dial.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) Dial(); };
        Content = new System.Windows.Controls.ScrollViewer
        {
            Focusable = false,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            Content = new System.Windows.Controls.Border { MaxWidth = PhonePage.MaxBodyWidth, Padding = new System.Windows.Thickness(16, 12, 20, 24), Child = _body },
        };
        Render();
    }

    /// <summary>A frame's events settle as one repaint, not one each.</summary>
    private void Queue()
    {
        if (_queued) return;
        _queued = true;
        // The flag is cleared before rendering, so a change raised after this pass queues a fresh
        // one. Three Changed events in one dispatcher turn give a single Render.
        Dispatcher.BeginInvoke(() => { _queued = false; Render(); });
    }

    protected override void OnClosed()
    {
        // Unsubscribing lets the hub stop repainting a closed page.
        if (_shell.Host.Talk is { } hub) hub.Changed -= Queue;
    }

    private async void Act(System.Func<System.Threading.Tasks.Task<string?>> act)
    {
        // A second tap while a call is starting is dropped, not queued.
        if (_busy) return;
        _busy = true;
        _error = null;
        // This first render disables the rows; the one in finally enables them again and shows any
        // error, even when act throws.
        Render();
        try { _error = await act(); }
        finally
        {
            _busy = false;
            Render();
        }
    }

    private void Call(string? ext, string? group)
    {
        Act(async () =>
        {
            string? error = null;
            // Start reports failure through the callback; the last text it passes becomes the
            // action's result, and null means no error.
            await TalkUi.Start(_shell, ext, group, t => error = t);
            return error;
        });
    }

    private void Dial()
    {
        // Keeps ASCII digits, '#' and '*', so "12 3-4#" becomes "1234#"; input with none of them
        // dials nothing.
        var digits = new string(_dial.Text.Where(c => char.IsAsciiDigit(c) || c is '#' or '*').ToArray());
        if (digits.Length > 0) Call(digits, null);
    }

    private void Render()
    {
        _body.Children.Clear();
        _body.Children.Add(Kit.Caption(PhoneStrings.CtrTkIntro));

        var hub = _shell.Host.Talk;
        // With no hub, only the intro caption remains.
        if (hub is null) return;
        var r = hub.Roster;

        if (_error is not null) _body.Children.Add(TestIdExtensions.TestId(Kit.Colored(Kit.Caption(_error, 8), "Garvora.Brand.Danger.Brush"), "talk-roster-error"));
        if (!r.Available)
        {
            // An unavailable roster still lists its rows, disabled, with an explanation only when
            // the reason maps to a known key.
            var explain = TalkKeys.ExplainKey(r.Reason);
            if (explain is not null) _body.Children.Add(Kit.Text(PhoneStrings.Table.Get(explain), "Garvora.Text.Body", 12));
        }

        var colleagues = new List<System.Windows.UIElement>();
        foreach (var c in r.Colleagues)
        {
            // A colleague with an empty label is shown by extension.
            var row = Kit.NavRow(string.IsNullOrEmpty(c.Label) ? c.Ext : c.Label, PhoneStrings.InternalNumber(c.Ext),
                "talk-roster-colleague", () => Call(c.Ext, null));
            row.IsEnabled = r.Available && !_busy;
            colleagues.Add(row);
        }
        // A placeholder caption keeps the colleagues section visible when the roster has none.
        if (colleagues.Count == 0) colleagues.Add(Kit.Caption(PhoneStrings.CtrTkEmpty));
        _body.Children.Add(Kit.Section(PhoneStrings.CtrTkColleagues, null, colleagues, 12));

        // Unlike colleagues, the groups section is left out when empty.
        if (r.Groups.Count > 0)
        {
            var groups = new List<System.Windows.UIElement>();
            foreach (var g in r.Groups)
            {
                var row = Kit.NavRow(g.Name,
                    (g.Mine ? PhoneStrings.CtrTkMyGroup + " · " : "") + PhoneStrings.CtrTkMembers(g.Members),
                    "talk-roster-group", () => Call(null, g.Code));
                row.IsEnabled = r.Available && !_busy;
                groups.Add(row);
            }
            _body.Children.Add(Kit.Section(PhoneStrings.CtrTkGroups, null, groups, 12));
        }

        // The keypad is for somebody who knows the number; a roster row is for
        // anybody else, and it stays the prominent way in.
        if (_dial.Parent is System.Windows.Controls.Panel olddock) olddock.Children.Remove(_dial);
        // The builder receives _moreOpen and a setter, so expanding survives the next repaint.
        _body.Children.Add(Kit.Disclosure(PhoneStrings.CtrIsMore, "talk-roster-more", () =>
        {
            var dock = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 4, 0, 0) };
            var go = Kit.Button(PhoneStrings.CtrTkDialGo, true, "talk-roster-dial-go", Dial);
            go.Margin = new System.Windows.Thickness(8, 0, 0, 0);
            go.IsEnabled = r.Available && !_busy;
            System.Windows.Controls.DockPanel.SetDock(go, System.Windows.Controls.Dock.Right);
            dock.Children.Add(go);
            // `_dial` keeps its event handlers and its place in the page, so the
            // disclosure moves it rather than rebuilding it.
            if (_dial.Parent is System.Windows.Controls.Panel old) old.Children.Remove(_dial);
            dock.Children.Add(_dial);
            return Kit.Section(PhoneStrings.CtrTkDial, "talk-roster-dial", new System.Windows.UIElement[] { Kit.Caption(PhoneStrings.CtrTkDialHint), dock }, 12);
        }, _moreOpen, o => _moreOpen = o));
    }
}

/// <summary>
/// An invitation to a group call. Collapses to nothing when there is none.
/// </summary>
public sealed class TalkIncomingStrip : System.Windows.Controls.ContentControl
{
    private readonly PhoneShell _shell;

    public TalkIncomingStrip(PhoneShell shell)
    {
        _shell = shell;
        Visibility = System.Windows.Visibility.Collapsed;
        Margin = new System.Windows.Thickness(12, 4, 12, 4);
        // Listening only while loaded avoids updating a strip that is off screen; the Update here
        // picks up invitations that arrived before.
        Loaded += (_, _) => { if (_shell.Host.Talk is { } h) h.Changed += Queue; Update(); };
        Unloaded += (_, _) => { if (_shell.Host.Talk is { } h) h.Changed -= Queue; };
    }

    /// <summary>
    /// Unlike the roster page, each event posts its own Update.
    /// </summary>
    private void Queue() => Dispatcher.BeginInvoke(Update);

    private void Update()
    {
        var hub = _shell.Host.Talk;
        // Only the first invitation is shown; the next appears once the hub drops this one.
        var inv = hub?.Invites.FirstOrDefault();
        if (hub is null || inv is null)
        {
            Content = null;
            Visibility = System.Windows.Visibility.Collapsed;
            return;
        }
        var who = string.IsNullOrEmpty(inv.GroupName) ? PhoneStrings.CtrTkIncoming(inv.Who)
            : PhoneStrings.CtrTkIncomingGroup(inv.Who, inv.GroupName);
        var panel = new System.Windows.Controls.StackPanel();
        panel.Children.Add(Kit.Text(who, "Garvora.Text.Title", 0));
        var row = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(0, 8, 0, 0) };
        var accept = Kit.Button(PhoneStrings.CtrTkAnswer, true, "talk-incoming-accept", async () =>
        {
            // A session opens the call screen; otherwise an error key, if any, is shown as a
            // toast.
            var r = await hub.AcceptAsync(inv);
            if (r.Session is { } s) TalkScreenPage.Open(_shell, s);
            else if (r.ErrorKey is { } k) GarvoraToasts.Show(_shell, TalkUi.Error(k));
        });
        var decline = Kit.Button(PhoneStrings.CtrTkDecline, false, "talk-incoming-decline", () => hub.Decline(inv));
        decline.Margin = new System.Windows.Thickness(8, 0, 0, 0);
        row.Children.Add(accept);
        row.Children.Add(decline);
        panel.Children.Add(row);
        Content = TestIdExtensions.TestId(Kit.Card(panel, 0), (string?)"talk-incoming");
        // Assertive makes screen readers announce the invitation at once.
        System.Windows.Automation.AutomationProperties.SetLiveSetting(this, System.Windows.Automation.AutomationLiveSetting.Assertive);
        Visibility = System.Windows.Visibility.Visible;
    }
}
