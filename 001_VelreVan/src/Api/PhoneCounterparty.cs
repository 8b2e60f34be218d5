namespace VelreVan.Api;

/// <summary>
/// A contact the operator holds for an external number, with its
/// display <see cref="Name"/>.
/// </summary>
public sealed record PhoneCounterparty(string  Id,
                                       string  Name,
                                       string? Kind = null,
                                       IReadOnlyList<string>? Tags = null);
