namespace VelreVan.Push;

/// <summary>
/// The pairing a phone minted for one push connection: which installation, under
/// which owner, over which location + connection the phone connected, the raw
/// platform token, and when.
///
/// <para><c>HealthKey</c> and <c>PhonesKey</c> are the composite string versions last
/// sent for this pairing; either may be null when this pairing was last sent without
/// that one.</para>
/// </summary>
public sealed record PhonePushRecord(
    string InstallationId,
    string OwnerId,
    string LocationId,
    string ConnectionId,
    string Provider,
    string Token,
    long AtMs,
    string? HealthKey = null,
    string? PhonesKey = null,
    string? Brand = null);
