// Stand-in for the maker's Garvora.Core library (not in the tree): the reply of GarvoraHttpClient.
namespace Garvora.Core.Net;

/// <summary>A finished HTTP exchange: status, body bytes and reply headers. A non-2xx reply is a result, not an error.</summary>
public sealed class HttpResult
{
    private readonly IReadOnlyDictionary<string, string> _headers;

    public HttpResult(int statusCode, byte[] body, IReadOnlyDictionary<string, string> headers)
    {
        StatusCode = statusCode;
        Body = body;
        _headers = headers;
    }

    public int StatusCode { get; }

    public bool IsSuccess => StatusCode is >= 200 and <= 299;

    public byte[] Body { get; }

    /// <summary>The body read as UTF-8.</summary>
    public string Text => System.Text.Encoding.UTF8.GetString(Body);

    /// <summary>A reply header by name (case-insensitive), or null.</summary>
    public string? Header(string name) => _headers.TryGetValue(name, out var v) ? v : null;
}
