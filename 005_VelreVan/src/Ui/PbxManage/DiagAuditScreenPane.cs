/*
 * Rebuilds the audit list from a PmDiagState snapshot on each Render call, clearing and refilling
 * the one Root panel so repeated calls never stack controls. Filter chips come first, built from
 * Groups, and a chip choice goes to _a.AuditFilter. While no audit page is loaded, only a failure
 * notice or a loading bar follows. Once rows exist they are filtered by the chosen group and drawn
 * by Row, followed by any failure notice and, while a next page exists, a load-more action; retry
 * and load-more both call _a.AuditMore.
 */
namespace VelreVan.Ui.PbxManage;

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using VelreVan.Manage.Pbx;
using VelreVan.Ui.SelfServe;
using VelreVan.UiModel;
using Garvora.UI.Controls;

/// <summary>
/// The Manage company settings → PBX → Diagnostics audit list: filter chips
/// that reshape the client view, the change rows, and a "load more" action.
/// </summary>
internal sealed class DiagAuditScreenPane
{
    /// <summary>
    /// The pane's back glyph (Segoe Fluent Icons).
    /// </summary>
    public const string HeaderBack = "\uE72B";

    /// <summary>
    /// Array order is chip order; the leading null is the "all" chip, labelled pmFilterAll with
    /// test id suffix "all", while the others use the lower-cased enum name, so Staff gives
    /// "pm_diag_audit_filter_staff".
    /// </summary>
    private static readonly PbxAuditGroup?[] Groups =
    {
        null, PbxAuditGroup.Staff, PbxAuditGroup.Trunks, PbxAuditGroup.Routes, PbxAuditGroup.Rules, PbxAuditGroup.Server, PbxAuditGroup.Other
    };

    private readonly PmDiagActions _a;

    public DiagAuditScreenPane(PmDiagActions a)
    {
        _a = a;
        // Built once here; Render only swaps its children.
        Root = new IdStack { Margin = new Thickness(16, 8, 16, 16) }.TestId("pm_diag_audit_pane");
    }

    public StackPanel Root { get; }

    public void Render(PmDiagState s)
    {
        Root.Children.Clear();
        Root.Children.Add(PmKit.Title(SsText.T("pmDiagAuditTitle")));

        var list = new IdStack { Margin = new Thickness(0, 8, 0, 0) }.TestId(PhoneUiElements.Id(PhoneUiElement.PmDiagAudit));
        Root.Children.Add(list);
        list.Children.Add(Kit.Caption(SsText.T("pmAuditSection")));
        list.Children.Add(Kit.Segmented(Groups, s.AuditGroup,
            g => SsText.T(g is { } gg ? PbxDiag.GroupKey(gg) : "pmFilterAll"),
            _a.AuditFilter, "pm_diag_audit_filter",
            g => "pm_diag_audit_filter_" + (g?.ToString().ToLowerInvariant() ?? "all")));

        // A null Audit means no page has arrived yet, and AuditFailed tells failure from still
        // loading; returning skips the rows and the load-more action.
        if (s.Audit is null)
        {
            if (s.AuditFailed) Failed(list);
            else list.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 8, 0, 0) }.TestId("pm_diag_audit_loading"));
            return;
        }

        // The empty caption reflects the filtered list, so it can show even when loaded rows exist
        // in other groups.
        var rows = PbxDiag.Filter(s.Audit, s.AuditGroup);
        if (rows.Count == 0)
            list.Children.Add(Kit.Caption(SsText.T("pmAuditEmpty"), 8).TestId("pm_diag_audit_empty"));
        foreach (var r in rows) list.Children.Add(Row(r, s));
        // A failure here sits below rows already loaded, so a failed later page keeps earlier rows
        // visible.
        if (s.AuditFailed) Failed(list);

        if (s.AuditNext is not null)
        {
            // While "audit" is in Busy the action gets an Off state carrying the pmWhyBusy reason
            // instead of Enabled.
            var st = s.Busy.Contains("audit") ? PbxElementState.Off("pmWhyBusy") : PbxElementState.Enabled;
            list.Children.Add(PmKit.Action(SsText.T("pmAuditLoadMore"), st, "pm_diag_audit_more", false,
                act: _a.AuditMore, why: _a.Why));
        }
    }

    private void Failed(StackPanel list)
    {
        list.Children.Add(Kit.Caption(SsText.T("pmWhyUnknown"), 8).TestId("pm_diag_audit_failed"));
        list.Children.Add(Kit.TextButton(SsText.T("pmRetry"), "pm_diag_audit_retry", _a.AuditMore));
    }

    private static FrameworkElement Row(PbxAuditRow r, PmDiagState s)
    {
        // Focusable so each change row can take keyboard focus; the test id carries the row's Id.
        var box = new IdStack { Margin = new Thickness(0, 6, 0, 6), Focusable = true }.TestId("pm_diag_audit_row_" + r.Id);
        var actor = PbxDiag.Actor(r, PmKit.T);
        var stamp = PbxDiag.Stamp(r.At, s.Overview, s.Now) + " · " + actor;
        var head = Kit.Text(stamp, "Garvora.Text.Body", 0);
        head.FontWeight = FontWeights.SemiBold;
        box.Children.Add(head);
        // Meta parts are joined with " · ": the via text when present, the group label, then the
        // objects comma-joined, so objects A and B with no via give "<group label> · A, B".
        var meta = new List<string>();
        var via = PbxDiag.Via(r, PmKit.T);
        if (via is not null) meta.Add(via);
        meta.Add(SsText.T(PbxDiag.GroupKey(r.Group)));
        if (r.Objects.Count > 0) meta.Add(string.Join(", ", r.Objects));
        box.Children.Add(Kit.Caption(string.Join(" · ", meta)));
        foreach (var c in r.Changes)
            box.Children.Add(new TextBlock { Text = PbxDiag.ChangeText(c, PmKit.T), TextWrapping = TextWrapping.Wrap });
        if (r.More > 0) box.Children.Add(Kit.Caption(SsText.F("pmAuditMore", ("n", r.More))));
        if (r.Note is { } note) box.Children.Add(Kit.Caption(note));
        // The accessible name is the header plus the meta parts joined by ", "; change lines, the
        // More count and the note are left out.
        AutomationProperties.SetName(box, stamp + ", " + string.Join(", ", meta));
        return box;
    }
}
