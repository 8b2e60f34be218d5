/*
 * Value-equal record of one operation, its steps and local write.
 */
using System.Collections.Generic;

namespace VelreVan.Home;

/// <summary>
/// TimeLabel defaults to null; Restored and StaleAsk default to false.
/// </summary>
public sealed record PresenceOperation(string Id, string Scope, PresenceButton? Origin, string Action, long StartedAtMs, IReadOnlyList<PresenceStep> Steps, PresenceLocalWrite Local, string? TimeLabel = null, bool Restored = false, bool StaleAsk = false);
