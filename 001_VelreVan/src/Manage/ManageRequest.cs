namespace VelreVan.Manage;

/// <summary>
/// What one Manage open is for: a (purpose, location, section) triple. The
/// page it resolves to decides what renders.
/// </summary>
public sealed record ManageRequest(ManagePurpose Purpose, string LocationId,
                                   string? Section = null)
{
    /// <summary>
    /// Only Setup resolves to the Setup page; every other purpose opens Manage.
    /// </summary>
    public ManagePage Page => Purpose == ManagePurpose.Setup
        ? ManagePage.Setup : ManagePage.Manage;
}
