using Garvora.Voip;

namespace VelreVan.Calls;

/// <summary>
/// Ghost-media guard core. Watches server-side RTP counters as a second opinion
/// and reports when the PBX leg of a talking call has produced no media for a
/// sustained quiet window. It never re-routes or re-answers.
/// </summary>
public static class CallGhost
{
    /// <summary>Sustained silence before the client believes the handling is ghosted.</summary>
    public const long ServerQuietMs = 20_000;

    /// <summary>The call must be well established first.</summary>
    public const long ServerMinTalkMs = 20_000;

    public const string Where = "call.ghost";

    /// <summary>
    /// External-corroboration watchdog: asks the server counters whether the PBX leg
    /// is media-dead after a long quiet window. It observes and reports only.
    /// </summary>
    public sealed class ServerWatch(long quietMs = ServerQuietMs, long minTalkMs = ServerMinTalkMs)
    {
        /// <summary>
        /// The call the quiet timer belongs to; a different talking id starts the count again.
        /// </summary>
        private string? _callId;
        private long? _quietSince;

        /// <param name="now">Monotonic ms clock supplied by caller.</param>
        /// <param name="talkingCallId">Kernel-reported talking call (null when none).</param>
        /// <param name="talkMs">TALK duration for that call.</param>
        /// <param name="serverFresh">The counter read had data and was recent.</param>
        /// <param name="serverTalking">The PBX saw outbound RTP in the window.</param>
        /// <param name="inboundKbps">Inbound kbps (null when unknown).</param>
        public bool Observe(long now, string? talkingCallId, long talkMs,
            bool serverFresh, bool serverTalking, float? inboundKbps)
        {
            // A change of call, including to or from none, drops any quiet time kept from the
            // previous call.
            if (talkingCallId != _callId)
            {
                _callId = talkingCallId;
                _quietSince = null;
            }

            // No alert during the first minTalkMs of talk (20 s by default), so call setup never
            // counts as silence.
            if (talkingCallId == null || talkMs < minTalkMs)
            {
                _quietSince = null;
                return false;
            }

            // Stale or incomplete counters leave the timer as it is: they neither start nor clear
            // it.
            if (!serverFresh || inboundKbps == null) return false;
            // Any sign of media, outbound or inbound, resets the window.
            if (serverTalking || inboundKbps > 0f) { _quietSince = null; return false; }

            // The window starts at the first quiet sample. With 20 s defaults, quiet first seen at
            // now=100000 reports true from now=120000 on.
            _quietSince ??= now;
            return now - _quietSince.Value >= quietMs;
        }
    }
}
