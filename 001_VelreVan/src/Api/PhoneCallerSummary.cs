using System;

namespace VelreVan.Api;

/// <summary>
/// Parsed balance — <c>debt</c>/<c>overdue</c> amounts, <c>otherCurrencies</c>
/// meaning the ledger isn't single-currency.
/// </summary>
public sealed record PhoneCallerBalance(
    double? Debt = null,
    double? Overdue = null,
    string? Currency = null,
    bool? OtherCurrencies = null);

/// <summary>The params of a <see cref="PhoneCallerHeadline"/> — the typed fields a template's <c>{name}</c> holes read.</summary>
public sealed record PhoneHeadlineParams(
    double? MinutesAgo = null,
    bool? ByMe = null,
    string? ByName = null,
    double? Count = null,
    string? Since = null,
    bool? AssignedToMe = null,
    string? AssigneeName = null,
    double? Calls = null,
    double? Missed = null,
    double? Minutes = null,
    string? Type = null,
    string? Day = null,
    string? Time = null,
    double? PartySize = null,
    string? Number = null,
    double? DaysAgo = null,
    string? Who = null,
    string? Note = null,
    string? Label = null,
    string? Title = null,
    string? DueAt = null,
    bool? Overdue = null);

/// <summary>A structured status note — a template <see cref="Kind"/> plus its typed params.</summary>
public sealed record PhoneCallerHeadline(
    string Kind,
    PhoneHeadlineParams? Params = null)
{
    /// <summary>The <see cref="Params"/>, or an empty set when <c>params</c> is absent.</summary>
    public PhoneHeadlineParams P => Params ?? new PhoneHeadlineParams();
}
