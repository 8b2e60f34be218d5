namespace VelreVan.Ui.PbxManage;

/// <summary>One call from the PBX page into the Diagnostics page. Init-only and
/// default-less on purpose: a call site that leaves one out does not compile.</summary>
internal sealed record PmDiagActions(
    Action<PmDiagCard> Show, Action RunChain, Action<VelreVan.Manage.Pbx.PbxDiagFix> Fix,
    Action<VelreVan.Manage.Pbx.PbxOpen> Open, Action OpenRouteCheck, Action ThisPhone,
    Action WebLogs, Action<VelreVan.Manage.Pbx.PbxAuditGroup?> AuditFilter,
    Action AuditMore,
    Action ReloadServer,
    Action<string> Why, Action Retry,
    // The support snapshot as lines.
    Func<IReadOnlyList<string>> SupportLines);
