/*
 * Renders one trunk's numbers screen into Root: the line list with an inline editor for at most
 * one line, an add-number form, and the discovered numbers with confirm/ignore buttons. Render
 * rebuilds every panel from a view snapshot each time, but _editing, _adding and the editor
 * objects outlive it, so an open editor's TextBoxes are moved into the new table instead of being
 * rebuilt. Toggle, StartAdding and CloseEditors change that state and then re-render from the last
 * stored view. Save buttons close the editors before calling the actions, and Reset clears drafts
 * without re-rendering.
 */
#pragma warning disable IDE0130 // Namespace does not match folder structure.

using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using VelreVan.Manage.Pbx;
using VelreVan.UiModel;
using Garvora.UI.Controls;
using static VelreVan.Ui.SelfServe.SsText;

namespace VelreVan.Ui.PbxManage;

/// <summary>
/// The per-trunk numbers editor. Typing is local: the label and number draft is held
/// here, so focus survives the re-render that follows a refresh. Only Save/Add/Found reach the
/// actions.
/// </summary>
internal sealed class TrunkNumbersScreenPane
{
	public const string HeaderBack = "\uE72B";

	/// <summary>
	/// Id of the line whose editor is open, or null; only one line can be edited at a time.
	/// </summary>
	string? _editing;
	/// <summary>
	/// Kept across renders while the same line stays open, so the text typed into its boxes
	/// survives a refresh.
	/// </summary>
	LineEditor? _editor;
	bool _adding;
	AddEditor? _add;
	/// <summary>
	/// The last snapshot given to Render; Toggle, StartAdding and CloseEditors re-render from it,
	/// so before the first Render they only change state.
	/// </summary>
	PmTrunkNumbersView? _view;

	readonly PmTrunkNumbersActions _a;
	public TrunkNumbersScreenPane(PmTrunkNumbersActions actions)
	{
		Root = new StackPanel { Margin = new Thickness(16, 8, 16, 16) };
		_a = actions;
	}

	public StackPanel Root { get; }

	/// <summary>The label toolbar "+" lands the user straight in the add-number editor.</summary>
	public void StartAdding()
	{
		_adding = true;
		// Clearing _add makes the next render build an empty form, and clearing _editing closes
		// any line editor while adding.
		_add = null;
		_editing = null;
		if (_view is { } live) { Render(live); }
	}

	/// <summary>Drop every transient draft (trunk switch / close) — the next open starts clean.</summary>
	public void Reset()
	{
		_editing = null;
		_editor = null;
		_adding = false;
		// Nothing is redrawn here and _view is kept, so the change shows on the next Render.
		_add = null;
	}

	public void Render(PmTrunkNumbersView v)
	{
		_view = v;
		Root.Children.Clear();
		Root.Children.Add(PmKit.Title(T("pmTrunkNumbersTitle")));
		Root.Children.Add(Kit.Caption(v.Trunk.Name, 2));
		if (v.Error is { } err) { Root.Children.Add(PmKit.Error(T(err), "pm_trunk_numbers_error")); }
		// While busy, the hub state is overridden with the "pmWhyBusy" reason; the same gate
		// drives both editors and the add button.
		var gate = v.Busy ? PbxElementState.Off("pmWhyBusy") : PbxHubModel.State("trunk.lines", v.Ctx, v.Overview);

		var table = new IdStack { Margin = new Thickness(0, 8, 0, 0) }.TestId(PhoneUiElements.Id(PhoneUiElement.PmTrunkLines));
		if (v.Lines.Count == 0) { table.Children.Add(Kit.Text(T("pmNumEmpty"), "Garvora.Text.Body")); }
		// A reconcile wave can retire the row under an open draft (delete-elsewhere): close it.
		if (_editing != null && v.Lines.All(l => l.Id != _editing)) { _editing = null; }
		foreach (var l in v.Lines)
		{
			// Enabled with no carrier route cannot ring — the row shouts, never silently
			// renders live.
			var warn = l.Enabled && !v.Goes.ContainsKey(l.Id);
			// The row text is "label · number" when a label is set, else the number alone;
			// clicking the row opens or closes its editor.
			var row = Kit.NavRow(l.Label is { } label ? label + " · " + l.Number : l.Number, PbxTrunkModel.LineState(l, v.Goes, PmKit.T), "pm_trunk_line_" + l.Id,
				() => Toggle(l.Id));
			row.Margin = new Thickness(0, 4, 0, 0);
			// Status is warn for an enabled line with no entry in Goes, otherwise ok or off by
			// Enabled.
			AutomationProperties.SetItemStatus(row, warn ? "warn" : l.Enabled ? "ok" : "off");
			table.Children.Add(row);
			if (_editing != l.Id) { continue; }

			// The old editor is reused only if it belongs to this line id; Line is then pointed at
			// the fresh snapshot so Save sends current data.
			_editor = _editor is { } e && e.Line.Id == l.Id ? e : new LineEditor(l, this);
			_editor.Line = l;
			_editor.SetEnabled(gate);
			// The reused editor's Root is still a child of the previous table, and a WPF element
			// can have only one parent, so it is removed first.
			table.Children.Add(Detach(_editor.Root));
		}

		if (_adding)
		{
			_add ??= new AddEditor(this);
			_add.SetEnabled(gate);
			table.Children.Add(Detach(_add.Root));
		}
		else
		{
			// This button sets _adding without clearing _add, so an earlier add draft, if any,
			// reappears.
			table.Children.Add(PmKit.Action(T("pmNumAdd"), gate, "pm_trunk_line_add", false, () => { _adding = true; Render(v); }, _a.Why));
		}
		// The reason line appears only when the gate is off for a reason other than busy and an
		// editor or the add form is open.
		if (!gate.IsEnabled && gate.Why is { } w && w != "pmWhyBusy" && (_adding || _editing is not null))
		{
			table.Children.Add(PmKit.WhyLine(w, _a.Why, "pm_trunk_lines_why"));
		}
		Root.Children.Add(table);

		// Discovered numbers use their own gate key, but busy still disables them.
		var found = v.Busy ? PbxElementState.Off("pmWhyBusy") : PbxHubModel.State("trunk.discovered", v.Ctx, v.Overview);
		var discovered = new IdStack { Margin = new Thickness(0, 12, 0, 0) }.TestId(PhoneUiElements.Id(PhoneUiElement.PmTrunkDiscovered));
		if (v.Discovered is { Count: > 0 } shown)
		{
			discovered.Children.Add(Kit.Label(T("pmNumFound"), 0));
			foreach (var d in shown)
			{
				var card = new StackPanel();
				card.Children.Add(Kit.Text(d.Number, "Garvora.Text.Body"));
				var actions = new WrapPanel();
				if (d.Actions.Contains("confirm") || d.Actions.Contains("create"))
				{
					// When both are offered, one button is shown and it sends "confirm" rather
					// than "create".
					var confirm = d.Actions.Contains("confirm") ? "confirm" : "create";
					actions.Children.Add(PmKit.Action(T("pmNumConfirm"), found, "pm_trunk_found_confirm", false, () => _a.Found(d.Number, confirm), _a.Why));
				}
				if (d.Actions.Contains("ignore"))
				{
					actions.Children.Add(PmKit.Action(T("pmNumIgnore"), found, "pm_trunk_found_ignore", false, () => _a.Found(d.Number, "ignore"), _a.Why));
				}
				card.Children.Add(actions);
				// DOM id from the digits alone — never a label or a raw path segment.
				var digits = new string(d.Number.Where(char.IsDigit).ToArray());
				discovered.Children.Add(Kit.Card(card, 6).TestId("pm_trunk_found_" + digits));
			}
		}
		Root.Children.Add(discovered);
	}

	/// <summary>A node moves from the parked container into the table on this re-render.</summary>
	static UIElement Detach(FrameworkElement e)
	{
		(e.Parent as Panel)?.Children.Remove(e);
		return e;
	}

	void Toggle(string id)
	{
		// Clicking the open row closes it and clicking another row switches to it; nulling _editor
		// drops any unsaved draft.
		_editing = _editing == id ? null : id;
		_editor = null;
		if (_view is { } v) { Render(v); }
	}

	/// <summary>
	/// Used by Cancel and by both Save buttons, which read their values before or while this runs.
	/// </summary>
	void CloseEditors()
	{
		_editing = null;
		_editor = null;
		_adding = false;
		_add = null;
		if (_view is { } v) { Render(v); }
	}

	/// <summary>Edit an existing line: label, enabled, language.</summary>
	sealed class LineEditor
	{
		readonly TextBox _label;
		readonly System.Windows.Controls.CheckBox _on;
		readonly TextBox _lang;
		readonly Button _save;
		readonly StackPanel _why = new();
		bool _enabled = true;

		public LineEditor(PbxLine line, TrunkNumbersScreenPane pane)
		{
			Line = line;
			Root = new IdStack { Margin = new Thickness(12, 4, 0, 8) }.TestId("pm_trunk_line_edit");
			Root.Children.Add(PmKit.FieldLabel(T("pmNumLabel")));
			_label = PmKit.Field(line.Label, "pm_trunk_line_label", 60);
			AutomationProperties.SetName(_label, T("pmNumLabel"));
			Root.Children.Add(_label);

			// The callback does nothing; the switch value is read from IsChecked only when Save is
			// clicked.
			_on = Kit.Switch(T("pmNumEnabled"), null, line.Enabled, "pm_trunk_line_enabled", _ => { });
			_on.Margin = new Thickness(0, 8, 0, 0);
			Root.Children.Add(_on);

			Root.Children.Add(PmKit.FieldLabel(T("pmTrkCallerLang")));
			_lang = PmKit.Field(line.Language, "pm_trunk_line_lang", 8);
			AutomationProperties.SetName(_lang, T("pmTrkCallerLang"));
			Root.Children.Add(_lang);

			var row = new WrapPanel();
			_save = Kit.Button(T("pmSave"), true, "pm_trunk_line_save", () =>
			{
				// Close first so the caller's re-render adopts the fresh snapshot.
				var saving = Line;
				pane.CloseEditors();
				// The boxes still hold their text after CloseEditors because this editor object is
				// still referenced; the language is trimmed and lowercased, so " EN " becomes
				// "en".
				pane._a.Update(saving, _label.Text, _on.IsChecked == true, (_lang.Text ?? "").Trim().ToLowerInvariant());
			});
			_save.Margin = new Thickness(0, 6, 8, 0);
			row.Children.Add(_save);
			row.Children.Add(Kit.TextButton(T("pmCancel"), "pm_trunk_line_cancel", pane.CloseEditors));
			Root.Children.Add(row);
			Root.Children.Add(_why);

			_lang.TextChanged += (_, _) => Validate();
			// Focus the label only on the first load; a re-render re-adds the node and must not
			// pull focus away from the field being typed in.
			var focused = false;
			_label.Loaded += (_, _) => { if (!focused) { focused = true; _label.Focus(); } };
		}

		public PbxLine Line { get; set; }
		public StackPanel Root { get; }

		public void SetEnabled(PbxElementState s)
		{
			_enabled = s.IsEnabled;
			_label.IsEnabled = _on.IsEnabled = _lang.IsEnabled = s.IsEnabled;
			// Grey marks the button with the reason; Validate below also turns it off, since
			// _enabled is now false.
			if (!s.IsEnabled) { PmKit.Grey(_save, s); }
			Validate();
		}

		void Validate()
		{
			var bad = !PbxTrunkModel.LangOk(_lang.Text ?? "");
			PmKit.Mark(_lang, bad);
			// Save needs both an open gate and a language that passes LangOk; the red mark follows
			// LangOk alone.
			_save.IsEnabled = _enabled && !bad;
		}
	}

	/// <summary>Type-to-add: a number and an optional label.</summary>
	sealed class AddEditor
	{
		readonly TextBox _number;
		readonly TextBox _label;
		readonly Button _save;
		bool _enabled = true;

		public AddEditor(TrunkNumbersScreenPane pane)
		{
			Root = new IdStack { Margin = new Thickness(0, 8, 0, 8) }.TestId("pm_trunk_line_new");
			Root.Children.Add(Kit.Label(T("pmNumAdd"), 0));
			Root.Children.Add(PmKit.FieldLabel(T("pmFieldPhoneNumber")));
			_number = PmKit.Field("", "pm_trunk_line_new_number", 24);
			AutomationProperties.SetName(_number, T("pmFieldPhoneNumber"));
			Root.Children.Add(_number);
			Root.Children.Add(PmKit.FieldLabel(T("pmNumLabel")));
			_label = PmKit.Field("", "pm_trunk_line_new_label", 60);
			AutomationProperties.SetName(_label, T("pmNumLabel"));
			Root.Children.Add(_label);

			var row = new WrapPanel();
			_save = Kit.Button(T("pmSave"), true, "pm_trunk_line_new_save", () =>
			{
				// Save stays down until the number passes the format gate.
				var num = _number.Text ?? "";
				// A blank or whitespace-only label is sent as null.
				var lbl = string.IsNullOrWhiteSpace(_label.Text) ? null : _label.Text;
				pane.CloseEditors();
				pane._a.Add(num, lbl);
			});
			_save.Margin = new Thickness(0, 6, 8, 0);
			row.Children.Add(_save);
			row.Children.Add(Kit.TextButton(T("pmCancel"), "pm_trunk_line_new_cancel", pane.CloseEditors));
			Root.Children.Add(row);

			_number.TextChanged += (_, _) => Validate();
			var focused = false;
			_number.Loaded += (_, _) => { if (!focused) { focused = true; _number.Focus(); } };
			// Run once at construction so Save reflects the empty number before any typing.
			Validate();
		}

		public StackPanel Root { get; }

		public void SetEnabled(PbxElementState s)
		{
			_enabled = s.IsEnabled;
			_number.IsEnabled = _label.IsEnabled = s.IsEnabled;
			if (!s.IsEnabled) { PmKit.Grey(_save, s); }
			Validate();
		}

		void Validate()
		{
			var num = _number.Text ?? "";
			var bad = !PbxTrunkModel.NumberOk(num);
			// The red mark waits until something is typed, but Save still follows NumberOk even
			// for an empty box.
			PmKit.Mark(_number, num.Length > 0 && bad);
			_save.IsEnabled = _enabled && !bad;
		}
	}
}
