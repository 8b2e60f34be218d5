namespace VelreVan.Api;

/// <summary>A phone conference definition.</summary>
public sealed record PhoneConference(string Id, string Name, string Extension, string? Pin = null, bool VideoEnabled = false, int MaxMembers = 0, bool Enabled = true)
{
    /// <summary>The name, falling back to the extension when unnamed.</summary>
    public string Title => string.IsNullOrWhiteSpace(this.Name) ? this.Extension : this.Name;
}

/// <summary>Self-pause state with an optional pending request.</summary>
public sealed record PhoneSelfPause(bool Paused, bool? RequestedPaused = null, long? RequestedAt = null, long AppliedAt = 0, bool Pending = false, bool Supported = true);

/// <summary>DND (do-not-disturb) state with an optional pending request.</summary>
public sealed record PhoneDndControl(bool On, bool? RequestedOn = null, long? RequestedAt = null, bool Pending = false, bool Supported = true);

/// <summary>A registered phone line / device connection.</summary>
public sealed record PhoneDevice(string ConnectionId, string DeviceId, string Label, string Platform, bool Registered, string? LastSeenAt = null, bool Enabled = true, string? ConnectedAt = null, string? ClientKind = null);
