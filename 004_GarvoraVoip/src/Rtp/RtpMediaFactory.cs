namespace Garvora.Voip.Rtp;

/// <summary>
/// <see cref="IMediaFactory"/> backed by the pure-RTP stack.
/// </summary>
public sealed class RtpMediaFactory : IMediaFactory
{
    /// <summary>
    /// Called once per Create, so each session takes the settings current when it starts.
    /// </summary>
    private readonly Func<RtpMediaConfig> _config;
    private readonly RtpAudioHub _hub;
    private readonly Action<RtpMediaEvent>? _onEvent;
    private readonly Action<string>? _log;

    public RtpMediaFactory(Func<RtpMediaConfig> config, RtpAudioHub hub, Action<RtpMediaEvent>? onEvent = null, Action<string>? log = null)
    {
        _config = config; _hub = hub; _onEvent = onEvent; _log = log;
    }

    /// <summary>
    /// Every session shares this one hub and these hooks.
    /// </summary>
    public IMediaSession Create(IReadOnlyList<IceServer> iceServers, bool video, bool relayOnly, MediaCallbacks callbacks)
        => new RtpMediaSession(_config(), _hub, callbacks, _onEvent, _log, null); // video/relayOnly/iceServers are ICE concepts — ignored for RTP.
}
