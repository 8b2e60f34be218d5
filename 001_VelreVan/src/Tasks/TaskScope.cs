/*
 * Groups an owner id, a location id and a Sub string as one immutable value.
 */
namespace VelreVan.Tasks;

public sealed record TaskScope(string OwnerId, string LocationId, string Sub);
