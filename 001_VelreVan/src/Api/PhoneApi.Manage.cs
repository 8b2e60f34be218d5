using System.Text.Json.Nodes;

namespace VelreVan.Api;

/// <summary>The phone-API calls that the call log, tasks, board and PBX screens make and that the
/// other parts do not hold, scoped by owner and location like the rest.</summary>
public sealed partial class PhoneApi
{
    /// <summary>Read one PBX-log entry by call id (POST <c>/admin/calls</c> action
    /// <c>pbxlog.get</c>), with the same scope as the list it came from. The entry is the reply's
    /// <c>item</c>, or the reply itself.</summary>
    public Task<PhonePbxLogEntry> PbxLogGetAsync(string ownerId, string locationId, string callId,
        long? startedAtMs = null, string scope = ScopeMine, CancellationToken ct = default)
    {
        var b = new JsonObject
        {
            ["action"] = "pbxlog.get", ["ownerId"] = ownerId, ["locationId"] = locationId,
            ["callId"] = callId, ["scope"] = scope,
        };
        if (startedAtMs is { } at) b["startedAtMs"] = at;
        return PostAsync("/admin/calls", b, o => PhoneJson.PbxLogEntry(o.Obj("item") ?? o), ct);
    }
}
