using System.Text.Json.Serialization;

namespace VelreVan.Home;

/// <summary>
/// Presence step produced by the single precedence resolver.
/// </summary>
public sealed record PresenceStep(
   PresenceField Field,
   bool To,
   PresenceStepState State,
   string? RequestId = null,
   bool ViaServiceCall = false,
   bool? Retryable = null,
   string? Reason = null)
{
   /// <summary>Exact action performed or attempted by the caller.</summary>
   public PresenceRequest Request =>
      Field == PresenceField.OnSite
         ? PresenceRequest.OnSite(To)
         : PresenceRequest.DndTo(To, ViaServiceCall);
}
