
/*
 * Enums for lamp sources and filters, and for swipe direction, release action and zone.
 */
namespace VelreVan.LocalSip;

public enum LampSource
{
    Garvora,

    Local,

    Peer,
}

public enum LampFilter { All, People, Services, InCall, Free, Devices }

public enum SwipeDir
{
    Start,

    End,
}

public enum SwipeRelease
{
    Perform,

    Reveal,

    Close,
}

public enum SwipeZone
{
    None,

    Edge,

    Scroll,

    Settled,

    Reveal,

    Full,
}
