/*
 * One call's media: SDP offers and answers as strings, rollback, ICE server updates, mute, video,
 * DTMF insertion, stats and close. SetRemoteAnswerAsync takes a flag marking provisional answers.
 */
namespace Garvora.Voip;

public interface IMediaSession
{
    Task<string> CreateOfferAsync(bool hold, bool iceRestart);
    Task<string> CreateAnswerAsync(string remoteOffer, bool hold);
    Task SetRemoteAnswerAsync(string sdp, bool provisional);
    Task RollbackAsync();
    bool SetIceServers(IReadOnlyList<IceServer> iceServers, bool relayOnly = false);
    void SetMuted(bool muted);
    void SetVideoEnabled(bool enabled);
    bool InsertDtmf(string tones, int durationMs, int gapMs);
    Task<MediaStats> StatsAsync();
    void Close();
}
