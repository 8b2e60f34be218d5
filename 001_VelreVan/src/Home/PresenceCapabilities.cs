using System.Text.Json.Serialization;

namespace VelreVan.Home;

/// <summary>Call-authority snapshot used by the pure presence resolver.</summary>
public sealed record PresenceCapabilities(
   bool Pause = true,
   bool DndRpc = true,
   bool DndAvailable = true,
   PresenceServiceCall ServiceCall = PresenceServiceCall.Ready);
