using VelreVan.Api;

namespace VelreVan.Discovery;

/// <summary>Porte concrète au-dessus de Brands/ContourSessions/consentement.</summary>
public sealed class ContourDiscoveryPorts : IDiscoveryPorts
{
    private readonly Garvora.Auth.Sessions.ContourSessions _sessions;
    private readonly Func<BrandCtx, PhoneApi> _apiFor;
    private readonly Func<Garvora.Core.Config.BrandCircuit, CloudConsent> _consent;
    private readonly Func<IReadOnlySet<string>>? _dismissed;

    public ContourDiscoveryPorts(Garvora.Auth.Sessions.ContourSessions sessions,
        Func<BrandCtx, PhoneApi> apiFor, Func<Garvora.Core.Config.BrandCircuit, CloudConsent> consent,
        Func<IReadOnlySet<string>>? dismissed = null)
    { _sessions = sessions; _apiFor = apiFor; _consent = consent; _dismissed = dismissed; }

    public ContourTokenSource Tokens => new(async (contour, force, ct) =>
        // Session morte revalidée (refresh forcé) plutôt que vue « déconnectée ».
        await _sessions.IdTokenAsync(contour, force, ct).ConfigureAwait(false));

    public BrandCtx? CtxOf(string brand)
    {
        var info = Garvora.Core.Config.Brands.ByDomain(brand); // BrandInfo.Domain = identifiant.yml:brand
        return info is null ? null : BrandCtx.Of(info, Tokens);
    }

    public IReadOnlyList<Garvora.Auth.Sessions.ContourSession> Sessions() => _sessions.Sessions();

    public async Task<ReachResult> ReachAsync(string contour, string viaBrand, CancellationToken ct)
    {
        // Consent is checked first, so withdrawn consent stops the call before any brand lookup or
        // network request.
        if (!Allowed(contour)) return new ReachResult.Unavailable("consent_needed");
        // The brand must be known and sit on the requested contour; otherwise no request is made.
        if (CtxOf(viaBrand) is not { } b || b.Contour != contour)
            return new ReachResult.Unavailable("brand_ctx");
        // recheckBrand:true — l'autorisation signViaUrl repose sur budgets_phone_settings.unity_brand
        // serveur (« mismatch » sinon, champ long) ; un miroir obsolète retrouvé depuis ne suffit pas.
        return await _apiFor(b).PhoneReachAsync(contour, true, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Without consent the credentials never reach the sessions; the caller gets NotAllowed.
    /// </summary>
    public Task<Garvora.Auth.Sessions.AdditionalResult> SignInPasswordAsync(string contour, string email,
        string password, CancellationToken ct) => Allowed(contour)
        ? _sessions.SignInAdditionalAsync(contour, new Garvora.Auth.Sessions.AdditionalCredential.Password(email, password), ct)
        : Task.FromResult<Garvora.Auth.Sessions.AdditionalResult>(new Garvora.Auth.Sessions.AdditionalResult.NotAllowed());

    public CloudConsent Consent(Garvora.Core.Config.BrandCircuit cloud) => _consent(cloud);

    // Absent hors UI (tests, héritage) : « aucun écartement ».
    public IReadOnlySet<string> Dismissed() => _dismissed?.Invoke() ?? new HashSet<string>();

    /// <summary>Un contour d'un autre circuit que la session principale nécessite un
    /// consentement — kick-off sur consentement seul ; consentement
    /// retiré ⇒ ne pas même interroger.</summary>
    private bool Allowed(string contour)
    {
        var main = Garvora.Auth.Contour.Contours.CircuitOf(_sessions.MainContour());
        var c = Garvora.Auth.Contour.Contours.CircuitOf(contour);
        // Allowed when the contour has no circuit or shares the main session's circuit; any other
        // circuit needs consent exactly Granted. If the main contour has no circuit, every contour
        // that has one needs consent.
        return c is null || c == main || _consent(c.Value) == CloudConsent.Granted;
    }
}
