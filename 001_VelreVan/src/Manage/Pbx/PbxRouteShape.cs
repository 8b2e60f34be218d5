/*
 * Route shape as one of three nested variants, of which only Simple carries a route.
 */
namespace VelreVan.Manage.Pbx;

public abstract record PbxRouteShape
{
    public sealed record None : PbxRouteShape;
    public sealed record Simple(PbxSimpleRoute Route) : PbxRouteShape;
    public sealed record Complex : PbxRouteShape;
}
