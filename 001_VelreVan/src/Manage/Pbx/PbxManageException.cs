using System.Text.Json;
using VelreVan.Api;

namespace VelreVan.Manage.Pbx;

// Ошибка PBX-Manage. Status 0 — офлайн (contract transport.network, Retry);
// иначе распарсенное тело + resolve по errors[] замка.
public sealed class PbxManageException : IOException
{
    public int Status { get; }            // 0 = офлайн
    public string? Code { get; }          // код errors[] или null
    public string Key { get; }            // ключ DESCRIPTIONS (с уточнением reason)
    public PbxErrorAction Action { get; }
    public string? EndpointId { get; }
    public JsonElement? Body { get; }
    public JsonElement? Details { get; }

    /// <summary>One failed manage call: the HTTP status (0 offline), the contract's resolution of it,
    /// the parsed reply body and the endpoint id; the details come from the body's error object.</summary>
    public PbxManageException(int status, PbxResolvedError resolved, JsonElement? body, string? endpointId)
        : base(resolved.Key)
    {
        Status = status;
        Code = resolved.Code;
        Key = resolved.Key;
        Action = resolved.Action;
        EndpointId = endpointId;
        Body = body;
        Details = PbxManageContract.CodeOf(body).Details;
    }

    /// <summary>
    /// Offline depends only on Status, not on Code.
    /// </summary>
    public bool Offline => Status == 0;
    /// <summary>
    /// These accessors return null when Details is absent.
    /// </summary>
    public string? Reason => Details is { } d ? PhoneJson.Str(d, "reason") : null;
    public string? Field => Details is { } d ? PhoneJson.Str(d, "field") : null;
    /// <summary>
    /// A missing or non-true canForce counts as false.
    /// </summary>
    public bool CanForce => Details is { } d && PhoneJson.Bool(d, "canForce") == true;

    // для used_by: моделируемый контракт («{ usedIn }»)
    public IReadOnlyList<JsonElement> UsedIn
        => Details is { } d ? PhoneJson.Objects(d, "usedIn").Select(x => x.Clone()).ToList() : new List<JsonElement>();

    // для filter_references: { scopes[] }
    public IReadOnlyList<string> Scopes => (Details is { } d ? PhoneJson.Strings(d, "scopes") : null)
        ?? Array.Empty<string>();

    // для conflict.revision: serverRev
    public long? ServerRev => Details is { } d ? PhoneJson.Long(d, "rev") : null;

    // СТР. 4-8: для conflict.expectedRevision: currentRevision; retryAfterSec — для троттлинга
    public long? CurrentRevision => Details is { } d ? PhoneJson.Long(d, "currentRevision") : null;
    /// <summary>
    /// Null when the server sent no retryAfterSec. Callers then choose their own delay.
    /// </summary>
    public int? RetryAfterSec => Details is { } d ? PhoneJson.Int(d, "retryAfterSec") : null;
}
