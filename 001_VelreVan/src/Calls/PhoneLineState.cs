using Garvora.Voip;

namespace VelreVan.Calls;

/// <summary>The registration of the engine's main line as the screens show it.</summary>
public sealed record PhoneLineState(SipUaRegistrationState State, int? Code, string? Reason, bool Reconnecting,
	bool PinMismatch, bool Revoked)
{
	public bool Registered => State == SipUaRegistrationState.Registered;
}
