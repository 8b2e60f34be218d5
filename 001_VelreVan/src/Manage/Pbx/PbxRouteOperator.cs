/*
 * Immutable operator entry with extension, name and enabled flag, compared by value.
 */
namespace VelreVan.Manage.Pbx;

public sealed record PbxRouteOperator(string Ext, string Name, bool Enabled);
