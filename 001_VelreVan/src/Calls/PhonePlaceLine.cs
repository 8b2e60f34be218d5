using Garvora.Voip;

namespace VelreVan.Calls;

/// <summary>One place's line: where it is, its extension, whether it is the viewed place and its registration.</summary>
public sealed record PhonePlaceLine(string LocationId, string LocationName, string? Extension, bool IsView,
	SipUaRegistrationState State, bool Revoked, string Key);
