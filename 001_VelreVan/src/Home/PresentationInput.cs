using System.Text.Json.Serialization;

namespace VelreVan.Home;

/// <summary>
/// Frozen inputs for one shared resolver pass.
/// Pure data: caller passes an already accepted snapshot and capabilities.
/// </summary>
public sealed record PresentationInput(
   string Scope,
   PresenceFacts Facts,
   PresenceAuto Auto,
   PresenceCapabilities? Caps = null,
   PresenceOperation? Operation = null,
   long NowMs = 0,
   PresenceAllowed? Allowed = null);
