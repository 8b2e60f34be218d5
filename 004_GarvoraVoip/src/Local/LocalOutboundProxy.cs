namespace Garvora.Voip.Local;

/// <summary>
/// Outbound proxy of a local line: where the line dials instead of its registrar. An empty
/// <paramref name="Transport"/> means the line's own transport.
/// </summary>
public sealed record LocalOutboundProxy(string Host, int Port, string Transport = "");
