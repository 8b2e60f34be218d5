namespace VelreVan.Api;

/// <summary>
/// A ringing schedule: a mode plus its time windows. Windows only take effect when Mode is exactly
/// "weekly". The comparison is case-sensitive, so any other mode, including "Weekly" or an empty
/// string, counts as always ringing and its windows are disregarded.
/// </summary>
public sealed record PhoneSchedule(string Mode, IReadOnlyList<PhoneScheduleWindow> Windows)
{
    /// <summary>
    /// The "no schedule" state: mode "always" with no windows, so it always rings.
    /// </summary>
    public static readonly PhoneSchedule AlwaysOn = new("always", Array.Empty<PhoneScheduleWindow>());

    /// <summary>Derived from <see cref="Mode"/>: anything other than "weekly" rings always.</summary>
    public bool Always => Mode != "weekly";
}

/// <summary>
/// One connection row of the caller's connection list. Fields that are not exposed stay null.
/// </summary>
public sealed record PhoneMyConnection(
    string Id,
    string Kind,
    bool Enabled,
    string? Label = null,
    PhoneSchedule? Schedule = null,
    bool? OpenNow = null,
    string? SipUsername = null,
    string? Number = null,
    bool CanEditSchedule = false,
    bool CanEditLabel = false,
    string? ReadOnly = null)
{
    /// <summary>A paid row: <c>external</c>/<c>upstream</c> connections.</summary>
    public bool Paid => Kind is "external" or "upstream";
}

/// <summary>The whole connection payload: the caller's connections and plan settings.</summary>
public sealed record PhoneMyConnections(
    string Extension,
    long? Rev = null,
    string? Timezone = null,
    IReadOnlyList<PhoneMyConnection>? Connections = null,
    bool Unreadable = false,
    int? MaxWindows = null,
    bool ApplyPending = false,
    PhonePlan? PersonalPlan = null,
    PhonePlan? DirectPlan = null,
    PhonePlanLimits? PlanLimits = null,
    bool CanEditPlan = false,
    bool? CanConnectDevices = null)
{
    /// <summary>Never null — falls back to an empty list when <see cref="Connections"/> is absent.</summary>
    public IReadOnlyList<PhoneMyConnection> List => Connections ?? Array.Empty<PhoneMyConnection>();
}

/// <summary>One row of a plan: a referenced connection and its mask.</summary>
public sealed record PhonePlanRow(string ConnectionId, string Mask);
