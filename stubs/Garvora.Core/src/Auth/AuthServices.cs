// Stand-in for the maker's Garvora.Auth library (not in the tree): the auth services the program holds.
using Garvora.Auth.Session;
using Garvora.Auth.Sessions;
using Garvora.Core.Net;

namespace Garvora.Auth;

/// <summary>The main session and the brand's data storage, over the contour sessions the program creates.</summary>
public sealed class AuthServices
{
    public AuthServices(ContourSessions contours, GarvoraHttpClient http)
    {
        Sessions = new SessionManager(contours);
        Storage = new CloudStorage(http, Sessions);
    }

    public SessionManager Sessions { get; }

    public CloudStorage Storage { get; }
}

/// <summary>Reads objects of a brand's data bucket through its API: <c>GET {apiBase}/storage/{bucket}/{key}</c> with the main session's token.</summary>
public sealed class CloudStorage
{
    private readonly GarvoraHttpClient _http;
    private readonly SessionManager _sessions;

    public CloudStorage(GarvoraHttpClient http, SessionManager sessions)
    {
        _http = http;
        _sessions = sessions;
    }

    /// <summary>The object's text. A missing object or any other failure throws.</summary>
    public async Task<string> DownloadTextAsync(string bucket, string key, CancellationToken ct = default)
    {
        var token = await _sessions.CurrentIdTokenAsync(ct).ConfigureAwait(false);
        var url = _sessions.Brand.ApiBase + "/storage/" + Uri.EscapeDataString(bucket) + "/"
                  + string.Join('/', key.Split('/').Select(Uri.EscapeDataString));
        var r = await _http.SendAsync(HttpMethod.Get, url, null, null, token, null, ct).ConfigureAwait(false);
        if (!r.IsSuccess) throw new HttpRequestException($"storage {key}: HTTP {r.StatusCode}", null, (System.Net.HttpStatusCode)r.StatusCode);
        return r.Text;
    }
}
