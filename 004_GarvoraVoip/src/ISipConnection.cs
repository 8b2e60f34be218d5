/*
 * SIP connection exposing local address, port and protocol, with send, ping and close.
 */
namespace Garvora.Voip;

public interface ISipConnection
{
    string LocalAddress { get; }
    int LocalPort { get; }
    string Proto { get; }
    void Send(SipMessage msg);
    void Ping();
    void Close();
}
