namespace VelreVan.Api;

/// <summary>
/// Every field is optional, so a party decoded with any property absent keeps null there rather
/// than failing.
/// </summary>
public sealed record BoardParty(string? Kind = null, string? Number = null, string? Name = null, string? Extension = null);

/// <summary>A live channel reported by the phone server. <c>RingingAtMs</c> / <c>AnsweredAtMs</c> are epoch milliseconds, <c>null</c> until that state has happened.</summary>
public sealed record BoardLeg(string? ChannelId, string? Kind, string? Extension, string? Name, string? State, long? RingingAtMs, long? AnsweredAtMs, string? ConnectionKind);
