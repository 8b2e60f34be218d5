namespace VelreVan.Api;

/// <summary>
/// Client device details attached to an inventory item. All three values are required strings; the
/// record does not check them.
/// </summary>
public sealed record PhoneInventoryDetails(
    string OsName,
    string OsVersion,
    string AppVersion);

/// <summary>
/// One phone inventory entry per device connection. Only the connection identity, kind, enabled
/// flag, registration, health and actions are required. Every later parameter has a default, so new
/// optional fields must go at the end to keep positional construction working. Timestamps such as
/// ConnectedAt and LastCallAt are kept as strings and are not parsed here.
/// </summary>
public sealed record PhoneInventoryItem(
    string ConnectionId,
    string DeviceId,
    string Kind,
    string DeviceType,
    bool Enabled,
    PhoneInventoryRegistration Registration,
    PhoneInventoryHealth Health,
    PhoneInventoryActions Actions,
    string? Label = null,
    string? Platform = null,
    string? ClientKind = null,
    string? ModelLabel = null,
    string? ConnectedAt = null,
    bool CountsTowardLimit = false,
    int? RegisteredContacts = null,
    string? WakeState = null,
    PhoneInventoryScheduleState? ScheduleState = null,
    PhoneInventoryRingPlan? RingPlan = null,
    PhoneInventoryDetails? Details = null,
    string? LastCallAt = null,
    string? LastCallDirection = null,
    bool LastCallKnown = false);

/// <summary>
/// The SIP account registration for a phone inventory item.
/// The <see cref="Password"/> is the cleartext SIP secret and is never shown
/// by <see cref="ToString"/>.
/// </summary>
/// <param name="SipUsername">The SIP username.</param>
/// <param name="Password">The cleartext SIP secret. Sensitive — see type summary.</param>
/// <param name="CredentialsVersion">The version of the underlying credentials.</param>
/// <param name="SipDomain">The SIP domain the account lives in.</param>
/// <param name="RegistrarHost">The host to REGISTER against.</param>
/// <param name="Realm">The SIP/digest realm.</param>
/// <param name="Port">The registrar port.</param>
/// <param name="Transport">The SIP transport.</param>
public sealed record PhoneSipCredentials(
    string SipUsername,
    string Password,
    int CredentialsVersion,
    string SipDomain,
    string RegistrarHost,
    string Realm,
    int Port,
    string Transport)
{
    /// <summary>
    /// Redacted form. The compiler-generated record <c>ToString</c> prints every
    /// property, which would leak the cleartext SIP secret into logs, so the
    /// password is masked here.
    /// </summary>
    public override string ToString() =>
        $"PhoneSipCredentials({SipUsername}@{SipDomain} → {RegistrarHost}:{Port}/{Transport}, v{CredentialsVersion}, password=***)";
}
