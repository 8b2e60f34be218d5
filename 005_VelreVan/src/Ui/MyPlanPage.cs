/*
 * A WPF page that shows the user's connections as rows of a grid of timed slots and lets the user
 * switch each slot on or off, on one of two sides (Personal or Direct). Server data arrives as
 * PhoneMyConnections and becomes a draft through MyPlanEditor. Every edit swaps _draft for a new
 * value returned by a MyPlanEditor function and then calls Render, which clears _body and rebuilds
 * it from the draft and the page fields. The Save button hands this page to MyPlanFlow.SaveAsync.
 * Request, Saving, Reset, DirectUnsupported and Leave let a caller read the edited request and
 * push the outcome back onto the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using VelreVan.Api;
using VelreVan.MyPlan;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

public sealed class MyPlanPage : StackPage
{
    /// <summary>
    /// Side of each slot button; slot columns are 38 wide, which fits this plus the 1 px margin on
    /// each side.
    /// </summary>
    const double Cell = 36;

    readonly PhoneShell _shell;
    PhoneMyConnections _source;
    /// <summary>
    /// Id of the connection this phone uses; it is passed to every Draft call and marked in its row
    /// label.
    /// </summary>
    readonly string? _thisConnectionId;
    /// <summary>
    /// Rebuilt together with _source, so name lookups always match the data currently shown.
    /// </summary>
    Dictionary<string, PhoneMyConnection> _byId;
    readonly Button _save;
    /// <summary>
    /// Never changed in place: each edit replaces it with the draft that MyPlanEditor returns.
    /// </summary>
    MyPlanDraft _draft;
    readonly StackPanel _body = new();
    /// <summary>
    /// Once set, CanGoBack lets the page go without asking about unsaved changes.
    /// </summary>
    bool _leaving;
    bool _saving;
    MyPlanSide _side;
    string? _note;
    /// <summary>
    /// Stays set for the page's lifetime, so every later Reset or reload forces direct-follows back
    /// on.
    /// </summary>
    bool _directUnsupported;

    public MyPlanPage(PhoneShell shell, PhoneMyConnections source, string? thisConnectionId)
    {
        _shell = shell;
        _source = source;
        _thisConnectionId = thisConnectionId;
        _byId = ById(source);
        _draft = MyPlanEditor.Draft(source, thisConnectionId);
        // Set before Render because Build reads Editable to enable cells and show the Save button.
        Editable = source.CanEditPlan;
        Title = PhoneStrings.PlanEntry;
        this.TestId(PhoneUiElements.Id(PhoneUiElement.SettingsMyPlan));
        // Created once and kept outside _body, so a rebuild never replaces it; Build only updates
        // its visibility and enabled state.
        _save = Kit.Button(PhoneStrings.PlanSave, primary: true, testId: "myplan-save", () => MyPlanFlow.SaveAsync(_shell, this));
        _save.MinHeight = 44;
        // Docked to the bottom and added before the ScrollViewer, so the last child fills the
        // space left and Save stays visible while the body scrolls.
        var saveBar = new Border { Padding = new Thickness(16, 8, 20, 12), BorderThickness = new Thickness(0, 1, 0, 0), Child = _save };
        saveBar.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
        var dock = new DockPanel();
        DockPanel.SetDock(saveBar, Dock.Bottom);
        dock.Children.Add(saveBar);
        dock.Children.Add(new ScrollViewer
        {
            Focusable = false,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new Border { MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(16, 12, 20, 16), Child = _body },
        });
        Content = dock;
        Render();
    }

    /// <summary>
    /// Duplicate ids keep only their first entry, where a plain ToDictionary would throw on the
    /// repeated key.
    /// </summary>
    static Dictionary<string, PhoneMyConnection> ById(PhoneMyConnections c) =>
        c.List.GroupBy(x => x.Id).ToDictionary(g => g.Key, g => g.First());

    /// <summary>Replace what is shown with a freshly fetched plan and draft.</summary>
    public void Reset(PhoneMyConnections source, string? note, bool locked = false)
    {
        // Replaces every piece of server-derived state but keeps _side and _directUnsupported, so
        // the user stays on the same side after a reload.
        _source = source;
        _byId = ById(source);
        _draft = MyPlanEditor.Draft(source, _thisConnectionId);
        if (_directUnsupported) _draft = MyPlanEditor.SetDirectFollows(_draft, true);
        // Passing locked makes the page read-only even when the server allows editing.
        Editable = source.CanEditPlan && !locked;
        _note = note;
        Render();
    }

    public bool Saving
    {
        get => _saving;
        // Re-renders so Build can disable Save while a save is running.
        set { _saving = value; Render(); }
    }

    /// <summary>Let the page leave without asking, for a plan that has been saved (or has nothing to save).</summary>
    public void Leave()
    {
        _leaving = true;
        Stack?.Pop(this);
    }

    public override bool CanGoBack
    {
        get
        {
            // While saving the answer is always false. Otherwise it is true when leaving or
            // nothing is dirty. A dirty page starts the discard question and refuses for now; a
            // confirmed discard later calls Leave.
            if (_leaving || !Dirty || _saving) return !_saving;
            // Not awaited, because a property getter cannot wait; the answer arrives through
            // Leave.
            _ = AskLeaveAsync();
            return false;
        }
    }

    async Task AskLeaveAsync()
    {
        if (await MyPlanFlow.ConfirmDiscard(_shell)) Leave();
    }

    public bool Editable { get; private set; }
    /// <summary>
    /// A read-only page is never dirty, so it never asks before leaving.
    /// </summary>
    public bool Dirty => Editable && MyPlanEditor.Dirty(_draft);
    public PhoneMyConnections Source => _source;
    public MyPlanRequest Request => MyPlanEditor.Request(_draft);

    /// <summary>The server refused the direct plan. Show the direct side as following the group, with the switch
    /// locked so nothing is asked for again and again.</summary>
    public void DirectUnsupported()
    {
        _directUnsupported = true;
        // Applied to the current draft straight away, so the forced state shows without a reload.
        _draft = MyPlanEditor.SetDirectFollows(_draft, true);
        _note = PhoneStrings.PlanDirectUnsupported;
        Render();
    }

    /// <summary>
    /// Every change goes through here; nothing updates single controls in place.
    /// </summary>
    void Render() => FocusKeeper.Rebuild(_body, Build);

    void Build()
    {
        // Children are added in screen order, so moving an Add moves that block on the page.
        _body.Children.Clear();
        _body.Children.Add(Kit.Caption(PhoneStrings.PlanIntro));
        if (!Editable) _body.Children.Add(Warn(PhoneStrings.PlanLocked, 8));
        // A missing personal plan on the server side shows a note instead of failing.
        if (_draft.Server.Personal == null) _body.Children.Add(Kit.Caption(PhoneStrings.PlanNoPlanNote, 8).TestId("myplan-noplan"));
        if (_note != null) _body.Children.Add(Warn(_note, 8).TestId("myplan-note"));

        _body.Children.Add(Sides());
        _body.Children.Add(Kit.Caption(_side == MyPlanSide.Direct ? PhoneStrings.PlanSideDirectHint : PhoneStrings.PlanSideGroupHint, 2));

        // The admin's working days, shown as the server reports them; an unknown current day stays unknown.
        var variants = MyPlanEditor.VariantsInfo(_draft.Server, _side);
        if (variants != null)
        {
            // Three cases: unknown gives no suffix, a null NowId means the main variant, and
            // otherwise the name is used, falling back to a 1-based number (NowIndex 0 shows as
            // 1).
            var current = variants.NowUnknown ? null
                : variants.NowId == null ? PhoneStrings.PlanVariantsNowMain
                : PhoneStrings.PlanVariantsNow(variants.NowName ?? PhoneStrings.PlanVariantUntitled(variants.NowIndex + 1));
            _body.Children.Add(Kit.Caption(current == null ? PhoneStrings.PlanVariantsAdmin : $"{PhoneStrings.PlanVariantsAdmin} {current}", 4)
                .TestId("myplan-variants"));
        }

        if (_side == MyPlanSide.Direct)
        {
            // The rebuild is queued through BeginInvoke, so the switch is not torn down inside its
            // own handler.
            var follows = Kit.Switch(PhoneStrings.PlanDirectFollows, null, _draft.DirectFollows, "myplan-follows",
                on => { _draft = MyPlanEditor.SetDirectFollows(_draft, on); Dispatcher.BeginInvoke(Render); });
            // Enabled only on an editable page where the server has not refused direct plans and
            // the draft does not lock the direct side.
            follows.IsEnabled = Editable && !_directUnsupported && !MyPlanEditor.DirectLocked(_draft);
            _body.Children.Add(follows);
            if (MyPlanEditor.DirectLocked(_draft)) _body.Children.Add(Kit.Caption(PhoneStrings.PlanDirectLocked, 2).TestId("myplan-direct-locked"));
        }

        var view = MyPlanEditor.View(_draft, _side);
        _body.Children.Add(new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            MaxWidth = 680,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 8, 0, 0),
            Content = Grid(view),
        });

        // The covered time is slots times slot length; for example, 6 slots of 5 s gives 30 s.
        _body.Children.Add(Kit.Caption(PhoneStrings.PlanAfterEnd(view.Slots * _draft.SlotSec), 4));
        _body.Children.Add(Length(view));
        _body.Children.Add(Legend());

        // Only the first problem is shown: Empty has its own text and every other problem uses the
        // paid-problem text.
        var problems = MyPlanEditor.Problems(_draft);
        if (problems.Count > 0)
            _body.Children.Add(Warn(problems[0].Problem == MyPlanProblem.Empty ? PhoneStrings.PlanEmpty : PhoneStrings.PlanPaidProblem, 8)
                .TestId("myplan-problem"));

        // Reload starts from nothing but the server's answer, so it is dead until there is something to reload.
        if (Editable)
        {
            var reset = Kit.TextButton(PhoneStrings.PlanReset, "myplan-reset", () =>
            {
                // Rebuilt from the last fetched _source, with no new request, and with the same
                // direct-follows override as Reset.
                _draft = MyPlanEditor.Draft(_source, _thisConnectionId);
                if (_directUnsupported) _draft = MyPlanEditor.SetDirectFollows(_draft, true);
                Render();
            });
            reset.IsEnabled = MyPlanEditor.Dirty(_draft);
            reset.Margin = new Thickness(0, 8, 0, 0);
            _body.Children.Add(reset);
        }
        _save.Visibility = Editable ? Visibility.Visible : Visibility.Collapsed;
        // Save needs no save in progress, a changed draft and no problems.
        _save.IsEnabled = !_saving && MyPlanEditor.Dirty(_draft) && problems.Count == 0;
    }

    static TextBlock Warn(string text, double top)
    {
        var t = Kit.Caption(text, top);
        t.Foreground = Kit.Red;
        return t;
    }

    UIElement Sides()
    {
        var row = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        foreach (var (side, label, id) in new[]
        {
            (MyPlanSide.Personal, PhoneStrings.PlanSideGroup, "myplan-side-personal"),
            (MyPlanSide.Direct, PhoneStrings.PlanSideDirect, "myplan-side-direct"),
        })
        {
            var button = new RadioButton
            {
                Content = label,
                GroupName = "myplan-side",
                IsChecked = _side == side,
                Margin = new Thickness(0, 0, 16, 4),
                MinHeight = 32,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            Kit.Radio(button);
            AutomationProperties.SetName(button, label);
            // The handler is attached after IsChecked is set, so building the buttons does not
            // fire it.
            button.Checked += (_, _) =>
            {
                // Ignores a check of the side already shown, which avoids a rebuild loop.
                if (_side == side) return;
                _side = side;
                Dispatcher.BeginInvoke(Render);
            };
            row.Children.Add(button.TestId(id));
        }
        return row;
    }

    /// <summary>A grid with the connection names down the left and one cell per slot. Each cell is named with the
    /// connection and the seconds it covers, so a screen reader gets the cell as one short sentence.</summary>
    Grid Grid(MyPlanGrid view)
    {
        var grid = new Grid();
        // One 190-wide label column, then one 38-wide column per slot.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
        for (var c = 0; c < view.Slots; c++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });

        const int perRow = 12;
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Above 12 slots, only every second slot gets a header spanning two columns. For example,
        // 15 slots put headers at 0, 2 … 14, and the last one spans min(2, 1) = 1.
        var wrap = view.Slots > perRow ? 2 : 1;
        for (var c = 0; c < view.Slots; c += wrap)
        {
            var span = Math.Min(wrap, view.Slots - c);
            // Each header shows the start second of its first slot.
            var header = Kit.Caption(PhoneStrings.PlanSeconds(c * _draft.SlotSec), 0);
            header.TextWrapping = TextWrapping.Wrap;
            System.Windows.Controls.Grid.SetColumn(header, c + 1);
            System.Windows.Controls.Grid.SetColumnSpan(header, span);
            grid.Children.Add(header);
        }

        var row = 1;
        foreach (var c in _draft.Connections)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // A connection with no mask, or a slot past the mask's end, shows as off.
            var mask = view.Masks.GetValueOrDefault(c.Id) ?? "";
            var label = RowLabel(c, mask);
            System.Windows.Controls.Grid.SetRow(label, row);
            grid.Children.Add(label);
            for (var k = 0; k < view.Slots; k++)
            {
                var button = CellButton(c, k, k < mask.Length && mask[k] == '1');
                System.Windows.Controls.Grid.SetRow(button, row);
                System.Windows.Controls.Grid.SetColumn(button, k + 1);
                grid.Children.Add(button);
            }
            row++;
        }
        return grid;
    }

    /// <summary>
    /// Falls back from label to number to SIP username to the extension's internal number; an id
    /// not in _byId shows the raw id.
    /// </summary>
    string NameOf(MyPlanConnection c) => _byId.GetValueOrDefault(c.Id) switch
    {
        { } conn => conn.Label ?? conn.Number ?? conn.SipUsername ?? PhoneStrings.InternalNumber(_source.Extension),
        _ => c.Id,
    };

    StackPanel RowLabel(MyPlanConnection c, string mask)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 4, 8, 4), VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(Kit.Text(NameOf(c), "Garvora.Text.Body"));
        if (c.Id == _thisConnectionId) panel.Children.Add(Kit.Caption(PhoneStrings.PlanThisPhone, 0));
        // The mask is summarised as from-until runs; a mask with no runs reads as silent.
        var runs = MyPlanEditor.Runs(mask, _draft.SlotSec);
        panel.Children.Add(Kit.Caption(runs.Count == 0 ? PhoneStrings.PlanRowSilent : string.Join(", ", runs.Select(r => PhoneStrings.PlanRun(r.From, r.Until))), 0));
        if (!c.Enabled) panel.Children.Add(Kit.Caption(PhoneStrings.PlanRowDisabled, 0));
        if (MyPlanEditor.IsPaid(c)) panel.Children.Add(Kit.Caption(PhoneStrings.PlanRowPaid, 0));
        // Disabled connections stay editable but are dimmed, matching their cells.
        if (!c.Enabled) panel.Opacity = 0.55;
        return panel;
    }

    Button CellButton(MyPlanConnection c, int k, bool on)
    {
        // Slot k covers [k·SlotSec, (k+1)·SlotSec); for example, slot 3 at 5 s covers 15–20 s.
        var from = k * _draft.SlotSec;
        var to = from + _draft.SlotSec;
        var name = on ? PhoneStrings.PlanCellOn(NameOf(c), from, to) : PhoneStrings.PlanCellOff(NameOf(c), from, to);
        // Only an off cell can be blocked; a cell that is already on never shows the lock.
        var blocked = !on && !MyPlanEditor.CellAllowed(_draft, _side, c.Id, k);
        var button = new Button
        {
            Width = Cell,
            Height = Cell,
            MinWidth = 0,
            MinHeight = 0,
            Padding = new Thickness(0),
            Margin = new Thickness(1),
            BorderThickness = new Thickness(1),
            Content = blocked ? "🔒" : null,
            FontSize = 12,
            ToolTip = name,
            IsEnabled = Editable,
            Opacity = c.Enabled ? 1 : 0.55,
        };
        // The background comes from on first, then blocked (hatch), then off, matching the legend.
        if (on) button.SetResourceReference(Control.BackgroundProperty, "Garvora.Brand.Brand.Brush");
        else if (blocked) button.Background = Hatch;
        else button.SetResourceReference(Control.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
        AutomationProperties.SetName(button, name);
        button.Click += (_, _) =>
        {
            // Toggle reports a paid refusal (Denied) separately from Changed; a refused or no-op
            // toggle keeps the draft and skips the rebuild.
            var edited = MyPlanEditor.Toggle(_draft, _side, c.Id, k);
            if (edited.Denied) GarvoraToasts.Show(this, PhoneStrings.PlanPaidDenied);
            if (!edited.Changed) return;
            _draft = edited.Draft;
            Render();
        };
        // The test id holds the connection id and slot index, so each cell is unique.
        return button.TestId($"myplan-cell-{c.Id}-{k}");
    }

    UIElement Length(MyPlanGrid view)
    {
        var row = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        var label = Kit.Text(PhoneStrings.PlanLength(view.Slots * _draft.SlotSec), "Garvora.Text.Body", 0);
        label.VerticalAlignment = VerticalAlignment.Center;
        label.Margin = new Thickness(0, 0, 12, 0);
        row.Children.Add(label.TestId("myplan-length"));
        // view.Slots is captured when the body is built; every change rebuilds, so it always
        // matches the length shown.
        var shorter = Kit.Button(PhoneStrings.PlanShorter, primary: false, "myplan-shorter", () => SetSlots(view.Slots - 1));
        shorter.IsEnabled = Editable && view.Slots > 1;
        shorter.Margin = new Thickness(0, 0, 8, 0);
        row.Children.Add(shorter);
        var longer = Kit.Button(PhoneStrings.PlanLonger, primary: false, "myplan-longer", () => SetSlots(view.Slots + 1));
        // The length stays between 1 and the draft's MaxSlots.
        longer.IsEnabled = Editable && view.Slots < _draft.MaxSlots;
        row.Children.Add(longer);
        return row;
    }

    void SetSlots(int n)
    {
        // Changes the length of the side currently shown only.
        _draft = MyPlanEditor.SetSlots(_draft, _side, n);
        Render();
    }

    static UIElement Legend()
    {
        var row = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        // Builds one bordered box and its caption; the three calls below reuse the same
        // backgrounds as the cells.
        static void Swatch(Action<Border> paint, string text, WrapPanel row)
        {
            var box = new Border { Width = 14, Height = 14, BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };
            box.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.TextMuted.Brush");
            paint(box);
            row.Children.Add(box);
            var t = Kit.Caption(text, 0);
            t.Margin = new Thickness(0, 0, 14, 0);
            t.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(t);
        }
        Swatch(b => b.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Brand.Brush"), PhoneStrings.PlanLegendOn, row);
        Swatch(b => b.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush"), PhoneStrings.PlanLegendOff, row);
        Swatch(b => b.Background = Hatch, PhoneStrings.PlanLegendPaid, row);
        return row;
    }

    // A diagonal stripe, because a locked cell is not "off" - it is a choice that was not offered. Frozen, and built
    // from the kit's gray so it is not a new brand colour.
    static readonly Brush Hatch = HatchBrush();

    static Brush HatchBrush()
    {
        // In absolute units the gradient runs along the diagonal from (0,0) to (6,6) and repeats,
        // giving stripes across that diagonal about 8.5 px apart.
        var brush = new LinearGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            StartPoint = new Point(0, 0),
            EndPoint = new Point(6, 6),
            SpreadMethod = GradientSpreadMethod.Repeat,
        };
        // Two stops at the same offset 0.35 make a hard edge, so each stripe is solid gray for 35%
        // and clear for the rest.
        brush.GradientStops.Add(new GradientStop(Kit.Gray.Color, 0));
        brush.GradientStops.Add(new GradientStop(Kit.Gray.Color, 0.35));
        brush.GradientStops.Add(new GradientStop(Colors.Transparent, 0.35));
        brush.GradientStops.Add(new GradientStop(Colors.Transparent, 1));
        // Freezing makes the one shared brush unchangeable, so every blocked cell and the legend
        // can use it.
        brush.Freeze();
        return brush;
    }
}
