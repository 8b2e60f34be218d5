using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using VelreVan.Manage;
using VelreVan.Manage.Pbx;
using VelreVan.Ui.SelfServe;
using Garvora.UI.Controls;
using static VelreVan.Ui.PbxManage.PmKit;

namespace VelreVan.Ui.PbxManage;

/// <summary>Hours and break windows. Day indices in wire order (0 Sunday).</summary>
internal sealed class PmHoursForm
{
    /// <summary>
    /// Days are shown Monday first and Sunday last, but each entry stays a wire index (0 Sunday),
    /// so checkbox test ids and Days contents use wire numbers.
    /// </summary>
    private static readonly int[] WeekOrder = [1, 2, 3, 4, 5, 6, 0];
    /// <summary>
    /// WindowRow looks up every WeekOrder entry here, so both tables must cover the same seven
    /// indices or the lookup throws.
    /// </summary>
    private static readonly Dictionary<int, string> DayKeys = new() { [0] = "pmDaySun", [1] = "pmDayMon", [2] = "pmDayTue", [3] = "pmDayWed", [4] = "pmDayThu", [5] = "pmDayFri", [6] = "pmDaySat" };

    private readonly PmSetupStore _store;
    private readonly bool _advance;
    private readonly Action<string> _why;
    private readonly Action _openWeb;
    private readonly Action _changed;
    private readonly Action? _skip;
    /// <summary>
    /// Every edit replaces this working copy with a new record through `with` and then calls
    /// _changed, so the host can rebuild the form from it.
    /// </summary>
    private PbxWizHoursDraft _draft;
    /// <summary>
    /// Together with _filled and _epoch, this lets Fill keep unsaved edits across rebuilds until
    /// the store's config revision or form epoch moves.
    /// </summary>
    private long? _filledRev;
    private bool _filled;
    private int _epoch = -1;

    public PmHoursForm(PmSetupStore store, bool advance, Action<string> why, Action openWeb, Action changed, Action? skip = null)
    {
        _store = store;
        _advance = advance;
        _why = why;
        _openWeb = openWeb;
        _changed = changed;
        _skip = skip;
        _draft = PbxWizHoursDraft.Default;
    }

    /// <summary>What the user sees on open - the server's schedule when readable, otherwise the
    /// default, never made up.</summary>
    private void Fill()
    {
        var steps = _store.Steps;
        // With no server steps yet, the draft is left unchanged, which on the first build means
        // PbxWizHoursDraft.Default.
        if (steps is null)
            return;
        // The draft is re-read from the server only on the first successful fill or after the
        // revision or epoch changes; otherwise a rebuild would discard the user's edits.
        if (_filled && _filledRev == steps.ConfigRevision && _epoch == _store.FormEpoch)
            return;
        _draft = PbxWizard.HoursDraft(steps.Hours);
        _filledRev = steps.ConfigRevision;
        _epoch = _store.FormEpoch;
        _filled = true;
    }

    public StackPanel Build()
    {
        // Fill runs before any control reads _draft, so the first build shows the server schedule
        // when it is available.
        Fill();
        var body = new IdStack { Margin = new Thickness(0, 8, 0, 0) };

        var hours = _store.Steps?.Hours;
        var state = _store.State(PbxWizStep.Hours, "hours");
        var blocker = PbxWizard.HoursBlocker(hours);
        // Editing needs both the step's own permission and the absence of any blocker reported for
        // the hours data.
        var enabled = state.IsEnabled && blocker is null;
        var noZone = _store.Steps?.Timezone is null;
        var off = PbxElementState.Off(state.Why ?? "pmWhyReadOnly");
        // For example, if the step is enabled but the blocker is "x", this gives Off("x"); if the
        // step itself is disabled, it gives the step's reason, or pmWhyReadOnly.
        var editable = enabled ? PbxElementState.Enabled : state.IsEnabled ? PbxElementState.Off(blocker ?? "pmWhyWebOnly") : off;

        body.Children.Add(Title(SsText.T("ssStepHours")));
        if (state.Why is { } why)
            body.Children.Add(WhyLine(why, _why, "pm_wiz_hours_why"));
        if (blocker is { } block)
        {
            body.Children.Add(Kit.Caption(SsText.T(block), 4).Colored("Garvora.Brand.TextMuted.Brush").TestId("pm_wiz_hours_problem"));
            // The web-editor button appears only for these two problem codes; other blockers only
            // show the caption.
            if (hours?.Problem is "full_editor" or "no_pbx")
                body.Children.Add(Kit.TextButton(SsText.T("pmOpenWeb"), "pm_wiz_hours_web", _openWeb));
        }

        var mode = Kit.Segmented<bool>([false, true], _draft.AlwaysOpen, a => SsText.T(a ? "pmHrsAlways" : "pmHrsSchedule"), SetMode, "pm_wiz_hours_mode", a => a ? "pm_wiz_hours_mode_always" : "pm_wiz_hours_mode_schedule").TestId("pm_wiz_hours_mode");
        // GreyAll returns at once when the state is enabled, so the segments keep their default
        // behaviour.
        GreyAll(mode, editable);
        body.Children.Add(mode);

        body.Children.Add(Kit.Caption($"{SsText.T("pmHrsTimezone")}: {_store.Steps?.Timezone ?? "—"}", 4).TestId("pm_wiz_hours_tz"));

        // Windows, holidays and after-hours routing only matter for a schedule, so always-open
        // mode hides them.
        if (!_draft.AlwaysOpen)
        {
            // An enabled step without a timezone gives Off("pmErrStepTimezone"); a disabled step
            // falls back to editable and its reason.
            var weekly = (enabled && !noZone) ? PbxElementState.Enabled : noZone && enabled ? PbxElementState.Off("pmErrStepTimezone") : editable;
            if (noZone)
                body.Children.Add(WhyLine("pmErrStepTimezone", _why, "pm_wiz_hours_no_tz"));
            for (var i = 0; i < _draft.Windows.Count; i++)
                body.Children.Add(WindowRow(i, weekly));

            var actions = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            // The cap defaults to 4 when there is no hours data or no MaxWindows value. With 3
            // windows the add button shows; at 4 it is hidden.
            if (_draft.Windows.Count < (hours?.MaxWindows ?? 4))
                actions.Children.Add(Small(SsText.T("pmHrsAddBreak"), "pm_wiz_hours_add", weekly, () =>
                {
                    // A new list is built instead of the old one being changed, so the previous
                    // draft record keeps its windows.
                    _draft = _draft with { Windows = [.. _draft.Windows, PbxWizWindow.Standard] };
                    _changed();
                }));
            // Copying weekdays needs at least one window, so with none the button is greyed out
            // with pmErrInvalidField.
            actions.Children.Add(Small(SsText.T("pmHrsCopyWeekdays"), "pm_wiz_hours_weekdays", _draft.Windows.Count == 0 ? PbxElementState.Off("pmErrInvalidField") : weekly, () =>
            {
                _draft = PbxWizard.CopyWeekdays(_draft);
                _changed();
            }));
            body.Children.Add(actions);

            // named holiday lists stay web-only
            var holidays = new IdStack { Margin = new Thickness(0, 6, 0, 0) }.TestId("pm_wiz_hours_holidays");
            holidays.Children.Add(Kit.Text(SsText.T("pmRtSchedule") + " (" + SsText.T("ssStepHours") + ")", "Garvora.Text.Body").Colored("Garvora.Brand.TextMuted.Brush"));
            holidays.Children.Add(WhyLine("pmWhyWebOnly", _why, "pm_wiz_hours_holidays_why"));
            body.Children.Add(holidays);

            body.Children.Add(Kit.Label(SsText.T("pmRtQAfterHours")));
            var offRow = Kit.Segmented<PbxWizOff>(PbxWizard.OffChoices(hours?.CanKeep ?? false), _draft.OffHours, o => SsText.T(PbxWizard.OffKey(o)), SetOff, "pm_wiz_hours_off", o => "pm_wiz_hours_off_" + PbxWizard.Wire(o)).TestId("pm_wiz_hours_off");
            GreyAll(offRow, editable);
            body.Children.Add(offRow);
        }

        // A preview line appears only when Preview returns a pair; a null time shows the plain
        // text, otherwise the time is formatted into it.
        if (PbxWizard.Preview(hours, _store.Steps?.Timezone) is var (key, time))
            body.Children.Add(Kit.Caption(time is null ? SsText.T(key) : SsText.F(key, ("time", time)), 6).TestId("pm_wiz_hours_preview"));
        // Validation runs only when editing is possible, so read-only views never show an error.
        var error = enabled ? PbxWizard.HoursError(_draft, hours?.MaxWindows ?? 4) : null;
        if (error is not null)
            body.Children.Add(Error(SsText.T(error), "pm_wiz_hours_error"));

        // nothing to fix while waiting for the zone
        var save = (enabled && !_draft.AlwaysOpen && noZone) ? PbxElementState.Off("pmErrStepTimezone")
            : enabled && error is not null ? PbxElementState.Off(error)
            : enabled ? PbxElementState.Enabled : editable;
        var actions2 = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        actions2.Children.Add(PmKit.Action(SsText.T(_advance ? "pmNext" : "pmSave"), save, "pm_wiz_hours_save", primary: true, act: Save, why: _why));
        if (_skip is not null)
            actions2.Children.Add(PmKit.Action(SsText.T("pmWizSkip"), state.IsEnabled ? _store.State(PbxWizStep.Done, "patch") : state, "pm_wiz_hours_skip", primary: false, act: _skip, why: _why));
        body.Children.Add(actions2);
        return body;
    }

    private void SetMode(bool always)
    {
        // Picking the current segment again does nothing, so no needless rebuild is triggered.
        if (always == _draft.AlwaysOpen)
            return;
        _draft = _draft with { AlwaysOpen = always };
        _changed();
    }

    private void SetWindow(int index, PbxWizWindow w)
    {
        // The row closures capture an index that may be stale after a removal, so an index past
        // the end is ignored.
        if (index >= _draft.Windows.Count)
            return;
        // ToList makes a new list, so replacing one entry leaves the old draft's list untouched.
        var windows = _draft.Windows.ToList();
        windows[index] = w;
        _draft = _draft with { Windows = windows };
        _changed();
    }

    private Border WindowRow(int index, PbxElementState st)
    {
        // This snapshot only sets the initial values; the handlers read _draft.Windows[index]
        // again at event time so they build on the latest draft.
        var window = _draft.Windows[index];
        var row = new StackPanel();
        var days = new WrapPanel();
        foreach (var day in WeekOrder)
        {
            var label = SsText.T(DayKeys[day]);
            var box = new CheckBox { Content = label, IsChecked = window.Days.Contains(day), Margin = new Thickness(0, 0, 10, 4), MinHeight = 28 }
                .TestId($"pm_wiz_hours_day_{index}_{day}");
            AutomationProperties.SetName(box, label);
            var d = day;
            box.Checked += (_, _) => SetWindow(index, _draft.Windows[index].WithDay(d, true));
            box.Unchecked += (_, _) => SetWindow(index, _draft.Windows[index].WithDay(d, false));
            Grey(box, st);
            days.Children.Add(box);
        }
        row.Children.Add(days);

        var times = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        times.Children.Add(TimePicker(SsText.T("pmHrsOpen"), window.From, $"pm_wiz_hours_from_{index}", st, v => SetWindow(index, _draft.Windows[index] with { From = v })));
        times.Children.Add(TimePicker(SsText.T("pmHrsClose"), window.To, $"pm_wiz_hours_to_{index}", st, v => SetWindow(index, _draft.Windows[index] with { To = v })));
        // Delete is offered only when more than one window exists, so these buttons can never
        // remove the last window.
        if (_draft.Windows.Count > 1)
            times.Children.Add(Small(SsText.T("delete"), $"pm_wiz_hours_remove_{index}", st, () =>
            {
                // Every window except the one at this row's index is kept.
                _draft = _draft with { Windows = [.. _draft.Windows.Where((_, i) => i != index)] };
                _changed();
            }));
        row.Children.Add(times);
        // A window with no ticked day gets a day-off note.
        if (window.Days.Count == 0)
            row.Children.Add(Kit.Caption(SsText.T("pmHrsDayOff"), 2));
        return Kit.Card(row).TestId($"pm_wiz_hours_window_{index}");
    }

    private static StackPanel TimePicker(string title, string value, string testId, PbxElementState st, Action<string> pick)
    {
        var picker = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
        picker.Children.Add(FieldLabel(title));
        var box = new ComboBox { MinHeight = 32, MinWidth = 96, Margin = new Thickness(0, 4, 0, 0) }.TestId(testId);
        AutomationProperties.SetName(box, title);
        // This gives 96 quarter-hour stops: i=0 gives "00:00", i=37 gives 37/4=9 and 37%4*15=15,
        // so "09:15", and i=95 gives "23:45".
        var stops = Enumerable.Range(0, 96).Select(i => $"{i / 4:00}:{i % 4 * 15:00}").ToList();
        // A valid time off the grid, such as "09:10", is added and ordinal sorting places it
        // correctly because the times are zero-padded HH:mm. An invalid time is not added, so
        // nothing is selected.
        if (!stops.Contains(value) && PbxWizard.TimeOk(value))
            stops = [.. stops.Append(value).Order(StringComparer.Ordinal)];
        foreach (var stop in stops)
            box.Items.Add(new ComboBoxItem { Content = stop, Tag = stop });
        box.SelectedItem = box.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag as string == value);
        box.SelectionChanged += (_, _) =>
        {
            // value is the time this picker was built with; selecting that same time again does
            // not call pick.
            if (box.SelectedItem is ComboBoxItem { Tag: string v } && v != value)
                pick(v);
        };
        Grey(box, st);
        picker.Children.Add(box);
        return picker;
    }

    private Button Small(string text, string testId, PbxElementState st, Action act)
    {
        var b = Kit.TextButton(text, testId, act);
        b.Margin = new Thickness(0, 0, 12, 0);
        Grey(b, st);
        return b;
    }

    private static void GreyAll(Panel p, PbxElementState state)
    {
        if (state.IsEnabled)
            return;
        // Only direct Control children are greyed out; controls nested deeper in the panel are not
        // reached.
        foreach (var c in p.Children.OfType<Control>())
            Grey(c, state);
    }

    private void SetOff(PbxWizOff o)
    {
        if (o == _draft.OffHours)
            return;
        _draft = _draft with { OffHours = o };
        _changed();
    }

    /// <summary>
    /// The current draft and the _advance flag go to the store's SaveHoursAsync, which handles the
    /// save.
    /// </summary>
    private void Save() => _store.SaveHoursAsync(_draft, _advance);
}
