/*
 * Immutable records carry one phone's inventory view: registration, schedule, ring plan, health
 * with its problems, and whether each user action is allowed, with an optional reason.
 */
using System.Collections.Generic;

namespace VelreVan.Api;

public sealed record PhoneInventoryRegistration(string State, string? ObservedAt = null, int? StaleAfterSec = null, string? LastSeenAt = null);

public sealed record PhoneInventoryScheduleState(bool? OpenNow, string? NextChangeAt = null, bool? NextOpen = null);

public sealed record PhoneInventoryRingPlan(bool Included, bool Group, bool Direct, bool Partial);

public sealed record PhoneInventoryProblem(string Code, string Severity, string? Side = null, string? Source = null);

/// <summary>
/// Timestamps stay as strings and are never parsed here.
/// </summary>
public sealed record PhoneInventoryHealth(string State, IReadOnlyList<PhoneInventoryProblem> Problems, string? EvaluatedAt = null, string? ReportAt = null, string? LastCheckAt = null, string? LastCheckOutcome = null);

public sealed record PhoneInventoryAction(bool Allowed, string? Reason = null)
{
    /// <summary>
    /// Shared value for a refused action; records compare by value, so any new(false, "unknown")
    /// equals it.
    /// </summary>
    public static readonly PhoneInventoryAction Denied = new(false, "unknown");
}

public sealed record PhoneInventoryActions(PhoneInventoryAction EditLabel, PhoneInventoryAction EditSchedule, PhoneInventoryAction Disconnect);
