using System.Net.Sockets;
using System.Security.Authentication;
using System.Text.RegularExpressions;

namespace Garvora.Voip;

public static partial class ConnDropReasons
{
    /// <summary>Токен словаря телеметрии (латиница, snake_case).</summary>
    public static string Wire(this ConnDropReason r) => r switch
    {
        ConnDropReason.NetworkChanged  => "network_changed",
        ConnDropReason.AddrChanged     => "addr_changed",
        ConnDropReason.KeepaliveTimeout => "keepalive_timeout",
        ConnDropReason.ServerEof       => "server_eof",
        ConnDropReason.ConnReset       => "conn_reset",
        ConnDropReason.SocketAborted   => "socket_aborted",
        ConnDropReason.ConnTimeout     => "conn_timeout",
        ConnDropReason.TlsError        => "tls_error",
        ConnDropReason.WriteError      => "write_error",
        ConnDropReason.ReadError       => "read_error",
        ConnDropReason.RegisterTimeout => "register_timeout",
        ConnDropReason.PushWake        => "push_wake",
        ConnDropReason.ProcessStart    => "process_start",
        _                              => "account_changed",
    };

    /// <summary>
    /// Исключение → бакет: без исключения — конец потока от сервера; по errno ОС,
    /// если он есть; TLS-ошибки — в tls_error; остальное — ошибка чтения.
    /// </summary>
    public static ConnDropReason Of(Exception? error)
    {
        // No exception means the server ended the stream.
        if (error == null) return ConnDropReason.ServerEof;
        var errno = ErrnoOf(error);
        // Errno is checked before TLS, so a reset under a TLS stream still counts as conn_reset.
        // ECONNREFUSED has no bucket and falls through to the checks below.
        if (errno != null && OfErrno(errno) is { } byErrno) return byErrno;
        if (error is SipTransportException { Kind: SipTransportErrorKind.Tls }
            || error is AuthenticationException) return ConnDropReason.TlsError;
        return ConnDropReason.ReadError;
    }

    public static ConnDropReason? OfErrno(string name) => name switch
    {
        "ECONNRESET" => ConnDropReason.ConnReset,                                   // RST
        "ECONNABORTED" or "EHOSTUNREACH" or "ENOTCONN" or "ENETDOWN" or "ENETUNREACH"
            => ConnDropReason.SocketAborted,                                         // сети нет
        "ETIMEDOUT" => ConnDropReason.ConnTimeout,                                   // таймаут сокета
        "EPIPE" => ConnDropReason.WriteError,                                        // запись в закрытый
        _ => null,
    };

    /// <summary>
    /// Errno обрыва по цепочке исключений: по
    /// <see cref="SocketException.SocketErrorCode"/>, иначе — известный тег errno в тексте исключения.
    /// </summary>
    public static string? ErrnoOf(Exception error)
    {
        // The whole inner-exception chain is walked, because the socket error may be wrapped in
        // another exception.
        for (Exception? e = error; e != null; e = e.InnerException)
        {
            if (e is SocketException se)
            {
                string? code = se.SocketErrorCode switch
                {
                    SocketError.ConnectionReset => "ECONNRESET",
                    SocketError.ConnectionAborted => "ECONNABORTED",
                    SocketError.NotConnected => "ENOTCONN",
                    SocketError.TimedOut => "ETIMEDOUT",
                    SocketError.Shutdown => "EPIPE",
                    SocketError.NetworkUnreachable => "ENETUNREACH",
                    SocketError.HostUnreachable => "EHOSTUNREACH",
                    SocketError.NetworkDown => "ENETDOWN",
                    SocketError.ConnectionRefused => "ECONNREFUSED",
                    _ => null,
                };
                // Unmapped socket codes do not stop the search, and deeper exceptions are still
                // checked.
                if (code != null) return code;
            }
        }
        // ToString covers messages and inner exceptions, and only the first match is tried. It
        // counts only if OfErrno knows it, so a first match like "ERROR" yields null.
        var m = ErrnoRe().Match(error.ToString());
        return m.Success && OfErrno(m.Value) != null ? m.Value : null;
    }

    /// <summary>Подтип обрыва без текста сообщения: relay:{код}, иначе errno,
    /// иначе "transport"/"tls", иначе имя типа исключения (до 40 символов);
    /// без исключения — <c>null</c>.</summary>
    public static string? Detail(Exception? error)
    {
        if (error == null) return null;
        // A relay close code takes priority over every other detail.
        if (error is SipTransportException { RelayClose: { } relay })
            return "relay:" + relay;
        // Unlike Of, this keeps ECONNREFUSED even though it has no bucket.
        if (ErrnoOf(error) is { } e) return e;
        if (error is SipTransportException t)
            return t.Kind == SipTransportErrorKind.Tls ? "tls" : "transport";
        var name = error.GetType().Name;
        // The name is cut to 40 characters, so a 55-character type name keeps its first 40.
        return name.Length <= 40 ? name : name[..40];
    }

    /// <summary>
    /// This matches E plus 3 to 15 capitals as a whole word, such as EPIPE or ETIMEDOUT.
    /// </summary>
    [GeneratedRegex(@"\bE[A-Z]{3,15}\b")]
    private static partial Regex ErrnoRe();
}

/// <summary>
/// Отчёт об обрыве: причина — один из <see cref="ConnDropReason"/>,
/// <see cref="Detail"/> — подтип, <see cref="LivedMs"/> — возраст сессии,
/// <see cref="LiveCalls"/> — число звонков на момент обрыва.
/// </summary>
public sealed record ConnDrop(
    ConnDropReason Reason,
    string? Detail,
    int LivedMs,
    int LiveCalls = 0);
