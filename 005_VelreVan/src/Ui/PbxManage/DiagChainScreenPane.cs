/*
 * Rebuilds the call-chain check from a PmDiagState snapshot on each Render call, reusing one
 * cleared Root. A run button comes first; its enabled state comes from s.S("diag.selftest",
 * "run"), while a "run" entry in Busy only swaps its label and adds a progress bar, and a RunError
 * key shows as an error line. When a run result exists, rows and the verdict come from
 * PbxDiag.Rows and PbxDiag.Verdict, plus the run time if known. Otherwise rows are derived from
 * the hub's health lights and marked as last known. Both paths draw every row through Step, where
 * the row marked First gets extra emphasis and any fix button calls _a.Fix.
 */
namespace VelreVan.Ui.PbxManage;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using VelreVan.Manage.Pbx;
using VelreVan.Ui.SelfServe;
using VelreVan.UiModel;
using Garvora.UI.Controls;

/// <summary>
/// The Manage company settings → PBX → Diagnostics call-chain check: a run
/// button, the verdict, and one row per chain link with an optional fix.
/// </summary>
internal sealed class DiagChainScreenPane
{
    /// <summary>
    /// The pane's back glyph (Segoe Fluent Icons).
    /// </summary>
    public const string HeaderBack = "\uE72B";

    private readonly PmDiagActions _a;

    public DiagChainScreenPane(PmDiagActions a)
    {
        _a = a;
        Root = new IdStack { Margin = new Thickness(16, 8, 16, 16) }.TestId("pm_diag_chain_pane");
    }

    public StackPanel Root { get; }

    public void Render(PmDiagState s)
    {
        Root.Children.Clear();
        Root.Children.Add(PmKit.Title(SsText.T("pmDiagChainTitle")));
        // Busy "run" changes only the label and adds the progress bar; whether the button can be
        // pressed is decided by runState.
        var running = s.Busy.Contains("run");
        var runState = s.S("diag.selftest", "run");
        Root.Children.Add(PmKit.Action(SsText.T(running ? "pmChecking" : "pmChainRun"), runState,
            PhoneUiElements.Id(PhoneUiElement.PmDiagSelftest), primary: true, act: _a.RunChain, why: _a.Why));
        if (running)
            Root.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 8, 0, 0) }.TestId("pm_diag_chain_running"));
        // RunError holds a text key, translated before display.
        var runError = s.RunError;
        if (runError is not null)
            Root.Children.Add(PmKit.Error(SsText.T(runError), "pm_diag_chain_error"));

        var steps = new IdStack { Margin = new Thickness(0, 12, 0, 0) }.TestId("pm_diag_chain_steps");
        IReadOnlyList<PbxChainRow> rows;
        if (s.Run is { } run)
        {
            rows = PbxDiag.Rows(run);
            var (text, level) = PbxDiag.Verdict(rows, PmKit.T);
            steps.Children.Add(Verdict(text, level));
            // At is optional, so a run result without a time shows no ran-at caption.
            if (run.At is { } at)
                steps.Children.Add(Kit.Caption(SsText.F("pmChainRanAt", ("time", PbxDiag.Clock(at, s.Overview))), 2).TestId("pm_diag_chain_at"));
        }
        else
        {
            // Not run yet: the chain status comes from the hub's own health
            // lights, marked "last known".
            steps.Children.Add(Kit.Text(SsText.T("pmChainLastKnown"), "Garvora.Text.Section", 0).TestId("pm_diag_chain_last_known"));
            steps.Children.Add(Kit.Caption(SsText.T("pmChainNeverRun"), 2));
            // e supplies the NoTrunks and NoStaff flags handed to Passive; without an Overview
            // there are no lights, rows stay empty and the pmWhyUnknown caption appears instead of
            // a verdict.
            var e = PbxHubModel.Empty(s.Ctx, s.Overview);
            rows = s.Overview is { } ov ? PbxDiag.Passive(PbxHubModel.Lights(ov, PmKit.T, s.Now), e.NoTrunks, e.NoStaff) : Array.Empty<PbxChainRow>();
            // A verdict line appears only when some row is marked First; an Error level picks the
            // broken wording, any other level the warning wording.
            if (rows.Count == 0) steps.Children.Add(Kit.Caption(SsText.T("pmWhyUnknown"), 6).TestId("pm_diag_chain_unknown"));
            else if (rows.FirstOrDefault(r => r.First) is var first && first is not null)
                steps.Children.Add(Verdict(first.Level == PbxLevel.Error
                    ? SsText.F("pmChainBroken", ("link", SsText.T(first.LinkKey)))
                    : SsText.F("pmChainWarnLink", ("link", SsText.T(first.LinkKey))), first.Level));
        }
        // Rows from either branch render the same way, after the verdict or last-known lines.
        foreach (var r in rows) steps.Children.Add(Step(r));
        Root.Children.Add(steps);
    }

    /// <summary>
    /// Shared by both branches, so the verdict line has the same test id whether it came from a run
    /// or from the passive lights.
    /// </summary>
    private static FrameworkElement Verdict(string text, PbxLevel level)
    {
        var line = PmKit.DotLine(level, text);
        line.Margin = new Thickness(0, 0, 0, 6);
        return line.TestId("pm_diag_chain_verdict");
    }

    private FrameworkElement Step(PbxChainRow r)
    {
        var copy = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var link = Kit.Text(SsText.T(r.LinkKey), "Garvora.Text.Body", 0);
        if (r.First) link.FontWeight = FontWeights.SemiBold;
        copy.Children.Add(link);
        var t = r.Text(PmKit.T);
        copy.Children.Add(new TextBlock { Text = t, TextWrapping = TextWrapping.Wrap });
        if (r.Detail is { } d) copy.Children.Add(Kit.Caption(d));
        if (r.Fix is { } fix)
        {
            // The fix value is captured per row, so each button sends its own row's fix to _a.Fix.
            var btn = Kit.TextButton(SsText.T("pmChainFix"), "pm_diag_chain_fix_" + r.Id, () => _a.Fix(fix));
            btn.HorizontalAlignment = HorizontalAlignment.Left;
            copy.Children.Add(btn);
        }
        var dock = new DockPanel { Margin = new Thickness(0, 6, 0, 6) };
        // The First row gets a 14-unit dot instead of 10, plus 6 units of padding and a one-unit
        // border below.
        var dot = PmKit.Dot(r.Level, r.First ? 14 : 10);
        dot.Margin = new Thickness(0, 4, 12, 0);
        dot.VerticalAlignment = VerticalAlignment.Top;
        DockPanel.SetDock(dot, Dock.Left);
        dock.Children.Add(dot);
        dock.Children.Add(copy);
        var box = new IdBorder { Child = dock, Focusable = true, Padding = new Thickness(r.First ? 6 : 0) }
            .TestId("pm_diag_chain_step_" + r.Id);
        if (r.First)
        {
            box.BorderThickness = new Thickness(1);
            // Danger border when the link is Error; any other level uses the brand colour.
            box.SetResourceReference(Border.BorderBrushProperty, r.Level == PbxLevel.Error ? "Garvora.Brand.Danger.Brush" : "Garvora.Brand.Brand.Brush");
        }
        // Empty parts are skipped, so a row with a null Detail gets the name "<link label>,
        // <text>".
        AutomationProperties.SetName(box, string.Join(", ",
            new[] { SsText.T(r.LinkKey), t, r.Detail }.Where(x => !string.IsNullOrEmpty(x))));
        // Item status is the level name in lower case, so Error becomes "error".
        AutomationProperties.SetItemStatus(box, r.Level.ToString().ToLowerInvariant());
        return box;
    }
}
