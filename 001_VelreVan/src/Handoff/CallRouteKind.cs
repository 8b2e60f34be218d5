namespace VelreVan.Handoff;

/// Where a route should start.
public enum CallRouteKind { Prefill, Confirm, Emergency }
