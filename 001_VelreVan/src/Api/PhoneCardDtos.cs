using System;

namespace VelreVan.Api;

/// <summary>One open callback task for the caller.</summary>
public sealed record PhoneCallerTask(
    string Id,
    string Text,
    string? DueDate = null,
    string? DueTime = null,
    string? AssigneeName = null,
    string? CallbackCaseId = null);

/// <summary>One log row for a caller.</summary>
public sealed record PhoneCallerNote(
    string Id,
    string Type,
    string Text,
    long? CreatedAtMs,
    string? Outcome = null,
    string? WrapLabel = null,
    string? WrapNote = null,
    string? AuthorName = null);

/// <summary>One open deal.</summary>
public sealed record PhoneCallerDeal(string Id, string Title, string? Stage = null);

/// <summary>One caller match behind an ambiguous number.</summary>
public sealed record PhoneCallerCandidate(string Id, string Name);

/// <summary>One callback-task book (named call list) with an optional summary line.</summary>
public sealed record PhoneCallerBook(string Name, string? Description = null);

/// <summary>The chip totals for a caller.</summary>
public sealed record PhoneCallerChips(
    int? OpenTasks = null,
    int? Orders = null,
    int? Visits = null,
    int? OpenDeals = null);
