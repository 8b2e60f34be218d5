using System.Text.Json;
using System.Text.Json.Nodes;
using VelreVan.Api;

namespace VelreVan.Manage.Pbx;

/// <summary>
/// Карточки правил PBX: перевод, запись по требованию, «что сообщать»
/// (presence), сторож автоответчика и «с кем можно соединить». Чтение идёт
/// отдельными командами, запись — ОДНОЙ командой на карточку.
/// </summary>
public static class PbxRulesApi
{
    /// <summary>Перевод разговоров «callTranslate.get» → <see cref="PbxTranslateInfo"/>.</summary>
    /// <param name="api">Клиент управления PBX.</param>
    /// <param name="scope">Область запроса.</param>
    /// <param name="ct">Отмена отдельного вызова шлюза.</param>
    /// <returns>Состояние перевода.</returns>
    public static async Task<PbxTranslateInfo> CallTranslateAsync(this PbxManageApi api,
        PbxScope scope, CancellationToken ct = default)
        => PbxRulesModel.Translate(
            await api.SendAsync("callTranslate.get", scope, ct: ct).ConfigureAwait(false));

    /// <summary>«Записывать по требованию» → <see cref="PbxRecordButtonInfo"/>.</summary>
    /// <param name="api">Клиент управления PBX.</param>
    /// <param name="scope">Область запроса.</param>
    /// <param name="ct">Отмена отдельного вызова шлюза.</param>
    /// <returns>Состояние кнопки записи.</returns>
    public static async Task<PbxRecordButtonInfo> RecordButtonAsync(this PbxManageApi api,
        PbxScope scope, CancellationToken ct = default)
        => PbxRulesModel.RecordButton(
            await api.SendAsync("recordOnDemand.get", scope, ct: ct).ConfigureAwait(false));

    /// <summary>«Что оборудование сообщает» → <see cref="PbxPresencePolicy"/>.</summary>
    /// <param name="api">Клиент управления PBX.</param>
    /// <param name="scope">Область запроса.</param>
    /// <param name="ct">Отмена отдельного вызова шлюза.</param>
    /// <returns>Политика presence.</returns>
    public static async Task<PbxPresencePolicy> PresencePolicyAsync(this PbxManageApi api,
        PbxScope scope, CancellationToken ct = default)
        => PbxRulesModel.Presence(
            await api.SendAsync("presencePolicy.get", scope, ct: ct).ConfigureAwait(false));

    /// <summary>Сторож автоответчика → <see cref="PbxAaWatch"/>.</summary>
    /// <param name="api">Клиент управления PBX.</param>
    /// <param name="scope">Область запроса.</param>
    /// <param name="ct">Отмена отдельного вызова шлюза.</param>
    /// <returns>Состояние сторожа.</returns>
    public static async Task<PbxAaWatch> AaWatchAsync(this PbxManageApi api,
        PbxScope scope, CancellationToken ct = default)
        => PbxRulesModel.AaWatch(
            await api.SendAsync("aaWatch.get", scope, ct: ct).ConfigureAwait(false));

    /// <summary>«С кем можно соединить» → <see cref="PbxConnectionRules"/>.</summary>
    /// <param name="api">Клиент управления PBX.</param>
    /// <param name="scope">Область запроса.</param>
    /// <param name="ct">Отмена отдельного вызова шлюза.</param>
    /// <returns>Списки соединений.</returns>
    public static async Task<PbxConnectionRules> ConnectionPolicyAsync(this PbxManageApi api,
        PbxScope scope, CancellationToken ct = default)
        => PbxRulesModel.Connection(
            await api.SendAsync("operators.connections", scope, ct: ct).ConfigureAwait(false));

    /// <summary>
    /// Записывает одну карточку ОДНОЙ командой: полями карточки плюс
    /// <c>baseRev</c> читаемого состояния, если он задан, а в теле его нет.
    /// </summary>
    /// <param name="api">Клиент управления PBX.</param>
    /// <param name="endpointId">Команда записи (см. <see cref="Endpoint"/>).</param>
    /// <param name="scope">Область запроса.</param>
    /// <param name="body">Поля карточки.</param>
    /// <param name="baseRev">Текущая редакция состояния.</param>
    /// <param name="ct">Отмена отдельного вызова шлюза.</param>
    /// <returns>Ответ PBX.</returns>
    public static Task<JsonElement> SaveRuleAsync(this PbxManageApi api,
        string endpointId, PbxScope scope, JsonObject body, long? baseRev,
        CancellationToken ct = default)
    {
        // Work on a deep copy so that adding baseRev never changes the caller's body, which can
        // then be reused or compared after the save. DeepClone returns a JsonNode, and a copy of a
        // JsonObject is a JsonObject, so the cast holds.
        var payload = (JsonObject)body.DeepClone();
        // A baseRev already in the body wins over the argument, and a null argument adds nothing.
        // For example, {"enabled":true} with baseRev 42 is sent as {"enabled":true,"baseRev":42},
        // while a body that already carries baseRev 40 keeps 40. With neither present, the command
        // carries no revision.
        if (baseRev is { } rev && !payload.ContainsKey("baseRev"))
            payload["baseRev"] = rev;
        // The copy is sent, never the original body, so the one command holds the card fields and
        // the revision together.
        return api.SendAsync(endpointId, scope, payload, ct: ct);
    }

    /// <summary>Команда записи для карточки.</summary>
    /// <param name="card">Карточка, для которой выбирается команда.</param>
    /// <param name="recordButton">Признак записи по требованию из той же
    /// карточки записи.</param>
    /// <param name="watchdog">Признак сторожа автоответчика.</param>
    public static string Endpoint(PbxRuleCard card, bool recordButton = false, bool watchdog = false) => card switch
    {
        PbxRuleCard.Translate or PbxRuleCard.Intercom => "callTranslate.set",
        PbxRuleCard.Recording => recordButton ? "recordOnDemand.set" : "recording.configure",
        PbxRuleCard.Presence => watchdog ? "aaWatch.set" : "presencePolicy.set",
        PbxRuleCard.Connection => "connectionPolicy.set",
        PbxRuleCard.Security => "security.unblock",
        _ => throw new ArgumentException("phone-pbx-manage: у карточки нет записи " + card, nameof(card)),
    };
}
