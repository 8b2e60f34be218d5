namespace VelreVan.Discovery;

using System.Security.Cryptography;
using System.Text;
using Garvora.Auth.Sessions;
using VelreVan.Session;

/// <summary>
/// Who this installation belongs to, by the *identity* provider's own
/// attestation — its `sub`, or the verified email it holds — not by which
/// account happens to be selected right now.
/// </summary>
public sealed record PhonePersona(
    string? Email,
    IReadOnlyCollection<string> Subs)
{
    /// sha256 hex of the normalized email, `p:`-prefixed. `null` when there
    /// is no email.
    public string? Fingerprint =>
        Email is { Length: > 0 } e ? FingerprintOf(e) : null;

    public static string FingerprintOf(string email) =>
        "p:" + Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(email.Trim().ToLowerInvariant()))).ToLowerInvariant();

    /// Derived from the *verified* sessions alone: the main session's email
    /// counts only when verified, and another session's sub only when its
    /// verified email is the same.
    public static PhonePersona Of(IReadOnlyList<ContourSession> sessions)
    {
        var main = sessions.FirstOrDefault(s => s.Main);
        var email = main is { EmailVerified: true }
            ? PersonaEmail.Normalize(main.Email)
            : null;
        // A main session's sub always counts, even if that session is unverified. Another
        // session's sub counts only with a verified email equal to the main one's, so an
        // unverified main email admits no other sub. Null subs are dropped.
        var subs = sessions
            .Where(s => s.Main || email is not null && s.EmailVerified
                        && PersonaEmail.Normalize(s.Email) == email)
            .Select(s => s.Sub).OfType<string>().Distinct(StringComparer.Ordinal)
            .ToList();
        return new PhonePersona(email, subs);
    }

    /// <summary>
    /// Same rules as <see cref="PersonGuard.Decide"/>, but matched on the
    /// attestation rather than the account id.
    ///
    /// <para>A marker that is one of <c>Subs</c> is the same person.</para>
    ///
    /// <para>The fingerprint covers the case the sub cannot: a marker stored
    /// with a fingerprint equal to this persona's is the same person too.</para>
    /// </summary>
    public PersonChange Decide(
        string? marker, string? storedFingerprint,
        string? mainSub, bool restoring, bool leftovers)
    {
        if (marker is not null && Subs.Contains(marker))
            return new PersonChange.Same();

        // With no email the fingerprint is null and never equals a stored one. A null marker never
        // matches either.
        if (marker is not null && storedFingerprint is not null && Fingerprint == storedFingerprint)
            return new PersonChange.Same();

        return PersonGuard.Decide(marker, mainSub, restoring, leftovers);
    }
}
