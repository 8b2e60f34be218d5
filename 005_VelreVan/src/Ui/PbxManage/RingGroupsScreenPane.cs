/*
 * Builds the ring-group screen from a PmRoutesState and passes every user choice to
 * PmRouteActions. Render rebuilds the whole tree on each call and stores the state in _s. Form,
 * Cur and Set all read and write that stored state. Edits flow back by two paths. Strategy,
 * timeout and member changes go through Set, which reports the new draft and re-renders at once.
 * Name typing only updates _s and reports the draft, so the text box is not rebuilt under the
 * caret. Save, cancel, delete and group selection are left to the actions object.
 */
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using VelreVan.Manage.Pbx;
using VelreVan.Ui.SelfServe;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui.PbxManage;

/// <summary>
/// PBX Manage's ring-group child screen: the group list with "Add group" beside
/// the section title, and the editor for the selected draft. Members are checkboxes; members
/// no longer on the staff list get a remove button. The delete box says what the rules will lose.
/// </summary>
sealed class RingGroupsScreenPane
{
    private PmRouteActions _actions;

    public const string HeaderBack = "\uE72B";

    /// <summary>
    /// State from the latest Render. It is kept current by name typing so that later edits start
    /// from the newest draft.
    /// </summary>
    private PmRoutesState? _s;
    /// <summary>
    /// The name box of the form on screen. It is null when no draft form is shown, which Render
    /// uses to tell whether focus was in the form.
    /// </summary>
    private TextBox? _name;

    public RingGroupsScreenPane(PmRouteActions a)
    {
        _actions = a;
        Root = new IdStack { Margin = new(16, 8, 16, 16) }.TestId("pm_ring_groups");
    }

    public StackPanel Root { get; }

    /// <summary>
    /// Clears and rebuilds every child of Root from s. When s has no Canon, Root is left empty and
    /// nothing else is built.
    /// </summary>
    public void Render(PmRoutesState s)
    {
        _s = s;
        // Read before Children.Clear, since removing the old box drops its focus. Form uses this
        // flag to put the caret back in the new name box.
        var formFocus = _name?.IsKeyboardFocusWithin == true;
        Root.Children.Clear();
        _name = null;
        var c = s.Canon;
        if (c is null)
        {
            return;
        }
        // Element state for editing groups. Its IsEnabled and Why drive the greyed controls and
        // the explanation line below the list.
        var screen = s.S("ringGroups.edit", "group");
        var head = new DockPanel();
        // Selecting null starts a new, unsaved draft. Form then labels it "add" and shows no
        // delete box.
        var add = PmKit.Action(SsText.T("pmGroupAdd"), s.S("ringGroups.edit"), "pm_groups_add", false, () => _actions.SelectGroup(null), _actions.Why);
        DockPanel.SetDock(add, Dock.Right);
        head.Children.Add(add);
        head.Children.Add(PmKit.Title(SsText.T("pmRingGroupsTitle")));
        Root.Children.Add(head);
        var list = new IdStack { Margin = new(0, 8, 0, 0) }.TestId(PhoneUiElements.Id(PhoneUiElement.PmRingGroupsEdit));
        var groups = PbxRingGroups.Groups(c);
        if (groups.Count == 0)
        {
            list.Children.Add(Kit.Caption(SsText.T("pmGrpEmpty"), 2).TestId("pm_groups_empty"));
        }
        foreach (var g in groups)
        {
            // The summary line joins the strategy text and the member list. Filtering out empty
            // parts means a group with no members shows only the strategy, with no trailing
            // separator. Any strategy other than "sequential" is shown as all-at-once.
            var inner = string.Join(" · ", new[]
            {
                SsText.T(g.Strategy == "sequential" ? "pmGrpInTurn" : "pmGrpAllAtOnce"),
                string.Join(", ", g.Members),
            }.Where(x => x.Length > 0));
            if (!g.Simple)
            {
                inner += " · " + SsText.T("pmWhyWebOnly");
            }
            if (!g.Enabled)
            {
                inner += " · " + SsText.T("pmGroupDisabled");
            }
            var id = g.Id;
            var row = Kit.NavRow(g.Ext + " · " + g.Name, inner, "pm_group_row_" + g.Id, () => _actions.SelectGroup(id));
            // Only the row whose Id matches the selected GroupId gets a 2-pixel border in the
            // brand colour. All other rows have no border.
            row.BorderThickness = new(s.GroupId == g.Id ? 2 : 0);
            row.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "Garvora.Brand.Brand.Brush");
            list.Children.Add(row);
        }
        var why = screen.Why;
        if (why is not null)
        {
            list.Children.Add(PmKit.WhyLine(why, _actions.Why, "pm_groups_why"));
        }
        if (s.GroupDraft is { } d)
        {
            list.Children.Add(Kit.Card(Form(s, c, d, formFocus), 12));
        }
        Root.Children.Add(list);
    }

    /// <summary>
    /// Reports the changed draft and re-renders straight away from a copy of the stored state.
    /// Render then stores that copy as _s, so Cur sees the change on the next edit.
    /// </summary>
    private void Set(PbxRingGroupDraft d)
    {
        _actions.GroupDraft(d);
        if (_s is not null)
        {
            Render(_s with { GroupDraft = d });
        }
    }

    /// <summary>
    /// Builds the editor for draft d. The control handlers capture d from this render, so each one
    /// reads the live draft through Cur and not d itself.
    /// </summary>
    private StackPanel Form(PmRoutesState s, PbxRouteCanon c, PbxRingGroupDraft d, bool focusName)
    {
        var root = new IdStack().TestId("pm_group_form");
        // A draft with no Id, or one whose Id matches no current group, is handled as a new group.
        // It gets the add title and no delete box.
        var group = d.Id is null ? null : PbxRingGroups.Groups(c).FirstOrDefault(x => x.Id == d.Id);
        var screen = s.S("ringGroups.edit", "group");
        // A group that is not Simple turns the form off with the web-only reason, even when
        // editing is otherwise allowed. A screen that is already off keeps its own reason.
        if (screen.IsEnabled && group is not null && !group.Simple)
        {
            screen = PbxElementState.Off("pmWhyWebOnly");
        }
        root.Children.Add(Kit.Label(group is null ? SsText.T("pmGroupAdd") : group.Ext + " · " + group.Name));
        var e = s.Error;
        if (e is not null)
        {
            root.Children.Add(PmKit.Error(SsText.T(e), "pm_group_error"));
            if (s.ErrorWeb)
            {
                root.Children.Add(Kit.TextButton(SsText.T("pmEditWeb"), "pm_group_error_web", _actions.EditWeb));
            }
        }
        root.Children.Add(PmKit.FieldLabel(SsText.T("pmGroupName")));
        _name = PmKit.Field(d.Name, "pm_group_name", 60);
        AutomationProperties.SetName(_name, SsText.T("pmGroupName"));
        var nameBox = _name;
        // Typing updates the stored draft and reports it without calling Set. This avoids a
        // re-render on each keystroke, which would replace the box being typed in.
        _name.TextChanged += (_, _) =>
        {
            if (_s?.GroupDraft is { } cur)
            {
                var typed = cur with { Name = nameBox.Text };
                _s = _s with { GroupDraft = typed };
                _actions.GroupDraft(typed);
            }
        };
        PmKit.Grey(nameBox, screen);
        root.Children.Add(nameBox);
        var strat = new[] { "all", "sequential" };
        // The selection is mapped to "all" unless the draft is "sequential". The handler only acts
        // when the picked value differs from the rendered strategy.
        var seg = Kit.Segmented(strat, d.Strategy == "sequential" ? "sequential" : "all",
            x => SsText.T(x == "all" ? "pmGrpAllAtOnce" : "pmGrpInTurn"),
            x => { if (x != d.Strategy) { Set(Cur(d) with { Strategy = x }); } },
            "pm_group_strategy",
            x => "pm_group_strategy_" + x).TestId("pm_group_strategy");
        foreach (var c0 in seg.Children.OfType<Control>())
        {
            PmKit.Grey(c0, screen);
        }
        root.Children.Add(seg);
        root.Children.Add(PmKit.FieldLabel(SsText.T("pmGroupTimeout")));
        var timeout = new ComboBox
        {
            MinHeight = 32,
            Margin = new(0, 4, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            MinWidth = 160,
        }.TestId("pm_group_timeout");
        AutomationProperties.SetName(timeout, SsText.T("pmGroupTimeout"));
        // Builds 24 choices, from 5 to 120 seconds in steps of 5.
        for (var ss = 5; ss <= 120; ss += 5)
        {
            timeout.Items.Add(new ComboBoxItem { Content = SsText.F("pmRtWaitSec", ("sec", ss)), Tag = ss });
        }
        if (!timeout.Items.OfType<ComboBoxItem>().Any(i => i.Tag is int it && it == d.TimeoutSec))
        {
            // Keep a non-standard value rather than shifting it without asking.
            timeout.Items.Insert(0, new ComboBoxItem { Content = SsText.F("pmRtWaitSec", ("sec", d.TimeoutSec)), Tag = d.TimeoutSec });
        }
        // First cannot fail here, because the step above inserts the draft's value when it is
        // missing. A draft timeout of 7, for example, appears as the first item and is selected.
        // The selection is set before the handler is attached, so it does not trigger Set.
        timeout.SelectedItem = timeout.Items.OfType<ComboBoxItem>().First(i => i.Tag is int it && it == d.TimeoutSec);
        timeout.SelectionChanged += (_, _) =>
        {
            if (timeout.SelectedItem is ComboBoxItem { Tag: int ss } && ss != d.TimeoutSec)
            {
                Set(Cur(d) with { TimeoutSec = ss });
            }
        };
        PmKit.Grey(timeout, screen);
        root.Children.Add(timeout);
        if (screen.Why is { } gww)
        {
            root.Children.Add(PmKit.WhyLine(gww, _actions.Why, "pm_group_why"));
            if (gww == "pmWhyWebOnly")
            {
                root.Children.Add(Kit.TextButton(SsText.T("pmEditWeb"), "pm_group_web", _actions.EditWeb));
            }
        }
        root.Children.Add(Kit.Label(SsText.T("pmGrpMembers"), 12));
        var staff = PbxRoutes.StaffChoices(c);
        foreach (var (v, w) in staff)
        {
            // IsChecked is set in the initializer before the Checked and Unchecked handlers exist,
            // so building the list raises no edits.
            var inG = d.Members.Contains(v);
            var box = new CheckBox
            {
                Content = w,
                IsChecked = inG,
                Margin = new(0, 4, 0, 0),
                MinHeight = 28,
            }.TestId("pm_group_member_" + v);
            AutomationProperties.SetName(box, w + ", " + SsText.T(inG ? "pmGrpRemoveMember" : "pmGrpAddMember"));
            var m = v;
            // Checking adds the member, and Distinct keeps it from being listed twice. Unchecking
            // removes every copy of that value.
            box.Checked += (_, _) => Set(Cur(d) with
            {
                Members = Cur(d).Members.Append(m).Distinct().ToList(),
            });
            box.Unchecked += (_, _) => Set(Cur(d) with
            {
                Members = Cur(d).Members.Where(x => x != m).ToList(),
            });
            PmKit.Grey(box, screen);
            root.Children.Add(box);
        }
        // Members whose value matches no staff choice get a muted text row with a remove button in
        // place of a checkbox.
        foreach (var orphan in d.Members.Where(m => staff.All(x => x.Item1 != m)))
        {
            var row = new DockPanel { Margin = new(0, 4, 0, 0) };
            var rem = Kit.TextButton(SsText.T("pmGrpRemoveMember"), "pm_group_member_remove_" + orphan,
                () => Set(Cur(d) with { Members = Cur(d).Members.Where(x => x != orphan).ToList() }));
            PmKit.Grey(rem, screen);
            DockPanel.SetDock(rem, Dock.Right);
            row.Children.Add(rem);
            row.Children.Add(Kit.Colored(Kit.Text(orphan, "Garvora.Text.Body", 0), "Garvora.Brand.TextMuted.Brush"));
            root.Children.Add(row);
        }
        var save = new WrapPanel { Margin = new(0, 10, 0, 0) };
        // Save is available exactly when the screen is editable and the
        // draft is valid; the why states why not.
        var saveState = screen.IsEnabled && !d.Valid ? PbxElementState.Off("pmErrInvalidField") : screen;
        save.Children.Add(PmKit.Action(SsText.T("pmSave"), saveState, "pm_group_save", true, _actions.SaveGroup, _actions.Why));
        // Cancel selects the draft's own Id again, or null for a new draft, and leaves the
        // restored draft to the actions object.
        save.Children.Add(Kit.TextButton(SsText.T("pmCancel"), "pm_group_cancel", () => _actions.SelectGroup(d.Id)));
        root.Children.Add(save);
        if (focusName)
        {
            _name.Focus();
        }
        if (group is not null)
        {
            root.Children.Add(Delete(s, c, group));
        }
        return root;
    }

    /// <summary>
    /// Prefers the stored draft, which may hold newer typing, and falls back to the draft captured
    /// at render time.
    /// </summary>
    private PbxRingGroupDraft Cur(PbxRingGroupDraft d) => _s?.GroupDraft ?? d;

    /// <summary>
    /// Builds the delete box for a saved group. It states that the extension will be freed and,
    /// when rules use it, how many rules will be switched off.
    /// </summary>
    private UIElement Delete(PmRoutesState s, PbxRouteCanon c, PbxRingGroup g)
    {
        var screen = s.S("ringGroups.edit", "group");
        var uses = PbxRingGroups.RulesUsing(c, g.Ext);
        var box = new IdStack { Margin = new(0, 16, 0, 0) }.TestId("pm_group_delete_box");
        box.Children.Add(Kit.Label(SsText.F("pmGrpDeleteTitle", ("name", g.Name))));
        box.Children.Add(Kit.Caption(SsText.T("pmDelWhatHappens"), 4));
        box.Children.Add(Kit.Caption(SsText.F("pmDelNumberFreed", ("ext", g.Ext)), 2));
        // The warning appears only when at least one rule uses the group's extension.
        if (uses > 0)
        {
            box.Children.Add(Kit.Colored(Kit.Caption(SsText.F("pmDelRulesOff", ("n", uses)), 2),
                "Garvora.Brand.Warning.Brush").TestId("pm_group_delete_rules"));
        }
        var act = new PmHoldButton(SsText.T("pmDeleteForever"), "pm_group_delete", _actions.DeleteGroup);
        PmKit.Grey(act.Button, screen);
        box.Children.Add(act);
        if (screen.Why is { } why)
        {
            box.Children.Add(PmKit.WhyLine(why, _actions.Why, "pm_group_delete_why"));
        }
        return box;
    }
}
