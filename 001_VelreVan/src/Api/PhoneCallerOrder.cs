namespace VelreVan.Api;

/// <summary>
/// An order from the caller's history.
/// </summary>
public sealed record PhoneCallerOrder(string  Id,
                                      long?   AtMs,
                                      double? Total,
                                      string? Number = null,
                                      string? Status = null);
