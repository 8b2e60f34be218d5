/*
 * Shows the origin's recording law from the record-button data, then edits the recording policy
 * and the operators' record button, each held as a server snapshot plus a draft. Render decides
 * which drafts survive a new snapshot. Build redraws everything from the drafts, the
 * acknowledgement flag and the retained days text box. Turning a switch on stays blocked until the
 * law is acknowledged through the button Build offers. Save parses the days text, compares each
 * draft with its snapshot and sends the resulting writes together.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using VelreVan.Manage.Pbx;
using VelreVan.Ui.SelfServe;
using VelreVan.UiModel;
using Garvora.UI.Controls;
using JsonObject = System.Text.Json.Nodes.JsonObject;

namespace VelreVan.Ui.PbxManage;

/// <summary>
/// "Can this call be recorded at all": the origin's notice law at the top, then the
/// recording switch, its scope and retention, and the operators' record button.
/// </summary>
internal sealed class RuleRecordingScreenPane
{
    public const string HeaderBack = "\uE72B";

    private readonly PmRuleActions _actions;

    public RuleRecordingScreenPane(PmRuleActions a)
    {
        _actions = a;
        Root = new StackPanel { Margin = new Thickness(16, 8, 16, 16) };
    }

    public StackPanel Root { get; }

    private PbxRecordingPolicy? _original;
    private PbxRecordingPolicy? _draft;

    private PbxRecordButton? _btnOriginal;
    private PbxRecordButton? _btnDraft;

    /// <summary>
    /// Set only by the acknowledge button and never cleared by Render, so an acknowledgement lasts
    /// for the life of this pane.
    /// </summary>
    private bool _ack;

    private PmRuleView? _view;
    /// <summary>
    /// The retention text box from the last build, kept so that the next Build and Save read the
    /// typed text.
    /// </summary>
    private TextBox? _days;

    public void Render(PmRuleView v)
    {
        _view = v;
        // The policy draft is replaced when there is none, or when the draft is not kept and the
        // new snapshot differs by !=; the button draft below follows the same rule but compares by
        // reference.
        if (v.Data.Recording is { } rec && (_draft is null || (!v.KeepDraft && rec != _original))) _draft = rec;
        _original = v.Data.Recording;
        if (v.Data.RecordButton?.Settings is { } btn && (_btnDraft is null || (!v.KeepDraft && !ReferenceEquals(btn, _btnOriginal)))) _btnDraft = btn;
        _btnOriginal = v.Data.RecordButton?.Settings;
        // Dropping the box makes the next Build refill the days field from the draft's
        // RetentionDays.
        if (!v.KeepDraft) _days = null;
        Build();
    }

    /// <summary>Whether the notice law has been acknowledged on this screen.</summary>
    public bool LawAcknowledged => _ack;

    private void Build()
    {
        var v = _view!;
        Root.Children.Clear();
        var sec = PbxRulesModel.Edit(PbxRuleCard.Recording, v.Ctx, v.Overview, v.Data, v.Busy);

        PmRuleKit.Head(Root, "pmRuleRecordingTitle", sec, _actions.Why, "pm_rule_recording");

        // The origin's notice law, as the server reports it.
        var law = new IdStack { Margin = new Thickness(0, 8, 0, 4) }.TestId("pm_rule_recording_law");
        // The law block needs the record-button info; without it a failure or loading reason takes
        // its place.
        if (v.Data.RecordButton is { } i)
        {
            // A missing country is shown as a dash.
            law.Children.Add(Kit.Text(PmKit.T("pmRecLawTitle", ("country", i.Country ?? "—")), "Garvora.Text.Section", 0));
            // Any verdict other than forbidden, consent or notice is presented as allowed.
            var head = Kit.Text(SsText.T(i.Verdict switch
            {
                "forbidden" => "pmRecLawForbidden",
                "consent" => "pmRecLawConsent",
                "notice" => "pmRecLawNotice",
                _ => "pmRecLawAllowed",
            }), "Garvora.Text.Body", 0);
            head.TextWrapping = TextWrapping.Wrap;
            law.Children.Add(head.TestId("pm_rule_recording_law_text"));

            // When recording is forbidden, neither the notice text nor the acknowledge button is
            // added.
            if (!i.Forbidden)
            {
                var how = Kit.Text(i.LawKnown ? NoticeText(i) : SsText.T("recordLawUnknown"), "Garvora.Text.Body", 0);
                how.TextWrapping = TextWrapping.Wrap;
                law.Children.Add(how.TestId("pm_rule_recording_law_notice"));
            }
            if (i.LawAsOf is { Length: > 0 } asOf)
                law.Children.Add(Kit.Caption(PmKit.T("recordLawAsOf", ("date", asOf)), 2).TestId("pm_rule_recording_law_asof"));
            // Clicking sets _ack and rebuilds, so the gate on the switches below is worked out
            // again.
            if (!i.Forbidden && !_ack)
                law.Children.Add(Kit.Button(SsText.T("pmRecLawAck"), false, "pm_rule_recording_law_ack", () => { _ack = true; Build(); }));
        }
        else
            law.Children.Add(PmKit.WhyLine(v.Data.RecordButtonFailed ? "pmWhyUnknown" : "pmLoading", _actions.Why, "pm_rule_recording_law_unknown"));
        Root.Children.Add(law);

        var box = new IdStack().TestId(PhoneUiElements.Id(PhoneUiElement.PmPolicyRecording));
        var d = _draft;
        // With no policy draft the pane stops after a loading or failure line, so neither the
        // record-button section nor the save bar is drawn.
        if (d is null)
        {
            box.Children.Add(Kit.Text(SsText.T(v.Data.CanonFailed ? "pmWhyUnknown" : "pmLoading"), "Garvora.Text.Body", 8).TestId("pm_rule_recording_loading"));
            Root.Children.Add(box);
            return;
        }

        // Turning a recorder on waits for the notice law to be acknowledged; a switch that
        // is already on stays reachable so it can always be turned off.
        var ackGate = _ack && v.Data.RecordButton is not null ? sec : PbxElementState.Off(v.Data.RecordButton is null ? "pmWhyUnknown" : "pmRecLawFirst");
        // Example: server flag and draft both off, card editable, law not acknowledged: the switch
        // gets Off with pmRecLawFirst. Once either flag is on, or the card itself is disabled, sec
        // is used unchanged.
        var enabled = d.Enabled || _original?.Enabled == true || !sec.IsEnabled ? sec : ackGate;
        box.Children.Add(PmRuleKit.Switch(SsText.T("pmRecEnabled"), null, d.Enabled, enabled, "pm_rule_rec_enabled", on => Set(d with { Enabled = on })));
        // The gate's reason is shown only while the card is editable, since otherwise the card's
        // own reason applies.
        if (sec.IsEnabled && !enabled.IsEnabled && enabled.Why is { } ew)
            box.Children.Add(PmKit.WhyLine(ew, _actions.Why, "pm_rule_rec_enabled_why"));
        // Scopes other than inbound or operator are labelled as all.
        box.Children.Add(PmRuleKit.Choice(SsText.T("pmRecWhat"), new[] { "all", "inbound", "operator" }, d.Scope, x => x switch
        {
            "inbound" => "pmRecInbound",
            "operator" => "pmRecOperator",
            _ => "pmRecAll",
        }, sec, "pm_rule_rec_scope", x => Set(d with { Scope = x })));
        // The typed days survive a local rebuild and a render that keeps the draft.
        var (daysStack, daysBox) = PmRuleKit.Field(SsText.T("pmRecKeep"), SsText.T("pmRecForever"), _days is not null ? _days.Text : d.RetentionDays.ToString(System.Globalization.CultureInfo.InvariantCulture), sec, "pm_rule_rec_days", 4);
        // The new box replaces the old one, whose text was just copied into it.
        _days = daysBox;
        box.Children.Add(daysStack);

        box.Children.Add(PmRuleKit.Group("pmRecButton"));
        if (_btnDraft is { } b)
        {
            // The record button uses the same acknowledgement gate, judged on its own server and
            // draft flags.
            var be = b.Enabled || _btnOriginal?.Enabled == true || !sec.IsEnabled ? sec : ackGate;
            box.Children.Add(PmRuleKit.Switch(SsText.T("pmRecButton"), null, b.Enabled, be, "pm_rule_rec_button", on => SetButton(_btnDraft! with { Enabled = on })));
            box.Children.Add(PmRuleKit.Choice(SsText.T("pmRecButtonWho"), new[] { "all", "list" }, b.Access, x => x == "list" ? "pmPrSelectedPeople" : "pmTrWhoAll", sec, "pm_rule_rec_who", x => SetButton(_btnDraft! with { Access = x })));
            // The picker uses the card-wide operator list, and id edits replace the button draft
            // without a rebuild.
            if (b.Access == "list")
                box.Children.Add(PmRuleKit.Operators(v.Data.Operators ?? [], b.OperatorIds, sec, "pm_rule_rec_who", ids => _btnDraft = _btnDraft! with { OperatorIds = ids }));
        }
        else
            box.Children.Add(PmKit.WhyLine(v.Data.RecordButtonFailed ? "pmWhyUnknown" : "pmLoading", _actions.Why, "pm_rule_rec_button_unknown"));
        Root.Children.Add(box);
        Root.Children.Add(PmRuleKit.SaveBar(sec, v.Busy, v.Error, "pm_rule_recording", Save, _actions.Why));
    }

    /// <summary>The server's notice for this origin, laid out in plain words.</summary>
    private static string NoticeText(PbxRecordButtonInfo i) => i.EffectiveNotice switch
    {
        "screen" => SsText.T("recordNoticeScreen"),
        "beep" => PmKit.T("recordNoticeBeep", ("sec", i.BeepSec > 0 ? i.BeepSec : 15)),
        "consent" => SsText.T("recordNoticeConsent"),
        _ => SsText.T("recordNoticeVoice"),
    };

    private void Set(PbxRecordingPolicy d)
    {
        _draft = d;
        Build();
    }

    private void SetButton(PbxRecordButton b)
    {
        _btnDraft = b;
        Build();
    }

    private void Save()
    {
        var writes = new System.Collections.Generic.List<(string, JsonObject)>();
        if (_original is not null && _draft is { } d)
        {
            // The typed days are parsed only here; an invalid value reports a local error and
            // returns before any write, including the record-button one, is sent.
            if (!PbxRulesModel.TryDays(_days?.Text, out var days))
            {
                _actions.LocalError("pmErrInvalidField");
                return;
            }
            // The parsed days override RetentionDays only for this body, so the stored draft keeps
            // its earlier value.
            var b = PbxRulesModel.RecordingBody(_original, d with { RetentionDays = days });
            if (b is not null) writes.Add((PbxRulesApi.Endpoint(PbxRuleCard.Recording), b));
        }
        // A button write needs both a snapshot and a draft, and a null body adds nothing.
        if (_btnOriginal is { } bo && _btnDraft is { } bd)
        {
            var b = PbxRulesModel.RecordButtonBody(bo, bd);
            // The record button has its own endpoint variant, so both writes can go out in one
            // Save for the recording card.
            if (b is not null) writes.Add((PbxRulesApi.Endpoint(PbxRuleCard.Recording, true, false), b));
        }
        _actions.Save(PbxRuleCard.Recording, writes);
    }
}
