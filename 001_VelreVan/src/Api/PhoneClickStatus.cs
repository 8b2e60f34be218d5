/*
 * Immutable records hold a phone click's pending-cancel flag or its state, each with optional
 * stage and reason text.
 */
using System.Text.Json.Serialization;

namespace VelreVan.Api;

public sealed record PhoneClickCancel(
bool Pending = false,
string? Stage = null,
string? Reason = null);

public sealed record PhoneClickStatus(
string State,
string? Stage = null,
string? Reason = null);
