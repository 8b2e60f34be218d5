namespace VelreVan.Manage.Pbx;

/// <summary>
/// A card with a narrator line. Why is the optional explainer
/// content.
/// </summary>
public sealed record PbxRuleSummary(
    PbxRuleCard Card,
    string Text,
    string? Why = null);
