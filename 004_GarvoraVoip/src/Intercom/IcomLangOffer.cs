namespace Garvora.Voip.Intercom;

/// <summary>
/// A language offer from the peer (<c>icom.lang.offer</c>): <paramref name="Kind"/> is "switch" or "same",
/// <paramref name="PairEpoch"/> the pairing it came in.
/// </summary>
public sealed record IcomLangOffer(string Id, string Kind, string Lang, string? From, int PairEpoch);
