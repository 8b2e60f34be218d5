namespace VelreVan.Manage.Pbx;

/// <summary>An operator as the rule read-back names it (weblink <c>availability.listRuleOperators</c>): the member key
/// <c>id</c>, <c>extension</c>, display name and enabled flag.</summary>
public sealed record PbxRuleOperator(string Id, string Extension, string Name, bool Enabled);
