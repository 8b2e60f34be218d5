using VelreVan.Api;

namespace VelreVan.Discovery;

/// <summary>Tout ce dont la page a besoin, sans HttpClient/Auth.Api/PhoneApi concrets — testable
/// avec des doubles, composé côté application (Garvora.App).</summary>
public interface IDiscoveryPorts
{
    IReadOnlyList<Garvora.Auth.Sessions.ContourSession> Sessions();
    Task<ReachResult> ReachAsync(string contour, string viaBrand, CancellationToken ct);
    Task<Garvora.Auth.Sessions.AdditionalResult> SignInPasswordAsync(string contour, string email, string password,
        CancellationToken ct);
    CloudConsent Consent(Garvora.Core.Config.BrandCircuit cloud);

    /// <summary>Contours que l'utilisateur a écartés — partagé avec l'ex-bannière.</summary>
    IReadOnlySet<string> Dismissed() => new HashSet<string>();
}

/// <summary>Suivi par session des tentatives de mot de passe additionnel : une seule
/// par contour ; les contours déjà tentés peuvent être repris à la construction.</summary>
public sealed class PasswordAttempts
{
    private readonly HashSet<string> _used;
    /// <summary>
    /// Null means none tried yet; names compare ordinally, so case matters.
    /// </summary>
    public PasswordAttempts(IEnumerable<string>? alreadyTried = null) =>
        _used = new(alreadyTried ?? Array.Empty<string>(), StringComparer.Ordinal);
    /// <summary>
    /// Returns true only the first time a contour is seen, including contours passed at
    /// construction; the lock keeps two concurrent callers from both getting true.
    /// </summary>
    public bool TryConsume(string contour) { lock (_used) return _used.Add(contour); }
    public bool Consumed(string contour) { lock (_used) return _used.Contains(contour); }
}
