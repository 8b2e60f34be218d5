/*
 * Immutable snapshot of a phone device's state that holds the other Phone records as optional
 * parts. Only Connected is required; every other value defaults to null or false, so a minimal
 * status needs just one argument.
 */
using System.Collections.Generic;

namespace VelreVan.Api;

public sealed record PhoneDeviceStatus(
    bool Connected,
    string? ConnectionId = null,
    bool Registered = false,
    string? LastSeenAt = null,
    string? UserAgent = null,
    int? CredentialsVersion = null,
    IReadOnlyList<PhoneIceServer>? IceServers = null,
    bool TurnUnavailable = false,
    PhoneDeviceTls? Tls = null,
    PhoneTransportPolicy? TransportPolicy = null,
    PhoneTurnHealth? TurnHealth = null,
    PhoneRingPlan? RingPlan = null,
    PhoneDiagRequest? DiagRequest = null,
    string? RingSetHash = null,
    PhoneCalllogFeature? Calllog = null,
    PhonePbxDirect? PbxDirect = null,
    string? PaAuthzRev = null);
