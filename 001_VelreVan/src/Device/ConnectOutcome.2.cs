using System.Collections.Generic;
using VelreVan.Api;

namespace VelreVan.Device;

/// <summary>
/// The result of connecting a device, describing whether the device was linked
/// successfully, or the reason that it was not.
/// </summary>
public abstract record ConnectOutcome
{
    /// <summary>
    /// The Core has linked the device. <see cref="Created"/> tells whether the link
    /// was newly created.
    /// </summary>
    public sealed record Connected(PhoneDeviceAccount Account, bool Created)
            : ConnectOutcome;

    /// <summary>
    /// There is no extension to sign on with, so there is nothing to connect.
    /// </summary>
    public sealed record NoExtension() : ConnectOutcome;

    /// <summary>
    /// Connecting devices by self-service is disabled.
    /// </summary>
    public sealed record SelfServiceDisabled() : ConnectOutcome;

    /// <summary>The device limit has been reached.</summary>
    public sealed record DeviceLimit(IReadOnlyList<PhoneDevice> Devices) : ConnectOutcome;

    /// <summary>The Core instance is not deployed.</summary>
    public sealed record NotDeployed() : ConnectOutcome;

    /// <summary>The PBX service is not ready.</summary>
    public sealed record PbxNotReady() : ConnectOutcome;

    /// <summary>The Core instance could not be reached.</summary>
    public sealed record Offline() : ConnectOutcome;

    /// <summary>The Core instance rejected the connection with some other error.</summary>
    public sealed record Failed(int Status, string Code, string Message) : ConnectOutcome;
}
