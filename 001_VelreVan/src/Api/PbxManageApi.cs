using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Net;
using Garvora.Core.Telemetry;
using VelreVan.Diag;
using VelreVan.Manage.Pbx;

namespace VelreVan.Api;

/// <summary>
/// Клиент manage-плоскости АТС. Слой между манифестом контракта и UI: знает, как
/// ходить (ручка, контекст бренда, заголовки, revision, секреты),
/// но ничего не знает о формах.
/// </summary>
public sealed class PbxManageApi
{
    /// <summary>HTTP-заголовок с идентификатором клиентского приложения.</summary>
    public const string AppHeader = "X-Garvora-App";

    /// <summary>Заголовок идемпотентности записи.</summary>
    public const string IdempotencyHeader = "Idempotency-Key";

    private readonly GarvoraHttpClient httpClient;
    private readonly Func<string> apiRootSource;
    private readonly Func<CancellationToken, Task<string?>> idTokenSource;
    private readonly string appName;

    /// <param name="apiRoot">origin API.</param>
    /// <param name="idToken">получение id_token; <c>null</c> = не вошёл → 401.</param>
    /// <param name="app">значение <c>X-Garvora-App</c>; строится через <see cref="AppFor"/>.</param>
    public PbxManageApi(
            GarvoraHttpClient http,
            Func<string> apiRoot,
            Func<CancellationToken, Task<string?>> idToken,
            string app,
            PbxManageContract? contract = null) {
        httpClient = http;
        apiRootSource = apiRoot;
        idTokenSource = idToken;
        appName = app;
        // Without an explicit contract the built-in default is used.
        Contract = contract ?? PbxManageContract.Default;
        // Each client instance starts with its own empty canon.
        Canon = new PbxCanonStore();
    }

    /// <summary>
    /// Значение <c>X-Garvora-App</c>: <c>phone-linux/версия</c> или <c>phone-windows/версия</c>,
    /// пустая версия — <c>0</c>.
    /// <paramref name="linux"/> — только для тестов; пока он не задан, выбор идёт по рантайму.
    /// </summary>
    public static string AppFor(string version, bool? linux = null) =>
        "phone-" + ((linux ?? OperatingSystem.IsLinux()) ? "linux" : "windows") + "/"
        + (string.IsNullOrWhiteSpace(version) ? "0" : version.Trim());

    /// <summary>Новый ключ идемпотентности.</summary>
    public static string NewIdempotencyKey() => Guid.NewGuid().ToString();

    /// <summary>Манифест контракта.</summary>
    public PbxManageContract Contract { get; }

    /// <summary>Канон точки (последний известный rev).</summary>
    public PbxCanonStore Canon { get; }

    /// <summary>
    /// Контекст бренда на вызов по (ownerId, locationId). <c>null</c> = свой origin;
    /// иначе куда ходить, заголовок <c>Origin</c> и токен берутся из контекста.
    /// </summary>
    public Func<string, string, BrandCtx?>? Route { get; set; }

    /// <summary>Телеметрия не-2xx (см. <see cref="PhoneApiTelemetry"/>).</summary>
    public ErrorTelemetry? Telemetry { get; set; }

    /// <summary>Журнал исходов вызовов.</summary>
    public Action<string>? Journal { get; set; }

    /// <summary>
    /// Сервер отозвал доступ (<see cref="PbxErrorAction.CloseForm"/>): вызывающий закрывает форму.
    /// </summary>
    public event Action<PbxManageException>? AccessRevoked;

    /// <summary>Нормализованный origin API.</summary>
    public string ApiRoot => apiRootSource().Trim().TrimEnd('/');

    // --- чтение -------------------------------------------------------------

    /// <summary>Текущий rev точки (optimistic-lock) и её состояние.</summary>
    public async Task<PbxCanon> StatusAsync(PbxScope scope, CancellationToken ct = default) {
        // A status without rev cannot drive optimistic locking, so it is reported as a Bug even
        // though the HTTP status was 200.
        JsonElement o = await SendAsync("status.get", scope, ct: ct).ConfigureAwait(false);
        long? rev = PhoneJson.Long(o, "rev")
            ?? throw new PbxManageException(200, new PbxResolvedError(
                "bad_response", "pmErrGeneric", PbxErrorAction.Bug, null), null, "status.get");
        PbxCanon canon = new(scope.LocationId, rev.Value, o);
        Canon.Accept(canon);
        // The store's value after Accept is returned. The freshly parsed canon is used only if the
        // store holds none.
        return Canon.Current ?? canon;
    }

    /// <summary>Обзор точки.</summary>
    public async Task<PbxOverview> OverviewAsync(PbxScope scope, CancellationToken ct = default) {
        PbxOverview o = PbxOverview.Parse(
            await SendAsync("manage.overview", scope, ct: ct).ConfigureAwait(false));
        // The overview's rev is recorded without replacing the stored canon.
        Canon.Observe(o.Rev);
        return o;
    }

    /// <summary>Люди (<c>people.list</c>).</summary>
    public async Task<IReadOnlyList<PbxPerson>> PeopleAsync(PbxScope scope, CancellationToken ct = default) {
        JsonElement o = await SendAsync("people.list", scope, ct: ct).ConfigureAwait(false);
        // Entries that PbxPerson.Parse rejects come back as null and are dropped.
        return PhoneJson.Objects(o, "people").Select(PbxPerson.Parse).OfType<PbxPerson>().ToList();
    }

    /// <summary>
    /// Право перевода звонков для сотрудника: <c>inherit</c> | <c>allow</c> | <c>deny</c>.
    /// Возвращает режим из ответа сервера, а без него — запрошенный.
    /// </summary>
    public async Task<string> SetPersonTranslateAsync(
            PbxScope scope, string staffSub, string mode, CancellationToken ct = default) {
        // The mode is checked locally, so an unknown value never reaches the server.
        if (mode is not ("inherit" or "allow" or "deny"))
            throw new ArgumentOutOfRangeException(nameof(mode), mode, "inherit | allow | deny");
        JsonElement o = await SendAsync("people.translateRight", scope,
            body: new JsonObject { ["staffSub"] = staffSub, ["mode"] = mode },
            ct: ct).ConfigureAwait(false);
        // When the server omits callTranslate or its mode, the requested mode is assumed to have
        // been applied.
        return PhoneJson.Obj(o, "callTranslate") is { } c
            ? PhoneJson.Str(c, "mode") ?? mode
            : mode;
    }

    /// <summary>Состояние мастера первого запуска (<see cref="PbxSetupState.Steps"/>).</summary>
    public async Task<PbxSetupState> SetupAsync(PbxScope scope, CancellationToken ct = default)
        => PbxSetupState.Parse(await SendAsync("setup.get", scope, ct: ct).ConfigureAwait(false));

    /// <summary>Шаг мастера: <c>step</c> и <c>draftRefs</c>.</summary>
    /// <param name="expectedRevision">ожидаемая ревизия (optimistic-lock).</param>
    public async Task<PbxSetupState> SetupPatchAsync(PbxScope scope, long expectedRevision,
            string step, JsonObject? draftRefs, string? idempotencyKey,
            CancellationToken ct = default) {
        // Only steps from the contract's list are accepted. Anything else throws before a request.
        if (!PbxSetupState.Steps.Contains(step))
            throw new ArgumentOutOfRangeException(nameof(step), step, "шаг мастера контракта");
        return PbxSetupState.Parse(await SendAsync("setup.patch", scope, body: new JsonObject {
                ["step"] = step, ["draftRefs"] = draftRefs?.DeepClone() ?? new JsonObject(),
            }, expectedRevision: expectedRevision, idempotencyKey: idempotencyKey,
            ct: ct).ConfigureAwait(false));
    }

    // --- запись -------------------------------------------------------------

    /// <summary>Удалить оператора; <paramref name="force"/> — принудительно.</summary>
    public Task<JsonElement> DeleteOperatorAsync(PbxScope scope, string operatorId,
            bool force = false, CancellationToken ct = default) {
        JsonObject b = new() { ["operatorId"] = operatorId };
        // force is sent only when true. Otherwise the field is absent.
        if (force) b["force"] = true;
        return SendAsync("operators.delete", scope, body: b, ct: ct);
    }

    /// <summary>Удалить транк; <paramref name="force"/> — принудительно.</summary>
    public Task<JsonElement> DeleteTrunkAsync(PbxScope scope, string trunkId,
            bool force = false, CancellationToken ct = default) {
        JsonObject b = new() { ["trunkId"] = trunkId };
        if (force) b["force"] = true;
        return SendAsync("trunks.delete", scope, body: b, ct: ct);
    }

    /// <summary>Добавить транк. Пароль — отдельным секретом <c>password</c>.</summary>
    public Task<JsonElement> AddTrunkAsync(PbxScope scope, JsonObject fields,
            PbxSecret? password, CancellationToken ct = default) =>
        SendAsync("trunks.add", scope, body: fields,
            secrets: password is null ? null : new Dictionary<string, PbxSecret> { ["password"] = password },
            ct: ct);

    /// <summary>Изменить транк. Пароль — отдельным секретом <c>password</c>.</summary>
    public Task<JsonElement> UpdateTrunkAsync(PbxScope scope, string trunkId, JsonObject fields,
            PbxSecret? password = null, CancellationToken ct = default) {
        // This writes trunkId into the caller's own fields object before SendAsync clones it.
        fields["trunkId"] = trunkId;
        return SendAsync("trunks.update", scope, body: fields,
            secrets: password is null ? null : new Dictionary<string, PbxSecret> { ["password"] = password },
            ct: ct);
    }

    /// <summary>
    /// Сброс пароля оператора: пароль из ответа выделяется в <see cref="PbxOneTimePassword"/>
    /// и в общий <c>JsonElement</c> не попадает.
    /// </summary>
    public async Task<PbxOneTimePassword> ResetOperatorAsync(PbxScope scope, string operatorId,
            CancellationToken ct = default) {
        JsonElement o = await SendAsync("operators.reset", scope,
            body: new JsonObject { ["operatorId"] = operatorId }, ct: ct).ConfigureAwait(false);
        return TakeOneTime(o);
    }

    // --- статический манифест ------------------------------------------------

    /// <summary>
    /// Статичный JSON по URL, без маршрутизации по бренду.
    /// <c>null</c> = офлайн или нерабочий ответ.
    /// </summary>
    public async Task<JsonElement?> StaticJsonAsync(string url, CancellationToken ct = default) {
        // Network, IO, JSON and timeout failures become null. Cancellation through ct still
        // throws.
        try {
            HttpResult r = await httpClient.GetAsync(url, ct: ct).ConfigureAwait(false);
            // A successful response with an empty body counts as unusable and also yields null.
            if (!r.IsSuccess || r.Body.Length == 0) return null;
            using JsonDocument doc = JsonDocument.Parse(r.Body);
            // The clone outlives the disposed document.
            return doc.RootElement.Clone();
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException or TaskCanceledException
                                   && !ct.IsCancellationRequested) {
            // настоящая отмена (ct) не глушится в null
            return null;
        }
    }

    // --- ядро ---------------------------------------------------------------

    /// <summary>
    /// Общий вызов ручки контракта: query/тело, revision, секреты, заголовки.
    /// Не-2xx, офлайн и отсутствие входа — <see cref="PbxManageException"/>.
    /// </summary>
    /// <param name="expectedRevision">обязателен для ручек с expectedRevision; null — её нет в теле.</param>
    /// <param name="idempotencyKey">ключ идемпотентности; без него генерируется новый, если ручка его требует.</param>
    /// <param name="wipeSecretsOnSuccess">затирать секреты после успешного ответа.</param>
    /// <param name="secrets">имя поля → секрет.</param>
    public async Task<JsonElement> SendAsync(
            string endpointId, PbxScope scope,
            JsonObject? body = null,
            IReadOnlyDictionary<string, string?>? query = null,
            IReadOnlyDictionary<string, PbxSecret>? secrets = null,
            long? expectedRevision = null,
            string? idempotencyKey = null,
            bool wipeSecretsOnSuccess = true,
            CancellationToken ct = default) {
        PbxEndpoint ep = Contract.Endpoint(endpointId);
        // Endpoints the contract still lists as planned are refused locally, not sent to the
        // server.
        if (!ep.Exists)
            throw new InvalidOperationException(
                "phone-pbx-manage: ручка " + ep.Id + " ещё planned — сервер её не знает");
        // Secrets are checked before any query, token or network work, so a wrong name fails
        // without a request.
        if (secrets is { Count: > 0 })
            foreach (string name in secrets.Keys)
                if (!ep.SecretInRequest.Contains(name, StringComparer.Ordinal))
                    throw new ArgumentException(
                        "phone-pbx-manage: " + ep.Id + " не принимает секрет " + name, nameof(secrets));

        var q = new Dictionary<string, string?>(StringComparer.Ordinal);
        JsonObject? payload = null;

        // Read and setup endpoints take location and owner in the query. An empty ownerId is
        // omitted.
        if (ep.IsRead || ep.IsSetup) {
            // read- и setup-ручки получают locationId/ownerId в query
            q["locationId"] = scope.LocationId;
            string? ownerQ = scope.OwnerId;
            if (ownerQ is { Length: > 0 }) q["ownerId"] = ownerQ;
        }
        // Caller query entries are applied last, so they can replace the locationId and ownerId
        // set above.
        if (query is not null)
            foreach ((string k, string? v) in query) q[k] = v;

        if (!ep.IsRead) {
            // The body is deep-cloned, so adding locationId, ownerId, baseRev and removing secret
            // names never touches the caller's object.
            payload = body is null ? new JsonObject() : (JsonObject)body.DeepClone();
            payload["locationId"] = scope.LocationId;
            string? owner = scope.OwnerId;
            if (!ep.IsSetup && owner is { Length: > 0 })
                payload["ownerId"] = owner;
            // ownerId is dropped from setup bodies even when the caller supplied it, because those
            // endpoints reject it.
            if (ep.IsSetup) payload.Remove("ownerId");  // setup-ручки ownerId в теле не принимают

            switch (ep.Rev) {
                // Only a rev cached for the same location is reused as baseRev. Otherwise one
                // extra status.get runs first, which also refreshes the canon. A baseRev the
                // caller already put in the body is sent as given.
                case PbxRevMode.Send or PbxRevMode.Required when !payload.ContainsKey("baseRev"):
                    long? baseRev = Canon.Current is { } cur && cur.LocationId == scope.LocationId
                        ? cur.Rev : null;
                    if (baseRev is null) baseRev = (await StatusAsync(scope, ct).ConfigureAwait(false)).Rev;
                    payload["baseRev"] = baseRev.Value;
                    break;
                case PbxRevMode.ExpectedRevision when expectedRevision is null
                                                      && !payload.ContainsKey("expectedRevision"):
                    throw new ArgumentException(
                        "phone-pbx-manage: " + ep.Id + " требует expectedRevision", nameof(expectedRevision));
            }
            // An explicit expectedRevision argument overwrites any expectedRevision already in the
            // body.
            if (expectedRevision is { } exp) payload["expectedRevision"] = exp;

            // секретные поля идут только отдельными секретами, не в общем теле
            foreach (string name in ep.SecretInRequest) payload.Remove(name);
        }

        var headers = new Dictionary<string, string>(StringComparer.Ordinal) { [AppHeader] = appName };
        // Without a caller key, every call gets a fresh key, so a retry counts as a new write.
        // Pass the same key to make repeats idempotent.
        if (ep.IdempotencyKey) headers[IdempotencyHeader] = idempotencyKey ?? NewIdempotencyKey();

        BrandCtx? ctx = Route?.Invoke(scope.OwnerId, scope.LocationId);
        // The Origin header is set only for brand-routed calls.
        if (ctx is not null) headers["Origin"] = ctx.Origin;

        // A brand context replaces the API origin entirely.
        string url = (ctx?.ApiBase ?? ApiRoot) + ep.Path;
        if (q.Count > 0)
            url += "?" + string.Join("&", q.Select(kv =>
                Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value!)));

        byte[]? bytes = payload is null ? null : Serialize(payload, secrets);
        try {
            JsonElement res = await ExchangeAsync(ep, url, bytes, headers, ctx, ct).ConfigureAwait(false);
            // успешная запись меняет rev — канон устарел
            if (!ep.IsRead && !ep.Live && ep.Rev != PbxRevMode.None) Canon.MarkStale();
            // On other failures the secrets are left intact, so the caller can retry with them.
            // Only CloseForm wipes them on error.
            if (wipeSecretsOnSuccess) WipeAll(secrets);
            return res;
        }
        catch (PbxManageException ex) {
            switch (ex.Action) {
                case PbxErrorAction.ReloadCanon:
                    // The server's rev is recorded before the canon is marked stale, so the reload
                    // has the newer value to compare against.
                    Canon.Observe(ex.ServerRev);
                    Canon.MarkStale();
                    break;
                case PbxErrorAction.CloseForm:
                    WipeAll(secrets);
                    AccessRevoked?.Invoke(ex);
                    break;
            }
            // The side effects above are extra work. The exception still always reaches the
            // caller.
            throw;
        }
        finally {
            // The serialized request holds the secrets in plain bytes. It is cleared whatever the
            // outcome, including cancellation.
            if (bytes is not null) Array.Clear(bytes);
        }
    }

    /// <summary>
    /// Один HTTP-обмен: токен, запрос, разбор ответа. Ошибки сопоставляются с каталогом
    /// контракта через <see cref="PbxManageContract.Resolve"/>.
    /// </summary>
    async Task<JsonElement> ExchangeAsync(PbxEndpoint ep, string url, byte[]? body,
            IReadOnlyDictionary<string, string> headers, BrandCtx? ctx, CancellationToken ct) {
        var method = new HttpMethod(ep.Method);
        // The URL is checked before a token is fetched for the brand.
        ctx?.CheckUrl(url);
        string? token = ctx is null
            ? await idTokenSource(ct).ConfigureAwait(false)
            : await ctx.TokenAsync(false, ct).ConfigureAwait(false);
        // With no token the request is never sent. The failure looks like a server 401 resolved
        // through the contract.
        if (token is null) {
            Journal?.Invoke("pbx " + ep.Id + " -> not signed in" + (ctx is null ? "" : " (" + ctx.BrandDomain + ")"));
            throw new PbxManageException(401, Contract.Resolve(401, null), null, ep.Id);
        }
        // The brand token is checked after the null check, so a missing token always ends in 401
        // first.
        ctx?.CheckToken(token);

        HttpResult r;
        try {
            r = await httpClient.SendAsync(method, url, body, body is null ? null : "application/json",
                token, headers, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException
                                   && !ct.IsCancellationRequested) {
            Journal?.Invoke("pbx " + ep.Id + " -> offline");
            // Status 0 marks offline. Cancellation through ct is not caught and propagates as is.
            throw new PbxManageException(0, Contract.Offline(), null, ep.Id);
        }

        if (!r.IsSuccess) {
            PhoneApiException err = PhoneApiException.From(r.StatusCode, r.Text);
            PhoneApiTelemetry.Report(Telemetry, ep.Method, url, err);
            PbxResolvedError resolved = Contract.Resolve(r.StatusCode, err.Body);
            Journal?.Invoke($"pbx {ep.Id} -> {r.StatusCode} {resolved.Code ?? "-"} {resolved.Key} {resolved.Action}");
            throw new PbxManageException(r.StatusCode, resolved, err.Body, ep.Id);
        }

        try {
            using JsonDocument doc = JsonDocument.Parse(r.Body.Length == 0 ? "{}"u8.ToArray() : r.Body);
            Journal?.Invoke($"pbx {ep.Id} -> {r.StatusCode}");
            return doc.RootElement.Clone();
        }
        catch (JsonException) {
            // 2xx с битым телом: ошибка уходит в телеметрию и наружу как Bug
            var err = new PhoneApiException(r.StatusCode, "bad_response",
                "bad response " + ep.Id);
            PhoneApiTelemetry.Report(Telemetry, ep.Method, url, err);
            Journal?.Invoke($"pbx {ep.Id} -> {r.StatusCode} bad_response");
            // A 2xx response with unparsable JSON shows the same message key as a generic 400,
            // with the Bug action.
            PbxResolvedError generic = new("bad_response",
                Contract.Resolve(400, null).Key, PbxErrorAction.Bug, null);
            throw new PbxManageException(r.StatusCode, generic, null, ep.Id);
        }
        finally {
            // The raw response body is cleared after a 2xx response is parsed, or fails to parse.
            // The cloned element keeps what is needed.
            Array.Clear(r.Body);
        }
    }

    /// <summary>Тело + секреты; промежуточный буфер затирается после записи.</summary>
    internal static byte[] Serialize(JsonObject payload, IReadOnlyDictionary<string, PbxSecret>? secrets) {
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms)) {
            w.WriteStartObject();
            foreach ((string name, JsonNode? v) in payload) {
                w.WritePropertyName(name);
                if (v is null) w.WriteNullValue(); else v.WriteTo(w);
            }
            // Secrets go after the payload. Their names were removed from the payload earlier, so
            // no property name appears twice. Wiped secrets are skipped entirely.
            if (secrets is not null)
                foreach ((string name, PbxSecret s) in secrets)
                    if (!s.IsWiped) s.WriteTo(w, name);
            w.WriteEndObject();
        }
        // ToArray copies the data, so the stream's internal buffer is cleared separately to leave
        // no second plaintext copy.
        var buf = ms.ToArray();
        Array.Clear(ms.GetBuffer());
        return buf;
    }

    /// <summary>
    /// The password is taken only when it is a JSON string. Otherwise the secret is null and only
    /// the other fields are returned.
    /// </summary>
    internal PbxOneTimePassword TakeOneTime(JsonElement o) {
        PbxSecret? s = null;
        if (o.ValueKind == JsonValueKind.Object && o.TryGetProperty("password", out JsonElement p)
            && p.ValueKind == JsonValueKind.String)
            s = new PbxSecret(p.GetString()!.AsSpan());

        // прочие поля ответа — без секретных
        var rest = new JsonObject();
        // Every field whose name the contract lists as secret is dropped, not only password.
        if (o.ValueKind == JsonValueKind.Object)
            foreach (JsonProperty pr in o.EnumerateObject())
                if (!PbxManageRedactor.IsSecretName(pr.Name, Contract.SecretFields))
                    rest[pr.Name] = JsonNode.Parse(pr.Value.GetRawText());
        using JsonDocument restDoc = JsonDocument.Parse(rest.ToJsonString());
        // The clone outlives restDoc, which is disposed when the method returns.
        return new PbxOneTimePassword(s, restDoc.RootElement.Clone());
    }

    private static void WipeAll(IReadOnlyDictionary<string, PbxSecret>? secrets) {
        if (secrets is null) return;
        foreach (PbxSecret s in secrets.Values) s.Wipe();
    }
}
