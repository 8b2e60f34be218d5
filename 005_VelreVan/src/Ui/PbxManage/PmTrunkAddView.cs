using System;
using System.Collections.Generic;
using VelreVan.Manage.Pbx;
using VelreVan.SelfServe;

namespace VelreVan.Ui.PbxManage;

/// <summary>The add-trunk screen's state: the step ladder
/// (Pick → Register → Applying → Done), the catalog operators, and the seal's fields. Country is
/// not a trunk field: it narrows the same operator list to one market. <see cref="Saved"/> marks
/// panels already paid for; <see cref="Applying"/> holds from the seal until the sink answers
/// (<see cref="AppliedAfter"/> picks the readiness wording); <see cref="FailKey"/> /
/// <see cref="FixKey"/> feed the targeted-fix sentence.</summary>
internal sealed record PmTrunkAddView(
    PhoneSsContext Ctx,
    PbxOverview Overview,
    PmAddStep Step,
    string Country,
    IReadOnlyList<string> Countries,
    IReadOnlyList<PbxCatalogOperator> Operators,
    bool CatalogFailed = false,
    PbxCatalogOperator? Operator = null,
    bool Register = true,
    string? PbxAddress = null,
    bool Saving = false,
    string? TrunkId = null,
    PbxStep Saved = PbxStep.Idle,
    PbxStep Answers = PbxStep.Idle,
    PbxStep Registered = PbxStep.Idle,
    bool Applying = false,
    TimeSpan? AppliedAfter = null,
    string? FailKey = null,
    int? FailCode = null,
    string? FixKey = null,
    string? Error = null,
    string? ErrorField = null,
    bool Erased = false);
