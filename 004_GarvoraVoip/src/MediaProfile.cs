/*
 * Media profile of a call: WebRTC or plain RTP.
 */
namespace Garvora.Voip;

public enum MediaProfile { WebRtc, Rtp }
