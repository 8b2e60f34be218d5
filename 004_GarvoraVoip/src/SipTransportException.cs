namespace Garvora.Voip;

/// <summary>
/// Ошибка транспорта SIP.
/// </summary>
/// <remarks>
/// Поля <see cref="RelayFailure"/> и <see cref="RelayClose"/> заполняются только для
/// релейного транспорта (<see cref="Relay"/>); у прочих они <c>null</c>.
/// </remarks>
public sealed class SipTransportException(
    string message,
    SipTransportErrorKind kind = SipTransportErrorKind.Generic,
    Exception? inner = null) : Exception(message, inner)
{
    /// <summary>Класс отказа.</summary>
    public SipTransportErrorKind Kind { get; } = kind;

    /// <summary>Код рукопожатия релея, если известен.</summary>
    public SignalingFailure? RelayFailure { get; init; }

    /// <summary>Причина закрытия релея, если известна.</summary>
    public string? RelayClose { get; init; }

    /// <summary>
    /// Kind is always Relay here, and both relay fields are filled.
    /// </summary>
    public static SipTransportException Relay(string message, SignalingFailure failure, string? relayClose = null)
        => new(message, SipTransportErrorKind.Relay)
        {
            RelayFailure = failure,
            RelayClose = relayClose,
        };

    /// <summary>
    /// The message starts with the same text as TlsPinMismatchReason, followed by the detail.
    /// </summary>
    public static SipTransportException PinMismatch(string detail)
        => new("TLS certificate pin mismatch: " + detail, SipTransportErrorKind.TlsPinMismatch);

    /// <summary>
    /// Must match the prefix used in PinMismatch.
    /// </summary>
    public const string TlsPinMismatchReason = "TLS certificate pin mismatch";
}
