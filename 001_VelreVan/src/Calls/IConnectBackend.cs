/*
 * Declares the click-to-connect calls: list an owner's lines, start a connect, then poll or cancel
 * it by command id. Every call is scoped by owner, and all but the line list also by location.
 */
using VelreVan.Api;

namespace VelreVan.Calls;

/// <summary>The click-to-connect seam: lists the lines, starts a connect and follows it.</summary>
public interface IConnectBackend
{
    Task<PhoneClickLines> LinesAsync(string ownerId, CancellationToken ct);
    Task<PhoneClickStarted> ConnectAsync(string ownerId, string locationId, string number, string connectionId, string via, CancellationToken ct);
    /// <summary>
    /// Takes the user's own phone number instead of a connection id.
    /// </summary>
    Task<PhoneClickStarted> ConnectManualAsync(string ownerId, string locationId, string number, string myPhone, string via, CancellationToken ct);
    Task<PhoneClickStatus> StatusAsync(string ownerId, string locationId, string commandId, CancellationToken ct);
    Task<PhoneClickCancel> CancelAsync(string ownerId, string locationId, string commandId, CancellationToken ct);
}
