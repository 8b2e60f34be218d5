/*
 * Immutable record of one call: its key, a state defaulting to "talking", and optional recording,
 * secretary and transfer details.
 */
namespace VelreVan.Api;

public sealed record PhoneMyCall(
    string Key,
    string State = "talking",
    string? Since = null,
    string? Direction = null,
    bool Recording = false,
    PhoneMySecretary? Secretary = null,
    string? TransferredBy = null,
    PhoneTransferNote? TransferNote = null);
