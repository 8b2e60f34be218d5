using System.Windows;
using System.Windows.Controls;
using VelreVan.Manage.Pbx;
using VelreVan.SelfServe;
using VelreVan.Ui.SelfServe;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui.PbxManage;

// The in-sheet delete flow, in place. A pane over the already-loaded
// sheet view: nothing is fetched here. The pre-mutation disclosure
// ("What will happen") reads the effects handed in with the view, and
// the in-use list comes from the delete state. The shape and copy come
// from PbxStaffModel/PbxDeleteState; the pane only renders them. Built
// in code as a panel of controls.
internal sealed class StaffDeleteSheetPane
{
    private PmDeleteActions actions;

    public StaffDeleteSheetPane(PmDeleteActions a)
    {
        actions = a;
        Root = new StackPanel { Margin = new Thickness(16, 8, 16, 16) };
    }

    public StackPanel Root { get; }

    public void Render(PmDeleteView v)
    {
        // Each render rebuilds the pane from the view, so the children are cleared first.
        Root.Children.Clear();
        var op = v.Op;

        var head = new DockPanel();
        var back = Kit.TextButton(
            SsText.T(v.State.Step == PbxDeleteStep.Done ? "pmDone" : "pmCancel"),
            "pm_staff_delete_close", actions.Close);
        DockPanel.SetDock(back, Dock.Right);
        head.Children.Add(back);
        head.Children.Add(PmKit.Title(SsText.F("pmDelStaffTitle",
            ("ext", op.Extension), ("name", op.Display))));
        Root.Children.Add(head);

        var effects = new IdStack { Margin = new Thickness(0, 8, 0, 0) };
        switch (v.State.Step)
        {
            case PbxDeleteStep.Confirm:
                effects.Children.Add(Kit.Label(SsText.T("pmDelWhatHappens"), 0));
                foreach (var line in PbxStaffModel.EffectLines(
                    v.Effects, op, PmKit.T))
                {
                    effects.Children.Add(Kit.Text("• " + line,
                        "Garvora.Text.Body", 2));
                }

                break;
            case PbxDeleteStep.InUse:
                effects.Children.Add(Kit.Label(
                    SsText.F("pmDelUsedIn", ("ext", op.Extension)), 0));
                foreach (var u in v.State.UsedIn)
                {
                    effects.Children.Add(Kit.Text("• " + u,
                        "Garvora.Text.Body", 2));
                }

                effects.Children.Add(Kit.Caption(
                    SsText.T("pmErrOperatorInUse"), 6));
                break;
            case PbxDeleteStep.Blocked:
                foreach (var u in v.State.UsedIn)
                {
                    effects.Children.Add(Kit.Text("• " + u,
                        "Garvora.Text.Body", 2));
                }

                effects.Children.Add(Kit.Text(
                    SsText.T(v.State.BlockedKey ?? "pmErrQueueShape"),
                    "Garvora.Text.Body", 4));
                effects.Children.Add(Kit.Button(SsText.T("pmEditWeb"),
                    false, "pm_staff_delete_web", actions.Web));
                break;
            case PbxDeleteStep.Done:
                effects.Children.Add(
                    Kit.Text(SsText.F("pmDelDone", ("ext", op.Extension)),
                        "Garvora.Text.Body", 0));
                // The rules-off caption appears only when at least one rule was turned off.
                if (v.State.RulesOff > 0)
                {
                    effects.Children.Add(Kit.Caption(SsText.F(
                        "pmDelRulesOff", ("n", v.State.RulesOff)), 4));
                }

                effects.Children.Add(Kit.Button(
                    SsText.T("pmDiagChainTitle"),
                    false, "pm_staff_delete_selftest", actions.Diag));
                break;
        }
        Root.Children.Add(effects.TestId("pm_staff_delete_effects"));

        // The error is added before the early return, so Blocked and Done still show it.
        var err = v.Error;
        if (err is not null)
        {
            Root.Children.Add(PmKit.Error(SsText.T(err),
                "pm_staff_delete_error"));
        }

        // Blocked and Done stop here, so they show no disable or delete controls;
        // Blocked leaves only the web editor.
        switch (v.State.Step)
        {
            case PbxDeleteStep.Blocked:
            case PbxDeleteStep.Done:
                return;
        }

        // While busy, the model's answer is replaced by an off state with pmWhyBusy.
        var disableState = v.Busy
            ? PbxElementState.Off("pmWhyBusy")
            : PbxStaffModel.State("staff.disable", v.Ctx, v.Overview);
        // Disabling is offered only for an enabled extension, and only before the in-use list has
        // been shown.
        if (op.Enabled && v.State.Step == PbxDeleteStep.Confirm)
        {
            Root.Children.Add(PmKit.Action(SsText.T("pmDisableReversible"),
                disableState,
                PhoneUiElements.Id(PhoneUiElement.PmStaffDisable),
                true, actions.Disable, actions.Why));
        }

        var deleteState = v.Busy
            ? PbxElementState.Off("pmWhyBusy")
            : PbxStaffModel.State("staff.delete", v.Ctx, v.Overview);
        // In InUse the same hold button runs Force instead of Delete and changes its
        // label, so confirming removes the remaining uses as well.
        var hold = new PmHoldButton(
            SsText.T(v.State.Step == PbxDeleteStep.InUse
                ? "pmDelRemoveAndDelete" : "pmDeleteForever"),
            PhoneUiElements.Id(PhoneUiElement.PmStaffDelete),
            v.State.Step == PbxDeleteStep.InUse
                ? actions.Force : actions.Delete);
        PmKit.Grey(hold.Button, deleteState);
        Root.Children.Add(hold);
        // The why-line shows only when delete is off for a reason other than being busy; while
        // busy, the hold-to-confirm caption shows instead.
        if (!deleteState.IsEnabled && deleteState.Why is string why
            && why != "pmWhyBusy")
        {
            Root.Children.Add(
                PmKit.WhyLine(why, actions.Why, "pm_staff_delete_why"));
        }
        else
        {
            Root.Children.Add(Kit.Caption(SsText.T("pmHoldToConfirm"), 2));
        }
    }
}
