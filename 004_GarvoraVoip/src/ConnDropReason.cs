/*
 * Names the reasons a SIP connection may end or be reopened, and extends ISipConnection with a
 * notice that the network changed.
 */
using System.Net.NetworkInformation;

namespace Garvora.Voip;

public enum ConnDropReason
{
    NetworkChanged,
    AddrChanged,
    KeepaliveTimeout,
    ServerEof,
    ConnReset,
    SocketAborted,
    ConnTimeout,
    TlsError,
    WriteError,
    ReadError,
    RegisterTimeout,
    PushWake,
    ProcessStart,
    AccountChanged,
}

public interface IResumableSipConnection : ISipConnection
{
    void NetworkChanged();
}
