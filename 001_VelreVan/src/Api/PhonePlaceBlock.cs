namespace VelreVan.Api;

/// <summary>
/// Why a place will refuse its next call.
/// </summary>
public enum PhonePlaceBlock
{
    /// <summary>No block.</summary>
    None,

    /// <summary>No extension number on the session.</summary>
    NoExtension,

    /// <summary>Self-service calling is disabled.</summary>
    SelfServiceDisabled,

    /// <summary>Every device registration is taken.</summary>
    DeviceLimit,

    /// <summary>This device is disabled.</summary>
    DeviceDisabled,
}
