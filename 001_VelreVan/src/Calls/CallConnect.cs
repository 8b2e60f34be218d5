/*
 * Declares the connect phases and a backend seam. The seam lists lines, starts a connection either
 * with a connection id or with a manually given phone, and then queries status or cancels by
 * command id. It also holds the headset signal, call-way and auto-answer enums, with Off as the
 * auto-answer default.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Core;
using Garvora.Core.Json;
using Garvora.Core.Net;
using VelreVan.Api;
using VelreVan.Api.Model;

namespace VelreVan.Calls;

public enum ConnectPhase
{
    Preparing,

    CallingYou,

    Dialing,

    Connected,

    Ended,

    Failed,
}

[ExcludeFromCodeCoverage]
public interface IConnectBackend
{
    Task<PhoneClickLines> LinesAsync(string ownerId, CancellationToken ct);

    /// <summary>
    /// This differs from ConnectManualAsync only in its fourth argument, a connectionId here versus
    /// a myPhone string there.
    /// </summary>
    Task<PhoneClickStarted> ConnectAsync(string ownerId, string locationId, string number, string connectionId, string via, CancellationToken ct);

    Task<PhoneClickStarted> ConnectManualAsync(string ownerId, string locationId, string number, string myPhone, string via, CancellationToken ct);

    Task<PhoneClickStatus> StatusAsync(string ownerId, string locationId, string commandId, CancellationToken ct);

    Task<PhoneClickCancel> CancelAsync(string ownerId, string locationId, string commandId, CancellationToken ct);
}

/// <summary>
/// Values are pinned from 0 to 5, and HookOffHook is the default.
/// </summary>
public enum HeadsetSignal
{
    HookOffHook = 0,

    HookOnHook = 1,

    Toggle = 2,

    MuteToggle = 3,

    Answer = 4,

    HangUp = 5,
}

public enum CallWayKind
{
    App,

    Mobile,
}

public enum AutoAnswerMode
{
    Off,

    All,
}
