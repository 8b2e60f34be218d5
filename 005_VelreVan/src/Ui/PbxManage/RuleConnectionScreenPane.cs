/*
 * Edits the connection rule in one draft record held beside the last saved value. Render decides
 * whether the saved value replaces the draft, and Build then redraws the whole panel from the
 * draft. The switches go through Set, which swaps the draft and rebuilds. Save passes both records
 * to PbxRulesModel.ConnectionPatch and sends zero or one request.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using VelreVan.Manage.Pbx;
using VelreVan.Ui.SelfServe;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui.PbxManage;

/// <summary>
/// The connection rule's own screen: line sharing on the user's own devices, the device
/// cap (1-10), line picking, an own schedule and press-1, edited in one draft and saved
/// as one patch.
/// </summary>
internal sealed class RuleConnectionScreenPane(PmRuleActions a)
{
    private PmRuleView? _view;
    /// <summary>
    /// This is the last saved value seen by Render. If it is null, Save does nothing.
    /// </summary>
    private PbxConnectionRules? _original;
    private PbxConnectionRules? _draft;

    public const string HeaderBack = "\uE72B";
    public StackPanel Root { get; } = new() { Margin = new Thickness(16, 8, 16, 16) };

    /// <summary>
    /// The draft survives renders until the saved value moves on its own; a render
    /// that passes KeepDraft leaves the draft as it is.
    /// </summary>
    public void Render(PmRuleView v)
    {
        _view = v;
        var saved = v.Data.Connection;
        // The draft is replaced only when a saved value exists and either no draft exists yet or,
        // without KeepDraft, the saved value differs from the one last seen. A null saved value
        // never clears the draft.
        if (saved is not null && (_draft is null || (!v.KeepDraft && saved != _original)))
            _draft = saved;
        _original = saved;
        Build();
    }

    private void Build()
    {
        var v = _view!;
        Root.Children.Clear();
        var edit = PbxRulesModel.Edit(PbxRuleCard.Connection, v.Ctx, v.Overview, v.Data, v.Busy);
        PmRuleKit.Head(Root, "pmRuleConnectionTitle", edit, a.Why, "pm_rule_connection");

        var list = new IdStack().TestId(PhoneUiElements.Id(PhoneUiElement.PmPolicyConnection));
        var d = _draft;
        // Until a first saved value arrives there is nothing to edit, so only a placeholder is
        // shown and no save bar.
        if (d is null)
        {
            list.Children.Add(Kit.Text(SsText.T("pmWhyUnknown"), "Garvora.Text.Body").TestId("pm_rule_connection_loading"));
            Root.Children.Add(list);
            return;
        }

        list.Children.Add(PmRuleKit.Switch(SsText.T("pmConSelf"), null, d.SelfDevices, edit, "pm_rule_con_self",
            on => Set(_draft! with { SelfDevices = on })));

        var max = new StackPanel { Margin = new Thickness(24, 4, 0, 4) };
        max.Children.Add(PmKit.FieldLabel(SsText.T("pmConMaxDevices")));
        var combo = new ComboBox { MinHeight = 32, MinWidth = 80, HorizontalAlignment = HorizontalAlignment.Left }.TestId("pm_rule_con_max");
        AutomationProperties.SetName(combo, SsText.T("pmConMaxDevices"));
        for (var i = 1; i <= 10; i++)
            combo.Items.Add(i.ToString(CultureInfo.InvariantCulture));
        // The items hold 1 to 10 at indexes 0 to 9, so a cap of 3 selects index 2. The selection
        // is set before the handler is attached, so it does not write back to the draft.
        combo.SelectedIndex = d.MaxDevices - 1;
        // This writes the draft without calling Build. The switches build on _draft rather than
        // the captured d, so this change is kept.
        combo.SelectionChanged += (_, _) => _draft = _draft! with { MaxDevices = combo.SelectedIndex + 1 };
        PmKit.Grey(combo, edit);
        max.Children.Add(combo);
        list.Children.Add(max);

        list.Children.Add(PmRuleKit.Switch(SsText.T("pmConPickLine"), null, d.PickLine, edit, "pm_rule_con_line",
            on => Set(_draft! with { PickLine = on })));
        list.Children.Add(PmRuleKit.Switch(SsText.T("pmConOwnSchedule"), null, d.OwnSchedule, edit, "pm_rule_con_schedule",
            on => Set(_draft! with { OwnSchedule = on })));
        list.Children.Add(PmRuleKit.Switch(SsText.T("pmConPress1"), null, d.Press1, edit, "pm_rule_con_press1",
            on => Set(_draft! with { Press1 = on })));
        Root.Children.Add(list);
        Root.Children.Add(PmRuleKit.SaveBar(edit, v.Busy, v.Error, "pm_rule_connection", Save, a.Why));
    }

    private void Set(PbxConnectionRules d)
    {
        _draft = d;
        Build();
    }

    private void Save()
    {
        var saved = _original;
        var d = _draft;
        if (saved is null || d is null)
            return;
        var body = PbxRulesModel.ConnectionPatch(saved, d);
        // When ConnectionPatch returns null, the save still goes through with an empty request
        // list.
        a.Save(PbxRuleCard.Connection, body is null
            ? []
            : [(PbxRulesApi.Endpoint(PbxRuleCard.Connection), body)]);
    }
}
