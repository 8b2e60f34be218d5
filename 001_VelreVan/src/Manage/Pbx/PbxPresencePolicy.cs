namespace VelreVan.Manage.Pbx;

/// <summary>Everything the presence card needs from the PBX: the three availability policies, the operator roster
/// the rule read returns alongside them, and the rule's current <see cref="Rev"/>.</summary>
public sealed record PbxPresencePolicy(
    PbxPresenceButton OnSite, PbxPresenceButton Dnd, PbxPresenceButton AutoAnswer,
    IReadOnlyList<PbxRuleOperator> Operators, long? Rev);
