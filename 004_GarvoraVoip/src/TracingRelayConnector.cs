/*
 * Wraps an IRelayConnector so that every incoming and outgoing SIP message is passed through
 * TracingSipConnector.Redact and written to trace, together with one line describing each opened
 * stream. Incoming messages are traced through a wrapped sink, and outgoing ones through the Conn
 * wrapper.
 */
using System;

namespace Garvora.Voip;

/// <summary>
/// Декоратор коннектора релея: пишет в трассировку входящие и исходящие
/// SIP-сообщения (с маскировкой) и параметры открытого потока.
/// </summary>
public sealed class TracingRelayConnector(IRelayConnector inner, Action<string> trace) : IRelayConnector
{
    public ISipConnection Open(SignalingFallbackSpec spec, SipConnectionSink sink, Action<string> log)
    {
        // Only messages are traced; pongs and close notices pass straight through.
        var traced = new SipConnectionSink(
            OnMessage: m => { trace("<<< " + TracingSipConnector.Redact(m)); sink.OnMessage(m); },
            OnPong: sink.OnPong,
            OnClosed: sink.OnClosed);
        var c = inner.Open(spec, traced, log);
        // Written after inner.Open returns, so it shows the protocol and local address that the
        // connection reports.
        trace($"=== поток {spec.Path} {c.Proto} {c.LocalAddress} → {spec.Url} ({spec.Cloud})");
        return new Conn(c, trace);
    }

    private sealed class Conn(ISipConnection c, Action<string> trace) : IResumableSipConnection
    {
        public string LocalAddress => c.LocalAddress;
        public int LocalPort => c.LocalPort;
        public string Proto => c.Proto;
        /// <summary>
        /// Traced before sending, so a message whose send throws still appears in the trace.
        /// </summary>
        public void Send(SipMessage msg) { trace(">>> " + TracingSipConnector.Redact(msg)); c.Send(msg); }
        public void Ping() => c.Ping();
        public void Close() => c.Close();
        /// <summary>
        /// Forwarded only if the inner connection supports resumption; otherwise only the trace
        /// line is written.
        /// </summary>
        public void NetworkChanged() { trace("=== смена сети: релейная сессия возобновляется"); (c as IResumableSipConnection)?.NetworkChanged(); }
    }
}
