namespace VelreVan.Offline;

/// <summary>What the owner meant, before the device knew whether it went through.</summary>
public sealed record AvailabilityIntent(
        AvailabilityKind Kind,
        bool On,
        long At,
        string OwnerId,
        string LocationId,
        bool NeedsConfirm = false);

public static class AvailabilityIntents {
    /// <summary>
    /// How long an intent stays fresh enough to be sent without asking the owner again.
    /// </summary>
    public const long FreshMs = 120_000;

    /// <summary>
    /// One intent per (kind, location): a newer intent replaces the older one.
    /// <para>Nothing to do if it agrees with the fact we read back — the portal set the
    /// state while the phone was away and there is nothing to undo.</para>
    /// </summary>
    public static IReadOnlyList<AvailabilityIntent> Put(IReadOnlyList<AvailabilityIntent> list,
            AvailabilityIntent next, bool? fact) => [
        ..list.Where(i => i.Kind != next.Kind || (i.LocationId != next.LocationId)),
        .. fact is { } f && f == next.On ? Array.Empty<AvailabilityIntent>() : [next],
    ];

    /// <summary>
    /// Send goes out without asking; Ask needs the owner to confirm first.
    /// </summary>
    public enum Decision { Send, Ask }

    /// <summary>
    /// Send only if unflagged and 0 to 120000 ms old inclusive; a negative age from clock skew also
    /// asks.
    /// </summary>
    public static Decision Decide(AvailabilityIntent intent, long now)
            => !intent.NeedsConfirm && now - intent.At is >= 0 and var age && age <= FreshMs
            ? Decision.Send
            : Decision.Ask;
}
