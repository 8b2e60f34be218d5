/*
 * Wraps recording control calls to PhoneApi and fills in the subscriber id and server domain from
 * the scope callback. The callback runs again on every call, so a scope that changes is picked up
 * on the next request.
 */
using VelreVan.Api;

namespace VelreVan.Calls;

/// <summary>
/// Управление записью разговора через API; без области абонента запрос отклоняется с 403 (no_scope).
/// </summary>
public sealed class ApiRecordBackend(PhoneApi api, Func<(string SubId, string ServerDomain)?> scope) : IRecordBackend
{
    public Task<PhoneMyRecord> MyRecordAsync(string commandId, CancellationToken ct)
    {
        // Fails before any request is sent when the scope callback returns null, so the caller
        // sees the same 403 error shape the API itself uses.
        var s = scope() ?? throw new PhoneApiException(403, "no_scope", "no scope");
        return api.MyRecordAsync(s.SubId, s.ServerDomain, commandId, ct);
    }

    public Task<PhoneRecordCommand> SetAsync(string callId, bool start, CancellationToken ct)
    {
        var s = scope() ?? throw new PhoneApiException(403, "no_scope", "no scope");
        return api.SetMyRecordingAsync(s.SubId, s.ServerDomain, callId, start, ct);
    }
}
