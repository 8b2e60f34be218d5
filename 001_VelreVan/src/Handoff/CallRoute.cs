using VelreVan.Emergency;

namespace VelreVan.Handoff;

/// <summary>
/// What a CallRequest does to the app.
/// </summary>
public enum CallRouteKind
{
    Direct,
    Emergency,
}

public sealed record CallRoute(CallRouteKind Kind, string Number);

/// <summary>
/// How a call request routes.
/// </summary>
public static class CallRoutes
{
    public static CallRoute Of(CallRequest r, IEnumerable<string> countries)
    {
        // The emergency check sees the number as parsed, sip form included; only the routed number
        // is stripped.
        if (EmergencyNumbers.IsEmergency(r.Number, countries))
            return new CallRoute(CallRouteKind.Emergency, EmergencyNumbers.Normalize(StripSip(r.Number)));

        return new CallRoute(CallRouteKind.Direct, r.Number);
    }

    /// <summary>The provider sees a bare number, never the sip: prefix or host.</summary>
    private static string StripSip(string n)
    {
        var body = n.StartsWith("sip:", StringComparison.OrdinalIgnoreCase) ? n[4..] : n;
        var at = body.IndexOf('@');
        // sip:112@host gives 112.
        return at < 0 ? body : body[..at];
    }
}
