/*
 * Creates a media session from ICE servers, video and relay-only flags, and callbacks.
 */
namespace Garvora.Voip;

public interface IMediaFactory
{
    IMediaSession Create(IReadOnlyList<IceServer> iceServers, bool video, bool relayOnly, MediaCallbacks callbacks);
}
