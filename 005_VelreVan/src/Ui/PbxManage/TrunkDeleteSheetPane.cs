/*
 * Builds the trunk-delete sheet into Root, replacing all of its content on each Render call from a
 * view snapshot. The sheet shows a cancel header, an effects list that depends on the flow's
 * stage, any error, an optional disable action and a hold-to-delete button. Every button calls
 * back into the actions object given to the constructor. Busy, blocked and hub-model states
 * together decide which actions are greyed and why.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using VelreVan.Manage.Pbx;
using VelreVan.Ui.SelfServe;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui.PbxManage;

/// <summary>Deleting a trunk: lists what the removal affects before it happens. Stopping calls is
/// stated plainly, and the delete itself needs a hold to confirm.</summary>
internal sealed class TrunkDeleteSheetPane
{
    private readonly PmTrunkDeleteActions Actions;
    public StackPanel Root { get; }

    public TrunkDeleteSheetPane(PmTrunkDeleteActions a)
    {
        Actions = a;
        Root = new StackPanel { Margin = new Thickness(16, 8, 16, 16) };
    }

    public void Render(PmTrunkDeleteView v)
    {
        // Clearing first lets Render run again safely, because each call replaces the previous
        // content instead of adding a second copy.
        Root.Children.Clear();
        PbxTrunk t = v.Trunk;
        var head = new DockPanel();
        Button close = Kit.TextButton(SsText.T("pmCancel"), "pm_trunk_delete_close", Actions.Close);
        DockPanel.SetDock(close, Dock.Right);
        head.Children.Add(close);
        head.Children.Add(PmKit.Title(SsText.F("pmDelTrunkTitle", ("name", t.Name))));
        Root.Children.Add(head);

        var doc = new IdStack { Margin = new Thickness(0, 8, 0, 0) };
        PbxTrunkDeleteFlow f = v.Flow;
        // At the confirm stage the list shows the deletion's effects: the affected numbers and a
        // sole-provider warning. Otherwise it shows the flow's own text and usage rows explaining
        // what stands in the way.
        if (f.Confirm)
        {
            PbxTrunkDeleteEffects fx = v.Effects;
            if (fx.Numbers.Count > 0)
            {
                doc.Children.Add(Kit.Text(SsText.T("pmDelTrunkNumbers"), "Garvora.Text.Body"));
                foreach (string num in fx.Numbers)
                    doc.Children.Add(Kit.Text("• " + num, "Garvora.Text.Body", 2));
            }
            if (fx.OnlyProvider)
                doc.Children.Add(Kit.Colored(Kit.Text(SsText.T("pmDelTrunkOnly"), "Garvora.Text.Body", 6),
                                             "Garvora.Brand.Danger.Brush"));
        }
        else
        {
            TextBlock line = Kit.Text(PbxTrunkModel.FlowText(f, PmKit.T), "Garvora.Text.Body");
            doc.Children.Add(f.Blocked ? Kit.Colored(line, "Garvora.Brand.Danger.Brush") : line);
            foreach (PbxUsageLine u in f.Usage)
            {
                string row = "• " + PbxTrunkModel.UsageText(u, PmKit.T);
                // A row tied to an operator becomes a button that calls Actions.Staff with that
                // operator. The test id includes the operator id, so each row stays distinct.
                if (u.OperatorId is { } op)
                {
                    Button b = Kit.TextButton(row, "pm_trunk_delete_staff_" + op, () => Actions.Staff(op));
                    b.HorizontalAlignment = HorizontalAlignment.Left;
                    doc.Children.Add(b);
                }
                else doc.Children.Add(Kit.Text(row, "Garvora.Text.Body", 2));
            }
        }
        Root.Children.Add(doc.TestId("pm_trunk_delete_effects"));

        if (v.Error is { } err)
            Root.Children.Add(PmKit.Error(SsText.T(err), "pm_trunk_delete_error"));

        // While busy, the disable and delete actions are both greyed with the busy reason instead
        // of the hub model's state.
        PbxElementState? grey = v.Busy ? PbxElementState.Off("pmWhyBusy") : null;
        if (t.Enabled)
        {
            PbxElementState st = grey ?? PbxHubModel.State("trunk.disable", v.Ctx, v.Overview);
            Root.Children.Add(PmKit.Action(SsText.T("pmTrkSwitchOffRev"), st, PhoneUiElements.Id(PhoneUiElement.PmTrunkDisable),
                                           primary: true, Actions.Disable, Actions.Why));
        }

        PbxElementState element = grey ?? PbxHubModel.State("trunk.delete", v.Ctx, v.Overview);
        // Blocked overrides everything, even busy. For example, a flow that is busy and blocked
        // with no key shows pmErrTrunkInUseConnection, not pmWhyBusy.
        if (f.Blocked) element = PbxElementState.Off(f.Key ?? "pmErrTrunkInUseConnection");
        else if (!f.Confirm && !f.CanForce) element = PbxElementState.Off(f.Key ?? "pmErrGeneric");
        // One force test picks both the label and the argument to Delete, so the button text
        // matches what a completed hold does.
        var hold = new PmHoldButton(SsText.T(f.CanForce && !f.Blocked ? "pmDelRemoveAndDelete" : "pmDeleteForever"),
                                    PhoneUiElements.Id(PhoneUiElement.PmTrunkDelete),
                                    () => Actions.Delete(f.CanForce && !f.Blocked));
        PmKit.Grey(hold.Button, element);
        if (!element.IsEnabled && !f.Confirm && !v.Busy)
        {
            // the reason is read from the flow itself, so it matches the list shown above
            string why = PbxTrunkModel.FlowText(f, PmKit.T);
            hold.Button.ToolTip = why;
            System.Windows.Automation.AutomationProperties.SetHelpText(hold.Button, why);
        }
        Root.Children.Add(hold);
        // The busy reason never gets a why line. An enabled button gets the hold-to-confirm
        // caption instead.
        if (!element.IsEnabled && f.Confirm && element.Why is { } w && w != "pmWhyBusy")
            Root.Children.Add(PmKit.WhyLine(w, Actions.Why, "pm_trunk_delete_why"));
        else if (element.IsEnabled) Root.Children.Add(Kit.Caption(SsText.T("pmHoldToConfirm"), 2));
    }
}
