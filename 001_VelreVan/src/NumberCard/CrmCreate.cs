namespace VelreVan.NumberCard;

/// <summary>
/// Maps the role choice of the create form to the role list it posts, back
/// again, and to the resource key of its label.
/// </summary>
public static class CrmRoles
{
    /// <summary>The role list for a choice.</summary>
    public static IReadOnlyList<string> Of(CrmRoleChoice r) => r switch
    {
        CrmRoleChoice.Supplier => ["supplier"],
        CrmRoleChoice.Both => ["customer", "supplier"],
        _ => ["customer"],
    };

    /// <summary>The choice that matches a role list.</summary>
    public static CrmRoleChoice Choice(IReadOnlyList<string> roles) =>
        roles.Contains("supplier") && roles.Contains("customer") ? CrmRoleChoice.Both
        : roles.Contains("supplier") ? CrmRoleChoice.Supplier
        : CrmRoleChoice.Customer;

    /// <summary>The resource key of a choice's label.</summary>
    public static string Key(CrmRoleChoice r) => r switch
    {
        CrmRoleChoice.Supplier => "WorkCrmRoleSupplier",
        CrmRoleChoice.Both => "WorkCrmRoleBoth",
        _ => "WorkCrmRoleCustomer",
    };
}

/// <summary>
/// The create form's contents: name, note, whether it is a company, the role
/// choice and the request id.
/// </summary>
public sealed record CrmCreateDraft(
    string Name = "",
    string Note = "",
    bool Company = false,
    CrmRoleChoice Role = CrmRoleChoice.Customer,
    string RequestId = "")
{
    /// <summary>Cap on the trimmed name's length.</summary>
    public const int NameMax = 200;

    /// <summary>Cap on the trimmed note's length.</summary>
    public const int NoteMax = 2000;

    /// <summary>
    /// Surrounding spaces are not counted, so "  Acme  " has length 4 for the checks below.
    /// </summary>
    public string TrimmedName => Name.Trim();

    public bool NameTooLong => TrimmedName.Length > NameMax;

    /// <summary>
    /// The note is trimmed only for this check. The stored Note keeps its spaces.
    /// </summary>
    public bool NoteTooLong => Note.Trim().Length > NoteMax;

    /// <summary>
    /// A name made only of spaces trims to length 0 and cannot be saved. A trimmed name of 201
    /// characters, or a trimmed note of 2001, also blocks saving.
    /// </summary>
    public bool CanSave => TrimmedName.Length > 0 && !NameTooLong && !NoteTooLong;

    /// <summary>The kind a request should send, or null when there is none to send.</summary>
    public string? Kind(bool kinds) => !kinds || !Company ? null : "company";

    /// <summary>The roles a request should send, or none when kinds are not in use.</summary>
    public IReadOnlyList<string> Roles(bool kinds) =>
        kinds ? CrmRoles.Of(Role) : Array.Empty<string>();
}
