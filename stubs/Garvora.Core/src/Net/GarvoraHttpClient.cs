// Stand-in for the maker's Garvora.Core library (not in the tree): the shared HTTP transport, over HttpClient.
using System.Net.Http.Headers;

namespace Garvora.Core.Net;

/// <summary>
/// Sends requests through one shared <see cref="HttpClient"/>. A network failure throws
/// (HttpRequestException, IOException, TaskCanceledException); any HTTP status is returned as a <see cref="HttpResult"/>.
/// </summary>
public sealed class GarvoraHttpClient
{
    private readonly HttpClient _http;

    public GarvoraHttpClient() : this(new HttpClient { Timeout = TimeSpan.FromSeconds(30) }) { }

    public GarvoraHttpClient(HttpClient http) => _http = http;

    /// <summary>An unauthenticated GET.</summary>
    public Task<HttpResult> GetAsync(string url, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Get, url, null, null, null, null, ct);

    public async Task<HttpResult> SendAsync(HttpMethod method, string url, byte[]? body, string? contentType,
        string? bearerToken, IReadOnlyDictionary<string, string>? headers, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, url);
        if (body != null)
        {
            req.Content = new ByteArrayContent(body);
            if (contentType != null) req.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
        }
        if (bearerToken != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
        if (headers != null)
            foreach (var (name, value) in headers)
                if (!req.Headers.TryAddWithoutValidation(name, value))
                    req.Content?.Headers.TryAddWithoutValidation(name, value);

        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
        var bytes = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        var replyHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var h in resp.Headers) replyHeaders[h.Key] = string.Join(", ", h.Value);
        foreach (var h in resp.Content.Headers) replyHeaders[h.Key] = string.Join(", ", h.Value);
        // HttpClient parses Date into a typed value; keep the wire form (RFC 1123) for callers.
        if (resp.Headers.Date is { } date) replyHeaders["Date"] = date.ToString("r");
        return new HttpResult((int)resp.StatusCode, bytes, replyHeaders);
    }
}
