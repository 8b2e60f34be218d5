/*
 * Enums for a call request's origin, its route kind and tel-link handling.
 */
namespace VelreVan.Handoff;

public enum CallOrigin
{
    Tel,

    Sip,

    Protocol,
}

public enum CallRouteKind
{
    Prefill,

    Confirm,

    Emergency,
}

public enum TelLinkState
{
    Handled,

    Ask,

    Other,
}
