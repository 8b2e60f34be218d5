/*
 * Immutable result of planning one press: what kind of press it was and, for commands, the
 * requests, action key and flags to apply.
 */
using System;
using System.Collections.Generic;
using Garvora.Core;

namespace VelreVan.Home;

public sealed record PresencePlan(
    PresencePlanKind Kind,
    bool IgnoredBusy = false,
    string? Key = null,
    bool AaArmed = false,
    IReadOnlyList<PresenceRequest>? Requests = null,
    string? Action = null,
    bool ConfirmServiceCall = false,
    bool LocalOnly = false)
{
    /// <summary>
    /// A null Requests reads as an empty list, which BeginOperation relies on when it builds steps.
    /// </summary>
    public IReadOnlyList<PresenceRequest> Reqs => Requests ?? Array.Empty<PresenceRequest>();
}
