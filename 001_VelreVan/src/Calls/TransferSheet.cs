using VelreVan.Calllog;
using VelreVan.UiModel;

namespace VelreVan.Calls;

/// <summary>A consult leg's client-side identity: which leg, why it was opened, and the label the
/// sheet shows "now talking to ...".</summary>
public sealed record ConsultInfo(string HeldId, ConsultPurpose Purpose, string Name);

/// <summary>Translated text for the parked leg's banner.
/// <c>CanComplete</c> enables the completion action for the held call.</summary>
public sealed record ParkBanner(PhoneText Text, bool CanComplete, string? TestId);
