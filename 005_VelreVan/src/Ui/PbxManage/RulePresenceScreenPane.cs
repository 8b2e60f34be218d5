/*
 * Keeps an editable copy of the server's presence policy and watchdog flag, draws them into Root,
 * and turns the edits into write requests. Render stores the server snapshot and decides whether
 * the local draft survives. Build redraws the whole panel from the draft. Access choices go
 * through Set, which swaps the draft and rebuilds, while operator-list edits replace the draft
 * without a rebuild. Save compares the draft with the snapshot and hands any resulting bodies to
 * the shared actions object.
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
/// Presence rule screen.
///
/// <para>For each presence button the screen says who may use it: everyone,
/// a chosen list of operators, or nobody.</para>
///
/// <para><b>Watchdog</b> — a plain on/off. Its window length comes from the
/// server and is only shown in the hint.</para>
/// </summary>
internal sealed class RulePresenceScreenPane
{
    public const string HeaderBack = "\uE72B";

    private PmRuleActions _actions;

    public RulePresenceScreenPane(PmRuleActions a)
    {
        _actions = a;
        Root = new StackPanel { Margin = new Thickness(16, 8, 16, 16) };
    }

    public StackPanel Root { get; }

    /// <summary>
    /// _original is the last server snapshot; _draft is the edited copy that Build draws and Save
    /// compares against it.
    /// </summary>
    private PbxPresencePolicy? _original;
    private PbxPresencePolicy? _draft;

    /// <summary>
    /// _watchOriginal holds the server's watchdog record, while _watch is only the edited on/off
    /// value shown by the switch.
    /// </summary>
    private PbxAaWatch? _watchOriginal;
    private bool _watch;

    private PmRuleView? _view;

    public void Render(PmRuleView v)
    {
        _view = v;
        // The draft is taken from the server when there is none yet, or when the view does not ask
        // to keep it and a new snapshot object arrived; under KeepDraft a fresh snapshot only
        // updates _original and the edits stay.
        if (v.Data.Presence is not null && (_draft is null || (!v.KeepDraft && !ReferenceEquals(v.Data.Presence, _original)))) _draft = v.Data.Presence;
        _original = v.Data.Presence;
        // The watchdog flag is reloaded only when the record object changed; under KeepDraft it is
        // seeded just once, while no watchdog record has been seen yet.
        if (v.Data.AaWatch is not null && (!v.KeepDraft || _watchOriginal is null) && !ReferenceEquals(v.Data.AaWatch, _watchOriginal)) _watch = v.Data.AaWatch.Enabled;
        _watchOriginal = v.Data.AaWatch;
        Build();
    }

    private void Build()
    {
        var v = _view!;
        // Every rebuild starts from an empty panel, so control state not held in fields does not
        // carry over.
        Root.Children.Clear();
        // This edit state covers the whole card and is handed to every control below, so they all
        // follow the same busy or locked condition.
        var sec = PbxRulesModel.Edit(PbxRuleCard.Presence, v.Ctx, v.Overview, v.Data, v.Busy);

        PmRuleKit.Head(Root, "pmRulePresenceTitle", sec, _actions.Why, "pm_rule_presence");
        var box = new IdStack().TestId(PhoneUiElements.Id(PhoneUiElement.PmPolicyPresence));

        if (_draft is { } d)
        {
            // An access change rebuilds so the operator picker appears or disappears; an
            // operator-id change only replaces the draft and leaves the open picker in place.
            Button(
                box,
                "pmPrHere",
                "onsite",
                d.OnSite,
                sec,
                b => Set(_draft! with { OnSite = _draft!.OnSite with { Access = b.Access } }),
                ids => _draft = _draft! with { OnSite = _draft!.OnSite with { OperatorIds = ids } }
            );
            Button(
                box,
                "pmPrDnd",
                "dnd",
                d.Dnd,
                sec,
                b => Set(_draft! with { Dnd = _draft!.Dnd with { Access = b.Access } }),
                ids => _draft = _draft! with { Dnd = _draft!.Dnd with { OperatorIds = ids } }
            );
            Button(
                box,
                "pmPrAutoAnswer",
                "autoanswer",
                d.AutoAnswer,
                sec,
                b => Set(_draft! with { AutoAnswer = _draft!.AutoAnswer with { Access = b.Access } }),
                ids => _draft = _draft! with { AutoAnswer = _draft!.AutoAnswer with { OperatorIds = ids } }
            );
        }
        else
            box.Children.Add(
                Kit.Text(SsText.T(v.Data.PresenceFailed ? "pmWhyUnknown" : "pmLoading"), "Garvora.Text.Body", 8).TestId("pm_rule_presence_loading")
            );

        var watch = PbxRulesModel.Watchdog(sec, v.Data.AaWatch);
        box.Children.Add(PmRuleKit.Group("pmPrWatchdog"));
        // The hint shows the server's window length only when a watchdog record exists, and the
        // switch changes nothing but _watch.
        box.Children.Add(
            PmRuleKit.Switch(
                SsText.T("pmPrWatchdog"),
                v.Data.AaWatch is { } wd ? PmKit.T("pmPrWatchdogHintSec", ("sec", wd.WindowSec)) : null,
                _watch,
                watch,
                "pm_rule_pr_watchdog",
                on => _watch = on
            )
        );
        // The watchdog's own reason is added only if it is not busy and differs from the card's
        // reason, so the same reason is not repeated.
        if (!watch.IsEnabled && watch.Why is { } wdWhy && wdWhy != "pmWhyBusy" && wdWhy != sec.Why)
            box.Children.Add(PmKit.WhyLine(wdWhy, _actions.Why, "pm_rule_pr_watchdog_why"));

        Root.Children.Add(box);
        Root.Children.Add(PmRuleKit.SaveBar(sec, v.Busy, v.Error, "pm_rule_presence", Save, _actions.Why));
    }

    /// <summary>
    /// Adds one presence button's group: a who-can choice over all, list and none, plus an operator
    /// picker only while access is list. Any value other than list or none is labelled as everyone.
    /// The picker lists the presence data's operators, or none when that data is missing.
    /// </summary>
    private void Button(StackPanel box, string titleKey, string id, PbxPresenceButton b, PbxElementState edit, System.Action<PbxPresenceButton> set, System.Action<IReadOnlyList<string>> setIds)
    {
        var know = "pm_rule_pr_" + id;
        box.Children.Add(PmRuleKit.Group(titleKey));
        box.Children.Add(
            PmRuleKit.Choice(
                SsText.T("pmPrWhoCan"),
                new[] { "all", "list", "none" },
                b.Access,
                x => x switch
                {
                    "list" => "pmPrSelectedPeople",
                    "none" => "pmPrNobody",
                    _ => "pmTrWhoAll",
                },
                edit,
                know,
                x => set(b with { Access = x })
            )
        );
        if (b.Access == "list")
            box.Children.Add(PmRuleKit.Operators(_view!.Data.Presence?.Operators ?? [], b.OperatorIds, edit, know, ids => setIds(ids)));
    }

    private void Set(PbxPresencePolicy d)
    {
        _draft = d;
        Build();
    }

    private void Save()
    {
        // Each write pairs an endpoint with a JSON body; the list is passed on even when it is
        // empty.
        var writes = new System.Collections.Generic.List<(string, JsonObject)>();
        if (_original is not null && _draft is { } d)
        {
            // The body is built from snapshot and draft, and a null result adds no write.
            var b = PbxRulesModel.PresenceBody(_original, d);
            if (b is not null) writes.Add((PbxRulesApi.Endpoint(PbxRuleCard.Presence), b));
        }
        if (_watchOriginal is { } wo)
        {
            // Switching this off must still be possible, whatever the edit state
            // of the other rules.
            if (PbxRulesModel.Watchdog(PbxElementState.Enabled, wo).IsEnabled)
            {
                // The body is built from the server's flag and the edited one; a null result sends
                // nothing for the watchdog.
                var w = PbxRulesModel.AaWatchBody(wo.Enabled, _watch);
                if (w is not null) writes.Add((PbxRulesApi.Endpoint(PbxRuleCard.Presence, false, true), w));
            }
        }
        // Both writes, if any, go out together in one Save call for the presence card.
        _actions.Save(PbxRuleCard.Presence, writes);
    }
}
