namespace VelreVan.Intercom;

public static class IntercomCode
{
    /// <summary>
    /// Leaves out 0, 1, I, L and O, so Normalize rejects codes containing them.
    /// </summary>
    public const string Alphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";
    public const string QrPrefix = "garvora-icom:1:";

    /// <summary>
    /// Canonicalises a pasted/scanned value to the 8-char code, or null if it isn't one. Accepts the
    /// garvora-icom:1:XXXXXXXX payload, or a bare 8-char code with dashes/spaces. Doesn't strip 0/O/1/I —
    /// they're outside the alphabet, so such an input is rejected.
    /// </summary>
    public static string? Normalize(string? raw)
    {
        if (raw is null) return null;
        var s = raw.Trim();
        // The prefix match ignores case, and only one leading prefix is removed.
        if (s.StartsWith(QrPrefix, StringComparison.OrdinalIgnoreCase)) s = s[QrPrefix.Length..];
        var clean = s.ToUpperInvariant().Where(c => c is not ('-' or ' ')).ToArray();
        if (clean.Length != 8 || clean.Any(c => !Alphabet.Contains(c))) return null;
        return new string(clean);
    }

    /// <summary>
    /// Only 8-char codes get the dash, e.g. ABCD2345 shows as ABCD-2345; anything else passes
    /// through unchanged.
    /// </summary>
    public static string Display(string code) =>
        code.Length == 8 ? $"{code[..4]}-{code[4..]}" : code;

    /// <summary>Whole seconds until <paramref name="expiresAtMs"/>, rounded up, floored at 0.</summary>
    public static int SecondsLeft(long expiresAtMs, long nowMs) =>
        (int)Math.Max(0, Math.Ceiling((expiresAtMs - nowMs) / 1000.0));

    /// <summary>m:ss countdown.</summary>
    public static string Countdown(int sec) => FormattableString.Invariant($"{sec / 60}:{(sec % 60):00}");
}
