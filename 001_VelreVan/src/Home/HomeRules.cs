using VelreVan.Api;

namespace VelreVan.Home;

/// <summary>
/// The decisions behind the Garvora Phone "Home" sections, pinned here so they are testable and so
/// the native shells are thin renderers. No transport, no I/O.
/// </summary>
public static class HomeRules
{
    /// <summary>
    /// The notice inside a workday ring-plan editor: none without a plan, "not included" when the plan
    /// does not include this phone, and "group only direct" when the plan explicitly says it is not a group.
    /// </summary>
    public static RingPlanNotice RingPlan(PhoneRingPlan? plan) =>
        plan is null ? RingPlanNotice.None :
        !plan.Included ? RingPlanNotice.NotIncluded :
        plan.Group == false ? RingPlanNotice.GroupOnlyDirect :
        RingPlanNotice.None;

    /// <summary>
    /// Open-callback count surfaced on the connection row, taken from the server's open count.
    /// A missing read counts as 0 = no badge.
    /// </summary>
    public static int OpenCallbacks(PhoneCallbacks? c) => c?.OpenCount ?? 0;

    /// <summary>
    /// Open callbacks in most-recent-miss-first order for the in-app list: open-only, null `c`
    /// (not loaded/logged out) -&gt; empty. The order key is the last miss, falling back to the first miss.
    /// Ties keep wire order (OrderByDescending's stable-sort guarantee).
    /// </summary>
    public static IReadOnlyList<PhoneCallback> OpenCallbackList(PhoneCallbacks? c) =>
        c?.Items.Where(i => i.Open).OrderByDescending(i => i.LastMissedAtMs ?? i.MissedAtMs).ToList() ?? [];

    /// <summary>
    /// The four effective member states for the "my queues" list. Null only for a missing record.
    /// A disabled member is Off; otherwise paused dominates; OffHours means the member is outside the
    /// group's hours; everything else is Active.
    /// </summary>
    public static QueueMemberState? Member(PhoneQueueMember? m) =>
        m is null ? null :
        !m.Enabled ? QueueMemberState.Off :
        m.Paused ? QueueMemberState.Paused :
        m.HoursNow == false ? QueueMemberState.OffHours :
        QueueMemberState.Active;

    /// <summary>
    /// Whether to show the "my queues" section of Home at all. Hidden when the account has no
    /// memberships for the current identity.
    /// </summary>
    public static bool ShowQueues(PhoneMyQueues? q) => q?.Items is { Count: > 0 };

    /// <summary>
    /// Whether to show the "my connections" section at all. Excludes the unreadable-API case
    /// (a null <see cref="PhoneMyConnections.Extension"/>) and an extension with no connections,
    /// same principle as <see cref="ShowQueues"/>.
    /// </summary>
    public static bool ShowConnections(PhoneMyConnections? c) => c is not null && c.Extension is not null && c.List.Count > 0;

    /// <summary>Whether this connection may be edited: the list must be readable and either the label or the
    /// schedule must be editable.</summary>
    public static bool Editable(PhoneMyConnections c, PhoneMyConnection conn) =>
        !c.Unreadable && (conn.CanEditLabel || conn.CanEditSchedule);

    /// <summary>The Localizable key explaining <c>read_only</c>, or null when it is editable
    /// (<see cref="VelreVan.Api.PhoneMyConnection.ReadOnly"/>). Paid rides along as its own reason when no
    /// known read-only value is given.
    /// </summary>
    public static string? ReadOnlyKey(PhoneMyConnection conn) => conn.ReadOnly switch
    {
        "paid" => "AppReadOnlyPaid",
        "disabled" => "AppReadOnlyDisabled",
        "policy" => "AppReadOnlyPolicy",
        _ => conn.Paid ? "AppReadOnlyPaid" : null,
    };
}

/// <summary>
/// A device's own-clock / locale / identity inputs, carried as a zone-carrying instant whose local
/// calendar date is what counts.
/// </summary>
public sealed record DeviceLocal(DateTimeOffset Now, string Locale, string? CurrentConnectionId, string DeviceId, bool ActiveCall = false);
