/*
 * Builds and rebuilds the call-translation sheet for one extension from a PmTranslateView, and
 * reports the user's choices through the PmTranslateActions callbacks. Each Render call discards
 * the sheet's controls and draws them again from the view, so a choice only shows once the caller
 * renders a new view. The person segment appears only for an extension with a staff sub that is
 * not the owner's own person, and the shared-lines segment only when there is no staff sub. The
 * language box always appears. When the view is busy, the busy state replaces every gate.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using VelreVan.CallTranslate;
using VelreVan.Manage.Pbx;
using VelreVan.Ui.SelfServe;
using VelreVan.UiModel;
using Garvora.UI.App;
using Garvora.UI.Controls;
using Garvora.UI.Controls.Wpf;

namespace VelreVan.Ui.PbxManage;

/// <summary>
/// The call-translation sheet for one extension: the person's
/// translation setting, whether shared handset/fax lines translate,
/// and the language.
/// </summary>
internal sealed class TranslateRightSheetPane
{
    private PmTranslateActions actions;

    public TranslateRightSheetPane(PmTranslateActions a)
    {
        actions = a;
        // Root exists from construction, so a host can place it before the first Render.
        Root = new StackPanel { Margin = new Thickness(16, 8, 16, 16) };
    }

    public StackPanel Root { get; }

    public void Render(PmTranslateView v)
    {
        // Clearing drops the old controls and their handlers, so callbacks bound to an earlier
        // view stop firing once the controls are gone.
        Root.Children.Clear();

        DockPanel t = new();
        Button cancel = Kit.TextButton(SsText.T("pmCancel"),
            "pm_translate_right_close", actions.Close);
        DockPanel.SetDock(cancel, Dock.Right);
        t.Children.Add(cancel);
        t.Children.Add(PmKit.Title(SsText.T("pmTranslateRightTitle")));
        Root.Children.Add(t);
        Root.Children.Add(Kit.Caption(v.Op.Extension + " · " + v.Op.Display, 2));

        // While busy, each gate below takes this Off state instead of asking PbxStaffModel.
        PbxElementState? busyWhy = v.Busy
            ? PbxElementState.Off("pmWhyBusy") : null;
        // The array order is the button order. Any mode other than allow or deny gets the role or
        // location label.
        string[] modes = ["inherit", "allow", "deny"];

        // 1. The person's own setting — promoted to the column top.
        IdStack person = new IdStack { Margin = new Thickness(0, 8, 0, 0) }
            .TestId(PhoneUiElements.Id(PhoneUiElement.PmStaffTranslatePerson));
        // When this is false, the empty stack is still added, so its test id stays in the tree.
        if (v.Op.StaffSub != null && !v.OwnerPerson)
        {
            PbxElementState gate = busyWhy ?? PbxStaffModel.State(
                "staff.translatePerson", v.Ctx, v.Overview);
            // Clicking the mode that is already current sends nothing, so only real changes reach
            // SetPerson.
            WrapPanel seg = Kit.Segmented(modes, v.PersonMode,
                m => SsText.T(m switch { "allow" => "pmTrModeAllow",
                                         "deny" => "pmTrModeDeny",
                                         _ => "pmTrModeRole" }),
                m => { if (m != v.PersonMode) { actions.SetPerson(m); } },
                testIdPrefix: "pm_tr_person",
                tagOf: m => "pm_tr_person_" + m);
            foreach (Control c in seg.Children.OfType<Control>()) { PmKit.Grey(c, gate); }
            person.Children.Add(seg);
            if (!gate.IsEnabled && gate.Why != null)
            {
                person.Children.Add(PmKit.WhyLine(gate.Why, actions.Why, "pm_tr_person_why"));
            }
        }
        Root.Children.Add(person);

        // 2. Shared handset / fax lines — owner only.
        IdStack shared = new IdStack { Margin = new Thickness(0, 8, 0, 0) }
            .TestId(PhoneUiElements.Id(PhoneUiElement.PmStaffTranslateShared));
        // This is the reverse of the person check and ignores OwnerPerson. An owner extension with
        // no staff sub shows only this row.
        if (v.Op.StaffSub == null)
        {
            PbxElementState gate = busyWhy ?? PbxStaffModel.State(
                "staff.translateShared", v.Ctx, v.Overview);
            // Any stored value other than allow or deny, null included, shows as inherit. For
            // example, null selects inherit, so clicking inherit does not call SetShared.
            string cur = v.Op.CallTranslate is "allow" or "deny"
                ? v.Op.CallTranslate : "inherit";
            WrapPanel seg = Kit.Segmented(modes, cur,
                m => SsText.T(m switch { "allow" => "pmTrModeAllow",
                                         "deny" => "pmTrModeDeny",
                                         _ => "pmTrModeLocation" }),
                m => { if (m != cur) { actions.SetShared(m); } },
                testIdPrefix: "pm_tr_shared",
                tagOf: m => "pm_tr_shared_" + m);
            foreach (Control c in seg.Children.OfType<Control>()) { PmKit.Grey(c, gate); }
            shared.Children.Add(seg);
            if (!gate.IsEnabled && gate.Why != null)
            {
                shared.Children.Add(PmKit.WhyLine(gate.Why, actions.Why, "pm_tr_shared_why"));
            }
        }
        Root.Children.Add(shared);

        // 3. Language — shown always.
        StackPanel lnWrap = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        lnWrap.Children.Add(PmKit.FieldLabel(SsText.T("pmTrLanguage")));
        ComboBox lang = new ComboBox { MinHeight = 32, HorizontalAlignment = HorizontalAlignment.Stretch }
            .TestId(PhoneUiElements.Id(PhoneUiElement.PmStaffTranslateLang));
        AutomationProperties.SetName(lang, SsText.T("pmTrLanguage"));
        // The null Tag on the first item stands for following the location. Selecting it sends
        // null to SetLang.
        lang.Items.Add(new ComboBoxItem
        {
            Content = SsText.T("pmTrModeLocation"), Tag = null,
        });
        foreach (CallTranslateLanguages.Language l in CallTranslateLanguages.All)
        {
            lang.Items.Add(new ComboBoxItem { Content = l.SelfName, Tag = l.Code });
        }
        // A null TranslateLang matches the first item. An unknown code also falls back to that
        // first item.
        lang.SelectedItem = lang.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => i.Tag as string == v.Op.TranslateLang)
            ?? lang.Items[0];
        PbxElementState lnGate = busyWhy ?? PbxStaffModel.State(
            "staff.translateLang", v.Ctx, v.Overview);
        // The handler is attached after the initial selection, so building the box does not
        // trigger SetLang.
        lang.SelectionChanged += (_, _) =>
        {
            string? code = (lang.SelectedItem as ComboBoxItem)?.Tag as string;
            if (code != v.Op.TranslateLang) { actions.SetLang(code); }
        };
        PmKit.Grey(lang, lnGate);
        lnWrap.Children.Add(lang);
        // Unlike the person and shared rows, the language row hides the busy reason and shows only
        // other reasons.
        if (!lnGate.IsEnabled && lnGate.Why != null
            && lnGate.Why != "pmWhyBusy")
        {
            lnWrap.Children.Add(PmKit.WhyLine(lnGate.Why, actions.Why,
                "pm_tr_lang_why"));
        }
        Root.Children.Add(lnWrap);

        // 4. The error, the result, the policy link.
        if (v.Error != null)
        {
            // Error holds a text key and is translated here.
            Root.Children.Add(PmKit.Error(SsText.T(v.Error), "pm_tr_error"));
        }
        IdStack result = new IdStack { Margin = new Thickness(0, 12, 0, 0) };
        result.Children.Add(Kit.Caption(SsText.T("pmTrResult"), 0));
        // The result line and its optional reason are text keys that come from the view's
        // PbxTranslateLine.
        result.Children.Add(Kit.Text(SsText.T(v.Line.Key), "Garvora.Text.Body", 0));
        if (v.Line.WhyKey != null)
        {
            result.Children.Add(Kit.Caption(SsText.T(v.Line.WhyKey), 2));
        }
        result.Children.Add(Kit.TextButton(SsText.T("pmTrPolicyLink"), "pm_tr_policy",
            actions.Policy));
        Root.Children.Add(result.TestId("pm_translate_right_result"));
    }
}
