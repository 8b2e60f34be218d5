namespace Garvora.Voip;

/// <summary>
/// Приёмник событий SIP-соединения: входящие сообщения, pong на keep-alive,
/// закрытие транспорта и (необязательно) истечение ожидания ACK.
/// </summary>
public sealed record SipConnectionSink(
    Action<SipMessage> OnMessage,
    Action OnPong,
    Action<Exception?> OnClosed,
    Action<string>? OnAckTimeout = null);
