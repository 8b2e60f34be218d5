using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using VelreVan.Api;

namespace VelreVan.Manage.Pbx;

/// <summary>Маршрутизация через клиент: тело — в кодах контракта.</summary>
public static class PbxRoutesApi
{
    /// <summary>Добавить/обновить маршруты (<c>routing.set</c>).</summary>
    public static Task<JsonElement> RoutingUpsertAsync(this PbxManageApi api,
        PbxScope scope, JsonArray items, CancellationToken ct = default)
        => api.SendAsync("routing.set", scope,
            new JsonObject { ["upsert"] = items }, ct: ct);

    /// <summary>Исходящая политика маршрутизации номеров (<c>outbound.set</c>).
    /// Схема тела — в контракте.</summary>
    public static Task<JsonElement> OutboundSetAsync(this PbxManageApi api,
        PbxScope scope, JsonObject body, CancellationToken ct = default)
        => api.SendAsync("outbound.set", scope, body, ct: ct);

    /// <summary>Сохранить группу вызова (<c>ringGroups.save</c>): БЕЗ <c>rev</c>.</summary>
    public static Task<JsonElement> RingGroupSaveAsync(this PbxManageApi api,
        PbxScope scope, PbxRingGroupDraft draft, CancellationToken ct = default)
        => api.SendAsync("ringGroups.save", scope, draft.Body(), ct: ct);

    /// <summary>Удалить группу вызова (<c>ringGroups.delete</c>): Id — в теле,
    /// БЕЗ <c>rev</c>.</summary>
    public static Task<JsonElement> RingGroupDeleteAsync(this PbxManageApi api,
        PbxScope scope, string groupId, CancellationToken ct = default)
        => api.SendAsync("ringGroups.delete", scope,
            new JsonObject { ["id"] = groupId }, ct: ct);

    /// <summary>Добавить номер в blacklist (<c>blocklist.add</c>).</summary>
    public static Task<JsonElement> BlocklistAddAsync(this PbxManageApi api,
        PbxScope scope, string number, CancellationToken ct = default)
        => api.SendAsync("blocklist.add", scope,
            new JsonObject { ["number"] = number }, ct: ct);

    /// <summary>Убрать номер из blacklist (<c>blocklist.remove</c>).</summary>
    public static Task<JsonElement> BlocklistRemoveAsync(this PbxManageApi api,
        PbxScope scope, string number, CancellationToken ct = default)
        => api.SendAsync("blocklist.remove", scope,
            new JsonObject { ["number"] = number }, ct: ct);

    /// <summary>Режим день–ночь (<c>daynight.set</c>).</summary>
    public static Task<JsonElement> DaynightSetAsync(this PbxManageApi api, PbxScope scope,
        bool closed, CancellationToken ct = default)
        => api.SendAsync("daynight.set", scope,
            new JsonObject { ["closed"] = closed }, ct: ct);

    /// <summary>Снимок маршрутизации «прямо сейчас» (<c>observations.get</c>,
    /// часть <c>routing_now</c>).</summary>
    public static Task<JsonElement> RoutingNowAsync(this PbxManageApi api,
        PbxScope scope, CancellationToken ct = default)
        => api.SendAsync("observations.get", scope, null,
            new Dictionary<string, string> { ["parts"] = "routing_now" }, ct: ct);
}
