/*
 * Records one local presence write: prior value, desired value, revision and outcome.
 */
using System.Text.Json.Serialization;

namespace VelreVan.Home;

public sealed record PresenceLocalWrite(
   bool Before,
   bool Desired,
   long Revision,
   PresenceLocalOutcome Outcome,
   string? Reason = null);
