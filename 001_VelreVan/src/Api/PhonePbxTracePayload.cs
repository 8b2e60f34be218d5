/*
 * Immutable records describe a PBX trace, where each step needs only a kind, and its optional
 * fields cover timing in milliseconds, routing, queue data and a list of targets.
 */
using System.Text.Json.Serialization;

namespace VelreVan.Api;

public sealed record PhonePbxTarget(
string Kind = "",
string? Extension = null,
string? Name = null,
string? Result = null,
string? Reason = null,
bool Rang = false,
int? RingSec = null,
string? ConnectionKind = null);

public sealed record PhonePbxTraceStep(
string Kind,
long? AtMs = null,
string? Extension = null,
string? Name = null,
string? Result = null,
string? Detail = null,
string? Action = null,
string? App = null,
string? Mode = null,
string? RuleName = null,
string? Queue = null,
int? Position = null,
int? WaitSec = null,
int? TimeoutSec = null,
IReadOnlyList<PhonePbxTarget>? Targets = null,
PhonePbxParty? By = null,
PhonePbxParty? To = null)
{
    /// <summary>
    /// Always gives a non-null list by falling back to an empty array when Targets is null, so
    /// callers can iterate without a null check.
    /// </summary>
    public IReadOnlyList<PhonePbxTarget> TargetList => Targets ?? Array.Empty<PhonePbxTarget>();
}
