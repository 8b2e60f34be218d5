/*
 * Builds the two-step Add-staff sheet as a WPF tree and rebuilds the whole tree on every Render
 * call from a PmStaffAddView. Before clearing, Render reads the text and selections out of the
 * previous controls so that typed values survive each rebuild. Step 1 collects the name, the
 * extension, an optional external number and trunk, and the bound person, then passes them to the
 * Create callback. Any other step shows the ways to reach the new staff member: an email invite, a
 * self-serve note, and desk-phone details with copy buttons. Every user action goes out through
 * PmStaffAddActions; the pane keeps only the kind toggle, the current controls and the last view.
 */
using System;
using System.Linq;
using VelreVan.Manage.Pbx;
using VelreVan.UiModel;
using Garvora.UI.Controls;
using VisualPbxManifest = VelreVan.Ui.SelfServe.SsText;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace VelreVan.Ui.PbxManage;

/// <summary>
/// Create receives, in order: the external flag, the name, the trimmed extension, the person Tag
/// (null for the none entry), the number text, and the trunk Tag (null when no trunk is selected).
/// </summary>
internal sealed record PmStaffAddActions(Action<bool, string, string, string?, string, string?> Create,
    Action<string> Invite, Action DeskPassword, Action Done, Action Close, Action<string> Why,
    Action<string> Copy);

/// <summary>The Add-staff sheet: Who (name + local extension; external adds the
/// phone number and the trunk it dials through) then How you reach them (invite,
/// own app, desk phone).</summary>
internal sealed class StaffAddSheetPane
{
    private readonly PmStaffAddActions _a;
    /// <summary>
    /// The internal-or-external choice is held here and not in the view, so it survives re-renders
    /// and new views.
    /// </summary>
    private bool _external;
    /// <summary>
    /// These fields point at controls from the latest render that created them and are never reset.
    /// For example, after switching from external back to app, _number still holds the old box, so
    /// its text is restored if the user toggles external on again.
    /// </summary>
    private TextBox? _name, _ext, _number, _email;
    private ComboBox? _person, _trunk;
    private PmStaffAddView? _view;

    public StaffAddSheetPane(PmStaffAddActions actions)
    {
        var body = new StackPanel { Margin = new Thickness(16, 8, 16, 16) };
        _a = actions;
        Root = body;
    }

    public StackPanel Root { get; }

    public void Render(PmStaffAddView v)
    {
        // Values are read from the outgoing controls before Root is cleared. Each read is null on
        // the first render or when that control has never been built.
        var name = _name?.Text;
        var ext = _ext?.Text;
        var personSub = (_person?.SelectedItem as ComboBoxItem)?.Tag as string;
        var number = _number?.Text;
        var trunk = (_trunk?.SelectedItem as ComboBoxItem)?.Tag as string;
        var email = _email?.Text;
        // The consistency check corrects one colliding suggestion.
        if (v.ErrorField == "extension" && _view?.Suggested != v.Suggested) ext = v.Suggested;
        // Assigned only after the Suggested comparison above. For example, if the last view
        // suggested 201 and this one suggests 202 with ErrorField "extension", the box becomes
        // 202. If Suggested is unchanged, the user's text stays.
        _view = v;
        Root.Children.Clear();

        var head = new DockPanel();
        var close = Kit.TextButton(VisualPbxManifest.T("pmCancel"), "pm_staff_add_close", _a.Close);
        DockPanel.SetDock(close, Dock.Right);
        head.Children.Add(close);
        head.Children.Add(PmKit.Title(VisualPbxManifest.T("pmStaffAddTitle")));
        Root.Children.Add(head);

        if (v.Step == 1)
        {
            var who = new IdStack();
            who.Children.Add(Kit.Label(VisualPbxManifest.T("pmAddWho"), 4));
            // Choosing a kind stores it and immediately re-renders the last view, which adds or
            // drops the number and trunk rows.
            who.Children.Add(Kit.Segmented(new[] { false, true }, _external,
                x => VisualPbxManifest.T(x ? "pmKindExternal" : "pmKindApp"),
                x => { _external = x; if (_view is { } cur) Render(cur); },
                "pm_staff_add_kind", x => x ? "pm_staff_add_kind_external" : "pm_staff_add_kind_app"));

            _name = PmKit.Field(name, "pm_staff_add_name", 120);
            AutomationProperties.SetName(_name, VisualPbxManifest.T("pmFieldName"));
            who.Children.Add(PmKit.FieldLabel(VisualPbxManifest.T("pmFieldName")));
            who.Children.Add(_name);
            // The suggestion only fills the box when there was no previous box. An emptied box
            // yields "" rather than null, so it stays empty.
            _ext = PmKit.Field(ext ?? v.Suggested, "pm_staff_add_ext", 6);
            AutomationProperties.SetName(_ext, VisualPbxManifest.T("pmFieldExtension"));
            who.Children.Add(PmKit.FieldLabel(VisualPbxManifest.T("pmFieldExtension")));
            who.Children.Add(_ext);
            who.Children.Add(Kit.Caption(VisualPbxManifest.T("pmFieldExtensionHint"), 2));
            PmKit.Mark(_ext, v.ErrorField == "extension");

            if (_external)
            {
                _number = PmKit.Field(number, "pm_staff_add_number", 32);
                AutomationProperties.SetName(_number, VisualPbxManifest.T("pmFieldPhoneNumber"));
                who.Children.Add(PmKit.FieldLabel(VisualPbxManifest.T("pmFieldPhoneNumber")));
                who.Children.Add(_number);
                PmKit.Mark(_number, v.ErrorField == "externalNumber");
                _trunk = new ComboBox { MinHeight = 32, Margin = new Thickness(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Stretch }
                    .TestId("pm_staff_add_trunk");
                AutomationProperties.SetName(_trunk, VisualPbxManifest.T("pmFieldViaTrunk"));
                foreach (var (sub, label) in v.Trunks) _trunk.Items.Add(new ComboBoxItem { Content = label, Tag = sub });
                // Reselects the previously chosen trunk if it is still listed, otherwise the first
                // trunk. With no trunks, SelectedItem is null and Create gets a null trunk.
                _trunk.SelectedItem = _trunk.Items.OfType<ComboBoxItem>()
                                         .FirstOrDefault(i => i.Tag as string == trunk)
                                     ?? _trunk.Items.OfType<ComboBoxItem>().FirstOrDefault();
                who.Children.Add(PmKit.FieldLabel(VisualPbxManifest.T("pmFieldViaTrunk")));
                who.Children.Add(_trunk);
                PmKit.Mark(_trunk, v.ErrorField == "via");
                if (v.Trunks.Count == 0)
                    who.Children.Add(Kit.Caption(VisualPbxManifest.T("pmTrkEmpty"), 2).TestId("pm_staff_add_no_trunks"));
            }

            Root.Children.Add(who.TestId("pm_staff_add_who"));

            // The bind state is computed with a flag saying whether a people list was supplied at
            // all.
            var state = PbxStaffModel.BindState(v.Ctx, v.Overview, v.People is not null);
            var bindArea = new StackPanel();
            _person = new ComboBox { MinHeight = 32, Margin = new Thickness(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Stretch }
                .TestId(PhoneUiElements.Id(PhoneUiElement.PmStaffBindPerson));
            AutomationProperties.SetName(_person, VisualPbxManifest.T("pmFieldPerson"));
            // The none entry goes first with a null Tag. A null personSub therefore matches it,
            // and Items[0] is the same entry used as the fallback.
            _person.Items.Add(new ComboBoxItem { Content = VisualPbxManifest.T("pmFieldPersonNone"), Tag = null });
            foreach (var p in v.People ?? Array.Empty<PbxPerson>())
                _person.Items.Add(new ComboBoxItem { Content = p.Name, Tag = p.Sub });
            _person.SelectedItem = _person.Items.OfType<ComboBoxItem>()
                                       .FirstOrDefault(i => i.Tag as string == personSub)
                                   ?? _person.Items[0];
            bindArea.Children.Add(PmKit.FieldLabel(VisualPbxManifest.T("pmFieldPerson")));
            bindArea.Children.Add(_person);
            PmKit.Grey(_person, state);
            // A reason line appears only when binding is disabled and the state carries a reason.
            if (!state.IsEnabled && state.Why is { } bindWhy)
                bindArea.Children.Add(PmKit.WhyLine(bindWhy, _a.Why, "pm_staff_add_bind_why"));
            PmKit.Mark(_person, v.ErrorField == "person");
            Root.Children.Add(bindArea);

            if (v.Error is { } whoError)
                Root.Children.Add(PmKit.Error(VisualPbxManifest.T(whoError), "pm_staff_add_error"));
            var create = Kit.Button(v.Busy ? VisualPbxManifest.T("pmSaving") : VisualPbxManifest.T("pmAddCreate"), true, "pm_staff_add_create",
                () =>
                {
                    // The extension is trimmed before checking. An empty extension skips the local
                    // check and is passed to Create as "". A non-empty invalid one re-renders with
                    // an error instead of calling Create.
                    var extension = _ext?.Text?.Trim() ?? "";
                    if (extension.Length > 0 && !PbxStaffModel.ValidExtension(extension))
                    {
                        if (_view is { } cur)
                            Render(cur with { Error = "pmErrInvalidField", ErrorField = "extension" });
                        return;
                    }
                    _a.Create(_external, _name?.Text ?? "", extension,
                        (_person?.SelectedItem as ComboBoxItem)?.Tag as string,
                        _number?.Text ?? "",
                        (_trunk?.SelectedItem as ComboBoxItem)?.Tag as string);
                });
            create.Margin = new Thickness(0, 12, 0, 0);
            // The button is disabled while busy or when the staff.add state is off, independent of
            // whether the fields are filled.
            create.IsEnabled = !v.Busy && PbxStaffModel.State("staff.add", v.Ctx, v.Overview).IsEnabled;
            Root.Children.Add(create);
            // Ends step 1. Any Step value other than 1 falls through to the result layout below.
            return;
        }

        // Step 2: the result.
        var done = new IdStack();
        // The header shows as "extension · display", and only when a created entry is present.
        if (v.Created is { } c)
            done.Children.Add(Kit.Text(c.Extension + " · " + c.Display, "Garvora.Text.Section", 4));
        done.Children.Add(Kit.Label(VisualPbxManifest.T("pmAddHow"), 8));

        var invite = PbxStaffModel.State("staff.invite", v.Ctx, v.Overview);
        var connect = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        connect.Children.Add(Kit.Text(VisualPbxManifest.T("pmHowInvite"), "Garvora.Text.Body"));
        connect.Children.Add(Kit.Caption(VisualPbxManifest.T("pmHowInviteHint"), 0));
        // Once an invite is sent, the email box and send action are replaced by a waiting line.
        if (v.InviteSent)
            connect.Children.Add(PmKit.DotLine(PbxLevel.Warn, VisualPbxManifest.T("pmInviteWaiting")).TestId("pm_staff_add_invite_waiting"));
        else
        {
            _email = PmKit.Field(email, "pm_staff_add_email", 254);
            AutomationProperties.SetName(_email, VisualPbxManifest.T("pmFieldEmail"));
            connect.Children.Add(PmKit.FieldLabel(VisualPbxManifest.T("pmFieldEmail")));
            connect.Children.Add(_email);
            PmKit.Grey(_email, invite);
            PmKit.Mark(_email, v.ErrorField == "email");
            // While busy, the invite action is forced off with the busy reason instead of its own
            // state.
            connect.Children.Add(PmKit.Action(VisualPbxManifest.T("pmInviteSend"),
                v.Busy ? PbxElementState.Off("pmWhyBusy") : invite, PhoneUiElements.Id(PhoneUiElement.PmStaffInvite), true,
                () => _a.Invite(_email?.Text ?? ""), _a.Why));
        }
        done.Children.Add(Kit.Card(connect, 4));

        var self = new StackPanel();
        self.Children.Add(Kit.Text(VisualPbxManifest.T("pmHowSelf"), "Garvora.Text.Body"));
        self.Children.Add(Kit.Caption(VisualPbxManifest.T(v.SelfOff ? "pmHowSelfOff" : "pmHowSelfHint"), 0));
        done.Children.Add(Kit.Card(self, 8));

        var desk = new StackPanel();
        desk.Children.Add(Kit.Text(VisualPbxManifest.T("pmHowDesk"), "Garvora.Text.Body"));
        // One-time credentials show login and server when present. The password is shown only
        // while not wiped, revealed in plain text with a copy button.
        if (v.OneTime is { } ot)
        {
            if (ot.Login is { } login) desk.Children.Add(Line(VisualPbxManifest.T("pmFieldLogin"), login, "pm_staff_add_login"));
            if (ot.Server is { } server) desk.Children.Add(Line(VisualPbxManifest.T("pmFieldServer"), server, "pm_staff_add_server"));
            if (ot.Password is { IsWiped: false } secret) desk.Children.Add(Line(VisualPbxManifest.T("pmDeskPassword"), secret.Reveal(), "pm_staff_add_password"));
            desk.Children.Add(Kit.Caption(VisualPbxManifest.T("pmDeskShownOnce"), 4));
        }
        else if (v.FromCard && v.Created is { Kind: not "external" })
        {
            desk.Children.Add(Kit.Caption(VisualPbxManifest.T("pmNewPasswordDone"), 2));
            desk.Children.Add(PmKit.Action(VisualPbxManifest.T("pmNewPassword"),
                v.Busy ? PbxElementState.Off("pmWhyBusy") : PbxStaffModel.State("staff.resetPassword", v.Ctx, v.Overview),
                "pm_staff_add_desk_reset", false, _a.DeskPassword, _a.Why));
        }
        done.Children.Add(Kit.Card(desk, 8));

        Root.Children.Add(done.TestId("pm_staff_add_connect"));
        if (v.Error is { } doneError)
            Root.Children.Add(PmKit.Error(VisualPbxManifest.T(doneError), "pm_staff_add_error"));
        var doneButton = Kit.Button(VisualPbxManifest.T("pmDone"), true, "pm_staff_add_done", _a.Done);
        doneButton.Margin = new Thickness(0, 12, 0, 0);
        Root.Children.Add(doneButton);
    }

    /// <summary>
    /// Builds one caption-and-value row. The value sits in a borderless read-only text box so it
    /// can be selected, and the copy button passes the captured value to Copy under the id testId
    /// plus "_copy".
    /// </summary>
    private DockPanel Line(string label, string value, string testId)
    {
        var row = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
        var copy = Kit.TextButton(VisualPbxManifest.T("pmCopy"), testId + "_copy", () => _a.Copy(value));
        DockPanel.SetDock(copy, Dock.Right);
        row.Children.Add(copy);
        var stack = new StackPanel();
        stack.Children.Add(Kit.Caption(label));
        stack.Children.Add(new TextBox { Text = value, IsReadOnly = true, BorderThickness = new Thickness(0), Background = System.Windows.Media.Brushes.Transparent }.TestId(testId));
        row.Children.Add(stack);
        return row;
    }
}
