namespace Garvora.Voip;

/// <summary>
/// Фабрика SIP-соединения (транспорт RFC 3261 §18).
/// </summary>
public interface ISipConnector
{
    /// <summary>
    /// SIP-соединение к прокси.
    /// </summary>
    /// <param name="tlsPinSha256">
    /// SHA-256 отпечаток TLS-сертификата сервера. Если <c>null</c> — без проверки отпечатка.
    /// </param>
    ISipConnection Open(
        string host,
        int port,
        bool tls,
        string? tlsPinSha256,
        SipConnectionSink sink,
        Action<string> log);

    /// <summary>SIP поверх UDP; большие запросы уходят по TCP через этот же коннектор.</summary>
    public ISipConnection OpenUdp(string host, int port, SipConnectionSink sink, Action<string> log)
        => UdpSipConnection.Open(host, port, sink, log, null, null, null, UdpSipConnection.MtuLimit, this);
}
