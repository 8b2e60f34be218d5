namespace VelreVan.Ui.PbxManage;

using System;
using VelreVan.Manage.Pbx;
using VelreVan.SelfServe;

/// <summary>The hub's list screen inputs. The selection and row actions come from the hub.</summary>
internal sealed record PmRulesListView(
    PbxHubLoad Load,
    PhoneSsContext Ctx,
    PbxOverview? Overview,
    PbxRulesData? Data,
    PbxRuleCard? Selected);

/// <summary>
/// Callbacks the list raises; Retry is only wired up in the unavailable state.
/// </summary>
internal sealed record PmRulesListActions(
    Action<PbxRuleCard> Select,
    Action<string> Why,
    Action Retry);
