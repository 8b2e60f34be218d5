namespace VelreVan.Api;

/// <summary>
/// The signed-in member as the webapp sees itself: whether the session is an employee
/// sign-in, the owner it belongs to, its role and the locations and permission sections
/// it carries.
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
    /// <summary>
    /// An employee session is owner-capable when its <see cref="Role" /> is <c>owner</c>,
    /// and every non-employee session is owner-capable.
    /// </summary>
    public bool IsOwner => !IsEmployee || Role == "owner";
}
