using System;
using System.IO;
using System.Linq;
using VelreVan.Api;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.RegularExpressions;

namespace VelreVan.Diag;

/// <summary>
/// Классификатор <b>сетевых помех</b> (без записи в журнал).
///
/// <para><b>Назначение.</b> Отделить <i>ожидаемый шум сети</i> от <i>настоящих
/// ошибок</i>. Сетевые сбои (недоступный сервер, обрыв соединения, тайм-аут)
/// неизбежны. Писать такое в телеметрию ошибок избыточно: во время
/// переподключения она переполняется одинаковыми исключениями и теряет
/// смысл.</para>
/// </summary>
public static class PhoneTelemetryNoise
{
    /// <summary>Сообщения транспортного уровня: обрывы сокетов/пайпов и тайм-ауты.</summary>
    private static readonly Regex NetworkMessage = new(
        "(connection (reset|abort|refused|closed)|broken pipe|forcibly closed|"
        + "network is unreachable|unexpected end of stream|failed to connect|"
        + "no such host|name or service not known|timeout|timed out|canceled|"
        + "cancelled|socket closed|an existing connection|the remote party|"
        + "unable to read data from the transport)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Проверяет, является ли цепочка исключений сетевой помехой. Обходит
    /// <see cref="Exception.InnerException"/> в цикле, а элементы
    /// <see cref="AggregateException.InnerExceptions"/> проверяет рекурсивно.
    /// </summary>
    public static bool IsNoise(Exception e)
    {
        // Обход цепочки исключений: текущий узел, затем его InnerException.
        for (Exception? cur = e; cur is not null; cur = cur.InnerException)
        {
            // The first node matching a case decides the result; a break falls through to the
            // AggregateException check, then to the next InnerException.
            switch (cur)
            {
                // Отмена/тайм-аут/сеть уровня сокета.
                case OperationCanceledException:
                case TimeoutException:
                case SocketException:
                case WebSocketException:
                    return true;

                // Исключение API с ответом сервера само по себе не шум: смотрим дальше по цепочке.
                case PhoneApiException api:
                    if (!api.Offline) break;
                    // Без ответа (Offline): сервер недоступен — шум.
                    return true;

                // A StatusCode means the server did answer, so this node alone is not noise and
                // the chain is searched further.
                case HttpRequestException http:
                    // Ответ HTTP (404/503…) сам по себе не шум: смотрим дальше по цепочке.
                    if (http.StatusCode is not null) break;
                    // Нет ответа: обрыв/отказ/недоступность сервера — шум.
                    return true;

                // An IOException counts only when its message matches NetworkMessage,
                // case-insensitively, so "Connection Reset" and "Timed out" both qualify; a null
                // message becomes an empty string and never matches.
                case IOException io:
                    // Обрыв чтения/записи с сообщением транспортного уровня — шум.
                    if (NetworkMessage.IsMatch(io.Message ?? "")) return true;
                    break;
            }

            // Составное исключение, все внутренние ошибки которого — шум.
            if (cur is AggregateException { InnerExceptions.Count: > 0 } agg
                && agg.InnerExceptions.All(IsNoise))
                return true;
        }

        // No node in the chain was classified as noise; a null argument also ends here because the
        // loop never runs.
        return false;
    }
}
