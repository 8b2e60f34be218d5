using System.Text.Json.Nodes;

using VelreVan.Api;

namespace VelreVan.Tasks;

// Current inbox – one (tenant, location) scope.
public sealed record TaskList(string OwnerId, string LocationId,
    IReadOnlyDictionary<string, PhoneCallback> Items, string? Me, long? UpdatedAtMs, PhoneCallbacks Raw);
