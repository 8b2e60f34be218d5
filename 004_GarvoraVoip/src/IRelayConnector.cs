/*
 * Opens a SIP connection for a signaling fallback spec, reporting into a sink and an optional log
 * callback.
 */
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Garvora.Voip.Cloud;

namespace Garvora.Voip;

public interface IRelayConnector
{
    ISipConnection Open(SignalingFallbackSpec spec, SipConnectionSink sink, Action<string>? log);
}
