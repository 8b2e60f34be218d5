/*
 * Decides whether a talking call has stayed quiet on the server long enough. ServerWatch remembers
 * one quiet start per call id and Observe consumes one sample at a time.
 */
namespace VelreVan.Calls;

public static class CallGhost
{
    public const long ServerQuietMs = 20000;
    public const long ServerMinTalkMs = 20000;
    public const string Where = "call.ghost";

    public sealed class ServerWatch
    {
        private readonly long quietMs;
        private readonly long minTalkMs;
        private string _callId;
        private long? _quietSince;
        public ServerWatch(long quietMs = ServerQuietMs, long minTalkMs = ServerMinTalkMs)
        {
            this.quietMs = quietMs;
            this.minTalkMs = minTalkMs;
        }
        public bool Observe(long now, string talkingCallId, long talkMs, bool serverFresh, bool serverTalking, float? inboundKbps)
        {
            if (talkingCallId != _callId)
            {
                _callId = talkingCallId;
                _quietSince = null;
            }
            if (talkingCallId == null || talkMs < minTalkMs)
            {
                _quietSince = null;
                return false;
            }
            // A stale or missing sample returns false but keeps the quiet start, so the streak
            // survives gaps.
            if (!serverFresh || !inboundKbps.HasValue)
                return false;
            if (serverTalking || inboundKbps.Value > 0)
            {
                _quietSince = null;
                return false;
            }
            // With defaults, quiet samples at 100000 and 120000 on a call past 20000 talk return
            // false then true; server talking or inbound above zero restarts it.
            long since = _quietSince ?? (_quietSince = now) ?? now;
            return now - since >= quietMs;
        }
    }
}
