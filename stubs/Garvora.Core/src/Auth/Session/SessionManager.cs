// Stand-in for the maker's Garvora.Auth library (not in the tree): the main session the program runs under.
using Garvora.Auth.Contour;
using Garvora.Auth.Sessions;
using Garvora.Core.Config;
using Garvora.Core.Net;

namespace Garvora.Auth.Session;

/// <summary>
/// The user's main session, over the main contour of <see cref="ContourSessions"/>: its brand, socket URL and
/// tokens. Signing in makes a new main session; signing out drops every session.
/// </summary>
public sealed class SessionManager
{
    private readonly ContourSessions _contours;

    public SessionManager(ContourSessions contours) => _contours = contours;

    private ContourSession? Main => _contours.Sessions().FirstOrDefault(s => s.Main);

    /// <summary>The main session's brand, or the default brand before sign-in.</summary>
    public BrandInfo Brand => Main?.Brand ?? Brands.Default;

    public string WsUrl => Brands.WsUrlFor(Brand);

    /// <summary>Whether the brand has a cloud socket (a ws:// or wss:// URL in the settings).</summary>
    public bool CloudWsEnabled => Uri.TryCreate(WsUrl, UriKind.Absolute, out var u) && u.Scheme is "ws" or "wss";

    /// <summary>The id token last handed out, without a network call; null before one was.</summary>
    public string? LastKnownIdToken { get; private set; }

    /// <summary>
    /// Checks the stored main session: a token that the server no longer renews ends it. A network failure keeps
    /// it, so the program can start offline.
    /// </summary>
    public async Task RestoreAsync(CancellationToken ct = default)
    {
        if (Main is not { } main) return;
        try { await CurrentIdTokenAsync(ct).ConfigureAwait(false); }
        catch (UnauthorizedAccessException) { await _contours.SignOutAsync(main.Contour, ct).ConfigureAwait(false); }
        catch (Exception e) when ((e is HttpRequestException or IOException or TaskCanceledException) && !ct.IsCancellationRequested) { }
    }

    public Task<bool> IsSignedInAsync() => Task.FromResult(Main != null);

    /// <summary>The main session's id token, renewed when it has expired. Throws when nobody is signed in.</summary>
    public async Task<string> CurrentIdTokenAsync(CancellationToken ct = default)
    {
        var main = Main ?? throw new UnauthorizedAccessException("not_signed_in");
        var token = await _contours.IdTokenAsync(main.Contour, false, ct).ConfigureAwait(false);
        LastKnownIdToken = token;
        return token;
    }

    /// <summary>The account owner the session acts for: the token's "custom:ownerId" claim, else its subject.</summary>
    public async Task<string?> CurrentOwnerIdAsync(CancellationToken ct = default)
    {
        var token = await CurrentIdTokenAsync(ct).ConfigureAwait(false);
        return Jwt.Claim(token, "custom:ownerId") ?? Jwt.Claim(token, "sub");
    }

    public Task<string?> CurrentEmailAsync() => Task.FromResult(Main?.Email);

    /// <summary>Signs in with e-mail and password to <paramref name="brand"/>'s contour (the default brand when null).</summary>
    public async Task<AdditionalResult> SignInAsync(string email, string password, BrandInfo? brand = null,
        CancellationToken ct = default)
    {
        var result = await _contours.SignInMainAsync(Contours.Of(brand ?? Brands.Default),
            new AdditionalCredential.Password(email, password), ct).ConfigureAwait(false);
        LastKnownIdToken = null;
        return result;
    }

    public async Task SignOutAsync(CancellationToken ct = default)
    {
        if (Main is { } main) await _contours.SignOutAsync(main.Contour, ct).ConfigureAwait(false);
        LastKnownIdToken = null;
    }
}
