namespace Garvora.Voip;

/// <summary>Wire tokens and candidate-type classification for <see cref="MediaPath" />.</summary>
public static class MediaPaths
{
    /// <summary>The wire token - stable across builds; hand-mirrored by the receiver's schema.</summary>
    public static string Wire(this MediaPath p) => p switch
    {
        MediaPath.Direct => "direct",
        MediaPath.TurnUdp => "turn_udp",
        MediaPath.TurnTcp => "turn_tcp",
        _ => "turn_tls",
    };

    /// <summary>The media path of a selected pair's local end: any non-relay candidate is
    /// direct; a relay candidate is classified by its relay protocol. Unknown types or relay
    /// protocols yield null.</summary>
    public static MediaPath? Of(string localType, string relayProtocol) => localType switch
    {
        "relay" => relayProtocol switch
        {
            "udp" => (MediaPath?)MediaPath.TurnUdp,
            "tcp" => MediaPath.TurnTcp,
            "tls" or "turns" => MediaPath.TurnTls,
            _ => null,
        },
        "host" or "srflx" or "prflx" => (MediaPath?)MediaPath.Direct,
        _ => null,
    };
}
