/*
 * Builds a hub of four cards (guest access, stands, a card from IntercomSoloUi and colleagues) and
 * rebuilds all of them from the current hub, talk and solo state on every render. On first show it
 * subscribes to the Changed events of those services, then starts their refresh and load tasks
 * without awaiting them; results come back through Changed, and every change goes through Queue,
 * which folds a burst into one dispatcher Render. OnClosed removes the subscriptions. Connecting a
 * stand sets a busy flag that disables stand controls until the server answers, and a failure
 * appears as an error line in the stand card.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using VelreVan.Intercom;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>
/// Хаб «Домофон»: гостевой доступ, стенды, частный режим и связь с коллегами.
/// </summary>
public sealed class IntercomHubPage : StackPage
{
    private readonly PhoneShell _shell;
    private readonly IntercomHub _hub;
    private readonly StackPanel _body = new IdStack();
    private readonly StackPanel _root = new IdStack();
    private bool _queued, _busy, _hooked, _moreOpen, _talkLoaded;
    private string? _error;

    public static void Open(PhoneShell shell)
    {
        // Does nothing when the host has no intercom hub or a hub page is already on top, so
        // repeated taps never stack duplicate pages.
        if (shell.Host.Intercom is not { } hub || shell.Pages.Top is IntercomHubPage) return;
        shell.Pages.Push(new IntercomHubPage(shell, hub));
    }

    private IntercomHubPage(PhoneShell shell, IntercomHub hub)
    {
        _shell = shell; _hub = hub;
        Title = PhoneStrings.CtrIsHubTitle;
        _root.TestId("icom-hub").Children.Add(_body.TestId(PhoneUiElements.Id(PhoneUiElement.IntercomHub)));
        Content = new ScrollViewer
        {
            Focusable = false, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new Border { MaxWidth = 600, Padding = new Thickness(16, 12, 20, 24), Child = _root }
        };
        // Renders once here so the page has content before the loads started in OnShown finish.
        Render();
    }

    protected override void OnShown()
    {
        // OnShown can run again without a close in between; the flag keeps the handlers from being
        // added twice, while the loads below still re-run on every show.
        if (_hooked == false)
        {
            _hooked = true;
            _hub.Changed += Queue;
            if (_shell.Host.Talk is { } talk) talk.Changed += Queue;
            if (_shell.Host.Solo is { } solo) solo.Changed += Queue;
        }
        // Clears a connect error left over from an earlier visit.
        _error = null;
        _shell.Host.Solo?.CheckDevicesAsync();
        _ = _hub.RefreshEntryAsync();
        _ = _hub.LoadStandsAsync();
        _ = LoadTalkAsync();
        Queue();
    }

    private async Task LoadTalkAsync()
    {
        if (_shell.Host.Talk is not { } talk) return;
        // Refresh failures are swallowed, and _talkLoaded is set either way so the colleague card
        // stops waiting and falls back to the roster state.
        try { await talk.RefreshEntryAsync(); }
        catch (Exception e) when (e is not OutOfMemoryException) { }
        _talkLoaded = true;
        Queue();
    }

    protected override void OnClosed()
    {
        // Resetting _hooked lets the next OnShown subscribe again.
        if (_hooked == false) return;
        _hooked = false;
        _hub.Changed -= Queue;
        if (_shell.Host.Talk is { } talk) talk.Changed -= Queue;
        if (_shell.Host.Solo is { } solo) solo.Changed -= Queue;
    }

    private void Queue()
    {
        // Skips when a render is already pending; the flag is cleared inside the callback before
        // Render, so a change raised during rendering schedules one more pass. Three Changed
        // events in one dispatcher turn give a single Render.
        if (_queued) return;
        _queued = true;
        Dispatcher.BeginInvoke(() => { _queued = false; Render(); });
    }

    /// <summary>Владелец — по ответу сервера.</summary>
    private bool Owner => _hub.Entry.Owner;

    private void Render()
    {
        // Focus is captured before the children are cleared and restored afterwards, so keyboard
        // focus survives the full rebuild.
        var focus = IntercomFocus.Capture(this);
        _body.Children.Clear();
        _body.Children.Add(GuestCard());
        _body.Children.Add(StandCard());
        _body.Children.Add(IntercomSoloUi.HubCard(_shell));
        _body.Children.Add(ColleagueCard());
        IntercomFocus.Restore(this, focus);
    }

    /// <summary>
    /// The button stays enabled so a tap can still explain the reason; only its opacity drops, and
    /// the reason goes into the help text for screen readers.
    /// </summary>
    private static Button Dim(Button b, string why)
    {
        b.Opacity = 0.5;
        AutomationProperties.SetHelpText(b, why);
        return b;
    }

    private UIElement GuestCard()
    {
        var g = _hub.Overview?.Policy.Guest;
        // A missing overview counts as unavailable, and its reason defaults to "guest_off" both
        // here and in the dimmed help text.
        var row = Kit.NavRow(PhoneStrings.CtrIsHubGuestPhone, PhoneStrings.CtrIsHubGuestPhoneHint, "icom-hub-guest",
            () => { if (g?.Available == true) IntercomGuestCodePage.Open(_shell, false); else _ = GuestWhy(g?.Reason); });
        return g?.Available == true ? row : Dim(row, IntercomSimpleUi.Str(IntercomIssueCard.OfGuest(g?.Reason ?? "guest_off", Owner).TextKey));
    }

    /// <summary>Гость выключен — предлагаем включить с хоста (сервер перепроверит), иначе объясняем причину.</summary>
    private async Task GuestWhy(string? reason)
    {
        // Offers enabling only when the reason is missing or "guest_off" and the overview says
        // enabling is possible; any other reason opens an issue dialog whose retry refreshes the
        // entry.
        if (reason is null or "guest_off" && _hub.Overview?.Enable is { Can: true })
        {
            await IntercomSimpleUi.EnableAsync(_shell);
            return;
        }
        await IntercomSimpleUi.IssueAsync(_shell, IntercomIssueCard.OfGuest(reason ?? "guest_off", Owner), PhoneStrings.CtrIsHubGuestPhone, () => _ = _hub.RefreshEntryAsync(), "icom-hub-why");
    }

    private UIElement StandCard()
    {
        var row = _hub.StandRows();
        var hint = Kit.Caption(PhoneStrings.CtrIsHubStandHint!, 0);
        hint.TextWrapping = TextWrapping.Wrap;
        var lines = new List<UIElement> { hint };
        if (_error is { } e)
        {
            var error = Kit.Colored(Kit.Caption(e, 8), "Garvora.Brand.Danger.Brush").TestId("icom-stands-error");
            error.TextWrapping = TextWrapping.Wrap;
            AutomationProperties.SetLiveSetting(error, AutomationLiveSetting.Assertive);
            lines.Add(error);
        }
        // Проверка выполняется — отсутствие станций ещё не ответ сервера.
        var rows = new IdStack();
        // While stands are still loading, a connecting caption appears above any rows already
        // known.
        if (_hub.StandsLoaded is false)
            rows.Children.Add(Kit.Caption(PhoneStrings.CtrIcConnecting, 8));
        foreach (var r in row.Rows) rows.Children.Add(StandRow(r));
        lines.Add(rows.TestId(PhoneUiElements.Id(PhoneUiElement.IntercomStands)));
        if (row.Place is not null)
        {
            // The second argument is true only when there are no stand rows.
            var place = Kit.Button(PhoneStrings.CtrIsPlaceStand, row.Rows.Count == 0, "icom-place-stand",
                () => IntercomKioskWindow.Open(_shell, placing: true));
            place.Margin = new Thickness(0, 12, 0, 0);
            place.HorizontalAlignment = HorizontalAlignment.Left;
            AutomationProperties.SetHelpText(place, PhoneStrings.CtrIsPlaceStandHint);
            var form = new IdStack();
            form.Children.Add(place);
            var placeHint = Kit.Caption(PhoneStrings.CtrIsPlaceStandHint!, 4).TestId("icom-place-stand-hint");
            placeHint.TextWrapping = TextWrapping.Wrap;
            form.Children.Add(placeHint);
            lines.Add(form.TestId(PhoneUiElements.Id(PhoneUiElement.IntercomPlaceStand)));
        }
        // The expanded state lives in _moreOpen so it survives the rebuild that each Render
        // performs.
        lines.Add(Kit.Disclosure(PhoneStrings.CtrIsMore, "icom-hub-more", () =>
        {
            var b = Kit.TextButton(PhoneStrings.CtrIsConnectByCode, "icom-hub-by-code", () => IntercomStaffPage.Open(_shell, null, true));
            b.HorizontalAlignment = HorizontalAlignment.Left;
            return b;
        }, _moreOpen, o => _moreOpen = o));
        var card = Kit.Section(PhoneStrings.CtrIsHubStand, "icom-hub-stand", lines, 12);
        // The card is only dimmed, not disabled, and only when it is off and a reason key exists.
        if (row.CardEnabled == false && row.CardWhyKey is not null) card.Opacity = 0.5;
        return card;
    }

    private UIElement StandRow(IntercomStandRow r)
    {
        var outer = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        // Connect rows get an extra button docked right; both the button and a row tap call
        // Connect.
        if (r.Tap == IntercomStandTap.Connect)
        {
            var connect = Kit.Button(PhoneStrings.CtrIsConnect, true, "icom-stand-connect", () => Connect(r));
            connect.IsEnabled = !_busy;
            connect.Margin = new Thickness(8, 0, 0, 0);
            connect.VerticalAlignment = VerticalAlignment.Center;
            // The stand title is added to the accessible name so several Connect buttons can be
            // told apart.
            AutomationProperties.SetName(connect, PhoneStrings.CtrIsConnect + " — " + r.Title);
            DockPanel.SetDock(connect, Dock.Right);
            outer.Children.Add(connect);
        }
        var row = Kit.NavRow(r.Title, IntercomSimpleUi.Text(r.State), "icom-stand-row", () =>
        {
            switch (r.Tap)
            {
                case IntercomStandTap.OpenPoint: IntercomKioskWindow.Open(_shell); break;
                case IntercomStandTap.Open: IntercomStaffPage.Open(_shell, r.DeviceId); break;
                case IntercomStandTap.Connect: Connect(r); break;
            }
        }, trailing: c => c.TestId("icom-stand-state"));
        // Explain rows have no tap action in the switch above, so they are disabled, and every row
        // is disabled while a connect is running.
        row.IsEnabled = r.Enabled && r.Tap != IntercomStandTap.Explain && !_busy;
        if (r.Enabled == false) row.Opacity = 0.5;
        outer.Children.Add(row);
        return outer;
    }

    /// <summary>Кнопка показана только недоступному стенду.</summary>
    private async void Connect(IntercomStandRow r)
    {
        // Ignores a second press while a connect runs; the Render before the await shows the
        // controls disabled. An exception becomes the "ctrUnavailable" text. A null result means
        // success and opens the staff page for the device; otherwise the text is shown in the
        // stand card.
        if (_busy) return;
        _busy = true; _error = null;
        Render();
        IcText? error;
        try { error = await _hub.ConnectStandAsync(r.DeviceId); }
        catch (Exception e) when (e is not OutOfMemoryException) { error = new IcText("ctrUnavailable"); }
        _busy = false;
        if (error is null) { Render(); IntercomStaffPage.Open(_shell, r.DeviceId); return; }
        _error = IntercomSimpleUi.Text(error);
        Render();
    }

    private UIElement ColleagueCard()
    {
        var talk = _shell.Host.Talk;
        var roster = talk?.Roster;
        // No talk service gives "ctrIsHubNoColleagues"; before the first load the row stays
        // active; an available roster with no colleagues and no groups gives
        // "ctrIsHubNoColleagues", and one with entries gives null; an unavailable roster gives
        // TalkKeys.ExplainKey of its reason, or "ctrIsHubNoColleagues" when that is null.
        var why = talk is null ? "ctrIsHubNoColleagues" : !_talkLoaded ? null
                  : roster is { Available: true } r ? r.Colleagues.Count == 0 && r.Groups.Count == 0 ? "ctrIsHubNoColleagues" : null
                  : TalkKeys.ExplainKey(roster?.Reason) ?? "ctrIsHubNoColleagues";
        var row = Kit.NavRow(PhoneStrings.CtrIsHubColleague, PhoneStrings.CtrIsHubColleagueHint, "icom-hub-colleague",
            () => { if (why is null) TalkRosterPage.Open(_shell); else GarvoraDialogs.AlertAsync(_shell, PhoneStrings.CtrIsHubColleague, IntercomSimpleUi.Str(why), "icom-hub-why"); });
        return why is null ? row : Dim(row, IntercomSimpleUi.Str(why));
    }
}
