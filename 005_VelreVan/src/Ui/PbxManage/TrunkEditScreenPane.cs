/*
 * Builds and refreshes a WPF pane for editing one PBX trunk. Open creates fresh field and password
 * editors for a trunk, and it assembles the fixed section layout only once. Render then refills
 * the title, password, caller-ID and save sections from each PmTrunkEditView snapshot. Edits call
 * Changed, which re-renders when the register mode flips and otherwise clears a shown field error
 * or erased notice in place. Render, Save and Changed do nothing until Open has created the
 * editors.
 */
using System.Windows;
using System.Windows.Controls;
using VelreVan.Ui.SelfServe;
using VelreVan.UiModel;
using Garvora.UI.Controls;
using Manage = VelreVan.Manage.Pbx;

namespace VelreVan.Ui.PbxManage;

internal sealed class TrunkEditScreenPane
{
	private PmTrunkEditActions _actions;
	public const string HeaderBack = "\uE72B";

	public StackPanel Root { get; } = new() {
		Margin = new Thickness(16, 8, 16, 16)
	};

	private PmTrunkFields? _fields;
	private PmPasswordField? _password;
	private readonly Border _fieldsHost = new();
	private readonly StackPanel _top = new();
	private readonly StackPanel _editWhy = new();
	private readonly StackPanel _pwd = new();
	private readonly StackPanel _cid = new();
	private readonly StackPanel _bottom = new();
	/// <summary>
	/// Set by the Replace action so Render shows the password editor instead of the button; Open
	/// resets it for each trunk.
	/// </summary>
	private bool _replacing;
	/// <summary>
	/// Register mode at the last Render, which Changed compares with the current mode to detect a
	/// switch.
	/// </summary>
	private bool _renderedRegister;
	/// <summary>
	/// The erased notice from the last Render, kept so Changed can hide it without rebuilding the
	/// pane.
	/// </summary>
	private TextBlock? _erased;
	/// <summary>
	/// Last rendered snapshot; it stays null until the first Render, so Changed checks it.
	/// </summary>
	private PmTrunkEditView _view = null!;

	public TrunkEditScreenPane(PmTrunkEditActions a) => _actions = a;

	public bool HasPassword => _password?.Present == true;

	public void Open(Manage.Pbx.PbxTrunk trunk)
	{
		// Clears the outgoing editor's password before it is replaced by a new one.
		_password?.Wipe();
		_replacing = false;
		_fields = new PmTrunkFields(Manage::PbxTrunkForm.Of(trunk), false, Changed);
		_password = new PmPasswordField("pm_trunk_edit_password", Changed);
		_fieldsHost.Child = _fields.Root;
		// Later opens only swap the fields host child; Render refills the section contents each
		// time.
		if (Root.Children.Count > 0)
			return;
		Root.Children.Add(_top);
		var category = new IdStack().TestId(PhoneUiElements.Id(PhoneUiElement.PmTrunkEdit));
		category.Children.Add(_fieldsHost);
		category.Children.Add(_editWhy);
		Root.Children.Add(category);
		Root.Children.Add(
			Kit.Card(_pwd, 10).TestId(PhoneUiElements.Id(PhoneUiElement.PmTrunkPasswordReplace)));
		Root.Children.Add(
			Kit.Card(_cid, 10).TestId(PhoneUiElements.Id(PhoneUiElement.PmTrunkCidRules)));
		Root.Children.Add(_bottom);
	}

	public void Wipe()
	{
		_password?.Wipe();
	}

	public void Render(PmTrunkEditView v)
	{
		_view = v;
		// The snapshot is stored even before Open, so a later re-render can use it.
		if (_fields is null || _password is null)
			return;
		var t = v.Trunk;
		_top.Children.Clear();
		_top.Children.Add(PmKit.Title(SsText.T("pmTrunkEditTitle")));
		_top.Children.Add(Kit.Caption(t.Name, 2));
		if (v.Error is { } error)
			_top.Children.Add(PmKit.Error(SsText.T(error), "pm_trunk_edit_error"));
		// The "trunk.edit" state controls both whether the fields are enabled and whether Save is
		// enabled.
		var st = Manage::PbxHubModel.State("trunk.edit", v.Ctx, v.Overview);
		_fields.SetEnabled(st.IsEnabled && !v.Busy, st.IsEnabled ? null : st);
		_fields.SetError(v.ErrorField);
		_editWhy.Children.Clear();
		if (!st.IsEnabled && st.Why is { } w1)
			_editWhy.Children.Add(PmKit.WhyLine(w1, _actions.Why, "pm_trunk_edit_why"));
		var pwdState = Manage::PbxHubModel.State("trunk.passwordReplace", v.Ctx, v.Overview);
		_pwd.Children.Clear();
		_erased = null;
		_renderedRegister = _fields.Register;
		if (_fields.Register) {
			_pwd.Children.Add(Kit.Label(SsText.T(t.PasswordSet ? "pmPwdSaved" : "pmFieldPassword")));
			_pwd.Children.Add(Kit.Caption(SsText.T("pmPwdNotShown"), 2));
			if (v.Erased)
				_pwd.Children.Add(_erased = PmKit.Error(SsText.T("pmPwdErased"),
					"pm_trunk_edit_erased"));
			// The editor appears when the user chose to replace the password or none is saved yet.
			// Otherwise the Replace action sets _replacing and re-renders from the stored
			// snapshot.
			if (_replacing || !t.PasswordSet) {
				_password.SetEnabled(pwdState.IsEnabled && !v.Busy);
				_password.SetError(v.ErrorField == "password");
				_pwd.Children.Add(_password.Root);
			} else {
				_pwd.Children.Add(PmKit.Action(SsText.T("pmPwdReplace"), pwdState,
					"pm_trunk_edit_replace", false, () => {
						_replacing = true;
						if (_view is { } vw)
							Render(vw);
					}, _actions.Why));
			}
			// This explanation appears only with the editor; the Replace action receives pwdState
			// and the Why callback itself.
			if (!pwdState.IsEnabled && pwdState.Why is { } w2
				&& (_replacing || !t.PasswordSet))
				_pwd.Children.Add(
					PmKit.WhyLine(w2, _actions.Why, "pm_trunk_edit_replace_why"));
		} else {
			_pwd.Children.Add(Kit.Text(SsText.T("pmTrkIpAccess")));
		}
		_cid.Children.Clear();
		_cid.Children.Add(Kit.Text(SsText.T("pmTrkCidRules") + ": " + t.CidRules));
		_cid.Children.Add(Kit.Text(SsText.T("pmTrkAllowedIps") + ": " + t.AllowedIps, "Garvora.Text.Body", 2));
		_cid.Children.Add(Kit.Text(SsText.T("pmTrkDidSource") + ": " + (t.DidSource ?? "—"), "Garvora.Text.Body", 2));
		_cid.Children.Add(Kit.Caption(SsText.T("pmTrkSipIpBlock"), 4));
		var weblink = Kit.TextButton(SsText.T("pmEditWeb"), "pm_trunk_edit_web",
						  _actions.EditWeb);
		weblink.HorizontalAlignment = HorizontalAlignment.Left;
		_cid.Children.Add(weblink);
		_bottom.Children.Clear();
		// While busy, Save is disabled with the "pmWhyBusy" reason and its label becomes the
		// saving text.
		var sv = v.Busy ? Manage::PbxElementState.Off("pmWhyBusy") : st;
		_bottom.Children.Add(PmKit.Action(SsText.T(v.Busy ? "pmSaving" : "pmSave"), sv,
			"pm_trunk_edit_save", true, Save, _actions.Why));
	}

	private void Save()
	{
		if (_fields is null || _password is null)
			return;
		_actions.Save((_fields.Form), (_password.Take()));
	}

	private void Changed()
	{
		var v = _view;
		if (v is null || _fields is null || _password is null)
			return;
		// The password section depends on the register mode, so a mode switch needs a full
		// re-render with the error flags cleared.
		if (_fields.Register != _renderedRegister) {
			Render(v with { ErrorField = null, Erased = false });
			return;
		}
		// With no field error or erased notice showing, there is nothing to clear.
		if (v.ErrorField is null && !v.Erased)
			return;
		// Clearing the flags in the stored snapshot keeps later renders from showing them again;
		// the visible markers are cleared directly without rebuilding the panels.
		_view = v with { ErrorField = null, Erased = false };
		_fields.SetError(null);
		_password.SetError(false);
		if (_erased is not null)
			_erased.Visibility = Visibility.Collapsed;
	}
}
