namespace VelreVan.Calls;

/// <summary>
/// A quality indicator's value in its display-ready form, as returned by
/// <see cref="LiveQualityFigures.Value"/>. The actual string, with its unit and digit
/// grouping, is the client's.
/// </summary>
public abstract record LiveQualityValue
{
    /// <summary>
    /// A number. <paramref name="Decimals"/> is how many decimal places the
    /// figure is meant to be shown with.
    /// </summary>
    public sealed record Number(double Value, int Decimals) : LiveQualityValue;

    /// <summary>
    /// A word shown as it is.
    /// </summary>
    public sealed record Text(string Value) : LiveQualityValue;

    /// <summary>
    /// A key into the shared language catalogue rather than its words.
    /// </summary>
    public sealed record Key(string Value) : LiveQualityValue;

    /// <summary>
    /// Whether the leg is encrypted, with
    /// <see cref="LiveQualityFigures.EncryptionMethod"/>.
    /// </summary>
    public sealed record Encryption(bool Encrypted) : LiveQualityValue;
}
