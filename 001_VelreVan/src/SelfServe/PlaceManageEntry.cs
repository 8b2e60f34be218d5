namespace VelreVan.SelfServe;

/// <summary>
/// Unavailable maps to Unknown with no reason, so a failed load is not shown as owner-only.
/// </summary>
public sealed record PlaceManageEntry(PlaceManageKind Kind, string LabelKey, string? WhyKey)
{
    /// <summary>From what was resolved.</summary>
    public static PlaceManageEntry Of(PhoneContextResult r) => r switch
    {
        PhoneContextResult.Ok o => Of(o.Context),
        PhoneContextResult.Denied => new(PlaceManageKind.Off, "ssSetupCta", "pmWhyOwnerOnly"),
        _ => new(PlaceManageKind.Unknown, "ssSetupCta", null),
    };

    public static PlaceManageEntry Of(PhoneSsContext c)
    {
        // Setup is checked before manage, so a context where both are visible gets Setup.
        if (PhoneSsEntry.PbxSetup.Visible(c))
            return new(PlaceManageKind.Setup, PhoneSsEntry.PbxSetup.LabelKey, null);
        if (PhoneSsEntry.PbxManage.Visible(c))
            return new(PlaceManageKind.Manage, PhoneSsEntry.PbxManage.LabelKey, null);
        // Without Read, the reason is the same owner-only sentence Denied gets.
        if (!c.Has(PhoneSsCapability.Read))
            return new(PlaceManageKind.Off, "ssSetupCta", "pmWhyOwnerOnly");
        // Commerce and state are the authority's sentences, passed through.
        return new(PlaceManageKind.Off, "ssSetupCta", c.Pbx?.HintKey ?? PhoneSsPbxState.None.HintKey);
    }

    /// <summary>
    /// Opens the wizard: setup, unless it is known to be finished.
    /// </summary>
    public static bool OpensWizard(PlaceManageKind kind, bool? unfinished) =>
        kind == PlaceManageKind.Setup && unfinished != false;
}
