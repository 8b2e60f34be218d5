using Garvora.Core.Telemetry;
using VelreVan.Api;

namespace VelreVan.Diag;

/// <summary>
/// Отчёт об ошибках обращений к API телефона в телеметрию. Плановые статусы шлюза (выход 401, закрытый день 409,
/// тормоз 429 и т. п.) не отправляются.
/// </summary>
public static class PhoneApiTelemetry
{
    /// <summary>Статусы в этом множестве — штатные ответы шлюза, не нарушение контракта.</summary>
    private static readonly HashSet<int> Expected = [0, 401, 403, 404, 408, 409, 410, 412, 423, 429];

    /// <summary>
    /// Statuses below 400 are never unexpected. Status 0 is in Expected so it is never reported
    /// either.
    /// </summary>
    public static bool UnexpectedStatus(int status) => status >= 400 && !Expected.Contains(status);

    public static void Report(ErrorTelemetry telemetry, string method, string url, Exception e)
    {
        // Cancellation counts as normal shutdown, not an error.
        if (telemetry == null || e is OperationCanceledException) return;

        // The tag uses the normalized path without host or query, so reports group by endpoint.
        var where = "phoneapi " + TelemetryScrub.NormalizeUrl(PathOf(url));
        var tags = new Dictionary<string, string> { ["where"] = where };
        if (e is PhoneApiException pay)
        {
            // A 2xx response that still failed breaks the contract, so it is captured with its
            // code.
            if (pay.Status is >= 200 and <= 299)
            {
                // Ошибка при 2xx-ответе уходит с кодом.
                tags["code"] = pay.Code;
                telemetry.Capture(pay, "manual", true, "error", tags);
            }
            else if (UnexpectedStatus(pay.Status))
                telemetry.CaptureHttp(method, PathOf(url), pay.Status, pay.Code.Length > 0 ? pay.Code : null, 0, tags);
        }
        else if (!PhoneTelemetryNoise.IsNoise(e))
            telemetry.Capture(e, "manual", true, "error", tags);
    }

    /// <summary>Путь без хоста, query-строки и фрагмента.</summary>
    public static string PathOf(string url)
    {
        var q = url;
        var authority = q.IndexOf("://", StringComparison.Ordinal);
        if (authority >= 0)
        {
            var slash = q.IndexOf('/', authority + 3);
            // A URL with a host but no path maps to "/".
            q = slash >= 0 ? q[slash..] : "/";
        }

        // The cut comes after the host is stripped, so a '?' or '#' in the authority part can't
        // truncate the path wrongly.
        var cut = q.IndexOfAny(['?', '#']);
        return cut < 0 ? q : q[..cut];
    }
}
