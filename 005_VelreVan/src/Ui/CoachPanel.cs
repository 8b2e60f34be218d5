/*
 * Builds the coaching area under a call's header: a take-on row for incoming calls, paused and
 * guest notices, and a tip block that is collapsed, shows one tip or shows all, depending on the
 * shell's setting for the coach element. One panel is kept per shell and reused across calls. For
 * moves its root to the new caller, resets view state when the call id changes, and re-renders.
 * Render rebuilds the whole tree from the assist session on each For call and each session Changed
 * event.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using VelreVan.Calls;
using VelreVan.Contacts;
using VelreVan.Coach;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>The coaching block on an <em>incoming</em> call's panel, with the live tips the tenant configured, and
/// the not-yet-taken-on status row beneath the header.</summary>
internal sealed class CoachPanel
{
    /// <summary>
    /// Weak keys tie each panel's lifetime to its shell, so a shell gets one panel and one event
    /// subscription without the table keeping the shell alive.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<PhoneShell, CoachPanel> All = new();

    public static UIElement For(PhoneShell shell, PhoneCallView call)
    {
        var panel = All.GetValue(shell, static s => new CoachPanel(s));
        (panel._root.Parent as Panel)?.Children.Remove(panel._root);
        // Switching to another call closes the block and search and clears the query; calling
        // again for the same call keeps what the user had opened.
        if (panel._openFor != call.Id) { panel._openFor = call.Id; panel._open = false; panel._searching = false; panel._query.Text = ""; }
        panel._call = call;
        panel.Render();
        return panel._root;
    }

    private readonly PhoneShell _shell;
    private readonly ContactsHub _hub;
    private PhoneCallView? _call;
    private string? _openFor; // the call the open/search state belongs to
    private bool _open;
    private bool _searching;
    private readonly Border _root = new() { Margin = new Thickness(0, 8, 0, 0) };
    private readonly TextBox _query = new() { MinHeight = 32, MaxLength = 200 };

    CoachPanel(PhoneShell shell)
    {
        _shell = shell; _hub = ContactsHub.Of(shell);
        // Session changes re-render with the call last passed to For; the handler is never
        // removed, matching a panel that lives as long as its shell.
        _hub.Assist.Changed += Render;
        _query.TestId("coach_query"); AutomationProperties.SetName(_query, PhoneStrings.TipQuery);
        // Enter is marked handled, then runs the same search as the magnifier button.
        _query.KeyDown += (_, e) => { if (e.Key != System.Windows.Input.Key.Enter) return; e.Handled = true; Search(); };
    }

    private void Render()
    {
        var s = _hub.Assist.Session; var c = _call;
        // Nothing shows until the assist session belongs to this panel's call; a session still on
        // a previous call leaves the block collapsed and empty.
        if (s is null || c is null || _hub.Assist.CallId != c.Id) { _root.Child = null; _root.Visibility = Visibility.Collapsed; return; }
        var stack = new StackPanel();
        if (!c.Outgoing && s.Coach.CallId is not null) stack.Children.Add(WorkRow(s));
        // The consent flag gates only the coach parts; the take-on row above does not depend on
        // it.
        if (s.View(_hub.Consent.CoachAllowed).CoachShown)
        {
            if (LiveAssistPanel.PausedLine(s.Feed) is { } paused) stack.Children.Add(paused);
            // A business CRM notice supersedes the bare number card; both never stack.
            if (!CrmCardShown(c)
                && LiveAssistPanel.GuestCard(s.Feed) is { } card) stack.Children.Add(card);
            if (s.AiOn && s.HasCoach) stack.Children.Add(CoachBlock(s));
        }
        // When no part applied, the border collapses rather than leaving an empty gap with its top
        // margin.
        _root.Child = stack; _root.Visibility = stack.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Whether the CRM guest card shows for this call: the element is visible and the number is a real
    /// one rather than a short or service code.</summary>
    private bool CrmCardShown(PhoneCallView c) =>
        _shell.View.Visible(PhoneUiElement.CallCoach, allowed: true, supported: true)
        && c.Number.Length > 5 && !c.Number.StartsWith('*');

    private PhoneUiMode Mode()
    {
        // For example, the setting off gives Menu even when a mode is stored.
        var setting = _shell.View.Setting(PhoneUiElement.CallCoach);
        // A setting that is on but has no mode falls back to OneExpanded.
        return setting.On ? setting.Mode ?? PhoneUiMode.OneExpanded : PhoneUiMode.Menu;
    }

    private UIElement CoachBlock(CallAssistSession s)
    {
        var mode = Mode();
        // This relies on Menu (the setting off) and Button ordering at or below Button: both show
        // only a button with the tip count until the user opens it.
        if (mode <= PhoneUiMode.Button && !_open)
            return Kit.Button(s.Coach.CardList.Count == 0 ? PhoneStrings.WorkCoachTitle : $"{PhoneStrings.WorkCoachTitle} · {s.Coach.CardList.Count}", false,
                PhoneUiElements.Id(PhoneUiElement.CallCoach), () => { _open = true; Render(); });
        var block = new StackPanel();
        block.Children.Add(Kit.Label(PhoneStrings.WorkCoachTitle + (s.Coach.Preliminary ? " · " + PhoneStrings.Recognizing : ""), 0));
        if (s.Coach.LastGuest is { } guest) block.Children.Add(Kit.Caption($"«{guest}»", 2));
        // OneExpanded shows only the first tip until opened; the "all tips" link appears only when
        // that cut hid something.
        var shownCards = mode == PhoneUiMode.OneExpanded && !_open ? s.Coach.CardList.Take(1).ToList() : s.Coach.CardList;
        foreach (var t in shownCards) block.Children.Add(TipCard(s, t));
        // With four tips in OneExpanded and not yet opened, one card shows and 1 < 4 adds the
        // all-tips link; once opened, CardList is used whole, the counts match and the link goes.
        if (shownCards.Count < s.Coach.CardList.Count) block.Children.Add(Kit.TextButton(PhoneStrings.AllTips, "coach_all_tips",
            () => { _open = true; Render(); }));
        // The search field stays hidden behind a link; opening it re-renders first so the text box
        // is in the tree before it takes focus.
        if (!_searching) block.Children.Add(Kit.TextButton(PhoneStrings.FindTip, "coach_find_tip",
            () => { _searching = true; Render(); _query.Focus(); }));
        else
        {
            // The same text box is reused across renders to keep the typed query, so it is taken
            // out of its old row before joining the new one.
            if (_query.Parent is Panel p) p.Children.Remove(_query);
            var row = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            var go = Kit.Button("🔍", false, "coach_search", Search);
            go.IsEnabled = !s.Search.Busy; AutomationProperties.SetName(go, PhoneStrings.FindTip);
            DockPanel.SetDock(go, Dock.Right);
            // The button is docked right and added first, so the text box, added last, fills the
            // remaining width.
            row.Children.Add(go); row.Children.Add(_query);
            block.Children.Add(Kit.Caption(PhoneStrings.TipQuery, 4));
            block.Children.Add(row);
            // Busy, failed, no hits and hits are checked in that order, so a busy search hides
            // earlier results; when Cards is null nothing is added below the field.
            if (s.Search.Busy) block.Children.Add(Kit.Caption(PhoneStrings.Recognizing));
            else if (s.Search.Failed) block.Children.Add(Kit.Caption(PhoneStrings.TipsUnavailable));
            else if (s.Search.Cards is { Count: 0 }) block.Children.Add(Kit.Caption(PhoneStrings.NoTipFound));
            else if (s.Search.Cards is { } cards) foreach (var t in cards) block.Children.Add(TipCard(s, t));
        }
        if (s.Bases.Count > 1 && s.Coach.CallId is not null)
        {
            // With more than one base, the active one is shown here and can be switched from a menu.
            var label = s.Base is { } chosen ? (chosen.Main ? PhoneStrings.MainBase : chosen.Name) : PhoneStrings.MainBase;
            // This handler does nothing; the click that opens the base menu is attached below,
            // once the menu exists.
            var change = Kit.TextButton(PhoneStrings.TipBase + ": " + label + " · " + PhoneStrings.ChangeBase, "coach_change_base", () => { });
            var menu = new ContextMenu();
            foreach (var b in s.Bases)
            {
                var item = new MenuItem { Header = b.Main ? PhoneStrings.MainBase : b.Name };
                item.Click += (_, _) => s.SwitchBaseAsync(b);
                menu.Items.Add(item);
            }
            change.ContextMenu = menu;
            change.Click += (_, _) => { menu.PlacementTarget = change; menu.IsOpen = true; };
            block.Children.Add(change);
            // A chosen base also gets a caption naming it, with the main base shown by its fixed
            // label rather than its name.
            if (s.Base is { } bb) block.Children.Add(Kit.Caption(PhoneStrings.BaseSwitched(bb.Main ? PhoneStrings.MainBase : bb.Name)));
        }
        var coachCard = Kit.Card(block, 0);
        // A resource reference rather than a fixed brush, so the background follows changes to
        // that resource.
        coachCard.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.InfoSoft.Brush");
        return coachCard.TestId(PhoneUiElements.Id(PhoneUiElement.CallCoach));
    }

    private static UIElement TipCard(CallAssistSession s, CoachCard c)
    {
        var card = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        if (c.Title is { } ttl) card.Children.Add(Kit.Text(ttl, "Garvora.Text.Section"));
        // Answers that are empty or only whitespace are left out, while a title still shows.
        if (c.Answer.Trim().Length > 0) card.Children.Add(Kit.Text(c.Answer, "Garvora.Text.Body"));
        // A tip already in Rated shows a thank-you in place of the vote buttons.
        if (s.Rated.ContainsKey(c.Id)) card.Children.Add(Kit.Caption(PhoneStrings.ThanksFeedback));
        else
        {
            var votes = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            votes.Children.Add(Kit.TextButton("👍 " + PhoneStrings.Helpful, "coach_up", () => s.RateAsync(c.Id, true)));
            votes.Children.Add(Kit.TextButton("👎 " + PhoneStrings.NotHelpful, "coach_down", () => s.RateAsync(c.Id, false)));
            card.Children.Add(votes);
        }
        return card;
    }

    /// <summary>The take-on status on an incoming call.</summary>
    private UIElement WorkRow(CallAssistSession s)
    {
        var w = s.Work;
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
        if (w.Mine)
        {
            // Taken on here — the only control hands the call back.
            row.Children.Add(new TextBlock { Text = PhoneStrings.TakenOn, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
            // The same claim call as taking on, with true handing the call back; the button is
            // disabled while a claim is busy.
            var retract = Kit.TextButton(PhoneStrings.GiveBack, "call_give_back", () => s.ClaimAsync(_hub.Consent.StaffName, true));
            retract.IsEnabled = !w.Busy;
            row.Children.Add(retract);
        }
        else if (w.TakenBy is { } who) row.Children.Add(Kit.Text(PhoneStrings.AlreadyTaken(who), "Garvora.Text.Body"));
        else
        {
            var go = Kit.Button(PhoneStrings.TakeOn, false, "call_take_on", () => s.ClaimAsync(_hub.Consent.StaffName, false));
            go.IsEnabled = !w.Busy;
            row.Children.Add(go);
            // A failed claim is reported only in this branch, beside the button that can retry it.
            if (w.Failed) row.Children.Add(Kit.Colored(Kit.Caption("  " + PhoneStrings.LoadFailed), "Garvora.Brand.Danger.Brush"));
        }
        return row.TestId("call_work");
    }

    /// <summary>
    /// Blank queries are ignored, but a non-blank one is passed untrimmed; the task is discarded,
    /// so results come back through the session's Search state.
    /// </summary>
    private void Search() { if (_hub.Assist.Session is { } s && _query.Text.Trim().Length > 0) _ = s.SearchTipAsync(_query.Text); }
}
