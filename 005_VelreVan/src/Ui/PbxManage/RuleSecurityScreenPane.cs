/*
 * Builds the security rule screen into Root on each Render. It shows a header, a button that opens
 * the blocked list on the web, the server's recently unblocked addresses with their times, and an
 * address field with an unblock action. Render keeps the view in a field so Time can convert
 * timestamps into the overview's zone. It also keeps the new address TextBox so Unblock reads what
 * the user typed. Unblock checks the input through PbxRulesModel.UnblockBody, then either reports
 * a local error or passes one endpoint and body pair to the Save action.
 */
namespace VelreVan.Ui.PbxManage;

using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Text.Json.Nodes;
using VelreVan.Manage.Pbx;
using VelreVan.Ui.SelfServe;
using VelreVan.UiModel;
using Garvora.UI.Controls;

/// <summary>The security rule screen: blocked addresses and the unblock controls.</summary>
internal sealed class RuleSecurityScreenPane
{
    private readonly PmRuleActions _a;
    private PmRuleView? _view;
    private TextBox? _address;

    public const string HeaderBack = "\uE72B";

    public RuleSecurityScreenPane(PmRuleActions a)
    {
        _a = a;
        Root = new StackPanel { Margin = new(16, 8, 16, 16) };
    }

    public StackPanel Root { get; }

    public void Render(PmRuleView v)
    {
        // Keeps the typed address across re-renders.
        var typed = v.KeepDraft ? _address?.Text : null;

        // Must be set before the loop below, because Time reads the overview's time zone from this
        // field.
        _view = v;
        Root.Children.Clear();

        var ov = PbxHubModel.State("security.view", v.Ctx, v.Overview);
        var card = PbxRulesModel.Edit(PbxRuleCard.Security, v.Ctx, v.Overview, v.Data, v.Busy);
        PmRuleKit.Head(
            Root,
            "pmRuleSecurityTitle",
            ov,
            _a.Why,
            "pm_rule_security");

        var st = new IdStack
        {
            Margin = new(0, 8, 0, 0),
        }.TestId(PhoneUiElements.Id(PhoneUiElement.PmSecurityView));
        st.Children.Add(PmKit.FieldLabel(SsText.T("pmSecBlocked")));

        var web = Kit.TextButton(
            SsText.T("pmSecBlockedWeb"),
            "pm_rule_sec_web",
            _a.OpenWeb);
        web.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
        st.Children.Add(web);

        // Recently unblocked addresses as held by the server.
        var block = v.Data.Security;
        // The list is shown only when it has at least one entry. Otherwise a "why unknown" line
        // appears if the canonical data failed, and nothing appears if it did not.
        if (block is not null &&
            block.Unblocked is { Count: > 0 })
        {
            foreach (var u in block.Unblocked)
            {
                // A null result means the entry had no time or an unparseable one, so the caption
                // shows the address alone.
                var when = Time(u.At);
                st.Children.Add(Kit.Caption(
                    u.Address + (when is null ? "" : " · " + PmKit.T("pmSecRequested", ("time", when))),
                    4).TestId("pm_rule_sec_recent_" + u.Address));
            }
        }
        else if (v.Data.CanonFailed)
            st.Children.Add(PmKit.WhyLine("pmWhyUnknown", _a.Why, "pm_rule_sec_unknown"));

        var rem = new IdStack
        {
            Margin = new(0, 12, 0, 0),
        }.TestId(PhoneUiElements.Id(PhoneUiElement.PmSecurityUnblock));

        // The field starts with the draft captured above, or empty when no draft is kept.
        var (addrBlock, tb) = PmRuleKit.Field(
            SsText.T("pmSecAddress"),
            null,
            typed ?? "",
            card,
            "pm_rule_sec_address",
            45);
        // Replaced on every render, so Unblock always reads the box that is currently shown.
        _address = tb;
        rem.Children.Add(addrBlock);
        rem.Children.Add(PmKit.Action(
            SsText.T("pmSecUnblock"),
            card,
            "pm_rule_sec_unblock",
            true,
            Unblock,
            _a.Why));

        if (v.Error is { } why)
            rem.Children.Add(PmKit.Error(SsText.T(why), "pm_rule_security_error"));
        st.Children.Add(rem);

        Root.Children.Add(st);
    }

    /// <summary>
    /// Parses with the invariant culture and treats a string without an offset as UTC. It converts
    /// to the overview's zone and formats as short date and time in the user's culture. It returns
    /// null when the input is null or does not parse.
    /// </summary>
    private string? Time(string? iso)
    {
        if (iso is null ||
            !DateTimeOffset.TryParse(
                iso,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal,
                out var at))
            return null;
        return TimeZoneInfo.ConvertTime(
            at,
            PbxHubModel.ZoneOf(_view?.Overview)).ToString("g", CultureInfo.CurrentCulture);
    }

    private void Unblock()
    {
        // A null body means the typed address was rejected, so a local error key is shown instead
        // of saving.
        var body = PbxRulesModel.UnblockBody(_address?.Text, false);
        if (body is null)
        {
            _a.LocalError("pmSecBadAddress");
            return;
        }

        // The save carries a single request for the security card.
        _a.Save(PbxRuleCard.Security, [(PbxRulesApi.Endpoint(PbxRuleCard.Security, false, false), body)]);
    }
}
