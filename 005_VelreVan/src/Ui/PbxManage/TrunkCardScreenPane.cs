/*
 * Builds the trunk detail screen as a WPF panel that is emptied and rebuilt on each Render call
 * from a PmTrunkCardView. Each action's enabled state comes from Busy when the view marks that
 * action's key as pending, and otherwise from PbxHubModel.State for a "trunk.*" action name. User
 * input goes out through the PmTrunkCardActions callbacks and does not change the view here. The
 * only state kept between renders is _callNumber, the test-call number box, which lets typed
 * digits survive a rebuild.
 */
using VelreVan.Manage.Pbx;
using VelreVan.SelfServe;
using VelreVan.Ui.SelfServe;
using VelreVan.UiModel;
using Garvora.UI.Controls;
using Garvora.UI.Primitives;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelreVan.Ui.PbxManage;

/// <summary>Trunk detail — state card, numbers/inbound/outbound
/// (NAV), auto-translate, credentials(NAV), diagnostics(NAV),
/// then a red DANGER ZONE: Turn off (toggle) / Delete forever. Test
/// call expands in place (number box).</summary>
internal sealed class TrunkCardScreenPane
{
    public const string HeaderBack = "\uE72B";

    private readonly PmTrunkCardActions _actions;
    /// <summary>
    /// Refers to the number box from the latest render, or is null when that render showed no
    /// test-call box. Render reads it before clearing, and CallBox sets it again.
    /// </summary>
    private TextBox _callNumber;

    public TrunkCardScreenPane(PmTrunkCardActions a)
    {
        this._actions = a;
        // Root is created once and reused. Render only replaces its children, so a host can attach
        // Root a single time.
        Root = new IdStack { Margin = new Thickness(16, 8, 16, 16) }
            .TestId("pm_trunk_card");
    }

    public StackPanel Root { get; }

    public void Render(PmTrunkCardView v)
    {
        // This is read before Children.Clear and before _callNumber is reset further down. If the
        // previous render had no call box, typed is null and the field starts empty.
        string typed = _callNumber?.Text; // keep typing across re-render
        Root.Children.Clear();
        var t = v.Trunk;
        Root.Children.Add(PmKit.Title(t.Name));
        if (v.Message is { } msg)
            Root.Children.Add(Kit.Caption(msg, 4).TestId("pm_trunk_card_message"));
        if (v.Error is { } er)
            Root.Children.Add(PmKit.Error(SsText.T(er), "pm_trunk_card_error"));

        // ── STATE ──
        var state = new StackPanel();
        state.Children.Add(Kit.Label(SsText.T("pmTrkState")));
        state.Children.Add(PmKit.DotLine(v.Status.Level,
            PbxTrunkModel.StatusText(v.Status, PmKit.T)));
        if (v.Status.Stopped)
            state.Children.Add(Kit.Caption(SsText.T("pmTrkErrStopped"), 2));
        if (v.Probe is { } p)
            state.Children.Add(Kit.Caption(
                SsText.T(p ? "pmTrkProbeOk" : "pmTrkFixServer"),
                2).TestId("pm_trunk_probe_result"));
        if (t.MaxCalls is { } mc)
            state.Children.Add(Kit.Caption(
                SsText.T("pmTrkFMaxCalls") + ": " + mc, 2));
        // A pending "register" takes priority through ??. Otherwise the hub state is passed to
        // RegisterState together with the trunk.
        var rs = PbxTrunkModel.RegisterState(
            Busy(v, "register") ?? PbxHubModel.State(
                "trunk.register", v.Ctx, v.Overview), t);
        state.Children.Add(PmKit.Action(
            SsText.T("pmTrkRetryReg"), rs,
            PhoneUiElements.Id(PhoneUiElement.PmTrunkRegister),
            false, _actions.Register, _actions.Why));
        var ts = Busy(v, "test") ?? PbxHubModel.State(
            "trunk.test", v.Ctx, v.Overview);
        state.Children.Add(PmKit.Action(
            SsText.T("pmTrkProbe"), ts,
            PhoneUiElements.Id(PhoneUiElement.PmTrunkTest),
            false, _actions.Probe, _actions.Why));
        var cs = Busy(v, "call") ?? PbxHubModel.State(
            "trunk.testCall", v.Ctx, v.Overview);
        state.Children.Add(PmKit.Action(
            SsText.T("pmTrkTestCall"), cs,
            PhoneUiElements.Id(PhoneUiElement.PmTrunkTestCall),
            false, () => _actions.CallAsk(true), _actions.Why));
        _callNumber = null;
        // The box appears only while the view asks for it and the call action is enabled. For
        // example, if "call" becomes busy, cs is Off, the box is skipped and _callNumber stays
        // null, so the next render restores nothing.
        if (v.CallAsk && cs.IsEnabled)
            state.Children.Add(CallBox(typed));
        Root.Children.Add(Kit.Card(state, 10).TestId("pm_trunk_state"));

        // ── NUMBERS / INBOUND / OUTBOUND (NAV) ──
        var lines = v.Canon.LinesOf(t.Id);
        var goes = PbxTrunkModel.GoesTo(v.Overview);
        // At most three lines are listed. With five lines the title reads "· 5" but only the first
        // three numbers appear.
        string nums = lines.Count == 0 ? SsText.T("pmNumEmpty")
            : string.Join("\n", lines.Take(3).Select(l => l.Number
                + " · " + PbxTrunkModel.LineState(l, goes, PmKit.T)));
        Root.Children.Add(Row(Kit.NavRow(
            SsText.T("pmTrunkNumbersTitle") + " · " + lines.Count,
            nums, "pm_trunk_numbers", _actions.Numbers)));
        var use = v.Canon.Use(t.Id);
        // Inbound rules are joined with ", ". With no rules, the fallback text is shown.
        string src = use.InboundRules.Count > 0
            ? string.Join(", ", use.InboundRules)
            : SsText.T("pmTrkOutNone");
        Root.Children.Add(Row(Kit.NavRow(
            SsText.T("pmTrkInbound"), src,
            "pm_trunk_inbound", _actions.Inbound)));
        Root.Children.Add(Row(Kit.NavRow(
            SsText.T("pmTrkOutbound"),
            PbxTrunkModel.OutboundText(use, PmKit.T),
            "pm_trunk_outbound", _actions.Outbound)));

        // ── AUTO-TRANSLATE ──
        var tr = Busy(v, "toggle") ?? PbxHubModel.State(
            "trunk.autoTranslate", v.Ctx, v.Overview);
        var trBox = new StackPanel();
        // The subtitle appears only when translation is on and a language is set. When it is off,
        // the subtitle is null even if a language exists.
        string trSub = t.AutoTranslateOn && t.AutoTranslateLang is { } l
            ? SsText.T("pmTrkCallerLang") + ": " + l : null;
        var trSw = Kit.Switch(
            SsText.T("pmTrkAutoTranslate"), trSub,
            t.AutoTranslateOn,
            PhoneUiElements.Id(PhoneUiElement.PmTrunkAutoTranslate),
            _actions.AutoTranslate);
        // Gives assistive technology an On/Off status for the switch in addition to its label.
        AutomationProperties.SetItemStatus(trSw,
            SsText.T(t.AutoTranslateOn ? "pmOn" : "pmOff"));
        // tr checks the "toggle" busy key, which the Turn off action below also checks. One
        // pending toggle therefore greys both.
        PmKit.Grey(trSw, tr);
        trBox.Children.Add(trSw);
        // The explanation line is shown only for a disabled state with a reason other than busy.
        // No reason, or pmWhyBusy, shows nothing.
        if (!tr.IsEnabled && tr.Why is not (null or "pmWhyBusy"))
            trBox.Children.Add(PmKit.WhyLine(tr.Why, _actions.Why,
                "pm_trunk_auto_translate_why"));
        Root.Children.Add(Kit.Card(trBox, 10));

        // ── CREDENTIALS (NAV) ──
        Root.Children.Add(Row(Kit.NavRow(SsText.T("pmTrkCredentials"),
            PbxTrunkModel.CredentialsText(t, PmKit.T), "pm_trunk_creds", _actions.Edit)));

        // ── DIAGNOSTICS (NAV) ──
        Root.Children.Add(Row(Kit.NavRow(SsText.T("pmTrunkDiagTitle"),
            SsText.T("pmTrkSupportReport"),
            "pm_trunk_diag", _actions.Diag)));

        // ── DANGER ZONE (red): turn off / delete forever ──
        var dz = new StackPanel();
        dz.Children.Add(Kit.Colored(Kit.Label(SsText.T("pmDangerZone")),
            "Garvora.Brand.Danger.Brush"));
        var offState = Busy(v, "toggle") ?? PbxHubModel.State(
            "trunk.disable", v.Ctx, v.Overview);
        // The label and the value sent both follow t.Enabled at render time. An enabled trunk
        // shows the switch-off text and calls SetEnabled(false).
        dz.Children.Add(PmKit.Action(
            SsText.T(t.Enabled ? "pmTrkSwitchOffRev" : "pmTrkSwitchOn"),
            offState, PhoneUiElements.Id(PhoneUiElement.PmTrunkDisable),
            false, () => _actions.SetEnabled(!t.Enabled), _actions.Why));
        // Delete has no busy override. Its state comes only from the hub.
        var del = PbxHubModel.State("trunk.delete", v.Ctx, v.Overview);
        var delBtn = PmKit.Action(SsText.T("pmDeleteForever"), del,
            PhoneUiElements.Id(PhoneUiElement.PmTrunkDelete),
            false, _actions.Delete, _actions.Why);
        // The danger colour is applied only when PmKit.Action returns a Button.
        if (delBtn is Button b)
            b.SetResourceReference(Control.ForegroundProperty,
                "Garvora.Brand.Danger.Brush");
        dz.Children.Add(delBtn);
        Root.Children.Add(Kit.Card(dz, 10).TestId("pm_trunk_danger"));
    }

    /// <summary>
    /// Builds the number field, a Next button and a Cancel link. It also stores the field in
    /// _callNumber so the next Render can carry its text over.
    /// </summary>
    private StackPanel CallBox(string typed)
    {
        var box = new IdStack { Margin = new Thickness(0, 6, 0, 0) }
            .TestId("pm_trunk_test_call");
        box.Children.Add(PmKit.FieldLabel(SsText.T("pmFieldPhoneNumber")));
        var number = PmKit.Field(typed, "pm_trunk_test_call_number", 24);
        AutomationProperties.SetName(number,
            SsText.T("pmFieldPhoneNumber"));
        _callNumber = number;
        box.Children.Add(number);
        var row = new WrapPanel();
        var go = Kit.Button(SsText.T("pmNext"), true,
            "pm_trunk_test_call_go",
            () => _actions.TestCall(number.Text ?? ""));
        go.Margin = new Thickness(0, 6, 8, 0);
        // The starting state is checked against the restored text. TextChanged then keeps Next in
        // step with each edit.
        go.IsEnabled = PbxTrunkModel.NumberOk(number.Text ?? "");
        number.TextChanged += (_, _) =>
            go.IsEnabled = PbxTrunkModel.NumberOk(number.Text ?? "");
        number.KeyDown += (_, e) =>
        {
            // Enter submits only when Next is enabled, which matches clicking it.
            if (e.Key == Key.Enter && go.IsEnabled)
                _actions.TestCall(number.Text ?? "");
        };
        var cancel = Kit.TextButton(SsText.T("pmCancel"),
            "pm_trunk_test_call_cancel", () => _actions.CallAsk(false));
        row.Children.Add(go);
        row.Children.Add(cancel);
        box.Children.Add(row);
        // A deliberate action, not a surprise focus theft.
        number.Loaded += (_, _) => number.Focus();
        return box;
    }

    /// <summary>
    /// Returns an Off state with reason pmWhyBusy when the key is in v.Busy. Otherwise it returns
    /// null, so the caller's ?? falls through to the hub state.
    /// </summary>
    private static PbxElementState? Busy(PmTrunkCardView v, string key)
        => v.Busy.Contains(key) ? PbxElementState.Off("pmWhyBusy") : null;

    private static UIElement Row(Button nav)
    {
        // Adds top spacing between stacked navigation rows.
        nav.Margin = new Thickness(0, 6, 0, 0);
        return nav;
    }
}
