// Stand-in for the maker's Garvora.Auth library (not in the tree): a plain sign-in client, not an identity system.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Auth.Contour;
using Garvora.Core.Config;
using Garvora.Core.Net;
using Garvora.Core.Platform;

namespace Garvora.Auth.Sessions;

/// <summary>
/// The sessions the user holds, one per contour, kept in the secret store. A session is made by posting the
/// e-mail and password to <c>{apiBase}/auth/sign-in</c> of the contour's representative brand, which answers
/// <c>{"idToken", "refreshToken"}</c>; a token is renewed at <c>{apiBase}/auth/refresh</c>. The first session is the
/// main one; others are added beside it.
/// </summary>
public sealed class ContourSessions
{
    public const string StoreName = "auth-contour-sessions";

    private readonly GarvoraHttpClient _http;
    private readonly ISecretStore _store;
    private readonly object _lock = new();
    private readonly Dictionary<string, Held> _held = new(StringComparer.Ordinal);

    private sealed record Held(ContourSession Session, string IdToken, string? RefreshToken);

    public ContourSessions(GarvoraHttpClient http, ISecretStore store)
    {
        _http = http;
        _store = store;
        Load();
    }

    public IReadOnlyList<ContourSession> Sessions()
    {
        lock (_lock) return _held.Values.Select(h => h.Session).OrderByDescending(s => s.Main).ToList();
    }

    public string? MainContour()
    {
        lock (_lock) return _held.Values.FirstOrDefault(h => h.Session.Main)?.Session.Contour;
    }

    /// <summary>The contour's id token, renewed when forced or expired. Throws when the contour has no session.</summary>
    public async Task<string> IdTokenAsync(string contour, bool forceRefresh, CancellationToken ct)
    {
        Held held;
        lock (_lock)
            held = _held.GetValueOrDefault(contour) ?? throw new UnauthorizedAccessException($"not_signed_in: {contour}");
        var exp = Jwt.Expires(held.IdToken);
        if (!forceRefresh && (exp == null || exp > DateTimeOffset.UtcNow.AddSeconds(30))) return held.IdToken;
        if (held.RefreshToken == null) throw new UnauthorizedAccessException($"session_expired: {contour}");

        var r = await PostAsync(held.Session.Brand, "/auth/refresh", new JsonObject { ["refreshToken"] = held.RefreshToken }, ct)
            .ConfigureAwait(false);
        if (!r.IsSuccess || Tokens(r) is not { } t)
        {
            if (r.StatusCode is 400 or 401 or 403) Forget(contour);
            throw new UnauthorizedAccessException($"refresh_failed: {contour} ({r.StatusCode})");
        }
        var renewed = held with { IdToken = t.IdToken, RefreshToken = t.RefreshToken ?? held.RefreshToken };
        lock (_lock) _held[contour] = renewed;
        Save();
        return renewed.IdToken;
    }

    /// <summary>Signs in the main session; any sessions held before are dropped.</summary>
    public async Task<AdditionalResult> SignInMainAsync(string contour, AdditionalCredential credential, CancellationToken ct)
    {
        var (result, held) = await SignInAsync(contour, credential, true, ct).ConfigureAwait(false);
        if (held == null) return result;
        lock (_lock) { _held.Clear(); _held[contour] = held; }
        Save();
        return result;
    }

    /// <summary>Adds a session in <paramref name="contour"/> beside the main one, for the same person.</summary>
    public async Task<AdditionalResult> SignInAdditionalAsync(string contour, AdditionalCredential credential, CancellationToken ct)
    {
        ContourSession? main;
        lock (_lock) main = _held.Values.FirstOrDefault(h => h.Session.Main)?.Session;
        if (main == null) return new AdditionalResult.NoMainSession();
        if (main.Contour == contour) return new AdditionalResult.AlreadyMain();

        var (result, held) = await SignInAsync(contour, credential, false, ct).ConfigureAwait(false);
        if (held == null) return result;
        var mine = PersonaEmail.Normalize(main.Email);
        if (mine == null || PersonaEmail.Normalize(held.Session.Email) != mine) return new AdditionalResult.OtherPerson();
        lock (_lock) _held[contour] = held;
        Save();
        return result;
    }

    /// <summary>Drops the contour's session; signing out of the main one drops them all.</summary>
    public Task SignOutAsync(string contour, CancellationToken ct)
    {
        lock (_lock)
        {
            if (_held.TryGetValue(contour, out var h) && h.Session.Main) _held.Clear();
            else _held.Remove(contour);
        }
        Save();
        return Task.CompletedTask;
    }

    private async Task<(AdditionalResult, Held?)> SignInAsync(string contour, AdditionalCredential credential, bool main,
        CancellationToken ct)
    {
        if (Contours.Representative(contour) is not { } brand) return (new AdditionalResult.NotAllowed(), null);
        if (credential is not AdditionalCredential.Password pw) return (new AdditionalResult.NotAllowed(), null);

        HttpResult r;
        try
        {
            r = await PostAsync(brand, "/auth/sign-in", new JsonObject { ["email"] = pw.Email, ["password"] = pw.Secret }, ct)
                .ConfigureAwait(false);
        }
        catch (Exception e) when ((e is HttpRequestException or IOException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            return (new AdditionalResult.Error("offline"), null);
        }

        switch (r.StatusCode)
        {
            case 400 or 401: return (new AdditionalResult.NeedsSignIn(NeedsSignInReason.WrongPassword), null);
            case 403: return (new AdditionalResult.NotAllowed(), null);
            case 404: return (new AdditionalResult.NoAccount(), null);
            case 409: return (new AdditionalResult.LinkRequired(Field(r, "ticket")), null);
            case 428: return (new AdditionalResult.NeedsSignIn(NeedsSignInReason.ChallengeRequired), null);
        }
        if (!r.IsSuccess) return (new AdditionalResult.Error("http_" + r.StatusCode), null);
        if (Tokens(r) is not { } t) return (new AdditionalResult.Error("bad_response"), null);
        if (!Contours.TokenMatches(t.IdToken, contour)) return (new AdditionalResult.Error("foreign_token"), null);

        var session = new ContourSession(contour, brand, main, Jwt.Claim(t.IdToken, "email") ?? pw.Email,
            Jwt.Claim(t.IdToken, "email_verified") == "true", Jwt.Claim(t.IdToken, "sub"));
        return (new AdditionalResult.Accepted(), new Held(session, t.IdToken, t.RefreshToken));
    }

    private Task<HttpResult> PostAsync(BrandInfo brand, string path, JsonObject body, CancellationToken ct) =>
        _http.SendAsync(HttpMethod.Post, brand.ApiBase + path, Encoding.UTF8.GetBytes(body.ToJsonString()),
            "application/json", null, null, ct);

    private static (string IdToken, string? RefreshToken)? Tokens(HttpResult r)
    {
        var id = Field(r, "idToken");
        return string.IsNullOrEmpty(id) ? null : (id, Field(r, "refreshToken"));
    }

    private static string? Field(HttpResult r, string name)
    {
        try { return JsonNode.Parse(r.Body)?[name]?.GetValue<string>(); }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException) { return null; }
    }

    private void Forget(string contour)
    {
        lock (_lock) _held.Remove(contour);
        Save();
    }

    private void Load()
    {
        if (_store.Read(StoreName) is not { } text) return;
        try
        {
            foreach (var n in JsonNode.Parse(text)?.AsArray() ?? [])
            {
                var contour = n?["contour"]?.GetValue<string>();
                var id = n?["idToken"]?.GetValue<string>();
                if (contour == null || id == null || Contours.Representative(contour) is not { } brand) continue;
                var session = new ContourSession(contour, brand, n!["main"]?.GetValue<bool>() == true,
                    Jwt.Claim(id, "email") ?? n["email"]?.GetValue<string>(), Jwt.Claim(id, "email_verified") == "true",
                    Jwt.Claim(id, "sub"));
                _held[contour] = new Held(session, id, n["refreshToken"]?.GetValue<string>());
            }
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException) { _held.Clear(); }
    }

    private void Save()
    {
        JsonArray arr;
        lock (_lock)
            arr = new JsonArray(_held.Values.Select(h => (JsonNode)new JsonObject
            {
                ["contour"] = h.Session.Contour,
                ["main"] = h.Session.Main,
                ["email"] = h.Session.Email,
                ["idToken"] = h.IdToken,
                ["refreshToken"] = h.RefreshToken,
            }).ToArray());
        _store.Write(StoreName, arr.Count == 0 ? null : arr.ToJsonString());
    }
}
