namespace VelreVan.Api;

/// <summary>
/// Контекст сотрудника (STAFF/ME).
/// </summary>
public sealed record PhoneStaffMe(
    bool IsEmployee,
    string OwnerId,
    string Sub,
    string Role,
    string? Name = null,
    string? LocationId = null,
    IReadOnlyList<string>? LocationScope = null,
    IReadOnlyList<string>? LocationIds = null,
    string? RoleId = null,
    IReadOnlyList<string>? RoleSections = null)
{
    /// <summary>Владелец счёта.</summary>
    public bool IsOwner => !IsEmployee || Role == "owner";
}
