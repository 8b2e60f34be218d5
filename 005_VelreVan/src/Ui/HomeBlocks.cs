/*
 * Builds three home-screen blocks: the hours card with its connections, a standalone plan-entry
 * card, and the devices card. Each block's Render either sets Content to null to hide itself or
 * rebuilds a whole card from the shell's current data. Editing a connection goes through
 * EditAsync, which saves the change and refreshes the extension data. A revision conflict raised
 * from the devices page reopens the dialog on fresh data with the user's draft. The devices card
 * subscribes to DeviceUi.Changed and to window activation only while it is loaded, so it
 * re-renders and refreshes while it is on screen.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using VelreVan.Api;
using VelreVan.Home;
using VelreVan.Offline;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>כרטיס "לאן השיחות שלי מגיעות": החיבורים, השעות שלהם והשינוי הבא.</summary>
internal sealed class HoursCard(PhoneShell shell, bool always = false, bool planEntry = true) : HomeBlock(shell)
{
    protected override void Render()
    {
        var conn = Home.Connections;
        // && binds tighter than ||, so `always` only bypasses the visibility check; missing
        // connections or a failed ShowConnections check still hide the card.
        if (!always && !Shell.View.Visible(PhoneUiElement.HomeHours)
            || conn is null || !HomeRules.ShowConnections(conn))
        {
            Content = null;
            return;
        }
        // The zone is resolved once per render and passed to each row's NextChange, which returns
        // null when the zone is null.
        var zone = ScheduleRules.Zone(conn.Timezone);
        var stack = new StackPanel();
        stack.Children.Add(Kit.Text(PhoneStrings.WhereMyCallsGo, "Garvora.Text.Title"));
        if (conn.ApplyPending) stack.Children.Add(Kit.Caption(PhoneStrings.AppApplyPending));
        if (conn.Unreadable) stack.Children.Add(Kit.Caption(PhoneStrings.AppUnreadable));

        foreach (var row in conn.List)
        {
            var col = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            // The row title falls back from label to number, and then to the internal-number text
            // for the account extension.
            col.Children.Add(Kit.Text(row.Label ?? row.Number ?? PhoneStrings.InternalNumber(conn.Extension), "Garvora.Text.Body"));
            // A null Schedule counts as always-on. For example, a weekly schedule with OpenNow
            // true gives the weekly text plus " · " plus the ringing-now text. With OpenNow null
            // only the hours text is shown.
            var meta = (row.Schedule is { Always: false } ? PhoneStrings.AppHoursWeekly : PhoneStrings.AppHoursAlways)
                       + (row.OpenNow is not null
                           ? " · " + (row.OpenNow.Value ? PhoneStrings.AppRingingNow : PhoneStrings.AppNotRingingNow)
                           : "");
            col.Children.Add(Kit.Caption(meta));
            // The next open or close time is computed only for enabled rows, so disabled rows show
            // no upcoming change.
            if (row.Enabled)
            {
                var next = NextChange(row.Schedule, zone);
                if (next is not null) col.Children.Add(Kit.Caption(next));
            }
            // ReadOnlyKey returns a string key, which is translated through PhoneStrings.Table
            // before it is shown.
            if (HomeRules.ReadOnlyKey(row) is { } why) col.Children.Add(Kit.Caption(PhoneStrings.Table.Get(why)));

            var line = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            // The edit button is docked right and added before the text column, so the column, as
            // the last child, fills the remaining width.
            if (HomeRules.Editable(conn, row))
            {
                // The row Id is appended to the test id so that every connection's edit button can
                // be told apart.
                var edit = Kit.TextButton(PhoneStrings.AppEdit, "connection_edit_" + row.Id, () => Edit(row, conn));
                DockPanel.SetDock(edit, Dock.Right);
                line.Children.Add(edit);
            }
            line.Children.Add(col);
            stack.Children.Add(line);
        }

        // The embedded plan entry needs both the constructor flag and MyPlanFlow.Show.
        if (planEntry && MyPlanFlow.Show(conn)) stack.Children.Add(PlanEntry(Shell, conn));

        Content = Kit.Card(stack, Top).TestId(PhoneUiElement.HomeHours.Id());
    }

    /// <summary>כפתור הכניסה למסלול, בתוך כרטיס השעות.</summary>
    internal static Button PlanEntry(PhoneShell shell, PhoneMyConnections c)
    {
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(Kit.Text(PhoneStrings.PlanEntry, "Garvora.Text.Body"));
        stack.Children.Add(Kit.Caption(c.ApplyPending ? PhoneStrings.PlanApplying : PhoneStrings.PlanEntryHint));

        // The chevron is docked right and added first, so the text stack, as the last child, fills
        // the rest of the button.
        var line = new DockPanel { LastChildFill = true };
        var chev = Kit.Text("›", "Garvora.Text.Section");
        chev.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(chev, Dock.Right);
        line.Children.Add(chev);
        line.Children.Add(stack);

        var btn = new Button
        {
            Content = line,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            MinHeight = 48,
            Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(0, 10, 0, 0),
        };
        // The button content is a panel rather than text, so an automation name is set explicitly.
        System.Windows.Automation.AutomationProperties.SetName(btn, PhoneStrings.PlanEntry);
        // The task from OpenAsync is not awaited, so the click handler returns immediately.
        btn.Click += (_, _) => MyPlanFlow.OpenAsync(shell);
        return btn.TestId(PhoneUiElement.SettingsMyPlan.Id());
    }

    private Task Edit(PhoneMyConnection conn, PhoneMyConnections c) => EditAsync(Shell, conn, c);

    /// <summary>עריכת חיבור בחלון — משותף לכרטיס השעות ולדף המכשירים. בהתנגשות גרסה מדף המכשירים
    /// החלון נפתח שוב על הנתונים הטריים, עם הטיוטה שנשמרה.</summary>
    internal static async Task EditAsync(PhoneShell shell, PhoneMyConnection conn, PhoneMyConnections c,
        string? deviceName = null, PhoneConnectionChange? draft = null)
    {
        // When the connections carry no MaxWindows value, the dialog receives 4.
        var win = new ConnectionEditDialog(conn, c.MaxWindows ?? 4, c.Timezone, deviceName, draft);
        // A cancelled dialog, or one that produced no change, returns without saving or showing a
        // toast.
        if (!await GarvoraDialogs.ShowAsync(shell, win) || win.Change is not { } change) return;
        var result = await HomeData.For(shell).SaveConnectionAsync(change);
        // After a successful save, devices are resorted and extension data is reloaded before the
        // toast, so the refreshed state is in place by the time the user sees "done".
        if (result is SendOutcome.Done)
        {
            DeviceUi.Resort();
            await shell.Data.RefreshExtensionAsync();
        }
        // Recovery runs only when a deviceName was given, the save was rejected with rev_conflict,
        // and the edited connection still exists in the fresh data. It then reopens the dialog
        // recursively with the user's change as the draft, and repeats until the user cancels or
        // the conflict clears.
        if (deviceName is not null && result is SendOutcome.Rejected rolled && rolled.Code == "rev_conflict"
            && HomeData.For(shell).Connections is { } fresh
            && fresh.List.FirstOrDefault(x => x.Id == conn.Id) is { } recovered)
        {
            GarvoraToasts.Show(shell, PhoneStrings.DevicesConflict);
            await EditAsync(shell, recovered, fresh, deviceName, change);
            return;
        }
        // Reached for every non-recovered outcome, so a conflict from the hours card, or one whose
        // connection has vanished, shows the plain rev_conflict message.
        GarvoraToasts.Show(shell, result switch
        {
            SendOutcome.Done => PhoneStrings.Done,
            SendOutcome.RetryLater => PhoneStrings.WorkWaitingForNetwork(1),
            SendOutcome.Rejected { Code: "rev_conflict" } => PhoneStrings.AppRevConflict,
            SendOutcome.Rejected r => PhoneStrings.AppErrGeneric(r.Code),
            _ => PhoneStrings.Done,
        });
    }

    internal static string? NextChange(PhoneSchedule schedule, System.TimeZoneInfo zone)
    {
        if (zone is null) return null;
        if (ScheduleRules.NextChange(schedule, System.DateTimeOffset.UtcNow, zone) is not { } next) return null;
        // "ddd HH:mm" gives an abbreviated day name and a 24-hour time in the current culture, for
        // example a Monday change at 14:30 becomes "Mon 14:30".
        var when = next.At.ToString("ddd HH:mm", System.Globalization.CultureInfo.CurrentCulture);
        return next.Opens ? PhoneStrings.NextOpen(when) : PhoneStrings.NextClose(when);
    }
}

/// <summary>כניסת המסלול לבד בכרטיס, כשהיא מותרת.</summary>
internal sealed class PlanEntryCard(PhoneShell shell) : HomeBlock(shell)
{
    protected override void Render()
    {
        var c = Home.Connections;
        // Unlike HoursCard, this card checks no view visibility, only MyPlanFlow.Show.
        if (!MyPlanFlow.Show(c)) { Content = null; return; }
        var row = Kit.NavRow(PhoneStrings.PlanEntry,
            c.ApplyPending ? PhoneStrings.PlanApplying : PhoneStrings.PlanEntryHint,
            PhoneUiElement.SettingsMyPlan.Id(), () => MyPlanFlow.OpenAsync(Shell));
        Content = Kit.Group(null, [row]);
    }
}

/// <summary>מקטע המכשירים. <c>_always</c>: מוצג בלי לבדוק את נראות המקטע; אז מוצגים כל המכשירים.
/// אחרת מוצגים שלושה ראשונים, עם כפתור הרחבה.</summary>
internal sealed class DevicesCard : HomeBlock
{
    private readonly bool _always;
    private bool _expanded;
    /// <summary>
    /// Holds the LocationId that _expanded belongs to, so an account switch collapses the list
    /// again.
    /// </summary>
    private string? _expandedFor;
    /// <summary>
    /// The window is kept so Unloaded unsubscribes from the same window it subscribed to.
    /// </summary>
    private Window? _window;

    public DevicesCard(PhoneShell shell, bool always = false) : base(shell)
    {
        _always = always;
        // Subscribing on Loaded and removing on Unloaded means DeviceUi.Changed and window
        // activation reach this card only while it is in the visual tree.
        Loaded += (_, _) =>
        {
            DeviceUi.Changed += Render;
            _window = Window.GetWindow(this);
            if (_window is not null) _window.Activated += OnActivated;
        };
        Unloaded += (_, _) =>
        {
            DeviceUi.Changed -= Render;
            if (_window is not null) _window.Activated -= OnActivated;
            _window = null;
        };
    }

    /// <summary>כשהחלון חוזר לפוקוס והמקטע גלוי — מרעננים את רשימת המכשירים.</summary>
    private void OnActivated(object? sender, System.EventArgs e)
    {
        if (!IsVisible) return;
        DeviceUi.Resort();
        // The refresh is not awaited; the new data reaches the card through later renders.
        Shell.Data.RefreshExtensionAsync();
    }

    protected override void Render()
    {
        if ((!_always && !Shell.View.Visible(PhoneUiElement.HomeDevices)) || Shell.Host.Connector.Account is not { } account)
        {
            Content = null;
            return;
        }
        var now = DeviceUi.Current(Shell, Home.Connections);
        // With nothing lost, loading or failed and no view yet, there is nothing to say, so the
        // card hides entirely.
        if (now is { AccessLost: false, Loading: false, Failed: false, View: null })
        {
            Content = null;
            return;
        }
        // Switching from location A to B resets _expanded to false and records B.
        if (_expandedFor != account.LocationId) { _expanded = false; _expandedFor = account.LocationId; }

        var stack = new StackPanel();
        stack.Children.Add(Kit.Text(PhoneStrings.MyNumberDevices, "Garvora.Text.Title"));
        // Content is assigned before the stack is filled, and each early return below still shows
        // the title plus whatever was added to this same stack.
        Content = Kit.Card(stack, Top).TestId(PhoneUiElement.HomeDevices.Id());
        if (now.AccessLost) { stack.Children.Add(Kit.Caption(PhoneStrings.DevicesAccessLost, 6)); return; }

        if (now.Loading)
        {
            var skeleton = new StackPanel();
            skeleton.Children.Add(DeviceUi.Skeleton());
            skeleton.Children.Add(DeviceUi.Skeleton());
            System.Windows.Automation.AutomationProperties.SetName(skeleton, PhoneStrings.DevicesLoading);
            stack.Children.Add(skeleton);
            return;
        }
        // A missing Rows list is treated the same as a failure and gets a retry button that
        // resorts and reloads.
        if (now.Failed || now.View?.Rows is null)
        {
            stack.Children.Add(Kit.Text(PhoneStrings.DevicesLoadFailed, "Garvora.Text.Body", 6));
            var retry = Kit.TextButton(PhoneStrings.Retry, "devices_retry", () => { DeviceUi.Resort(); Shell.Data.RefreshExtensionAsync(); });
            retry.HorizontalAlignment = HorizontalAlignment.Left;
            stack.Children.Add(retry);
            return;
        }

        var view = now.View;
        var rows = view.Rows;
        if (view.Limit is { } limit)
        {
            stack.Children.Add(Kit.Caption(PhoneStrings.DevicesQuota(limit.Used, limit.Max), 4));
            if (view.LimitReached) stack.Children.Add(Kit.Caption(PhoneStrings.DevicesLimitReached));
        }
        // DataAtMs holds Unix milliseconds, which are formatted in the view's timezone and shown
        // as a warning only when the data is stale.
        if (now.Stale && now.DataAtMs is { } at)
            stack.Children.Add(Kit.Colored(Kit.Caption(PhoneStrings.DevicesDataAt(
                DeviceUi.Moment(System.DateTimeOffset.FromUnixTimeMilliseconds(at), view.Timezone)), 4), "Garvora.Brand.Warning.Brush"));
        if (rows.Count == 0)
        {
            stack.Children.Add(Kit.Caption(PhoneStrings.DevicesEmpty, 6));
            if (Home.Connections?.CanConnectDevices == false)
                stack.Children.Add(Kit.Caption(PhoneStrings.DevicesConnectRestricted));
            return;
        }

        // When collapsed and not forced, only the first three rows are shown. For example, with 5
        // rows, 3 are shown.
        IReadOnlyList<DeviceRow> window = !_always && !_expanded ? rows.Take(3).ToList() : rows;
        foreach (var row in window) stack.Children.Add(DeviceUi.RowView(Shell, row, now.Stale, view.Timezone));
        // HiddenBlockers is given the same cut of 3 used above, and its count is shown only while
        // the list is collapsed.
        var hidden = MyDevices.HiddenBlockers(rows, 3);
        if (!_always && !_expanded && hidden > 0)
            stack.Children.Add(Kit.Colored(Kit.Caption(PhoneStrings.DevicesHiddenProblems(hidden), 4),
                "Garvora.Brand.Danger.Brush"));
        // The toggle appears only with more than three rows. A click flips _expanded and
        // re-renders, switching between "show all (5)" and the collapse text.
        if (!_always && rows.Count > 3)
        {
            var toggle = Kit.TextButton(_expanded
                    ? PhoneStrings.DevicesCollapse
                    : PhoneStrings.DevicesShowAll(rows.Count),
                PhoneUiElement.DevicesShowAll.Id(), () => { _expanded = !_expanded; Render(); });
            toggle.HorizontalAlignment = HorizontalAlignment.Left;
            stack.Children.Add(toggle);
        }
    }
}
