// Stand-in for the maker's Garvora.Auth library (not in the tree): comparing e-mails across contours.
namespace Garvora.Auth.Sessions;

public static class PersonaEmail
{
    /// <summary>The e-mail trimmed and lower-cased, or null when it is blank or has no '@' between a local part and a domain.</summary>
    public static string? Normalize(string? email)
    {
        var e = email?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(e)) return null;
        var at = e.LastIndexOf('@');
        return at > 0 && at < e.Length - 1 ? e : null;
    }
}
