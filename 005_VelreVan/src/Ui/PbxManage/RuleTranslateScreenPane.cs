/*
 * Builds a WPF pane for editing a call-translation policy and keeps the edit state across
 * rebuilds. Render stores the view, takes a fresh policy as the draft when one arrives, and then
 * calls Build. Build clears Root and creates every control again from the draft. Each control
 * change goes through Set, which swaps in a `with` copy of the draft and rebuilds. Save reads the
 * cap text box, checks the cap and the consent rule, and passes a body to the actions object only
 * when one is produced.
 */
using System.Windows;
using System.Windows.Controls;
using VelreVan.Manage.Pbx;
using VelreVan.SelfServe;
using VelreVan.Ui.Settings;
using VelreVan.Ui.SelfServe;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui.PbxManage;

internal sealed class RuleTranslateScreenPane
{
    public const string HeaderBack = "\uE72B";

    private readonly PmRuleActions _a;
    /// <summary>
    /// The policy from the latest Render. Save compares the draft against it, and consent is
    /// demanded only when this policy does not already allow the RU option.
    /// </summary>
    private PbxTranslatePolicy? _original;
    /// <summary>
    /// The working copy, replaced whole by Set. While it is null, Build shows only the loading or
    /// unknown text.
    /// </summary>
    private PbxTranslatePolicy? _draft;
    /// <summary>
    /// Holds the consent checkbox state. It is reset to false whenever the draft is taken from new
    /// data, and it is kept through rebuilds.
    /// </summary>
    private bool _consent;
    /// <summary>
    /// Render assigns this before it calls Build. Set and Save run only from controls that Build
    /// created, so they always see a view.
    /// </summary>
    private PmRuleView _view = null!;
    /// <summary>
    /// The cap text box from the last Build. Its text outlives rebuilds, so typing is not lost when
    /// another control changes.
    /// </summary>
    private TextBox? _cap;

    public RuleTranslateScreenPane(PmRuleActions a)
    {
        _a = a;
        Root = new StackPanel { Margin = new Thickness(16, 8, 16, 16) };
    }

    public StackPanel Root { get; }

    public void Render(PmRuleView v)
    {
        _view = v;
        var p = v.Data.Translate?.Policy;
        // The draft is replaced when none exists yet, or when KeepDraft is off and the policy is a
        // different instance. Re-rendering the same instance keeps the edits. A null policy leaves
        // the draft alone but nulls _original, so Save then does nothing.
        if (p is not null && (_draft is null || (!v.KeepDraft && !ReferenceEquals(p, _original))))
        {
            _draft = p;
            _consent = false;
        }
        _original = p;
        // Dropping the box makes Build fill the field from the draft's MonthlyCapUsd instead of
        // from old text.
        if (!v.KeepDraft) _cap = null;
        Build();
    }

    private void Build()
    {
        PmRuleView v = _view;
        // Old controls and their handlers are discarded along with the children.
        Root.Children.Clear();
        PbxElementState edit = PbxRulesModel.Edit(PbxRuleCard.Translate, v.Ctx, v.Overview, v.Data, v.Busy);
        PmRuleKit.Head(Root, "pmRuleTranslateTitle", edit, _a.Why, "pm_rule_translate");

        PbxTranslateInfo? ti = v.Data.Translate;
        if (ti is null || _draft is null)
        {
            Root.Children.Add(Kit.Text(SsText.T(v.Data.TranslateFailed ? "pmWhyUnknown" : "pmLoading"),
                "Garvora.Text.Body", 8).TestId("pm_rule_translate_loading"));
            return;
        }

        PbxTranslatePolicy d = _draft;
        var sp = new IdStack().TestId(PhoneUiElements.Id(PhoneUiElement.PmPolicyCallTranslate)).A11yName(SsText.T("pmRuleTranslateTitle"));
        string? why = PbxRulesModel.TranslateWhy(ti);
        if (why is not null) sp.Children.Add(PmKit.WhyLine(why, _a.Why, "pm_rule_tr_unavailable"));

        sp.Children.Add(PmRuleKit.Switch(SsText.T("pmTrAllow"), null, d.Enabled, edit, "pm_rule_tr_enabled",
            on => Set(d with { Enabled = on })));

        // The last lambda returns an Off state with pmWhyWebOnly for the roles option, but only
        // when the original policy was not already roles and editing is enabled.
        sp.Children.Add(PmRuleKit.Choice(SsText.T("pmTrWhoCan"), ["all", "roles", "people"], d.Who,
            w => w switch { "roles" => "pmTrWhoRoles", "people" => "pmTrWhoMarked", _ => "pmTrWhoAll" },
            edit, "pm_rule_tr_who",
            w => Set(d with { Who = w }),
            w => w == "roles" && _original?.Who != "roles" && edit.IsEnabled
                ? PbxElementState.Off("pmWhyWebOnly") : null));
        if (_original?.Who != "roles" && edit.IsEnabled)
            sp.Children.Add(PmKit.WhyLine("pmWhyWebOnly", _a.Why, "pm_rule_tr_roles_web"));
        // Roles are listed as read-only text, and the button opens the web editor instead.
        if (d.Who == "roles")
        {
            sp.Children.Add(Kit.Caption(string.Join(", ", d.Roles), 2).TestId("pm_rule_tr_roles"));
            sp.Children.Add(Kit.TextButton(SsText.T("pmEditWeb"), "pm_rule_tr_roles_edit", _a.OpenWeb));
        }

        sp.Children.Add(PmRuleKit.Choice(SsText.T("pmTrPeerVoice"), ["duck", "mute", "keep"], d.OriginalAudio,
            x => x switch { "mute" => "pmTrVoiceMute", "keep" => "pmTrVoiceKeep", _ => "pmTrVoiceDuck" },
            edit, "pm_rule_tr_voice",
            x => Set(d with { OriginalAudio = x })));

        sp.Children.Add(PmRuleKit.Switch(SsText.T("pmWarnPeer"), null, d.Disclose, edit, "pm_rule_tr_disclose",
            on => Set(d with { Disclose = on })));
        sp.Children.Add(PmRuleKit.Switch(SsText.T("pmTrDetectLang"), null, d.Preroll, edit, "pm_rule_tr_preroll",
            on => Set(d with { Preroll = on })));

        // Reuse the text already typed so a rebuild does not discard it, until a render without
        // KeepDraft; otherwise show the draft cap with invariant formatting, or nothing when unset.
        string capText = _cap is not null ? _cap.Text : d.MonthlyCapUsd?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
        var (cap, tb) = PmRuleKit.Field(SsText.T("pmTrMonthlyCap") + ", $", null, capText, edit, "pm_rule_tr_cap", 12);
        _cap = tb;
        sp.Children.Add(cap);
        if (ti.PricePerMinuteUsd is double price)
            sp.Children.Add(Kit.Caption(PmKit.T("pmTrPrice", ("price", PbxRulesModel.Usd(price))), 6).TestId("pm_rule_tr_price"));
        if (ti.MonthChargedUsd is double spent)
            sp.Children.Add(Kit.Caption(PmKit.T("pmTrSpent", ("amount", PbxRulesModel.Usd(spent))), 2).TestId("pm_rule_tr_spent"));
        Root.Children.Add(sp);

        var people = new IdStack { Margin = new Thickness(0, 12, 0, 0) }.TestId("pm_rule_translate_people")
            .A11yName(SsText.T("pmTrMarked"));
        people.Children.Add(PmKit.FieldLabel(SsText.T("pmTrMarked")));
        if (v.Data.People is IReadOnlyList<PbxPerson> pl)
        {
            // Only people marked explicitly allow or deny are listed, and owners are skipped. For
            // example, a person with CallTranslate "allow" shows their name, a dot and the allow
            // label.
            foreach (PbxPerson p in pl.Where(p => (p.CallTranslate is "allow" or "deny") && !p.Owner))
            {
                Button row = Kit.TextButton(
                    p.Name + " · " + SsText.T(p.CallTranslate == "allow" ? "pmTrModeAllow" : "pmTrModeDeny"),
                    "pm_rule_tr_person_" + p.Sub, () => _a.OpenPerson(p.Sub));
                row.HorizontalContentAlignment = HorizontalAlignment.Left;
                people.Children.Add(row);
            }
        }
        else
        {
            // The people list is unavailable here. The read-only reason is reused when the edit
            // state carries it; otherwise the reason is unknown.
            people.Children.Add(PmKit.WhyLine(edit.Why == "pmWhyReadOnly" ? "pmWhyReadOnly" : "pmWhyUnknown",
                _a.Why, "pm_rule_tr_people_why"));
        }
        Root.Children.Add(people);

        if (ti.RuCloud)
        {
            PbxElementState ru = PbxRulesModel.AllowRu(v.Ctx, v.Overview, v.Busy);
            var ruRow = new IdStack { Margin = new Thickness(0, 12, 0, 0) }.TestId(PhoneUiElements.Id(PhoneUiElement.PmPolicyAllowRu))
                .A11yName(SsText.T("pmTrAllowRu"));
            ruRow.Children.Add(PmRuleKit.Switch(SsText.T("pmTrAllowRu"), null, d.AllowRu, ru, "pm_rule_tr_allow_ru",
                on => Set(d with { AllowRu = on })));
            // The consent box appears only while the draft turns RU on and the original does not
            // have it true; a null original counts as not true.
            if (d.AllowRu && _original?.AllowRu != true)
            {
                var consent = new CheckBox { Content = SsText.T("pmTrRuConsent"), IsChecked = _consent, Margin = new Thickness(24, 2, 0, 2) }
                    .TestId("pm_rule_tr_ru_consent");
                // These handlers write the field without a rebuild, so the checkbox is not
                // recreated on each click.
                consent.Checked += (_, _) => _consent = true;
                consent.Unchecked += (_, _) => _consent = false;
                PmKit.Grey(consent, ru);
                ruRow.Children.Add(consent);
            }
            // The busy reason is not shown here because the save bar reports busy.
            if (!ru.IsEnabled && ru.Why is string w && w != "pmWhyBusy")
                ruRow.Children.Add(PmKit.WhyLine(w, _a.Why, "pm_rule_tr_allow_ru_why"));
            Root.Children.Add(ruRow);
        }

        // The edit state is reused only when both the edit state and AllowRu (computed as not
        // busy) are disabled. For example, a read-only edit with RU still allowed leaves the bar
        // enabled so the RU change can be saved.
        PbxElementState bar = !edit.IsEnabled && !PbxRulesModel.AllowRu(v.Ctx, v.Overview, false).IsEnabled
            ? edit : v.Busy ? PbxElementState.Off("pmWhyBusy") : PbxElementState.Enabled;
        Root.Children.Add(PmRuleKit.SaveBar(bar, v.Busy, v.Error, "pm_rule_translate", Save, _a.Why));
    }

    private void Set(PbxTranslatePolicy d)
    {
        // The cap box is not cleared here, so text typed into it survives the rebuild.
        _draft = d;
        Build();
    }

    private void Save()
    {
        // Nothing is saved until a policy and a draft exist.
        if (_original is not PbxTranslatePolicy o || _draft is not PbxTranslatePolicy d) return;
        // A cap that fails to parse reports a local error and stops the save.
        if (!PbxRulesModel.TryCap(_cap?.Text, out decimal? cap)) { _a.LocalError("pmErrInvalidField"); return; }
        // The cap enters the draft only at save time; earlier edits never copy it in.
        d = d with { MonthlyCapUsd = cap };
        if (d.AllowRu && !o.AllowRu && !_consent) { _a.LocalError("pmErrRuConsent"); return; }
        // A null body still calls Save, but with an empty list of requests.
        System.Text.Json.Nodes.JsonObject? body = PbxRulesModel.TranslateBody(o, d, _consent);
        _a.Save(PbxRuleCard.Translate, body is null ? [] : [(PbxRulesApi.Endpoint(PbxRuleCard.Translate, false, false), body)]);
    }
}
