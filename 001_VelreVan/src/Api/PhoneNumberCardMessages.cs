using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace VelreVan.Api;

/// <summary>Aggregated card for a phone number: book entry + caller profile + recent history.</summary>
public sealed record PhoneNumberCard(PhoneNumberBook? Book = null,
                                     PhoneShownName? ShownName = null,
                                     bool Editable = false,
                                     PhoneCallerCard? Caller = null,
                                     PhoneNumberHistory? HistoryPage = null,
                                     bool Partial = false,
                                     /// <summary>
                                     /// The operator's capabilities on the tenant CRM server;
                                     /// <c>null</c> when CRM is not configured.
                                     /// </summary>
                                     PhoneCrmCaps? Crm = null)
{
    /// <summary>History sub-payload; never null but possibly empty.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PhoneNumberHistory History => HistoryPage ?? new();
}

/// <summary>
/// The signed-in operator's capabilities on the tenant CRM server.
/// </summary>
/// <param name="Create">A new contact can be created from a number.</param>
/// <param name="Link">A number can be linked onto an existing contact.</param>
/// <param name="Kinds">The tenant exposes contact kinds.</param>
public sealed record PhoneCrmCaps(bool Create = false, bool Link = false, bool Kinds = false);

/// <summary>
/// One CRM contact candidate for the number-link flow.
/// <c>Kind</c> defaults to <c>"person"</c>.
/// </summary>
public sealed record PhoneCrmHit(string Id,
                                 string Name,
                                 string Kind = "person",
                                 IReadOnlyList<string>? Roles = null,
                                 /// <summary>
                                 /// This number is already one of the contact's.
                                 /// </summary>
                                 bool Linked = false)
{
    /// <summary>Roles in display order; never null, possibly empty.</summary>
    [JsonIgnore]
    public IReadOnlyList<string> RoleList => Roles ?? System.Array.Empty<string>();
}

/// <summary>
/// One page of a CRM contact search plus the pager's Total.
/// </summary>
public sealed record PhoneCrmSearch(IReadOnlyList<PhoneCrmHit> Items, int Total)
{
    /// <summary>
    /// This explicit declaration takes the place of the property the positional parameter would
    /// otherwise generate. It keeps an init accessor, so `with` copies can still replace the page,
    /// and it keeps the same name, so System.Text.Json can still bind the constructor parameter.
    /// The value is stored exactly as passed. Unlike RoleList, there is no empty fallback here, so
    /// a null Items stays null.
    /// </summary>
    public IReadOnlyList<PhoneCrmHit> Items { get; init; } = Items;
}

/// <summary>Result of PUT/DELETE/PATCH on a number-book entry; echoes the latest state.</summary>
public sealed record PhoneNumberSaveResult(string Op,
                                           PhoneNumberBook? Book = null,
                                           PhoneShownName? ShownName = null);
