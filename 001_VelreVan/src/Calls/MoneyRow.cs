namespace VelreVan.Calls;

/// <summary>One money row of a caller's card: the resx key and, for an amount, its value, ISO
/// currency, fraction digits and whether the row is accented.</summary>
public sealed record MoneyRow(string Key, double? Amount = null, string? Currency = null, int? Fraction = null, bool Accent = false);
