/*
 * Turns a JSON contract into lookup tables of endpoints, error codes, why keys and forbidden
 * response fields, then maps failed HTTP calls onto a resolved error (key plus action). Parse
 * copies every value out as strings, enums and booleans, so no JsonElement outlives the disposed
 * document. Default parses the embedded resource once, on first access. Resolve checks three
 * things in turn: status 0 means offline; a code from the body that the contract knows gives that
 * entry's key, refined by details.reason; otherwise a 5xx status maps to the transport entry and
 * anything else to byStatus by exact status or "default".
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace VelreVan.Manage.Pbx;

// Замка клиента phone-pbx-manage.contract.json v1: ручки, errors[], why.keys,
// secrets. Контракт встроен в сборку ресурсом и разбирается один раз.
public sealed class PbxManageContract
{
    /// <summary>
    /// Lazy with a factory runs the parse once across threads; if the parse throws, each later
    /// access rethrows that same exception.
    /// </summary>
    public static PbxManageContract Default => Embedded.Value;

    public string Version { get; }
    public IReadOnlyDictionary<string, PbxEndpoint> Endpoints { get; }
    public IReadOnlyDictionary<string, PbxErrorEntry> Errors { get; }
    public IReadOnlySet<string> WhyKeys { get; }
    // СТР. 4-8: поля секретов, запрещённые в ответах
    public IReadOnlyList<string> SecretFields { get; }

    private readonly (string Key, PbxErrorAction Action) _transport5xx;
    private readonly (string Key, PbxErrorAction Action) _transportNetwork;
    /// <summary>
    /// Keyed by the decimal status text such as "404"; Parse guarantees a "default" entry, so the
    /// fallback lookup in Resolve cannot miss.
    /// </summary>
    private readonly IReadOnlyDictionary<string, (string Key, PbxErrorAction Action)> _byStatus;

    private PbxManageContract(
        string version,
        IReadOnlyDictionary<string, PbxEndpoint> endpoints,
        IReadOnlyDictionary<string, PbxErrorEntry> errors,
        IReadOnlySet<string> why,
        IReadOnlyList<string> secretFields,
        (string, PbxErrorAction) t5xx,
        (string, PbxErrorAction) tNet,
        IReadOnlyDictionary<string, (string, PbxErrorAction)> byStatus)
    {
        Version = version;
        Endpoints = endpoints;
        Errors = errors;
        WhyKeys = why;
        SecretFields = secretFields;
        _transport5xx = t5xx;
        _transportNetwork = tNet;
        _byStatus = byStatus;
    }

    // СТР. 4-4: ручка ДЕРЖИТ свои error-коды (endpoints[id].errors)
    public PbxEndpoint Endpoint(string id)
        => Endpoints.TryGetValue(id, out PbxEndpoint e)
            ? e
            : throw new ArgumentException($"phone-pbx-manage: нет ручки {id}", nameof(id));

    // СТР. 4-9: офлайн — своя ветка
    public PbxResolvedError Offline()
        => new(null, _transportNetwork.Key, _transportNetwork.Action, null);

    // СТР. 4-9 resolve. body = тело ответа или null (пусто/нераспарсилось)
    public PbxResolvedError Resolve(int status, JsonElement? body = null)
    {
        // Offline wins before the body is looked at, so a body passed with status 0 is ignored.
        if (status == 0) return Offline();

        (string? code, JsonElement? details) = CodeOf(body);

        // ключ берём из ЗАМКА; details.reason уточняет key сущности
        if (code != null && Errors.TryGetValue(code, out PbxErrorEntry? entry))
        {
            // For the string form of error, CodeOf returns the whole body as details, so reason is
            // then read from the top level of the body.
            string? reason = details is { ValueKind: JsonValueKind.Object } d
                && d.TryGetProperty("reason", out JsonElement r)
                && r.ValueKind == JsonValueKind.String
                    ? r.GetString()
                    : null;
            // Example: an entry with ByReason {"locked": "k.locked"} and reason "locked" gives key
            // "k.locked"; a reason missing from ByReason, or no reason, falls back to entry.Key.
            // The action always stays the entry's own.
            string key = reason != null && entry.ByReason.TryGetValue(reason, out string? sub)
                ? sub
                : entry.Key;
            return new PbxResolvedError(code, key, entry.Action, entry);
        }

        // Reached when there is no code or the code is unknown to the contract; the raw code is
        // still passed on even though it has no entry. Below 500, a status such as 404 with no
        // "404" entry takes the "default" pair.
        if (status >= 500) return new PbxResolvedError(code, _transport5xx.Key, _transport5xx.Action, null);
        (string Key, PbxErrorAction Action) fb = _byStatus.TryGetValue(
            status.ToString(CultureInfo.InvariantCulture), out (string, PbxErrorAction) m)
                ? m
                : _byStatus["default"];
        return new PbxResolvedError(code, fb.Key, fb.Action, null);
    }

    // форма: 4xx {error:"code"}; 409/507 {error:{code,...}}; топ-уровень code
    public static (string? Code, JsonElement? Details) CodeOf(JsonElement? body)
    {
        // A null body, a non-object body or one without "error" yields no code and no details.
        if (body is not { ValueKind: JsonValueKind.Object } b || !b.TryGetProperty("error", out JsonElement err))
            return (null, null);
        if (err.ValueKind == JsonValueKind.String) return (err.GetString(), b);
        // In the object form, details are returned only when "details" is itself an object; other
        // kinds give null.
        if (err.ValueKind == JsonValueKind.Object
            && err.TryGetProperty("code", out JsonElement c)
            && c.ValueKind == JsonValueKind.String)
            return (c.GetString(), err.TryGetProperty("details", out JsonElement d) && d.ValueKind == JsonValueKind.Object
                ? d
                : null);
        // Covers an error value that is a number, array, null, or an object whose code is not a
        // string.
        return (null, null);
    }

    /// <summary>
    /// An unknown action throws, and since Parse calls this for every code and transport entry, one
    /// bad action rejects the whole contract.
    /// </summary>
    public static PbxErrorAction ParseAction(string s) => s switch
    {
        "show" => PbxErrorAction.Show,
        "fieldError" => PbxErrorAction.FieldError,
        "reloadCanon" => PbxErrorAction.ReloadCanon,
        "reloadSetup" => PbxErrorAction.ReloadSetup,
        "confirmForce" => PbxErrorAction.ConfirmForce,
        "blocked" => PbxErrorAction.Blocked,
        "openWeb" => PbxErrorAction.OpenWeb,
        "closeForm" => PbxErrorAction.CloseForm,
        "relogin" => PbxErrorAction.Relogin,
        "retry" => PbxErrorAction.Retry,
        "bug" => PbxErrorAction.Bug,
        _ => throw new FormatException($"phone-pbx-manage: незнакомое действие {s}")
    };

    /// <summary>
    /// Unlike actions, an unknown or missing baseRev quietly becomes None.
    /// </summary>
    private static PbxRevMode ParseRev(string? s) => s switch
    {
        "required" => PbxRevMode.Required,
        "send" => PbxRevMode.Send,
        "expectedRevision" => PbxRevMode.ExpectedRevision,
        _ => PbxRevMode.None
    };

    /// <summary>
    /// Every GetProperty here is required, so a missing section throws KeyNotFoundException.
    /// Endpoints and codes are stored by indexer, so a repeated id or code keeps the last one.
    /// </summary>
    public static PbxManageContract Parse(string json)
    {
        using JsonDocument doc = JsonDocument.Parse(json);
        JsonElement root = doc.RootElement;
        var endpoints = new Dictionary<string, PbxEndpoint>(StringComparer.Ordinal);
        foreach (JsonElement e in root.GetProperty("endpoints").EnumerateArray())
        {
            string id = e.GetProperty("id").GetString()!;
            List<string> secrets = e.TryGetProperty("secretInRequest", out JsonElement sr) && sr.ValueKind == JsonValueKind.Array
                ? sr.EnumerateArray().Select(x => x.GetString()!).ToList()
                : new List<string>();
            List<string> errs = e.TryGetProperty("errors", out JsonElement er) && er.ValueKind == JsonValueKind.Array
                ? er.EnumerateArray().Select(x => x.GetString()!).ToList()
                : new List<string>();
            // The status flag is true only for the exact string "exists"; idempotencyKey, live and
            // secretInResponse count only a JSON true literal, so the string "true" reads as
            // false.
            endpoints[id] = new PbxEndpoint(
                id,
                e.GetProperty("method").GetString()!,
                e.GetProperty("path").GetString()!,
                e.GetProperty("class").GetString()!,
                e.TryGetProperty("status", out JsonElement st) && st.GetString() == "exists",
                ParseRev(e.TryGetProperty("baseRev", out JsonElement br) ? br.GetString() : null),
                e.TryGetProperty("idempotencyKey", out JsonElement ik) && ik.ValueKind == JsonValueKind.True,
                e.TryGetProperty("live", out JsonElement lv) && lv.ValueKind == JsonValueKind.True,
                secrets,
                e.TryGetProperty("secretInResponse", out JsonElement sres) && sres.ValueKind == JsonValueKind.True,
                errs);
        }

        JsonElement er2 = root.GetProperty("errors");
        var errors = new Dictionary<string, PbxErrorEntry>(StringComparer.Ordinal);
        foreach (JsonElement c in er2.GetProperty("codes").EnumerateArray())
        {
            var by = new Dictionary<string, string>(StringComparer.Ordinal);
            if (c.TryGetProperty("byReason", out JsonElement reasons) && reasons.ValueKind == JsonValueKind.Object)
                foreach (JsonProperty p in reasons.EnumerateObject()) by[p.Name] = p.Value.GetString()!;
            string code = c.GetProperty("code").GetString()!;
            errors[code] = new PbxErrorEntry(
                code,
                c.GetProperty("http").GetInt32(),
                c.GetProperty("key").GetString()!,
                ParseAction(c.GetProperty("action").GetString()!),
                by);
        }

        JsonElement tr = er2.GetProperty("transport");
        JsonElement byStatus = er2.GetProperty("byStatus");
        // Each byStatus value must hold both key and action, because ReadKeyAction requires them.
        var byS = byStatus.EnumerateObject().ToDictionary(
            p => p.Name,
            p => ReadKeyAction(p.Value), StringComparer.Ordinal);
        if (!byS.ContainsKey("default"))
            throw new FormatException("phone-pbx-manage: errors.byStatus без default");

        JsonElement why = root.GetProperty("why").GetProperty("keys");
        var whyKeys = new HashSet<string>(why.EnumerateObject().Select(p => p.Name), StringComparer.Ordinal);
        JsonElement sec = root.GetProperty("secrets").GetProperty("forbiddenResponseFields");
        var secretFields = sec.EnumerateArray().Select(x => x.GetString()!).ToList();
        // A numeric version keeps its raw text, so 1 becomes "1"; a JSON null becomes ""; any
        // other kind makes GetString throw.
        string version = root.GetProperty("contractVersion").ValueKind == JsonValueKind.Number
            ? root.GetProperty("contractVersion").GetRawText()
            : root.GetProperty("contractVersion").GetString() ?? "";

        return new PbxManageContract(
            version, endpoints, errors, whyKeys, secretFields,
            ReadKeyAction(tr.GetProperty("5xx")),
            ReadKeyAction(tr.GetProperty("network")),
            byS);
    }

    /// <summary>
    /// A missing resource throws instead of returning null, which the Lazy then caches for Default.
    /// </summary>
    internal static string ReadResource(string name)
    {
        using Stream stream = typeof(PbxManageContract).Assembly.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException($"phone-pbx-manage: нет ресурса {name}");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private static readonly Lazy<PbxManageContract> Embedded = new(() =>
        Parse(ReadResource("VelreVan.pbx-manage.contract.json")));

    /// <summary>
    /// Shared by transport entries and byStatus values; both fields are required, and the action
    /// goes through ParseAction.
    /// </summary>
    internal static (string Key, PbxErrorAction Action) ReadKeyAction(JsonElement o)
        => (o.GetProperty("key").GetString()!, ParseAction(o.GetProperty("action").GetString()!));
}
