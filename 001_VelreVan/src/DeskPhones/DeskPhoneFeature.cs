using System.Collections.Generic;
using System.Linq;


namespace VelreVan.DeskPhones;

/// <summary>
/// A known desk phone and the operator extension it is bound to.
/// </summary>
public sealed record MyDeskPhone(
    string PhoneId,
    string Label,
    string Vendor,
    string Model,
    string OperatorId,
    string Extension,
    DeskPhoneBindMethod Method,
    string? BoundAt);

/// <summary>One dial-bind record.</summary>
public sealed record MyDialBind(
    string At,
    string PhoneId,
    string Label,
    string? OperatorId,
    string? Extension,
    bool StillBound);

/// <summary>One binding record (extension ↔ operator).</summary>
public sealed record MyBindExtension(
    string OperatorId,
    string Extension,
    bool BindByDial,
    bool PinSet,
    string? PinSetAt,
    string? PinSetBy);

/// <summary>
/// Snapshot of the whole desk-phone view, everything the view needs in one
/// value.
/// </summary>
public sealed record MyDeskPhones(
    IReadOnlyList<MyDeskPhone> Phones,
    IReadOnlyList<MyDialBind> DialBinds,
    IReadOnlyList<MyBindExtension> Extensions,
    DeskPhoneDialPolicy Policy,
    int PinMin,
    int PinMax,
    bool JournalUnreadable);

/// <summary>
/// A previously-known phone that is no longer physically attached,
/// with the operator it detached from (null when it was bound to none).
/// </summary>
public sealed record MyDeskPhoneDetached(
    string PhoneId,
    string? To);
