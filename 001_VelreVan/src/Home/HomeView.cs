using System.Collections.Generic;
using VelreVan.Api;

namespace VelreVan.Home;

/// <summary>
/// A display row derived from a portal inventory item plus this device's
/// connection status.
/// </summary>
/// <param name="Item">The inventory item this row renders.</param>
/// <param name="NameCode">Auto-generated name code.</param>
/// <param name="Name">Resolved display name.</param>
/// <param name="Kind">Kind of device.</param>
/// <param name="Badge">"this device" marker, or <c>null</c> for other devices.</param>
/// <param name="Status">Connection status.</param>
/// <param name="Reason">Reason text for the status, or <c>null</c>.</param>
/// <param name="Edit">Edit affordance state.</param>
/// <param name="Disconnect">Disconnect affordance state.</param>
/// <param name="Blocker">Blocker flag for this row.</param>
/// <param name="Connection">The bound connection backing this row, or <c>null</c>.</param>
public sealed record DeviceRow(
    PhoneInventoryItem Item,
    string NameCode,
    string Name,
    DeviceKind Kind,
    string? Badge,
    DeviceStatus Status,
    string? Reason,
    DeviceIcon Edit,
    DeviceIcon Disconnect,
    bool Blocker,
    PhoneMyConnection? Connection)
{
    public string ConnectionId => Item.ConnectionId;
    /// <summary>
    /// A row is the current device exactly when it carries a badge, so the badge must be set only
    /// on that row.
    /// </summary>
    public bool IsThis => Badge is not null;
    /// <summary>
    /// Follows the portal's allowed flag for each action rather than any local rule.
    /// </summary>
    public bool CanEditLabel => Item.Actions.EditLabel.Allowed;
    public bool CanEditSchedule => Item.Actions.EditSchedule.Allowed;
}

/// <summary>Device list content: the device rows plus inventory capacity.</summary>
public sealed record DeviceListView(
    bool FromInventory,
    IReadOnlyList<DeviceRow> Rows,
    PhoneInventoryLimit? Limit,
    string Timezone)
{
    /// <summary>
    /// Reports false when no limit is present, so an unknown capacity never counts as full. Uses
    /// &gt;= rather than ==, so a count that has gone past the maximum still reads as full; for
    /// example Used 5 of Max 4 is reached.
    /// </summary>
    public bool LimitReached => Limit is { } limit && limit.Used >= limit.Max;
}
