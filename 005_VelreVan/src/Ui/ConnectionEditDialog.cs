/*
 * A modal editor for one connection's display name and its ringing schedule. The constructor seeds
 * its state from a draft change, else the connection, else always-on. Render rebuilds the schedule
 * area from that state, and per-row handlers edit _windows in place. Revalidate then refreshes the
 * error captions and decides whether Save is enabled. The Change property turns the final state
 * into a change record.
 */
using System.Globalization;
using VelreVan.Api;
using VelreVan.Home;
using VelreVan.Strings;
using Garvora.UI.Color;
using Garvora.UI.Controls;
using Garvora.UI.Resources;
using Garvora.UI.Theming;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace VelreVan.Ui;

/// <summary>Edit a connection's name and ringing hours, or the schedule for one of your devices.</summary>
public sealed class ConnectionEditDialog : GarvoraDialog
{
    /// <summary>
    /// Offers 48 half-hour choices in each time box, built from minute counts 0, 30, … 1410.
    /// </summary>
    private static readonly string[] Times =
        Enumerable.Range(0, 48).Select(i => ScheduleRules.Hhmm(i * 30)).ToArray();

    private readonly PhoneMyConnection _conn;
    /// <summary>
    /// Math.Max keeps at least one window allowed, even when the caller passes zero or a negative
    /// limit.
    /// </summary>
    private readonly int _maxWindows;
    /// <summary>
    /// Null when the timezone id can't be resolved; weekly hours can't then be shown or saved.
    /// </summary>
    private readonly TimeZoneInfo? _zone;
    private readonly TextBox _label = new() { MaxLength = 60, MinWidth = 300 };
    /// <summary>
    /// Working copy of the weekly windows, one row per entry. Rows mutate it by index, so it must
    /// never be empty.
    /// </summary>
    private readonly List<PhoneScheduleWindow> _windows;
    private readonly StackPanel _schedule = new();
    /// <summary>
    /// Holds one problem caption per rendered row, in row order, so _problems[i] belongs to
    /// _windows[i].
    /// </summary>
    private readonly List<TextBlock> _problems = [];
    private readonly TextBlock _overlap = Kit.Caption("");
    private readonly TextBlock _next = Kit.Text("", Cen.Styles.TextBody);
    private bool _weekly;

    /// <param name="draft">The change under review. Reopening restores it, so earlier edits
    /// are not lost.</param>
    public ConnectionEditDialog(PhoneMyConnection conn, int maxWindows, string timezone,
        string? deviceName = null, PhoneConnectionChange? draft = null)
    {
        _conn = conn;
        _maxWindows = Math.Max(1, maxWindows);
        // Parsed once for the lifetime of the editor.
        _zone = ScheduleRules.Zone(timezone);
        // A draft wins over the saved schedule, and a missing schedule counts as always-on.
        _weekly = !(draft?.Schedule ?? conn.Schedule ?? PhoneSchedule.AlwaysOn).Always;
        var schedule = draft?.Schedule ?? conn.Schedule ?? PhoneSchedule.AlwaysOn;
        // Always-on schedules carry no windows, so switching to weekly starts from one default
        // Monday–Friday row instead of an empty list.
        _windows = schedule.Windows.Count > 0
            ? [.. schedule.Windows]
            : [Default()];

        // A device's own schedule is titled for the device; the connection keeps its name.
        Title = deviceName ?? conn.Label ?? conn.SipUsername ?? PhoneStrings.AppMyConnections;
        PrimaryText = PhoneStrings.AppSave;
        SecondaryText = PhoneStrings.AppCancel;
        ShowSecondary = true;
        PrimaryTestId = "connection_save";
        this.TestId("connection_edit");

        var body = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };

        if (conn.CanEditLabel)
        {
            body.Children.Add(Kit.Caption(PhoneStrings.AppConnectionName));
            _label.Text = draft?.Label ?? conn.Label ?? "";
            AutomationProperties.SetName(_label, PhoneStrings.AppConnectionName);
            body.Children.Add(_label.TestId("connection_label"));
        }
        body.Children.Add(Kit.Label(deviceName == null
            ? PhoneStrings.WhenPhoneRings : PhoneStrings.DevicesWhenRings));
        body.Children.Add(_schedule);

        // The dialog grows with the windows and scrolls once they no longer fit.
        var scroll = new ScrollViewer
        {
            MaxHeight = 560,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = body,
        };
        Content = scroll;
        Render();
    }

    /// <summary>What was chosen — null when nothing changed.</summary>
    public PhoneConnectionChange? Change
    {
        get
        {
            // When the schedule is editable, a schedule is always produced, so null is returned
            // only for a label-only connection whose text still matches.
            PhoneSchedule? schedule = !_conn.CanEditSchedule
                ? null
                : _weekly
                    ? new PhoneSchedule("weekly", [.. _windows])
                    : PhoneSchedule.AlwaysOn;
            // Carry the edited label in the same change as the schedule.
            var label = _conn.CanEditLabel && _label.Text != (_conn.Label ?? "")
                ? _label.Text
                : null;
            return schedule is null && label is null
                ? null
                : new PhoneConnectionChange(_conn.Id, label, schedule);
        }
    }

    /// <summary>
    /// Days index DateTimeFormatInfo day arrays (0 = Sunday), so 1–5 is Monday–Friday, 09:00 to
    /// 18:00.
    /// </summary>
    private static PhoneScheduleWindow Default()
        => new([1, 2, 3, 4, 5], "09:00", "18:00");

    private void Render()
    {
        // Every row is rebuilt, so the stale captions are dropped too, keeping _problems aligned
        // with the new rows.
        _schedule.Children.Clear();
        _problems.Clear();

        if (!_conn.CanEditSchedule)
        {
            _schedule.Children.Add(Kit.Text(Summary(_conn.Schedule), Cen.Styles.TextBody));
            _schedule.Children.Add(Kit.Caption(PhoneStrings.ManagerCanChange));
            // Nothing here can be edited, so saving as-is is allowed.
            IsPrimaryEnabled = true;
            return;
        }

        // The rebuild is posted to the dispatcher. That way the segmented control raising the
        // event isn't cleared from _schedule while its handler is still running.
        _schedule.Children.Add(Kit.Segmented([false, true], _weekly,
            w => w ? PhoneStrings.AppHoursWeekly : PhoneStrings.AppHoursAlways,
            w => { if (_weekly != w) { _weekly = w; Dispatcher.BeginInvoke(Render); } },
            "hours_mode"));

        // Without a zone, no rows are shown. Revalidate then leaves Save disabled because _zone is
        // null.
        if (_weekly && _zone is null)
        {
            var noZone = Kit.Caption(PhoneStrings.NoTimezone, 4);
            noZone.Foreground = Kit.Red;
            _schedule.Children.Add(noZone);
        }
        else if (_weekly)
        {
            _schedule.Children.Add(Kit.Caption(PhoneStrings.WorkplaceTime(ZoneLabel(_zone!)), 4)
                .TestId("workplace_tz"));
            for (var i = 0; i < _windows.Count; i++)
                _schedule.Children.Add(WindowRow(i));
            // Adding re-renders, so the Add button disappears once the limit is reached.
            if (_windows.Count < _maxWindows)
                _schedule.Children.Add(Kit.TextButton(PhoneStrings.AppAddHours, "hours_add",
                    () => { _windows.Add(Default()); Render(); }));
            _schedule.Children.Add(_overlap);
            _schedule.Children.Add(_next.TestId("schedule_next"));
        }
        Revalidate();
    }

    /// <summary>
    /// Handlers close over i and re-read _windows[i] each time, because `with` replaces the record
    /// on every edit. Indices stay valid only until the next Render.
    /// </summary>
    private UIElement WindowRow(int i)
    {
        var w = _windows[i];
        var row = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };

        // A ToggleButton per day, in a shared WrapPanel.
        var dayRow = new WrapPanel();
        foreach (var day in ScheduleRules.WeekOrder)
        {
            // Day names in the user's culture.
            var name = CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedDayNames[day];
            var t = new ToggleButton
            {
                Content = name,
                IsChecked = w.Days.Contains(day),
                MinWidth = 40, MinHeight = 32,
                Margin = new Thickness(0, 0, 4, 4),
            };
            AutomationProperties.SetName(t, CultureInfo.CurrentCulture.DateTimeFormat.DayNames[day]);
            t.Click += (_, _) =>
            {
                var ws = _windows[i];
                // Checking a day adds it without duplicates, in ascending order. Unchecking
                // filters it out and may leave the window with no days, which validation reports.
                _windows[i] = ws with
                {
                    Days = t.IsChecked == true
                        ? [.. ws.Days.Append(day).Distinct().Order()]
                        : [.. ws.Days.Where(x => x != day)],
                };
                Revalidate();
            };
            dayRow.Children.Add(t);
        }
        row.Children.Add(dayRow);

        var times = new StackPanel { Orientation = Orientation.Horizontal };
        times.Children.Add(TimeBox(PhoneStrings.AppFromTime, w.From, $"window_{i}_from", v => _windows[i] = _windows[i] with { From = v }));
        times.Children.Add(TimeBox(PhoneStrings.AppToTime, w.To, $"window_{i}_to", v => _windows[i] = _windows[i] with { To = v }));
        // Removal is offered only while more than one window exists, keeping the list non-empty.
        // It re-renders so the remaining rows get fresh indices.
        if (_windows.Count > 1)
            times.Children.Add(Kit.TextButton(PhoneStrings.AppRemoveHours, $"window_{i}_remove",
                () => { _windows.RemoveAt(i); Render(); }));
        row.Children.Add(times);

        var problem = Kit.Caption("");
        _problems.Add(problem);
        row.Children.Add(problem);

        return row;
    }

    /// <summary>
    /// The typed text is stored trimmed but unchecked. Malformed times are left for
    /// ScheduleRules.Validate to judge, not rejected here.
    /// </summary>
    private UIElement TimeBox(string caption, string value, string testId, Action<string> set)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 12, 0) };
        row.Children.Add(new TextBlock
        {
            Text = caption,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
        });
        var box = new ComboBox
        {
            IsEditable = true,
            ItemsSource = Times,
            Text = value,
            Width = 90,
            MinHeight = 32,
        };
        AutomationProperties.SetName(box, caption);
        // Fires while you TYPE, so the dialog knows before you save.
        box.AddHandler(TextBox.TextChangedEvent, new TextChangedEventHandler((_, _) =>
        {
            set(box.Text.Trim());
            Revalidate();
        }));
        // And when you PICK one.
        box.SelectionChanged += (_, _) =>
        {
            // SelectedItem is null while the user is typing free text, so only picks from the list
            // are applied here.
            if (box.SelectedItem is string s)
            {
                set(s);
                Revalidate();
            }
        };
        row.Children.Add(box.TestId(testId));
        return row;
    }

    private void Revalidate()
    {
        // Read-only schedules were already enabled for Save in Render.
        if (!_conn.CanEditSchedule) return;
        if (!_weekly) { IsPrimaryEnabled = true; return; }

        var check = ScheduleRules.Validate(_windows);
        // Both bounds are checked so a count mismatch between captions and windows can't index out
        // of range.
        for (var i = 0; i < _problems.Count && i < _windows.Count; i++)
        {
            var p = _problems[i];
            if (check.Errors.TryGetValue(i, out var why))
            {
                // Any error other than NoDays is shown as the same-time message.
                p.Text = why == ScheduleRules.Problem.NoDays
                    ? PhoneStrings.ScheduleNoDays
                    : PhoneStrings.ScheduleSameTime;
                p.Foreground = Kit.Red;
            }
            else
            {
                p.ClearValue(TextBlock.ForegroundProperty);
                // A valid window may still get an informational overnight note, shown without the
                // red colour.
                p.Text = check.Overnight.Contains(i)
                    ? PhoneStrings.ScheduleOvernight(_windows[i].From, _windows[i].To)
                    : "";
            }
        }

        _overlap.Text = check.Overlap ? PhoneStrings.ScheduleOverlap : "";
        // The next-change preview is computed only for a valid schedule and falls back to empty
        // when HoursCard returns null.
        _next.Text = check.Ok
            ? HoursCard.NextChange(new PhoneSchedule("weekly", [.. _windows]), _zone) ?? ""
            : "";
        // Save needs both a valid schedule and a resolved zone.
        IsPrimaryEnabled = check.Ok && _zone is not null;
    }

    /// <summary>
    /// Lists each window as its day names, ordered by their position in ScheduleRules.WeekOrder and
    /// joined with "·", then From–To. Windows are separated by "; ".
    /// </summary>
    internal static string Summary(PhoneSchedule? schedule)
    {
        if (schedule is null || schedule.Always)
            return PhoneStrings.AppHoursAlways;
        var names = CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedDayNames;
        return PhoneStrings.AppHoursWeekly + ": " + string.Join("; ", schedule.Windows.Select(w =>
            $"{string.Join("·", w.Days.OrderBy(d => ScheduleRules.WeekOrder.ToList().IndexOf(d)).Select(d => names[d]))} " +
            $"{w.From}–{w.To}"));
    }

    private static string ZoneLabel(TimeZoneInfo zone)
    {
        // Uses the offset in effect right now, so the label changes across daylight-saving
        // transitions.
        var off = zone.GetUtcOffset(DateTimeOffset.UtcNow);
        // TimeSpan "hh" formatting drops the sign, so it's added by hand. An offset of −5 hours
        // gives "GMT-05:00".
        return $"{zone.Id} (GMT{(off < TimeSpan.Zero ? "-" : "+")}{off:hh\\:mm})";
    }
}
