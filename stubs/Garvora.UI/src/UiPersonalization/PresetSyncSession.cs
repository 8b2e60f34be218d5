// Stand-in for the maker's view personalization library (Garvora.UiPersonalization): syncs the
// chosen view with the account. The document lives at {apiRoot}/ui-preferences/{identity}/{path};
// a view changed in the cloud since the last sync is applied here, else a local change is sent.
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Garvora.UiPersonalization;

/// <summary>The synced document: the view and who wrote it when.</summary>
public sealed record WindowEnvelope(string? View, string? DeviceId, DateTimeOffset UpdatedAt);

/// <summary>Reads and writes preference documents over HTTP with the session's bearer token.</summary>
public sealed class HttpPreferencesTransport
{
    private readonly HttpClient _http;
    private readonly Func<CancellationToken, Task<string>> _apiRoot;
    private readonly Func<CancellationToken, Task<string>> _token;

    public HttpPreferencesTransport(HttpClient http, Func<CancellationToken, Task<string>> apiRoot, Func<CancellationToken, Task<string>> token)
    {
        _http = http;
        _apiRoot = apiRoot;
        _token = token;
    }

    public async Task<WindowEnvelope?> GetAsync(PrefIdentity who, string path, CancellationToken ct)
    {
        using var req = await RequestAsync(HttpMethod.Get, who, path, ct).ConfigureAwait(false);
        using var r = await _http.SendAsync(req, ct).ConfigureAwait(false);
        if (r.StatusCode == HttpStatusCode.NotFound) return null;
        r.EnsureSuccessStatusCode();
        return JsonSerializer.Deserialize<WindowEnvelope>(await r.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
    }

    public async Task PutAsync(PrefIdentity who, string path, WindowEnvelope doc, CancellationToken ct)
    {
        using var req = await RequestAsync(HttpMethod.Put, who, path, ct).ConfigureAwait(false);
        req.Content = new StringContent(JsonSerializer.Serialize(doc), Encoding.UTF8, "application/json");
        using var r = await _http.SendAsync(req, ct).ConfigureAwait(false);
        r.EnsureSuccessStatusCode();
    }

    private async Task<HttpRequestMessage> RequestAsync(HttpMethod method, PrefIdentity who, string path, CancellationToken ct)
    {
        var root = (await _apiRoot(ct).ConfigureAwait(false)).Trim().TrimEnd('/');
        var segments = who.Key.Split('/').Concat(path.Split('/')).Select(Uri.EscapeDataString);
        var req = new HttpRequestMessage(method, root + "/ui-preferences/" + string.Join('/', segments));
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await _token(ct).ConfigureAwait(false));
        return req;
    }
}

public sealed class PresetSyncSession
{
    private readonly HttpPreferencesTransport _transport;
    private readonly PersonalizationStore _store;
    private readonly string _path;
    private readonly SemaphoreSlim _one = new(1, 1);

    public PresetSyncSession(HttpPreferencesTransport transport, PersonalizationStore store, string documentPath)
    {
        _transport = transport;
        _store = store;
        _path = documentPath;
    }

    /// <summary>The problem of the last run, or null when it went through.</summary>
    public UiProblem? LastProblem { get; private set; }

    /// <summary>Raised at the end of every run.</summary>
    public event Action? Settled;

    /// <param name="local">The view in use here.</param>
    /// <param name="apply">Applies a view that changed in the cloud.</param>
    public async Task RunAsync(PrefIdentity who, Func<string> local, Func<string, Task> apply, CancellationToken ct = default)
    {
        await _one.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var synced = _store.SyncedView(who.Key);
            var remote = await _transport.GetAsync(who, _path, ct).ConfigureAwait(false);
            if (remote?.View is { Length: > 0 } view && view != synced)
            {
                if (view != local()) await apply(view).ConfigureAwait(false);
                _store.SetSyncedView(who.Key, view);
            }
            else if (local() is var mine && mine != synced)
            {
                await _transport.PutAsync(who, _path, new WindowEnvelope(mine, who.DeviceId, DateTimeOffset.UtcNow), ct).ConfigureAwait(false);
                _store.SetSyncedView(who.Key, mine);
            }
            LastProblem = null;
        }
        catch (HttpRequestException e)
        {
            LastProblem = e.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                ? new UiProblem("unauthorized", ProblemFix.SignIn)
                : e.HttpRequestError == HttpRequestError.SecureConnectionError
                    ? new UiProblem("certificate", ProblemFix.CheckCertificate)
                    : new UiProblem(e.StatusCode is { } s ? "http_" + (int)s : "offline", ProblemFix.Retry);
        }
        catch (Exception e) when (e is UnauthorizedAccessException)
        {
            LastProblem = new UiProblem("unauthorized", ProblemFix.SignIn);
        }
        catch (Exception e) when (e is TaskCanceledException or JsonException or IOException)
        {
            LastProblem = new UiProblem("offline", ProblemFix.Retry);
        }
        finally
        {
            _one.Release();
            Settled?.Invoke();
        }
    }
}

/// <summary>The phone's view presets as views of the platform; they share their ids, and a
/// customized phone view is the platform's "custom" view.</summary>
public static class PhoneViewAdapter
{
    public const string Custom = "custom";

    public static readonly IReadOnlyDictionary<string, string> ViewToPhone =
        new Dictionary<string, string>(StringComparer.Ordinal) { ["simple"] = "simple", ["normal"] = "normal", ["all"] = "all" };

    public static string ViewPresetOf(string phonePreset, bool customized) => customized ? Custom : phonePreset;

    public static string? PhonePresetFromDoc(WindowEnvelope doc) =>
        doc.View != null && ViewToPhone.TryGetValue(doc.View, out var phone) ? phone : null;
}
