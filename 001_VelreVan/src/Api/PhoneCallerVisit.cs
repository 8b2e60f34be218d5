namespace VelreVan.Api;

/// <summary>
/// A visit from the caller's history.
/// </summary>
public sealed record PhoneCallerVisit(string  Id,
                                      string  At,
                                      string  Status,
                                      long?   CreatedAtMs = null,
                                      int?    PartySize = null);
