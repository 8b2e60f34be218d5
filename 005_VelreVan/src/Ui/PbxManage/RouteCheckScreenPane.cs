/*
 * Shows where calls to a chosen line go, based on the route-check fields of a PmRoutesState.
 * Render rebuilds the pane on each call. Picking a line or pressing retry calls
 * PmRouteActions.Check, and the resulting state comes back through a later Render. The results
 * area shows one of three things: a progress bar while loading, the walk result when the screen is
 * enabled and a result exists, or an error or unknown message with a retry button once a line has
 * been asked for.
 */
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using VelreVan.Manage.Pbx;
using VelreVan.Ui.SelfServe;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui.PbxManage;

/// <summary>
/// PBX Manage's route-check pane: pick a line and see where its calls go now,
/// with every rule step the walk skipped. Refresh asks again.
/// </summary>
sealed class RouteCheckScreenPane
{
    private PmRouteActions _actions;

    public const string HeaderBack = "\uE72B";

    public RouteCheckScreenPane(PmRouteActions a)
    {
        _actions = a;
        Root = new IdStack { Margin = new(16, 8, 16, 16) }.TestId("pm_route_check_pane");
    }

    public StackPanel Root { get; }

    public void Render(PmRoutesState s)
    {
        Root.Children.Clear();
        var c = s.Canon;
        if (c is null)
        {
            return;
        }
        Root.Children.Add(PmKit.Title(SsText.T("pmRouteCheckTitle")));
        var screen = s.S("route.check");
        var form = new IdStack { Margin = new(0, 8, 0, 0) }.TestId(PhoneUiElements.Id(PhoneUiElement.PmRouteCheck));
        form.Children.Add(Kit.Label(SsText.T("pmRchPickNumber")));
        var which = new ComboBox
        {
            MinHeight = 32,
            Margin = new(0, 4, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        }.TestId("pm_route_check_number");
        AutomationProperties.SetName(which, SsText.T("pmRchPickNumber"));
        foreach (var l in c.Lines)
        {
            which.Items.Add(new ComboBoxItem { Content = l.Title, Tag = l.Id }.TestId("pm_route_check_number_" + l.Id));
        }
        // The selection comes from the state before SelectionChanged is attached, so restoring it
        // on each render starts no new check.
        which.SelectedItem = which.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (i.Tag as string) == s.CheckLineId);
        which.SelectionChanged += (_, _) =>
        {
            // Compares with the line id from this render, so choosing the line already shown does
            // not ask again.
            if (which.SelectedItem is ComboBoxItem { Tag: string id } && id != s.CheckLineId)
            {
                _actions.Check(id);
            }
        };
        // With no lines the picker is greyed with the no-lines reason, unless the screen is
        // already off for its own reason.
        PmKit.Grey(which, screen.IsEnabled && c.Lines.Count == 0 ? PbxElementState.Off("pmTrkEmpty") : screen);
        form.Children.Add(which);
        if (c.Lines.Count == 0)
        {
            form.Children.Add(Kit.Caption(SsText.T("pmTrkEmpty"), 4));
        }
        if (screen.Why is { } why)
        {
            form.Children.Add(PmKit.WhyLine(why, _actions.Why, "pm_route_check_why"));
        }
        form.Children.Add(Kit.Label(SsText.T("pmRchWhereNow"), 12));
        if (s.CheckLoading)
        {
            form.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new(0, 6, 0, 0) }.TestId("pm_route_check_loading"));
        }
        else if (screen.IsEnabled && s.Check is { } r)
        {
            if (r.Closed is { } m)
            {
                form.Children.Add(PmKit.DotLine(PbxLevel.Unknown, m));
            }
            foreach (var sk in r.Skipped)
            {
                // Each skipped rule step is listed in its original order, above the matched rule
                // and the final result.
                form.Children.Add(Kit.Caption("↳ " + sk, 2));
            }
            if (r.Matched is { } ms)
            {
                form.Children.Add(Kit.Text(ms, "Garvora.Text.Body", 4));
            }
            form.Children.Add(Kit.Text(r.Result, "Garvora.Text.Body", 4).TestId("pm_route_check_result"));
            if (r.Nobody)
            {
                form.Children.Add(PmKit.DotLine(PbxLevel.Unknown, SsText.T("pmRchNoAnswer")));
            }
            if (r.DependsOnCaller)
            {
                form.Children.Add(Kit.Caption(SsText.T("pmRchDependsOnCaller"), 4));
            }
            form.Children.Add(Kit.TextButton(SsText.T("pmRetry"), "pm_route_check_refresh", () => Again(s)));
        }
        else if (s.CheckLineId is not null)
        {
            // Asked, and the answer is gone or never arrived: say so, and
            // offer the ask again rather than leaving a blank card.
            if (s.Error is { } err)
            {
                form.Children.Add(PmKit.Error(SsText.T(err), "pm_route_check_error"));
            }
            else
            {
                form.Children.Add(Kit.Caption(SsText.T("pmWhyUnknown"), 4));
            }
            form.Children.Add(Kit.Button(SsText.T("pmRetry"), false, "pm_route_check_again", () => Again(s)));
        }
        Root.Children.Add(form);
    }

    /// <summary>
    /// Asks again for the line stored in the given state. It does nothing when no line has been
    /// chosen.
    /// </summary>
    private void Again(PmRoutesState s)
    {
        if (s.CheckLineId is { } id)
        {
            _actions.Check(id);
        }
    }
}
