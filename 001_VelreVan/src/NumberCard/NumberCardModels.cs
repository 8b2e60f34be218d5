namespace VelreVan.NumberCard;

/// How a CRM link or create ended.
public enum CrmOutcome
{
    Linked,
    Already,
    /// <summary>
    /// Created and Exists answer a create request; Linked and Already answer a link request.
    /// </summary>
    Created,
    Exists,
    NoAccess,
    Disabled,
    NotFound,
    /// <summary>
    /// NameRequired is returned when a create needs a name that was not given.
    /// </summary>
    NameRequired,
    Failed,
}

/// <summary>
/// Both marks a contact that is a customer and a supplier at once.
/// </summary>
public enum CrmRoleChoice { Customer, Supplier, Both }

/// What keeps a number draft from being saved.
public enum NumberDraftProblem { NameTooLong, DescriptionTooLong, NameRequired }

/// Why saving a number failed.
public enum NumberSaveFailure
{
    Forbidden,
    ReadOnly,
    DescriptionTooLong,
    NameRequired,
    /// <summary>
    /// BookFull means the server's address book has no room left.
    /// </summary>
    BookFull,
    PhoneInvalid,
    /// <summary>
    /// Offline is kept apart from Failed so the save can be offered again once the connection is
    /// back.
    /// </summary>
    Offline,
    Failed,
}
