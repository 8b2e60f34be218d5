using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using VelreVan.Api;
using VelreVan.Home;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>
/// One device, in the whole: identity, editing and disconnecting, the line that connects it,
/// how it behaves, the trouble, when it was connected, and the rest behind More.
/// </summary>
public sealed class DeviceDetailsDialog : GarvoraDialog
{
    /// <summary>What to do once this dialog has gone - edit, disconnect, or open call help.</summary>
    private Func<Task>? _then;

    private DeviceDetailsDialog(PhoneShell shell, DeviceRow r)
    {
        Title = PhoneStrings.DevicesPropertiesTitle;
        PrimaryText = PhoneStrings.Done;
        ShowSecondary = false;
        CloseTestId = "device_details_close";

        var connections = HomeData.For(shell).Connections;
        var now = DeviceUi.Current(shell, connections);
        // The device's own time zone wins over the account's, and that same name is used for every
        // time shown below.
        var zoneName = now.View?.Timezone ?? connections?.Timezone;
        var zone = ScheduleRules.Zone(zoneName);
        var item = r.Item;

        // One busy check for this opening, so the pending note, a second edit and a disconnect
        // cannot step on one another.
        var busy = DeviceUi.IsDisconnecting(r);
        // Edit and disconnect stay visible but inactive while the data is stale or a disconnect is
        // under way, so neither acts on a state the user is no longer looking at.
        var actionsLive = !now.Stale && !busy;

        var body = new StackPanel { Width = 480, Margin = new Thickness(0, 0, 16, 0) };

        // Identity: what this is, by its own name and kind, every value its own Text.
        var identity = new DockPanel();
        var icon = new GarvoraIcon
        {
            Concept = DeviceUi.Concept(r.Kind),
            FontSize = 24,
            Width = 32,
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        DockPanel.SetDock(icon, Dock.Left);
        identity.Children.Add(icon);

        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
        DockPanel.SetDock(actions, Dock.Right);

        var who = new StackPanel();
        var name = Kit.Text(r.Name, "Garvora.Text.Title", 0);
        name.TextWrapping = TextWrapping.Wrap;
        who.Children.Add(name);
        who.Children.Add(Kit.Caption(DeviceUi.TypeName(r.Kind), 0));
        if (r.Badge is { } badge)
        {
            var pill = DeviceUi.BadgeView(DeviceUi.BadgeText(badge));
            pill.Margin = new Thickness(0, 4, 0, 0);
            pill.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            who.Children.Add(pill);
        }

        identity.Children.Add(actions);
        identity.Children.Add(who);
        body.Children.Add(identity.TestId("device_identity"));

        // The one place a device is edited.
        if (DeviceUi.CanEdit(r))
        {
            actions.Children.Add(DeviceUi.EditButton(r, actionsLive, () => Then(() => DeviceUi.EditAsync(shell, r)))
                .TestId(PhoneUiElements.Id(PhoneUiElement.DevicesEdit)));
        }
        else
        {
            body.Children.Add(Kit.Caption(PhoneStrings.ManagerCanChange, 6));
        }

        // Disconnect: only where there is something to disconnect. A device without a line can only describe why.
        if (r.Disconnect != DeviceIcon.Hidden)
        {
            actions.Children.Add(DeviceUi.DisconnectButton(r, actionsLive, () => Then(() => DeviceUi.DisconnectAsync(shell, r)))
                .TestId(PhoneUiElements.Id(PhoneUiElement.DevicesDisconnect)));
        }

        // Only one status caption shows: a disconnect in progress outranks the reason there is
        // none and the end-the-call-first note.
        if (busy)
        {
            body.Children.Add(Kit.Caption(PhoneStrings.DevicesDisconnecting, 6));
        }
        else if (r.Disconnect == DeviceIcon.Hidden)
        {
            // This reads the disconnect reason from the item, so it is shown only when the row
            // offers no disconnect at all.
            body.Children.Add(Kit.Caption(DeviceUi.DisconnectReasonText(item.Actions.Disconnect.Reason), 6));
        }
        else if (r.Disconnect == DeviceIcon.DisabledActiveCall)
        {
            body.Children.Add(Kit.Caption(PhoneStrings.DevicesEndCallFirst, 6));
        }

        // The account this belongs to, when its extension is known.
        var currentExtension = shell.Data.Extension?.Extension ?? shell.Host.Connector.Account?.Extension;
        if (currentExtension != null)
        {
            body.Children.Add(Kit.Text(PhoneStrings.DevicesScope(shell.Host.Connector.Account?.LocationName ?? "", currentExtension), "Garvora.Text.Body", 12)
                .TestId("device_scope"));
        }

        // The connection: what it is now, when it was last seen, and when the phone was told.
        var connection = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        var status = Kit.Text(DeviceUi.StatusText(r.Status), "Garvora.Text.Body", 0);
        if (r.Status == DeviceStatus.Online) Kit.Colored(status, "Garvora.Brand.Success.Brush");
        connection.Children.Add(status);
        // The no-last-seen caption is only for a device that is neither archived nor online and has
        // no last call, since either of those would show it was seen.
        if (r.Status is not (DeviceStatus.Disabled or DeviceStatus.Online) && item.LastCallAt is null) connection.Children.Add(Kit.Caption(PhoneStrings.DevicesNoLastSeen, 0));
        if (DeviceUi.LastCallText(item, zoneName, true) is { } last) connection.Children.Add(Kit.Text(last, "Garvora.Text.Body", 0));
        // The time of the data is shown only when it is stale, as a warning that what follows may
        // be out of date.
        if (now.Stale && now.DataAtMs is { } at)
            connection.Children.Add(Kit.Colored(Kit.Caption(PhoneStrings.DevicesDataAt(DeviceUi.Moment(DateTimeOffset.FromUnixTimeMilliseconds(at), zoneName)), 0), "Garvora.Brand.Warning.Brush"));
        body.Children.Add(connection.TestId("device_connection"));

        // When this device rings: its own work hours, and whether they apply now.
        var schedule = new StackPanel();
        schedule.Children.Add(Kit.Label(PhoneStrings.DevicesWhenRings, 12));
        if (r.Connection is { } line) schedule.Children.Add(Kit.Text(Summary(line.Schedule), "Garvora.Text.Body", 0));
        if (connections?.ApplyPending == true) schedule.Children.Add(Kit.Caption(PhoneStrings.DevicesApplying, 0));

        var stateS = item.ScheduleState;
        // A device counts as scheduled when its hours are not always-on, or when the server
        // reports a next change even without a line schedule.
        var scheduled = r.Connection?.Schedule is { Always: false } || stateS?.NextChangeAt != null;
        var linked = r.Status != DeviceStatus.Disabled;
        // With no open/closed state from the server, a scheduled device says the time zone is
        // missing rather than guess whether it rings now.
        if (stateS?.OpenNow is { } openNow)
        {
            // Open is worth saying only for a scheduled, linked device; closed is said for any
            // linked one, since an always-on device is never expected to be closed.
            if (openNow) { if (scheduled && linked) schedule.Children.Add(Kit.Caption(PhoneStrings.DevicesScheduleOpen, 0)); }
            else if (linked) schedule.Children.Add(Kit.Caption(PhoneStrings.DevicesScheduleClosed, 0));
        }
        else if (scheduled) schedule.Children.Add(Kit.Caption(PhoneStrings.DevicesTimezoneMissing, 0));
        // Archived devices show no next change, as their hours no longer apply.
        if (linked && DeviceUi.Moment(stateS?.NextChangeAt, zoneName, false) is { } changeAt)
            schedule.Children.Add(Kit.Caption(stateS?.NextOpen == true ? PhoneStrings.DevicesNextOpen(changeAt) : PhoneStrings.DevicesNextClosed(changeAt), 0));
        if (scheduled && !string.IsNullOrEmpty(zoneName)) schedule.Children.Add(Kit.Caption(PhoneStrings.DevicesWorkTimezone(zoneName!), 0));

        // A line whose hours this user may not change says who can.
        if (r.Connection is not null && DeviceUi.CanEdit(r) && !r.CanEditSchedule)
            schedule.Children.Add(Kit.Caption(PhoneStrings.ManagerCanChange, 0));
        body.Children.Add(schedule.TestId("device_schedule"));

        // Call types, and one honest sentence about what ringing this device means.
        var plan = new StackPanel();
        if (item.RingPlan is { } p)
        {
            plan.Children.Add(Kit.Label(PhoneStrings.DevicesCallTypes, 12));
            if (!p.Included)
            {
                plan.Children.Add(Kit.Colored(Kit.Text(PhoneStrings.DevicesOutOfPlan, "Garvora.Text.Body", 0), "Garvora.Brand.Danger.Brush"));
                plan.Children.Add(Kit.Caption(PhoneStrings.DevicesOutOfPlanHint, 0));
            }
            else if (p.Partial) plan.Children.Add(Kit.Text(PhoneStrings.DevicesPlanVaries, "Garvora.Text.Body", 0));
            else if (p.Group && p.Direct) plan.Children.Add(Kit.Text(PhoneStrings.DevicesRingBoth, "Garvora.Text.Body", 0));
            else if (p.Direct)
            {
                plan.Children.Add(Kit.Text(PhoneStrings.DevicesRingDirect, "Garvora.Text.Body", 0));
                plan.Children.Add(Kit.Caption(PhoneStrings.DevicesRingDirectHint, 0));
            }
            else
            {
                plan.Children.Add(Kit.Text(PhoneStrings.DevicesRingGroup, "Garvora.Text.Body", 0));
                plan.Children.Add(Kit.Caption(PhoneStrings.DevicesRingGroupHint, 0));
            }
        }

        body.Children.Add(plan.TestId("device_ring_plan"));

        // Trouble, and one honest sentence when there is nothing to say.
        var help = new StackPanel();
        help.Children.Add(Kit.Label(PhoneStrings.CallHelp, 12));
        // These two codes are left out here because the status and ring-plan sections already
        // report them; repeating them would list the same trouble twice.
        var problems = item.Health.Problems
            .Where(problem => problem.Code is not ("connection_disabled" or "not_in_ring_plan")).ToList();
        // Every remaining problem gets its own line, and only blockers are colored as danger.
        if (problems.Count > 0)
        {
            foreach (var problem in problems)
            {
                var problemText = Kit.Text(DeviceUi.ProblemText(problem.Code), "Garvora.Text.Body", 0);
                if (problem.Severity == "blocker") Kit.Colored(problemText, "Garvora.Brand.Danger.Brush");
                help.Children.Add(problemText);
            }
        }
        else
        {
            // Any health state other than ok or unknown, including an empty one, reads as a
            // connection problem.
            help.Children.Add(Kit.Text(item.Health.State switch
            {
                "ok" => PhoneStrings.DevicesHealthOk,
                "unknown" => PhoneStrings.DevicesNoDiagnosticData,
                _ => PhoneStrings.DevicesConnectionProblem,
            }, "Garvora.Text.Body", 0));
        }

        if (DeviceUi.Moment(item.Health.ReportAt, zoneName, true) is { } reportAt)
            help.Children.Add(Kit.Caption(PhoneStrings.DevicesReportAt(reportAt), 0));
        if (DeviceUi.Moment(item.Health.LastCheckAt, zoneName, true) is { } checkedAt)
            help.Children.Add(Kit.Caption(PhoneStrings.DevicesLastCheck(checkedAt), 0));
        // This PC: help is one row that opens the full check the phone already has. A
        // desk phone we cannot test from here, so it says so plainly.
        if (r.IsThis)
        {
            // Call help is opened through Then, so the full check page appears only after this
            // dialog has closed.
            var go = Kit.NavRow(PhoneStrings.CallHelp, null, "device_help_open",
                () => Then(() => { CallHelpPage.Open(shell); return Task.CompletedTask; }), null);
            go.Margin = new Thickness(0, 6, 0, 0);
            help.Children.Add(go);
        }
        else
        {
            // Only the sipAccount kind gets the desk phone wording; every other device that is not
            // this PC is told to check on the device itself.
            help.Children.Add(Kit.Caption(item.Kind == "sipAccount"
                ? PhoneStrings.DevicesDeskPhoneCheck
                : PhoneStrings.DevicesCheckHere, 4));
        }

        help.Margin = new Thickness(0, 12, 0, 0);
        body.Children.Add(help.TestId("device_help"));

        // When it was connected, in the work time zone.
        var extra = new StackPanel();
        // The connected date is shown in the work time zone, and the section stays empty when
        // ConnectedLocal gives no value.
        if (VelreVan.Home.MyDevices.ConnectedLocal(item.ConnectedAt, zone) is { } connectedAt)
        {
            extra.Children.Add(Kit.Caption(PhoneStrings.DevicesConnectedAt(connectedAt.ToString("D", CultureInfo.CurrentCulture)), 12));
        }
        body.Children.Add(extra.TestId("device_connected_at"));

        var limit = new StackPanel();
        if (item.CountsTowardLimit)
        {
            limit.Children.Add(Kit.Caption(PhoneStrings.DevicesCountsTowardLimit, 12));
            limit.Children.Add(Kit.Caption(PhoneStrings.DevicesQuotaHint, 0));
        }

        if (VelreVan.Home.MyDevices.PhonesOnAccount(item) is { } accountPhones)
            limit.Children.Add(Kit.Text(PhoneStrings.DevicesPhonesOnAccount(accountPhones), "Garvora.Text.Body", 6));
        // Two or more registered contacts mean the connection is shared, so a single registration
        // adds no note.
        if (item.RegisteredContacts is { } shared && shared >= 2)
            limit.Children.Add(Kit.Caption(PhoneStrings.DevicesSharedConnection, 6));
        body.Children.Add(limit.TestId("device_limit"));

        var tech = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        // Missing or empty OS parts are dropped before joining, so no stray spaces appear and the
        // line is skipped when both are absent.
        var os = string.Join(" ", new[] { item.Details?.OsName, item.Details?.OsVersion }.Where(x => !string.IsNullOrEmpty(x)));
        if (os.Length > 0) tech.Children.Add(Kit.Caption(PhoneStrings.DevicesOs(os), 0));
        if (item.Details?.AppVersion is { Length: > 0 } ver) tech.Children.Add(Kit.Caption(PhoneStrings.DevicesAppVersion(ver), 0));
        tech.Children.Add(Kit.Caption(PhoneStrings.DevicesShortId(r.ConnectionId), 0));

        var more = new System.Windows.Controls.Expander { Header = PhoneStrings.DevicesMore, Content = tech, IsExpanded = false, Margin = new Thickness(0, 12, 0, 0) };
        body.Children.Add(more.TestId("device_technical"));

        // The child sizes to its own content, so the dialog is as tall as what is shown.
        Content = new ScrollViewer { MaxHeight = 560, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = body };
        this.TestId("device_details");
    }

    /// <summary>
    /// Shows <paramref name="r"/> as one place - what the device window shows, plus editing and
    /// disconnecting - and then does at most one thing, once this has gone.
    /// </summary>
    public static async Task OpenAsync(PhoneShell shell, DeviceRow r)
    {
        var d = new DeviceDetailsDialog(shell, r);
        await GarvoraDialogs.ShowAsync(shell, d);

        // The chosen action runs only after ShowAsync has returned, so edit, disconnect or call
        // help never opens on top of this dialog; closing with Done leaves _then null and nothing
        // runs.
        if (d._then is { } next) await next();
    }

    private void Then(Func<Task> next)
    {
        // Only the last pick is kept, and the dialog closes at once, so at most one action follows
        // each opening.
        _then = next;
        RequestClose(false);
    }

    /// <summary>The weekly hours as lines everyone already reads.</summary>
    private static string Summary(PhoneSchedule? s)
    {
        // A missing schedule and an always-on one read the same, so a device without hours shows
        // as ringing always.
        if (s is null || s.Always) return PhoneStrings.AppHoursAlways;
        var names = CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedDayNames;
        // Days are stored as 0 (Sunday) to 6 (Saturday), matching the index into
        // AbbreviatedDayNames; this order lists Monday first and Sunday last, so a window on days
        // {0, 1} reads "Mon, Sun".
        var order = new[] { 1, 2, 3, 4, 5, 6, 0 };
        // Each window becomes one line of its days in that order, then its From and To as they
        // stand, for example "Mon, Tue 09:00–17:00"; a window with no days still yields a line
        // that starts with a space.
        var lines = s.Windows.Select(w => string.Join(", ", order.Where(d => w.Days.Contains(d)).Select(d => names[d])) + " " + w.From + "–" + w.To);
        return PhoneStrings.AppHoursWeekly + ": " + string.Join("; ", lines);
    }
}
