/*
 * Enums for CRM link outcomes and role choice, and for number draft problems and save failures.
 */
using System.Diagnostics.CodeAnalysis;
using VelreVan;
using VelreVan.Api;
using VelreVan.Api.Model;
using Garvora.Voip.Media;

namespace VelreVan.NumberCard;

public enum CrmOutcome
{
    Linked,
    Already,
    Created,
    Exists,
    NoAccess,
    Disabled,
    NotFound,
    NameRequired,
    Failed,
}

public enum CrmRoleChoice
{
    Customer,
    Supplier,
    Both,
}

public enum NumberDraftProblem
{
    NameTooLong,

    DescriptionTooLong,

    NameRequired,
}

/// <summary>
/// DescriptionTooLong and NameRequired are 2 and 3 here but 1 and 2 in NumberDraftProblem, so
/// convert by name.
/// </summary>
public enum NumberSaveFailure
{
    Forbidden,

    ReadOnly,

    DescriptionTooLong,

    NameRequired,

    BookFull,

    PhoneInvalid,

    Offline,

    Failed,
}
