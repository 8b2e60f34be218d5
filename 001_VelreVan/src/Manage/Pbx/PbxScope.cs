namespace VelreVan.Manage.Pbx;

// Активная PBX-область ownerId/locationId. Маршруты — ТОЛЬКО под ней
// (/owners/{ownerId}/locations/{locationId}/...).
public sealed record PbxScope(string OwnerId, string LocationId);
