/*
 * Edits the intercom policy, taken from the view's translate data, in one draft kept beside the
 * last saved value. Render decides whether the saved policy replaces the draft, and Build then
 * redraws every control from the draft. The roles list appears only when the stand option is
 * roles, and the distance choice only when the listen option is near. Switches and choices go
 * through Set, which rebuilds, while the language box writes the draft directly. Save sends the
 * result of PbxRulesModel.IntercomBody as zero or one request.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using VelreVan.CallTranslate;
using VelreVan.Manage.Pbx;
using VelreVan.Strings;
using VelreVan.Ui.SelfServe;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui.PbxManage;

/// <summary>
/// Office intercom as its own screen: the enable switch, default guest language, keeping
/// the text, guest translation and who may open it, noise filtering, what-you-hear and
/// its distance, and automatic volume, all in one draft saved through
/// PbxRulesModel.IntercomBody.
/// </summary>
internal sealed class RuleIntercomScreenPane(PmRuleActions a)
{
    private PmRuleView? _view;
    /// <summary>
    /// This is the last saved policy. Save needs it, and the roles option is judged against its
    /// Stand value.
    /// </summary>
    private PbxIntercomPolicy? _original;
    private PbxIntercomPolicy? _draft;

    public const string HeaderBack = "\uE72B";
    public StackPanel Root { get; } = new() { Margin = new Thickness(16, 8, 16, 16) };

    /// <summary>
    /// The draft survives renders until the saved value moves on its own; a render
    /// that passes KeepDraft leaves the draft as it is.
    /// </summary>
    public void Render(PmRuleView v)
    {
        _view = v;
        var saved = v.Data.Translate?.Intercom;
        // A null saved policy leaves any existing draft untouched.
        if (saved is not null && (_draft is null || (!v.KeepDraft && saved != _original)))
            _draft = saved;
        _original = saved;
        Build();
    }

    private void Build()
    {
        var v = _view!;
        Root.Children.Clear();
        var edit = PbxRulesModel.Edit(PbxRuleCard.Intercom, v.Ctx, v.Overview, v.Data, v.Busy);
        PmRuleKit.Head(Root, "pmRuleIntercomTitle", edit, a.Why, "pm_rule_intercom");

        var list = new IdStack().TestId(PhoneUiElements.Id(PhoneUiElement.PmPolicyIntercom));
        var d = _draft;
        if (d is null)
        {
            // With no draft, a failed translate load shows the unknown text and anything else
            // shows loading. In both cases the list and the save bar are left out.
            Root.Children.Add(Kit.Text(SsText.T(v.Data.TranslateFailed ? "pmWhyUnknown" : "pmLoading"), "Garvora.Text.Body").TestId("pm_rule_intercom_loading"));
            return;
        }

        list.Children.Add(PmRuleKit.Switch(SsText.T("pmIcAllow"), null, d.Enabled, edit, "pm_rule_ic_enabled",
            on => Set(d with { Enabled = on })));

        // The default guest language.
        var lang = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        lang.Children.Add(PmKit.FieldLabel(SsText.T("pmIcDefaultLang")));
        var combo = new ComboBox { MinHeight = 32, MaxWidth = 320, HorizontalAlignment = HorizontalAlignment.Left }.TestId("pm_rule_ic_lang");
        System.Windows.Automation.AutomationProperties.SetName(combo, SsText.T("pmIcDefaultLang"));
        // The unset row first, then every language by its own name.
        combo.Items.Add(new ComboBoxItem { Content = SsText.T("dtOff"), Tag = null });
        foreach (var lg in CallTranslateLanguages.All)
            combo.Items.Add(new ComboBoxItem { Content = lg.SelfName, Tag = lg.Code });
        // The first item whose tag equals the draft's language is selected. If none matches,
        // including when the language is null, the unset row at index 0 is used. This happens
        // before the handler below is attached.
        combo.SelectedItem = combo.Items.OfType<ComboBoxItem>()
                                 .FirstOrDefault(i => (i.Tag as string) == d.DefaultGuestLang)
                             ?? combo.Items[0];
        combo.SelectionChanged += (_, _) =>
        {
            var code = (combo.SelectedItem as ComboBoxItem)?.Tag as string;
            // The draft is written only on a real change and without Build, so the dropdown stays
            // open.
            if (code != _draft?.DefaultGuestLang) _draft = _draft! with { DefaultGuestLang = code };
        };
        PmKit.Grey(combo, edit);
        lang.Children.Add(combo);
        list.Children.Add(lang);

        list.Children.Add(PmRuleKit.Switch(SsText.T("pmIcKeepText"), null, d.Journal, edit, "pm_rule_ic_journal",
            on => Set(d with { Journal = on })));

        // Guest translation: a policy field of its own, saved with the rest.
        var guest = PmRuleKit.Switch(PhoneStrings.CtrIcGuestPolicy, null,
            d.GuestEnabled, edit, "icom-guest-policy",
            on => Set(d with { GuestEnabled = on }));
        // The switch is wrapped in a Border so that it can carry a second test id.
        list.Children.Add(new Border { Child = guest }.TestId(PhoneUiElements.Id(PhoneUiElement.IntercomGuestPolicy)));

        // Any value other than all or roles, including none, gets the pmTrWhoMarked label.
        list.Children.Add(PmRuleKit.Choice(SsText.T("pmIcWhoOpens"),
            ["none", "all", "roles"], d.Stand,
            s => s switch { "all" => "pmTrWhoAll", "roles" => "pmTrWhoRoles", _ => "pmTrWhoMarked" },
            edit, "pm_rule_ic_stand",
            s => Set(d with { Stand = s }),
            itemState: s => s == "roles" && _original?.Stand != "roles" && edit.IsEnabled
                ? PbxElementState.Off("pmWhyWebOnly") : null));
        if (d.Stand == "roles")
        {
            // The roles are shown read-only as a comma-joined list, and changing them happens on
            // the web.
            list.Children.Add(Kit.Caption(string.Join(", ", d.StandRoles), 2).TestId("pm_rule_ic_roles"));
            list.Children.Add(Kit.TextButton(SsText.T("pmEditWeb"), "pm_rule_ic_roles_edit", a.OpenWeb));
        }

        list.Children.Add(PmRuleKit.Choice(SsText.T("pmIcNoise"), ["auto", "strong", "off"], d.Denoise,
            x => x switch { "strong" => "pmIcNoiseStrong", "off" => "pmOff", _ => "pmIcNoiseAuto" },
            edit, "pm_rule_ic_noise", x => Set(d with { Denoise = x })));
        list.Children.Add(PmRuleKit.Choice(SsText.T("pmIcListen"), ["near", "touch", "all"], d.Listen,
            x => x switch { "touch" => "pmIcListenTap", "all" => "pmIcListenAll", _ => "pmIcListenNear" },
            edit, "pm_rule_ic_listen", x => Set(d with { Listen = x })));
        // The distance only applies to the near listening mode, so it is shown for near alone.
        if (d.Listen == "near")
        {
            // The option values serve as their own keys, and the label function gives the
            // approximate distances, with any other value shown as about 1 m.
            list.Children.Add(PmRuleKit.Choice(SsText.T("pmIcDistance"), ["close", "normal", "wide"], d.Zone,
                x => x, edit, "pm_rule_ic_zone", x => Set(d with { Zone = x }),
                label: x => x switch { "close" => "≈ 0,5 m", "wide" => "≈ 1,5 m", _ => "≈ 1 m" }));
        }
        list.Children.Add(PmRuleKit.Switch(SsText.T("pmIcAutoVolume"), null, d.AutoVolume, edit, "pm_rule_ic_volume",
            on => Set(d with { AutoVolume = on })));
        Root.Children.Add(list);
        Root.Children.Add(PmRuleKit.SaveBar(edit, v.Busy, v.Error, "pm_rule_intercom", Save, a.Why));
    }

    private void Set(PbxIntercomPolicy d)
    {
        // The switch and choice callbacks build on d as captured at the last Build. The language
        // box may have changed _draft since then without a rebuild, so its current language is
        // carried over. Without this step, toggling any switch would undo a freshly picked
        // language.
        _draft = _draft is null ? d : d with { DefaultGuestLang = _draft.DefaultGuestLang };
        Build();
    }

    private void Save()
    {
        var saved = _original;
        var d = _draft;
        if (saved is null || d is null)
            return;
        var body = PbxRulesModel.IntercomBody(saved, d);
        // When IntercomBody returns null, the save still runs with an empty request list.
        // Otherwise it carries one endpoint and body pair.
        a.Save(PbxRuleCard.Intercom, body is null
            ? []
            : [(PbxRulesApi.Endpoint(PbxRuleCard.Intercom), body)]);
    }
}
