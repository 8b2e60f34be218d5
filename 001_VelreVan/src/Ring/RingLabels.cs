namespace VelreVan.Ring;

/// <summary>String builders that are composed rather than templated, so a
/// translator need not re-balance the "(" / ")" by hand and BIDI retains
/// a sane order in mixed-direction text.</summary>
public sealed record RingLabels(
    Func<string, string> Ext,
    Func<string, string, string> NameExt)
{
    /// <summary>Neutral bidi-safe fallback with no translation; the app
    /// entry wires real translations.</summary>
    public static readonly RingLabels Plain = new(
        e => e,
        (n, e) => $"{n} ({e})");
}
