/*
 * Immutable records holding one intercom entry's inputs: availability and reason, enable and guest
 * flags, paired devices, last device id and talks.
 */
namespace VelreVan.Intercom;

public sealed record IntercomEntryPair(
    string DeviceId,
    string Label,
    bool Guest,
    bool? Online);

public sealed record IntercomEntryTalk(
    string TalkId,
    string Name);

public sealed record IntercomEntryInput(
    bool Available,
    string Reason,
    bool Enable,
    bool HasGuest,
    bool GuestAvailable,
    IReadOnlyList<IntercomEntryPair> Pairs,
    string LastDeviceId,
    IReadOnlyList<IntercomEntryTalk> Talks);
