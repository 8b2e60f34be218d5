namespace Garvora.Voip.Local;

/// <summary>
/// Keep-alive plan for TCP/TLS (CRLF ping and SIP OPTIONS probe).
/// </summary>
public sealed record KeepAlivePlan(string TransportPing, int? EverySec, int? OptionsSec);
