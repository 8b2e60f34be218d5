/*
 * Renders the trunk diagnostics screen from an immutable view record, clearing and rebuilding
 * every child of Root on each Render call. The collect button is turned off with a busy reason
 * while a run is in progress; otherwise the "trunk.diag" right decides. The results body is gated
 * separately by the "trunk.diagView" right and shows a progress bar until the document has been
 * read. Findings, a shareable report and up to thirty registration events follow, and every user
 * action leaves through the actions record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VelreVan.Manage.Pbx;
using VelreVan.SelfServe;
using VelreVan.Ui.SelfServe;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui.PbxManage;

/// <summary>State of the trunk diagnostics screen.</summary>
internal sealed record PmTrunkDiagView(PhoneSsContext Ctx, PbxOverview Overview, string TrunkName,
                                       PbxTrunkDiag? Doc, bool Read, bool Running, string? Error,
                                       IReadOnlyList<PbxTrunkRegEvent>? History);

/// <summary>
/// Run starts a collection, Share receives the built report text, and Why is handed to PmKit.Action
/// and PmKit.WhyLine for controls that are off.
/// </summary>
internal sealed record PmTrunkDiagActions(Action Run, Action<string> Share, Action<string> Why);

internal sealed class TrunkDiagScreenPane
{
    private readonly PmTrunkDiagActions Actions;
    public StackPanel Root { get; }

    /// <summary>The glyph of the back control.</summary>
    public const string HeaderBack = "\uE72B";

    public TrunkDiagScreenPane(PmTrunkDiagActions a)
    {
        Actions = a;
        Root = new StackPanel { Margin = new Thickness(16, 8, 16, 16) };
    }

    public void Render(PmTrunkDiagView v)
    {
        // Nothing from the previous view survives a render, so Render can be called again with
        // each new view.
        Root.Children.Clear();
        Root.Children.Add(PmKit.Title(SsText.T("pmTrunkDiagTitle")));
        Root.Children.Add(Kit.Caption(v.TrunkName, 2));
        // The busy check comes first, so while Running the button reads off with "pmWhyBusy" even
        // when the right would allow it, and a second run cannot be started from here.
        PbxElementState run = v.Running ? PbxElementState.Off("pmWhyBusy")
                                        : PbxHubModel.State("trunk.diag", v.Ctx, v.Overview);
        Root.Children.Add(PmKit.Action(SsText.T("pmTrkDiagCollect"), run,
                                       PhoneUiElements.Id(PhoneUiElement.PmTrunkDiag), true, Actions.Run, Actions.Why));
        if (v.Running)
        {
            Root.Children.Add(Kit.Caption(SsText.T("pmTrkDiagCollecting"), 6));
            Root.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 4, 0, 0) }
                              .TestId("pm_trunk_diag_running"));
        }

        if (v.Error is { } err)
            Root.Children.Add(PmKit.Error(SsText.T(err), "pm_trunk_diag_error"));

        // Viewing results uses its own right, checked independently of the one on the collect
        // button.
        PbxElementState shown = PbxHubModel.State("trunk.diagView", v.Ctx, v.Overview);
        var body = new IdStack { Margin = new Thickness(0, 12, 0, 0) }
                   .TestId(PhoneUiElements.Id(PhoneUiElement.PmTrunkDiagView));
        // Branch order: a denied view right shows only its reason (nothing if Why is null), an
        // unread document shows a progress bar, and a read view with a null Doc leaves the body
        // empty.
        if (!shown.IsEnabled)
        {
            if (shown.Why is { } why)
                body.Children.Add(PmKit.WhyLine(why, Actions.Why, "pm_trunk_diag_view_why"));
        }
        else if (!v.Read)
            body.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4 });
        else if (v.Doc is { } d)
        {
            body.Children.Add(Kit.Label(SsText.T("pmTrkDiagFound")));
            if (d.FinishedAt is { } at) body.Children.Add(Kit.Caption(at, 2));
            if (d.Findings.Count == 0)
                body.Children.Add(Kit.Text(SsText.T("pmTrkDiagNothing"), "Garvora.Text.Body", 4)
                                     .TestId("pm_trunk_diag_nothing"));
            foreach (PbxDiagFinding f in d.Findings)
                body.Children.Add(Kit.Text("• " + f.Text(PmKit.T), "Garvora.Text.Body", 2).TestId("pm_trunk_diag_f_" + f.Code));

            // Built once per render and captured by the click, so Share gets the text of the
            // document shown at that render.
            string report = d.Report(SsText.T("pmTrunkDiagTitle"), v.TrunkName, SsText.T("pmTrkDiagNoPassword"));
            var share = Kit.Button(SsText.T("pmTrkDiagShare"), false, "pm_trunk_diag_share", () => Actions.Share(report));
            share.Margin = new Thickness(0, 8, 0, 0);
            share.HorizontalAlignment = HorizontalAlignment.Left;
            body.Children.Add(share);
            body.Children.Add(Kit.Caption(SsText.T("pmTrkDiagNoPassword"), 4));
        }
        Root.Children.Add(body);

        // the trunk's registration history, up to thirty entries
        var hist = new IdStack { Margin = new Thickness(0, 12, 0, 0) }.TestId("pm_trunk_reg_history");
        // With null or empty History the empty panel is still added; with 45 events only the first
        // 30, in list order, are shown.
        if (v.History is { Count: > 0 } events)
        {
            hist.Children.Add(Kit.Label(SsText.T("pmRegHistory")));
            foreach (PbxTrunkRegEvent e in events.Take(30))
            {
                var row = new DockPanel { Margin = new Thickness(0, 2, 0, 0) };
                var at = Kit.Caption(e.At, 0);
                at.Margin = new Thickness(0, 0, 12, 0);
                DockPanel.SetDock(at, Dock.Left);
                row.Children.Add(at);
                row.Children.Add(Kit.Caption(PbxTrunkModel.RegEventText(e, PmKit.T), 0));
                hist.Children.Add(row);
            }
        }
        Root.Children.Add(hist);
    }
}
