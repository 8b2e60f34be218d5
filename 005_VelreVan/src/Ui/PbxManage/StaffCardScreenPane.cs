/*
 * Builds the staff card as WPF controls inside Root from a PmStaffCardView, with these cards: a
 * header (title, state, bound person, and either a rename action or an inline edit form), the
 * connected devices, the ring toggles, a translate row, access actions (password, disable,
 * delete), a calls row and a fire row, plus a one-time credentials block when the view carries
 * one. Each Render clears Root and rebuilds everything. The last view is kept so that toggling
 * Editing can rebuild with the same data. Actions are not carried out here; they are passed to the
 * PmStaffCardActions callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using VelreVan.Manage.Pbx;
using VelreVan.Ui.SelfServe;
using VelreVan.UiModel;
using Garvora.UI.Contracts;
using Garvora.UI.Controls;
namespace VelreVan.Ui.PbxManage;
/// <summary>
/// Карточка сотрудника: голова + устройства + кольца + доступ + одноразовые данные входа.
/// Данные — <see cref="PbxStaffModel"/> по <c>PbxStaffOp</c>; действия — через <see cref="PmStaffCardActions"/>.
/// </summary>
internal sealed class StaffCardScreenPane
{
    public const string HeaderBack = "\uE72B";
    private readonly PmStaffCardActions _a;
    /// <summary>
    /// True while the header shows the inline edit form; _name, _ext and _person are non-null only
    /// after a Render in edit mode.
    /// </summary>
    private bool _editing;
    private TextBox? _name;
    private TextBox? _ext;
    private ComboBox? _person;
    /// <summary>
    /// Last rendered view, reused by the Editing setter to rebuild without new data.
    /// </summary>
    private PmStaffCardView? _view;

    public StaffCardScreenPane(PmStaffCardActions actions) { _a = actions; }
    public StackPanel Root { get; } = new IdStack { Margin = new Thickness(16, 8, 16, 16) }
        .TestId(PhoneUiElements.Id(PhoneUiElement.PmStaffCard));
    /// <summary>
    /// Setting this rebuilds immediately from the last view; before the first Render it only stores
    /// the flag.
    /// </summary>
    public bool Editing
    {
        get => _editing;
        set
        {
            _editing = value;
            if (_view is { } v) Render(v);
        }
    }
    public void Render(PmStaffCardView v)
    {
        // Values typed in the old edit controls are read before Root is cleared, so a rebuild with
        // a new view (for example one carrying a save error) keeps the user's input.
        var editing = _editing;
        var name = editing ? _name?.Text : null;
        var ext = editing ? _ext?.Text : null;
        var personSub = editing ? (_person?.SelectedItem as ComboBoxItem)?.Tag as string : null;
        // The person combo's Tag holds a bool meaning "the user changed the selection"; only then
        // is their pick carried over instead of op.StaffSub.
        bool sub = editing && _person?.Tag is bool v2 && v2;
        // Outside edit mode the fields are dropped, so entering edit mode again starts from the
        // model values rather than old text.
        if (!editing) { _name = null; _ext = null; _person = null; }
        _view = v;
        Root.Children.Clear();
        var row = v.Row; var op = row.Op;
        var head = new StackPanel();
        head.Children.Add(PmKit.Title(op.Extension + " · " + op.Display));
        var state = PbxStaffModel.StateText(row, PmKit.T, v.Zone);
        if (state is not null) head.Children.Add(Kit.Caption(state, 2));
        var person = PbxStaffModel.PersonText(row, PmKit.T);
        if (person is not null) head.Children.Add(Kit.Caption(person, 2));
        PbxElementState S(string id) => PbxStaffModel.State(id, v.Ctx, v.Overview);
        var renameState = S("staff.rename");
        var bind = PbxStaffModel.BindState(v.Ctx, v.Overview, v.People is not null);
        // Rename only flips Editing; the setter then rebuilds the card with the edit form.
        if (!editing) head.Children.Add(PmKit.Action(SsText.T("pmRename"), renameState, PhoneUiElements.Id(PhoneUiElement.PmStaffRename), false, () => Editing = true, _a.Why));
        else
        {
            // name is null on the first edit render because the fields were cleared, so the box
            // falls back to op.Name.
            _name = PmKit.Field(name ?? op.Name, "pm_staff_card_name", 120);
            AutomationProperties.SetName(_name, SsText.T("pmFieldName"));
            _ext = PmKit.Field(ext ?? op.Extension, "pm_staff_card_ext", 6);
            AutomationProperties.SetName(_ext, SsText.T("pmFieldExtension"));
            head.Children.Add(PmKit.FieldLabel(SsText.T("pmFieldName"))); head.Children.Add(_name);
            head.Children.Add(PmKit.FieldLabel(SsText.T("pmFieldExtension"))); head.Children.Add(_ext);
            // Highlights the extension box only when the view reports the error on the "extension"
            // field.
            PmKit.Mark(_ext, v.ErrorField == "extension");
            _person = new ComboBox { MinHeight = 32, Margin = new Thickness(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Stretch }.TestId(PhoneUiElements.Id(PhoneUiElement.PmStaffBindPerson));
            AutomationProperties.SetName(_person, SsText.T("pmFieldPerson"));
            // The "none" item has a null Tag and is the fallback selection at the end of this
            // block.
            _person.Items.Add(new ComboBoxItem { Content = SsText.T("pmFieldPersonNone"), Tag = null });
            // Example: the user picks person "b" and the save fails; on rebuild sub is true, so
            // current is "b" and not the stored StaffSub.
            var current = sub ? personSub : op.StaffSub;
            foreach (var ish in v.People ?? Array.Empty<PbxPerson>()) _person.Items.Add(new ComboBoxItem { Content = ish.Name, Tag = ish.Sub });
            // When the current sub is not in the loaded people list, or the list is null, an extra
            // item is added so the existing binding still shows as selected.
            if (current is not null && (v.People is null || !v.People.Any(p => p.Sub == current)))
            {
                _person.Items.Add(new ComboBoxItem { Content = row.Person ?? SsText.F("pmStaffPerson", ("name", "…")), Tag = current });
            }
            // Picks the item whose Tag matches current, else the "none" item at index 0.
            _person.SelectedItem = _person.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (i.Tag as string) == current) ?? _person.Items[0];
            _person.Tag = sub;
            // The handler is attached after the selection above, so that programmatic selection
            // does not mark the combo as changed.
            _person.SelectionChanged += (_, _) => _person.Tag = true;
            head.Children.Add(PmKit.FieldLabel(SsText.T("pmFieldPerson"))); head.Children.Add(_person);
            PmKit.Grey(_person, bind);
            if (!bind.IsEnabled && bind.Why is not null) head.Children.Add(PmKit.WhyLine(bind.Why, _a.Why, "pm_staff_card_bind_why"));
            if (v.Error is { } err) head.Children.Add(PmKit.Error(SsText.T(err), "pm_staff_card_error"));
            var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            // SaveHead reads the live controls at click time: empty strings stand in for missing
            // boxes, and the final flag tells it whether the person was actually changed.
            var save = Kit.Button(v.Busy ? SsText.T("pmSaving") : SsText.T("pmSave"), true, "pm_staff_card_save", () => _a.SaveHead(_name?.Text ?? "", _ext?.Text ?? "", (_person?.SelectedItem as ComboBoxItem)?.Tag as string, _person?.Tag is bool && (bool)_person.Tag));
            save.IsEnabled = !v.Busy; actions.Children.Add(save);
            // Cancel leaves edit mode; the rebuild clears the fields, so the typed input is
            // discarded.
            var cancel = Kit.TextButton(SsText.T("pmCancel"), "pm_staff_card_cancel", () => Editing = false);
            actions.Children.Add(cancel);
            head.Children.Add(actions);
        }
        Root.Children.Add(Kit.Card(head).TestId("pm_staff_card_head"));
        if (v.Message is { } msg) Root.Children.Add(Kit.Caption(msg, 8).TestId("pm_staff_card_message"));
        // In edit mode the error is already shown inside the header card, so it is shown here only
        // outside edit mode.
        if (!editing && v.Error is { } err2) Root.Children.Add(PmKit.Error(SsText.T(err2), "pm_staff_card_error"));
        if (v.OneTime is { } once) Root.Children.Add(OneTimeBlock(once));
        var devices = new StackPanel();
        devices.Children.Add(Kit.Label(SsText.T("pmLightPhones"), 0));
        // Staff that is not migrated has no connection list, so one connection is built from the
        // op itself: Kind "external" becomes "external" and any other kind becomes "account".
        var conns = !op.Migrated ? new[] { new PbxStaffConn(op.Id, op.Kind == "external" ? "external" : "account", op.Enabled, null, null, op.ExternalNumber) } : op.Connections;
        foreach (var c in conns)
        {
            // Health and registration are matched by connection id; either one stays null when the
            // view lacks the data or the id.
            var dev = v.Health?.FirstOrDefault(x => x.ConnectionId == c.Id);
            var reg = v.Regs?.FirstOrDefault(x => x.ConnectionId == c.Id);
            var name3 = c.IsAccount ? (c.Label ?? PmKit.Platform(c.Platform)) : (c.Number ?? SsText.T("pmKindExternal"));
            var bits = new List<string>();
            // A disabled connection shows only "disabled"; registration status is shown for
            // enabled accounts that have registration data.
            if (!c.Enabled) bits.Add(SsText.T("pmStateDisabled"));
            else if (c.IsAccount && reg is not null) bits.Add(SsText.T(reg.Registered ? "pmDevRegistered" : "pmDevNotRegistered"));
            // A health string other than ok, degraded or broken is shown as the unknown reason.
            if (dev is not null) bits.Add(SsText.T(dev.Health switch { "ok" => "pmDevHealthOk", "degraded" => "pmDevHealthDegraded", "broken" => "pmDevHealthBroken", _ => "pmWhyUnknown" }));
            // External numbers are plain info rows; only accounts become navigable rows that open
            // the device.
            if (!c.IsAccount) devices.Children.Add(Kit.InfoRow(name3, bits.Count > 0 ? string.Join(" · ", bits) : null).TestId("pm_staff_card_device_" + c.Id));
            else
            {
                var nav = Kit.NavRow(name3, bits.Count > 0 ? string.Join(" · ", bits) : null, "pm_staff_card_device_" + c.Id, () => _a.OpenDevice(c.Id));
                // The status dot is inserted at the left only when the nav row's content is a
                // DockPanel; a connection without health data gets the Unknown level.
                if (nav.Content is DockPanel dp)
                {
                    var dot = PmKit.Dot(dev is null ? PbxLevel.Unknown : PbxStaffModel.LevelOf(dev.Health), 10);
                    dot.Margin = new Thickness(0, 0, 10, 0); DockPanel.SetDock(dot, Dock.Left);
                    dp.Children.Insert(0, dot);
                }
                devices.Children.Add(nav);
            }
        }
        if (conns.Count == 0) devices.Children.Add(Kit.Caption(SsText.T("pmFilterNoPhone"), 4));
        devices.Children.Add(PmKit.Action(SsText.T("pmCardConnectMore"), S("staff.add"), "pm_staff_card_connect_more", false, _a.ConnectMore, _a.Why));
        Root.Children.Add(Kit.Card(devices, 12).TestId("pm_staff_card_devices"));
        var ring = new StackPanel();
        ring.Children.Add(Kit.Label(SsText.T("pmCardRings"), 0));
        ring.Children.Add(Kit.Caption(SsText.T("pmRingAll"), 2));
        var rs = PbxStaffModel.RingToggleState(op, v.Ctx, v.Overview);
        var toggles = new IdStack().TestId(PhoneUiElements.Id(PhoneUiElement.PmStaffRingToggle));
        // Switches are built from op.Connections only, so the connection built for non-migrated
        // staff gets no toggle here.
        foreach (var c in op.Connections)
        {
            var label = c.IsAccount ? (c.Label ?? PmKit.Platform(c.Platform)) : (c.Number ?? SsText.T("pmKindExternal"));
            var id = c.Id;
            var sw = Kit.Switch(label, null, c.Enabled, "pm_staff_ring_" + id, on => _a.RingToggle(id, on));
            // While busy, every switch is greyed with the busy reason instead of the ring toggle
            // state.
            PmKit.Grey(sw, v.Busy ? PbxElementState.Off("pmWhyBusy") : rs);
            toggles.Children.Add(sw);
        }
        ring.Children.Add(toggles);
        // The reason line appears only when at least one connection exists, counting the one built
        // for non-migrated staff.
        if (!rs.IsEnabled && rs.Why is not null && op.Connections.Count + (!op.Migrated ? 1 : 0) > 0)
            ring.Children.Add(PmKit.WhyLine(rs.Why, _a.Why, "pm_staff_ring_why"));
        ring.Children.Add(Kit.Caption(SsText.T("pmScheduleWeb"), 4));
        Root.Children.Add(Kit.Card(ring, 12).TestId("pm_staff_card_ring"));
        // The subtitle is the translate text, followed by " — " and the reason when a reason key
        // is present.
        var tr = SsText.T(v.Translate.Key) + (v.Translate.WhyKey is null ? "" : " — " + SsText.T(v.Translate.WhyKey));
        Root.Children.Add(Kit.NavRow(SsText.T("pmCardTranslate"), tr, "pm_staff_card_translate", _a.Translate));
        var access = new StackPanel();
        access.Children.Add(Kit.Label(SsText.T("pmCardAccess"), 0));
        var buttons = new WrapPanel();
        var resetState = S("staff.resetPassword");
        // One button serves both cases: "new password" for enabled staff and "enable back" for
        // disabled staff, and both call ResetPassword.
        buttons.Children.Add(PmKit.Action(SsText.T(op.Enabled ? "pmNewPassword" : "pmEnableBack"), v.Busy ? PbxElementState.Off("pmWhyBusy") : resetState, PhoneUiElements.Id(PhoneUiElement.PmStaffResetPassword), false, _a.ResetPassword, _a.Why));
        // Disable is offered only while the staff member is enabled.
        if (op.Enabled) buttons.Children.Add(PmKit.Action(SsText.T("pmDisableReversible"), v.Busy ? PbxElementState.Off("pmWhyBusy") : S("staff.disable"), PhoneUiElements.Id(PhoneUiElement.PmStaffDisable), false, _a.Disable, _a.Why));
        var del = PmKit.Action(SsText.T("pmDeleteForever"), v.Busy ? PbxElementState.Off("pmWhyBusy") : S("staff.delete"), PhoneUiElements.Id(PhoneUiElement.PmStaffDelete), false, _a.Delete, _a.Why);
        // The danger colour applies only when the returned element is a Button; it is set as a
        // resource reference.
        if (del is Button b1) b1.SetResourceReference(Control.ForegroundProperty, "Garvora.Brand.Danger.Brush");
        buttons.Children.Add(del);
        access.Children.Add(buttons);
        Root.Children.Add(Kit.Card(access, 12).TestId("pm_staff_card_access"));
        Root.Children.Add(Kit.NavRow(SsText.T("pmCardCalls"), null, PhoneUiElements.Id(PhoneUiElement.PmStaffCalls), _a.Calls));
        var fire = PbxStaffModel.FireState(v.Ctx, v.Overview);
        // A click opens the web page only when the reason is "pmWhyWebOnly"; with any other reason
        // it shows that reason, and with none it does nothing.
        var fireBtn = Kit.NavRow(SsText.T("pmStaffFireWeb"), fire.Why is null ? null : SsText.T(fire.Why), PhoneUiElements.Id(PhoneUiElement.PmStaffFire), () => { if (fire.Why == "pmWhyWebOnly") _a.FireWeb(); else if (fire.Why is { } w) _a.Why(w); });
        // The fire row is dimmed whatever its state.
        fireBtn.Opacity = 0.55;
        if (fire.Why is { } fw) AutomationProperties.SetHelpText(fireBtn, SsText.T(fw));
        Root.Children.Add(fireBtn);
    }
    /// <summary>
    /// Each credential line appears only when present; the password is revealed only if it has not
    /// been wiped.
    /// </summary>
    private Border OneTimeBlock(PmOneTime once)
    {
        var p = new StackPanel();
        p.Children.Add(Kit.Label(SsText.T("pmDeskPassword"), 0));
        if (once.Login is { } login) p.Children.Add(Line(SsText.T("pmFieldLogin"), login, "pm_staff_once_login"));
        if (once.Server is { } server) p.Children.Add(Line(SsText.T("pmFieldServer"), server, "pm_staff_once_server"));
        if (once.Password is { IsWiped: false } once2) p.Children.Add(Line(SsText.T("pmFieldPassword"), once2.Reveal(), "pm_staff_once_password"));
        p.Children.Add(Kit.Caption(SsText.T("pmDeskShownOnce"), 6));
        return Kit.Card(p, 12).TestId("pm_staff_once");
    }
    /// <summary>
    /// One labelled value row: a copy button docked right, and a read-only borderless text box so
    /// the value can still be selected.
    /// </summary>
    private DockPanel Line(string label, string value, string testId)
    {
        var dp = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
        var copy = Kit.TextButton(SsText.T("pmCopy"), testId + "_copy", () => _a.Copy(value));
        DockPanel.SetDock(copy, Dock.Right); dp.Children.Add(copy);
        var sp = new StackPanel();
        sp.Children.Add(Kit.Caption(label, 0));
        sp.Children.Add(new TextBox { Text = value, IsReadOnly = true, BorderThickness = new Thickness(0), Background = Brushes.Transparent }.TestId(testId));
        dp.Children.Add(sp);
        return dp;
    }
}
