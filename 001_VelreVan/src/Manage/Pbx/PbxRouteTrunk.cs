/*
 * Immutable trunk entry with id, name and enabled flag, compared by value.
 */
namespace VelreVan.Manage.Pbx;

public sealed record PbxRouteTrunk(string Id, string Name, bool Enabled);
