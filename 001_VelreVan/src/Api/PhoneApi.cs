/*
 * Wraps the phone app's HTTP endpoints as typed async calls. Each public method builds a query
 * dictionary or a JsonObject body and passes it, with a parser delegate, to GetAsync or PostAsync,
 * and both of those meet in ExchangeCoreAsync. That path fetches the token, sends through the
 * shared client, and turns network failure, non-2xx replies and unparsable JSON into
 * PhoneApiException, reporting to Telemetry when it is set. Self-serve, places and account calls
 * go through RawAsync instead, which adds brand and idempotency headers and leaves status checks
 * to its callers, such as SsAsync. Except for RingFileAsync, every request reads the API root and
 * the token afresh through the constructor's delegates.
 */
namespace VelreVan.Api;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Core.Net;
using Garvora.Core.Config;
using Garvora.Core.Telemetry;
using VelreVan.Board;
using VelreVan.Coach;
using VelreVan.Diag;
using VelreVan.DeskPhones;
using VelreVan.Intercom;
using VelreVan.Ring.Signals;
using VelreVan.SelfServe;
using VelreVan.CallTranslate;
using VelreVan.Tasks;
using VelreVan.Transfer;
using Garvora.Voip.Intercom;
using Garvora.Voip.Cloud;

/// <summary>The phone app's <c>/sip/*</c> and <c>/admin/*</c> client, DOM-free. Transport is the
/// shared <see cref="GarvoraHttpClient"/>.
///
/// <para>A non-2xx response throws <see cref="PhoneApiException"/>; success returns normally.</para></summary>
public sealed partial class PhoneApi
{
    /// <summary>
    /// The transport for every request. The fields are readonly, so the only state that can change
    /// after construction is the Telemetry property.
    /// </summary>
    private readonly GarvoraHttpClient http;
    /// <summary>
    /// Called through ApiRoot on every request rather than read once. A different root returned
    /// between calls therefore takes effect on the next request without building a new PhoneApi.
    /// </summary>
    private readonly Func<string> apiRoot;
    /// <summary>
    /// Awaited before each authenticated request with the caller's token. A null result makes
    /// ExchangeCoreAsync and RawAsync throw PhoneApiException 401 "not_signed_in" before anything
    /// is sent.
    /// </summary>
    private readonly Func<CancellationToken, Task<string?>> idToken;

    /// <summary>
    /// Wire values for the scope field. ScopeMine is the default scope of PbxLogListAsync and
    /// PbxLogListRawAsync.
    /// </summary>
    public const string ScopeMine = "mine", ScopeLocation = "location";
    /// <summary>
    /// Sent as the caps query value by both DeviceStatusAsync and DeviceStatusDatedAsync, so the
    /// two status reads describe the same client capabilities.
    /// </summary>
    public const string DeviceCaps = "autoAnswer";
    /// <summary>
    /// Save modes for caller.save. CallerCreateAsync uses SaveCreate and CallerLinkAsync uses
    /// SaveLink. CallerSaveBody also uses SaveNote as the body key for the note text, so that
    /// constant doubles as a field name.
    /// </summary>
    public const string SaveCreate = "create", SaveNote = "note", ScopeNone = "none", SaveLink = "link";
    /// <summary>
    /// Wire values for the kind field. CallerCreateAsync sends whatever kind it is given, when that
    /// kind is not blank.
    /// </summary>
    public const string KindPerson = "person", KindCompany = "company";
    /// <summary>
    /// Wire values for roles. CallerCreateAsync sends them as an array, and CallerSearchBody wraps
    /// a single role into a one-element array.
    /// </summary>
    public const string RoleCustomer = "customer", RoleSupplier = "supplier";

    /// <summary>The upper clamp <see cref="NumberCardBody"/> applies to <c>limit</c>.</summary>
    public const int NumberCardPageMax = 100;

    /// <summary>The <c>platform</c> value sent with a push installation.</summary>
    public const string PushPlatform = "windows";

    /// <summary>Error codes meaning there is no audio to transcribe.</summary>
    public static readonly IReadOnlySet<string> NoAudioCodes =
        new HashSet<string>(StringComparer.Ordinal)
        { "no_file", "upload_missing", "media_not_transcribable" };

    /// <summary>Claim a cloud phone line for this device.
    /// <c>GET {api}/sip/my-webphone</c>. An empty <paramref name="ownerId"/> is not sent.</summary>
    public Task<CloudLineOffer?> MyCloudLineAsync(string ownerId, string locationId,
        string deviceId, CancellationToken ct = default)
    {
        // locationId and deviceId are always sent. ownerId is added only when its length is above
        // zero, so an empty owner leaves the query with two keys.
        var q = new Dictionary<string, string>
        {
            ["locationId"] = locationId, ["deviceId"] = deviceId,
        };
        if (ownerId.Length > 0) q["ownerId"] = ownerId;
        return GetAsync<CloudLineOffer?>("/sip/my-webphone", q,
            CloudLineOffer.Parse, ct);
    }

    /// <param name="http">The shared native HTTP stack (Garvora.Core.Net transport).</param>
    /// <param name="apiRoot">This session's API root (brand-scoped).</param>
    /// <param name="idToken">The session's token; empty/offline → null.</param>
    public PhoneApi(GarvoraHttpClient http, Func<string> apiRoot,
                    Func<CancellationToken, Task<string?>> idToken)
    {
        // Stored without checks. Nothing is invoked until the first request, so a failing delegate
        // surfaces only then, inside that request's exception path.
        this.http = http;
        this.apiRoot = apiRoot;
        this.idToken = idToken;
    }

    /// <summary>Base URL — trimmed, trailing slash removed.</summary>
    public string ApiRoot => apiRoot().Trim().TrimEnd('/');

    /// <summary>When set, failed exchanges (other than cancellations) are reported here.</summary>
    public ErrorTelemetry? Telemetry { get; set; }

    /// <summary>The brand of this session, resolved from the API root.</summary>
    public BrandInfo SessionBrand => Brands.ByHost(ApiRoot) ?? Brands.Default;

    // ---------------------------------------------------------------- read

    /// <summary>This worker's own extension record.</summary>
    public Task<PhoneMyExtension> MyExtensionAsync(string ownerId, string locationId, CancellationToken ct = default)
        => GetAsync("/sip/my-extension", MyExtensionQuery(ownerId, locationId), PhoneJson.MyExtension, ct);

    /// <summary>The <c>/sip/my-extension</c> query: the scope plus <c>deviceInventory=1</c>.</summary>
    internal static Dictionary<string, string> MyExtensionQuery(string ownerId, string locationId)
    {
        // Uses the same scope dictionary as the other reads, with deviceInventory=1 on top.
        // MyExtensionAsync and MyExtensionRawAsync therefore send an identical query.
        var q = Scope(ownerId, locationId);
        q["deviceInventory"] = "1";
        return q;
    }

    // ---------------------------------------------------------------- write

    /// <summary>Pause or resume; the reason is sent only when pausing. Without a
    /// <c>selfPause</c> object in the reply the wish is echoed back.</summary>
    public Task<PhoneSelfPause> SetMyPauseAsync(string ownerId, string locationId, bool paused,
        string? reason = null, CancellationToken ct = default)
    {
        // locationId, ownerId and paused are always present, so a resume request still carries
        // "paused": false explicitly.
        var b = new JsonObject
        {
            ["locationId"] = locationId, ["ownerId"] = ownerId, ["paused"] = paused,
        };
        // A reason passed while resuming is dropped. Only the combination of paused true and a
        // non-null reason sends the reason key.
        if (paused && reason != null) b["reason"] = reason;
        // When the reply lacks a selfPause object, the result is built locally from the requested
        // paused value and fixed remaining fields. A successful reply without detail thus still
        // yields the state that was asked for.
        return PostAsync("/sip/my-pause", b,
            o => PhoneJson.Obj(o, "selfPause") is { } s ? PhoneJson.SelfPause(s)
                 : new PhoneSelfPause(paused, null, null, 0, true, true), ct);
    }

    /// <summary>Self-serve Do Not Disturb. Without a <c>dndControl</c> object in the reply the
    /// wish is echoed back.</summary>
    public Task<PhoneDndControl> SetMyDndAsync(string ownerId, string locationId,
        bool on, CancellationToken ct = default)
        => PostAsync("/sip/my-dnd",
            new JsonObject { ["locationId"] = locationId, ["ownerId"] = ownerId, ["on"] = on },
            o => PhoneJson.Obj(o, "dndControl") is { } c ? PhoneJson.DndControl(c)
                 : new PhoneDndControl(!on, on, null, true, true), ct);

    /// <summary>Register/refresh this device's cloud phone connection.</summary>
    public Task<PhoneDeviceConnectResult> DeviceConnectAsync(string ownerId, string locationId,
        string deviceId, string? deviceLabel, string requestId, CancellationToken ct = default)
        => PostAsync<PhoneDeviceConnectResult>("/sip/my-device/connect",
                DeviceConnectBody(ownerId, locationId, deviceId, deviceLabel, requestId),
                PhoneJson.DeviceConnect, ct);

    /// <summary>The body <see cref="DeviceConnectAsync"/> sends. <c>media</c> is always
    /// <c>webrtc</c>.</summary>
    public static JsonObject DeviceConnectBody(string ownerId, string locationId, string deviceId,
        string? deviceLabel, string requestId) =>
        new()
        {
            ["locationId"] = locationId, ["ownerId"] = ownerId, ["deviceId"] = deviceId,
            ["platform"] = "desktop", ["deviceLabel"] = deviceLabel,
            ["requestId"] = requestId, ["media"] = "webrtc",
        };

    /// <summary>Release the connection the named device registered.</summary>
    public Task<PhoneDeviceDisconnectResult> DeviceDisconnectAsync(string ownerId, string locationId,
        string deviceId, string requestId, CancellationToken ct = default)
        => PostAsync<PhoneDeviceDisconnectResult>("/sip/my-device/disconnect",
            new JsonObject { ["locationId"] = locationId, ["ownerId"] = ownerId,
                             ["deviceId"] = deviceId, ["requestId"] = requestId },
            PhoneJson.DeviceDisconnect, ct);

    /// <summary>Last-connected snapshot of one device, with the client's current capabilities.</summary>
    public Task<PhoneDeviceStatus> DeviceStatusAsync(string ownerId, string locationId,
        string deviceId, CancellationToken ct = default)
        => GetAsync("/sip/my-device/status", new Dictionary<string, string>
        {
            ["locationId"] = locationId, ["ownerId"] = ownerId,
            ["deviceId"] = deviceId, ["caps"] = DeviceCaps,
        }, PhoneJson.DeviceStatus, ct);

    /// <summary>As <see cref="DeviceStatusAsync"/>, plus the reply's <c>Date</c> header.
    /// Null when the header is absent or unparsable.</summary>
    public async Task<(PhoneDeviceStatus Status, DateTimeOffset? ServerDate)> DeviceStatusDatedAsync(
        string ownerId, string locationId, string deviceId, CancellationToken ct = default)
    {
        // Stays null unless the seen callback runs. ExchangeCoreAsync invokes that callback only
        // after the body has parsed, so a parse failure throws and yields no date.
        DateTimeOffset? date = null;
        // Built here rather than through GetAsync because only ExchangeAsync accepts the header
        // callback. The four pairs and their Uri.EscapeDataString escaping match
        // DeviceStatusAsync, so both calls send the same query.
        var url = ApiRoot + "/sip/my-device/status?" + string.Join("&", new[]
        {
            ("locationId", locationId), ("ownerId", ownerId), ("deviceId", deviceId), ("caps", DeviceCaps),
        }.Select(kv => Uri.EscapeDataString(kv.Item1) + "=" + Uri.EscapeDataString(kv.Item2)));
        // The callback reads the Date header from the raw HttpResult, which the body parser never
        // sees. It then stores the header through the captured local.
        var status = await ExchangeAsync(HttpMethod.Get, url, null, PhoneJson.DeviceStatus, ct,
            r => date = ServerDate(r)).ConfigureAwait(false);
        return (status, date);
    }

    /// <summary>RFC 1123 <c>Date</c> response header as a <see cref="DateTimeOffset"/>.</summary>
    public static DateTimeOffset? ServerDate(HttpResult r) =>
        r.Header("Date") is { } s &&
        DateTimeOffset.TryParseExact(s, "r", CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d)
            ? d : null;

    /// <summary>The device's STUN/TURN grant. Never logged: the TURN credential is a secret.
    /// A reply without a grant is a protocol violation.</summary>
    public Task<PhoneRelayGrant> RelayGrantAsync(string ownerId, string locationId,
        string deviceId, CancellationToken ct = default)
        => PostAsync<PhoneRelayGrant>("/sip/my-device/relay-grant",
            new JsonObject { ["locationId"] = locationId, ["ownerId"] = ownerId,
                             ["deviceId"] = deviceId },
            o => PhoneJson.RelayGrant(o) ?? throw new JsonException("relay-grant without grant"), ct);

    /// <summary>Staff directory with callable extensions.</summary>
    public Task<PhoneDirectory> MyDirectoryAsync(string ownerId, string locationId,
        CancellationToken ct = default)
        => GetAsync("/sip/my-directory", Scope(ownerId, locationId), PhoneJson.Directory, ct);

    // ---------------------------------------------------------------- CRM

    /// <summary>Read one PBX-log window (POST <c>/admin/calls</c> action <c>pbxlog.list</c>).
    /// <c>before</c> is copied from a previous page's last row.</summary>
    public Task<PhonePbxLogPage> PbxLogListAsync(string ownerId, string locationId,
        string scope = ScopeMine, string? before = null, int limit = 50,
        CancellationToken ct = default)
    {
        // action, ownerId, locationId, scope and limit are always sent. The limit is passed
        // through unclamped, unlike NumberCardBody.
        var b = new JsonObject
        {
            ["action"] = "pbxlog.list", ["ownerId"] = ownerId, ["locationId"] = locationId,
            ["scope"] = scope, ["limit"] = limit,
        };
        // The cursor is left out only when null. An empty string is still sent as "before": "".
        if (before != null) b["before"] = before;
        return PostAsync("/admin/calls", b, PhoneJson.PbxLogPage, ct);
    }

    /// <summary>The counterparty card for a number (POST <c>/admin/calls</c> action
    /// <c>caller.card</c>).</summary>
    public Task<PhoneCallerCard?> CallerCardAsync(string ownerId, string locationId,
        string phone, CancellationToken ct = default)
        => PostAsync("/admin/calls", new JsonObject
        {
            ["action"] = "caller.card", ["ownerId"] = ownerId, ["locationId"] = locationId, ["phone"] = phone,
        }, PhoneJson.CallerCard, ct);

    /// <summary>My registered staff identity (<c>GET /admin/staff/me</c>).</summary>
    public Task<PhoneStaffMe> StaffMeAsync(CancellationToken ct = default)
        => GetAsync("/admin/staff/me", null, PhoneJson.StaffMe, ct);

    // ---------------------------------------------------------------- transport

    private static Dictionary<string, string> Scope(string ownerId, string locationId) =>
        new() { ["locationId"] = locationId, ["ownerId"] = ownerId };

    private Task<T> GetAsync<T>(string path, IReadOnlyDictionary<string, string>? query,
        Func<JsonElement, T> parse, CancellationToken ct)
    {
        // ApiRoot has no trailing slash and every path starts with "/", so the join yields exactly
        // one slash between them.
        var url = ApiRoot + path;
        // A null or empty dictionary adds no "?". Otherwise each key and value is escaped with
        // Uri.EscapeDataString and the pairs are joined by "&". For example, locationId "a b"
        // becomes "?locationId=a%20b".
        if (query != null && query.Count > 0)
            url += "?" + string.Join("&", query.Select(kv =>
                Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));
        // GET requests carry no body, so ExchangeCoreAsync also sends no content type.
        return ExchangeAsync(HttpMethod.Get, url, null, parse, ct);
    }

    /// <summary>
    /// Serializes the body to compact UTF-8 JSON at call time. Changing the JsonObject afterwards
    /// has no effect on this request.
    /// </summary>
    private Task<T> PostAsync<T>(string path, JsonObject body, Func<JsonElement, T> parse,
        CancellationToken ct)
        => ExchangeAsync(HttpMethod.Post, ApiRoot + path, Encoding.UTF8.GetBytes(body.ToJsonString()),
            parse, ct);

    /// <summary>
    /// Adds failure reporting around ExchangeCoreAsync. The exception filter runs before unwinding,
    /// and the bare throw rethrows the same exception, so callers see the original type and stack.
    /// </summary>
    private async Task<T> ExchangeAsync<T>(HttpMethod method, string url, byte[]? body,
        Func<JsonElement, T> parse, CancellationToken ct, Action<HttpResult>? seen = null)
    {
        try
        {
            // TaskCanceledException derives from OperationCanceledException, so the filter skips
            // reporting on caller cancellations. A timeout without cancellation was already
            // converted to an "offline" PhoneApiException in the core, and that one is reported.
            return await ExchangeCoreAsync(method, url, body, parse, ct, seen).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException && Telemetry != null)
        {
            // Reports the verb name and the full URL, query included, together with the exception.
            PhoneApiTelemetry.Report(Telemetry, method.Method, url, e);
            throw;
        }
    }

    private async Task<T> ExchangeCoreAsync<T>(HttpMethod method, string url, byte[]? body,
        Func<JsonElement, T> parse, CancellationToken ct, Action<HttpResult>? seen = null)
    {
        // The token is awaited first. A null token throws 401 "not_signed_in" without touching the
        // network, and because this throw happens inside ExchangeAsync's try, it is reported to
        // Telemetry as well.
        var tok = await idToken(ct).ConfigureAwait(false)
                  ?? throw new PhoneApiException(401, "not_signed_in", "not signed in");
        HttpResult r;
        try
        {
            // The content type is set only when there is a body. Network-level exceptions are
            // converted to status 0 "offline" only while the caller's token is not cancelled.
            r = await http.SendAsync(method, url, body, body == null ? null : "application/json",
                tok, null, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when ((ex is HttpRequestException or IOException or TaskCanceledException) && !ct.IsCancellationRequested)
        { throw new PhoneApiException(0, "offline", ex.Message); }
        // For a non-2xx reply, PhoneApiException.From builds the error from the status and reply
        // text. The parser is never called on such a reply.
        if (!r.IsSuccess) throw PhoneApiException.From(r.StatusCode, r.Text);
        try
        {
            // An empty successful body is parsed as "{}", so parsers see an empty object instead
            // of a JsonException. The document is disposed when this block ends, which is why
            // parsers that keep data copy it with Clone or GetRawText.
            using var doc = JsonDocument.Parse(r.Body.Length == 0 ? "{}"u8.ToArray() : r.Body);
            var value = parse(doc.RootElement);
            // Runs after parsing. A header callback therefore never fires for a reply whose body
            // failed to parse.
            seen?.Invoke(r);
            return value;
        }
        catch (JsonException e)
        {
            // Only JsonException is mapped, and it keeps the reply's status. A 200 with malformed
            // JSON becomes PhoneApiException(200, "bad_response"). Any other exception thrown by a
            // parser propagates unchanged.
            throw new PhoneApiException(r.StatusCode, "bad_response", e.Message);
        }
    }

    /// <summary>A fresh client request id: <c>w</c>, Unix ms, and ten hex digits.</summary>
    public static string NewRequestId() =>
        "w" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture)
            + "-" + Guid.NewGuid().ToString("N").Substring(0, 10);

    /// <summary>Line check for this worker, optionally for one device.</summary>
    public Task<PhoneLinecheck> MyLinecheckAsync(string ownerId, string locationId, string? deviceId,
        CancellationToken ct = default)
    {
        // locationId and ownerId are always sent.
        var b = new JsonObject { ["locationId"] = locationId, ["ownerId"] = ownerId };
        // deviceId is left out when it is null or empty, so the request then names no device.
        if (!string.IsNullOrEmpty(deviceId)) b["deviceId"] = deviceId;
        // Posts to the same path as PaPaths.Linecheck and parses with PhoneJson.Linecheck.
        return PostAsync("/sip/my-linecheck", b, PhoneJson.Linecheck, ct);
    }

    /// <summary>A write to one of the <see cref="PaPaths"/>; the reply is kept raw alongside its
    /// parsed request.</summary>
    public Task<PhonePaAnswer> MyPaAsync(string path, string ownerId, string locationId,
        JsonObject fields, PhonePaArgs pa, CancellationToken ct = default)
        => PostAsync(path, PaBody(ownerId, locationId, fields, pa),
            o => new PhonePaAnswer(o.Clone(), PhoneJson.PaRequest(o)), ct);

    /// <summary>A copy of <paramref name="fields"/> plus scope, request id and revisions.</summary>
    public static JsonObject PaBody(string ownerId, string locationId, JsonObject fields, PhonePaArgs pa)
    {
        // DeepClone gives a detached copy. The caller's fields object is not modified, and because
        // a JsonNode can have only one parent, its children are not moved out of it.
        var b = (JsonObject)fields.DeepClone();
        // Scope and requestId are written after the copy. They overwrite any same-named keys the
        // caller put in fields.
        b["locationId"] = locationId;
        b["ownerId"] = ownerId;
        b["requestId"] = pa.RequestId;
        // Each revision is sent only when non-null, so a request without revisions carries neither
        // key.
        if (pa.BaseRev != null) b["baseRev"] = pa.BaseRev;
        if (pa.AdminRev != null) b["adminRev"] = pa.AdminRev;
        return b;
    }

    // ---------------------------------------------------------------- board

    public Task<BoardState> BoardStateAsync(string ownerId, string locationId, CancellationToken ct = default)
        => GetAsync("/sip/board/state", Scope(ownerId, locationId), PhoneJson.BoardState, ct);

    /// <summary>
    /// Sends the same scope query as BoardStateAsync. Only the path and the parser differ.
    /// </summary>
    public Task<BoardToday> BoardTodayAsync(string ownerId, string locationId, CancellationToken ct = default)
        => GetAsync("/sip/board/today", Scope(ownerId, locationId), PhoneJson.BoardToday, ct);

    /// <summary>History window; only 7, 30 and 90 days are asked for (anything else → 90).</summary>
    public Task<BoardHistory> BoardHistoryAsync(string ownerId, string locationId, int days = 90,
        CancellationToken ct = default)
    {
        var q = Scope(ownerId, locationId);
        // Maps the day count. For example, 7 stays "7", 30 stays "30", and 14, 0 or -5 all become
        // "90". The value is formatted with the invariant culture, so it is plain ASCII digits.
        q["days"] = (days is 7 or 30 ? days : 90).ToString(CultureInfo.InvariantCulture);
        return GetAsync("/sip/board/history", q, PhoneJson.BoardHistory, ct);
    }

    /// <summary>
    /// The parser ignores the reply body. Any successful reply yields true, and failures throw
    /// rather than return false.
    /// </summary>
    public Task<bool> BoardWatchAsync(string ownerId, string locationId, CancellationToken ct = default)
        => PostAsync("/sip/board/watch",
            new JsonObject { ["locationId"] = locationId, ["ownerId"] = ownerId }, _ => true, ct);

    /// <summary>Presence on the board; only the given parts are sent. A pause reason rides along
    /// only when pausing.</summary>
    public Task<BoardPresenceResult> BoardPresenceAsync(string ownerId, string locationId,
        string @extension, bool? pause = null, string? pauseReason = null, bool? dnd = null,
        string? readyCallId = null, CancellationToken ct = default)
    {
        // locationId, ownerId and extension are always present. The other parts are added only
        // when given.
        var b = new JsonObject
        {
            ["locationId"] = locationId, ["ownerId"] = ownerId, ["extension"] = @extension,
        };
        // pause is tri-state on the wire. Null leaves the key out, while false is sent explicitly,
        // so "no change" and "resume" differ.
        if (pause is { } p) b["pause"] = p;
        // A reason with pause false or null is dropped.
        if (pause == true && pauseReason != null) b["pauseReason"] = pauseReason;
        // dnd follows the same rule as pause: it is sent only when the caller passes a value,
        // including false.
        if (dnd is { } d) b["dnd"] = d;
        // The ready call id travels nested, as {"ready": {"callId": ...}}, rather than as a
        // top-level key.
        if (readyCallId != null) b["ready"] = new JsonObject { ["callId"] = readyCallId };
        return PostAsync("/sip/board/presence", b, PhoneJson.BoardPresence, ct);
    }

    /// <summary>Reserve; returns <c>sent</c>, else <c>extensions</c>, from the reply.</summary>
    public Task<int?> BoardReserveAsync(string ownerId, string locationId, string? groupExtension,
        CancellationToken ct = default)
    {
        var b = new JsonObject { ["locationId"] = locationId, ["ownerId"] = ownerId };
        // The group extension is left out when null. An empty string is still sent.
        if (groupExtension != null) b["groupExtension"] = groupExtension;
        // Reads "sent" first, then "extensions", and yields null when the reply has neither
        // integer.
        return PostAsync("/sip/board/reserve", b,
            o => PhoneJson.Int(o, "sent") ?? PhoneJson.Int(o, "extensions"), ct);
    }

    /// <summary>
    /// Posts to the same path as PaPaths.Wrapup, carrying the call id. Any successful reply yields
    /// true.
    /// </summary>
    public Task<bool> BoardOwnWrapupReadyAsync(string ownerId, string locationId, string callId,
        CancellationToken ct = default)
        => PostAsync("/sip/my-wrapup", new JsonObject
        {
            ["locationId"] = locationId, ["ownerId"] = ownerId, ["callId"] = callId,
        }, _ => true, ct);

    /// <summary>A board command; without an idempotency key a fresh GUID is used.</summary>
    public Task<bool> BoardCommandAsync(string ownerId, string locationId, string kind, string callId,
        string? idempotencyKey = null, CancellationToken ct = default)
    {
        var b = new JsonObject
        {
            ["locationId"] = locationId, ["ownerId"] = ownerId, ["kind"] = kind, ["callId"] = callId,
        };
        // A null key gets a new GUID on every call, so two calls without a key carry different
        // keys. A retry that should match an earlier attempt must pass the same key explicitly.
        b["idempotencyKey"] = idempotencyKey ?? Guid.NewGuid().ToString();
        return PostAsync("/sip/board/command", b, _ => true, ct);
    }

    /// <summary>Start monitoring a call. An empty <c>commandId</c> is an invalid response.</summary>
    public async Task<MonitorStartResult> BoardMonitorStartAsync(MonitorStartRequest r,
        CancellationToken ct = default)
    {
        // Only PhoneApiException is converted into a result. Cancellation and other exceptions
        // still throw to the caller.
        try
        {
            // A missing commandId is read as "", so the length check below sees an empty id
            // instead of null.
            var commandId = await PostAsync("/sip/board/command", r.ToJson(),
                o => PhoneJson.Str(o, "commandId") ?? "", ct).ConfigureAwait(false);
            // An empty id on a successful reply becomes Failed with status 200 and
            // "invalid_response" rather than an Accepted without an id.
            if (commandId.Length <= 0)
                return new MonitorStartResult.Failed(new MonitorFailure(200, "invalid_response", null, null, false));
            return new MonitorStartResult.Accepted(commandId);
        }
        catch (PhoneApiException e)
        {
            // MonitorFailure.Of builds the failure from the exception, covering HTTP errors,
            // offline and not-signed-in alike.
            return new MonitorStartResult.Failed(MonitorFailure.Of(e));
        }
    }

    /// <summary>Change a monitor's mode, or stop it when <paramref name="mode"/> is null.
    /// Returns null on success.</summary>
    public async Task<MonitorFailure?> BoardMonitorControlAsync(string ownerId, string locationId,
        string monitorId, PhoneSsMonitorMode? mode, CancellationToken ct = default)
    {
        // A null mode selects "monitor.stop" and sends no mode key. Otherwise "monitor.mode" is
        // sent with the id MonitorModes.Id gives for the mode.
        var b = new JsonObject
        {
            ["locationId"] = locationId, ["ownerId"] = ownerId,
            ["kind"] = mode == null ? "monitor.stop" : "monitor.mode", ["monitorId"] = monitorId,
        };
        if (mode is { } m) b["mode"] = MonitorModes.Id(m);
        try
        {
            // The reply body is ignored. Reaching the next line means success, which is signalled
            // by returning null.
            await PostAsync("/sip/board/command", b, _ => true, ct).ConfigureAwait(false);
            return null;
        }
        catch (PhoneApiException e)
        {
            // HTTP and network failures come back as a value. Cancellation still throws.
            return MonitorFailure.Of(e);
        }
    }

    // ---------------------------------------------------------------- raw reads

    private static Func<JsonElement, (T, string)> Raw<T>(Func<JsonElement, T> parse) =>
        o => (parse(o), o.GetRawText());

    /// <summary>
    /// Sends the same request as MyExtensionAsync. The tuple adds the reply's exact JSON text,
    /// which Raw&lt;T&gt; captures while the document is still open.
    /// </summary>
    public Task<(PhoneMyExtension, string)> MyExtensionRawAsync(string ownerId, string locationId,
        CancellationToken ct = default)
        => GetAsync("/sip/my-extension", MyExtensionQuery(ownerId, locationId),
            Raw<PhoneMyExtension>(PhoneJson.MyExtension), ct);

    /// <summary>
    /// Sends the same request and parser as MyDirectoryAsync, and adds the raw reply text.
    /// </summary>
    public Task<(PhoneDirectory, string)> MyDirectoryRawAsync(string ownerId, string locationId,
        CancellationToken ct = default)
        => GetAsync("/sip/my-directory", Scope(ownerId, locationId), Raw<PhoneDirectory>(PhoneJson.Directory), ct);

    /// <summary>
    /// Sends the same request and parser as MyQueuesAsync, and adds the raw reply text.
    /// </summary>
    public Task<(PhoneMyQueues, string)> MyQueuesRawAsync(string ownerId, string locationId,
        CancellationToken ct = default)
        => GetAsync("/sip/my-queues", Scope(ownerId, locationId), Raw<PhoneMyQueues>(PhoneJson.MyQueues), ct);

    /// <summary>
    /// Sends the same request and parser as MyConnectionsAsync, and adds the raw reply text.
    /// </summary>
    public Task<(PhoneMyConnections, string)> MyConnectionsRawAsync(string ownerId, string locationId,
        CancellationToken ct = default)
        => GetAsync("/sip/my-connections", Scope(ownerId, locationId),
            Raw<PhoneMyConnections>(PhoneJson.MyConnections), ct);

    public Task<(PhoneCallbacks, string)> CallbacksListRawAsync(string ownerId, string? locationId,
        CancellationToken ct = default)
    {
        // Has the same body shape as CallbacksListAsync.
        var body = new JsonObject { ["action"] = "callbacks.list", ["ownerId"] = ownerId };
        // locationId is left out only when null. An empty string is still sent.
        if (locationId != null) body["locationId"] = locationId;
        return PostAsync("/admin/calls", body, Raw<PhoneCallbacks>(PhoneJson.Callbacks), ct);
    }

    /// <summary>
    /// Has the same body as CallbacksSetAsync, with the raw reply text added to the result.
    /// </summary>
    public Task<(PhoneCallbacks, string)> CallbacksSetRawAsync(string ownerId, string itemId, string status,
        CancellationToken ct = default)
        => PostAsync("/admin/calls", new JsonObject
        {
            ["action"] = "callbacks.set", ["ownerId"] = ownerId, ["itemId"] = itemId, ["status"] = status,
        }, Raw<PhoneCallbacks>(PhoneJson.Callbacks), ct);

    /// <summary>
    /// Takes no cursor parameter, so it always asks for a window without before. Unlike
    /// PbxLogListAsync, it can read only the first page.
    /// </summary>
    public Task<(PhonePbxLogPage, string)> PbxLogListRawAsync(string ownerId, string locationId,
        string scope = ScopeMine, int limit = 50, CancellationToken ct = default)
        => PostAsync("/admin/calls", new JsonObject
        {
            ["action"] = "pbxlog.list", ["ownerId"] = ownerId, ["locationId"] = locationId,
            ["scope"] = scope, ["limit"] = limit,
        }, Raw<PhonePbxLogPage>(PhoneJson.PbxLogPage), ct);

    /// <summary>
    /// Passes null for before and for counterpartyId. The limit is still clamped by NumberCardBody,
    /// so limit 500 is sent as 100.
    /// </summary>
    public Task<(PhoneNumberCard, string)> NumberCardRawAsync(string ownerId, string locationId,
        string phone, int limit = 30, CancellationToken ct = default)
        => PostAsync("/admin/calls", NumberCardBody(ownerId, locationId, phone, null, limit, null),
            Raw<PhoneNumberCard>(PhoneJson.NumberCard), ct);

    // ---------------------------------------------------------------- lines, recording, calls

    /// <summary>Every claimed line with its schedule. <paramref name="inboundOnly"/> adds
    /// <c>inboundOnly=1</c>.</summary>
    public Task<PhoneMyLines> MyLinesAsync(string ownerId, string locationId,
        CancellationToken ct = default, bool inboundOnly = false)
    {
        var q = Scope(ownerId, locationId);
        // true adds inboundOnly=1. false leaves the key out rather than sending 0.
        if (inboundOnly) q["inboundOnly"] = "1";
        return GetAsync("/sip/my-lines", q, PhoneJson.MyLines, ct);
    }

    /// <summary>Pin the default line; <paramref name="via"/> is sent as given (null clears).
    /// Returns the line list.</summary>
    public Task<PhoneMyLines> SetMyDefaultLineAsync(string ownerId, string locationId,
        string? via, CancellationToken ct = default)
        => PostAsync("/sip/my-lines/default", new JsonObject
        {
            ["locationId"] = locationId, ["ownerId"] = ownerId,
            ["via"] = via,
        }, PhoneJson.MyLines, ct);

    /// <summary>Recording state; pass <paramref name="commandId"/> to poll a start/stop command.</summary>
    public Task<PhoneMyRecord> MyRecordAsync(string ownerId, string locationId,
        string? commandId = null, CancellationToken ct = default)
    {
        var q = Scope(ownerId, locationId);
        // commandId is left out when null or empty, which turns the call from a command poll into
        // a plain state read.
        if (!string.IsNullOrEmpty(commandId)) q["commandId"] = commandId;
        return GetAsync("/sip/my-record", q, PhoneJson.MyRecord, ct);
    }

    public Task<PhoneRecordCommand> SetMyRecordingAsync(string ownerId, string locationId,
        string? callId, bool start, CancellationToken ct = default)
    {
        // action is "start" or "stop" from the flag, and scope is always sent.
        var b = new JsonObject { ["locationId"] = locationId, ["ownerId"] = ownerId,
            ["action"] = start ? "start" : "stop" };
        // The call id is sent only when non-empty.
        if (!string.IsNullOrEmpty(callId)) b["callId"] = callId;
        return PostAsync("/sip/my-record", b, PhoneJson.RecordCommand, ct);
    }

    /// <summary>The lines available for click-to-call.</summary>
    public Task<PhoneClickLines> MyCallLinesAsync(string ownerId, CancellationToken ct = default)
        => GetAsync("/sip/my-call", new Dictionary<string, string> { ["ownerId"] = ownerId },
            PhoneJson.ClickLines, ct);

    /// <summary>Click-to-call by the selected line's connection id.</summary>
    public Task<PhoneClickStarted> MyCallConnectAsync(string ownerId, string locationId,
        string number, string connectionId, CancellationToken ct = default, string? via = null)
        => PostAsync("/sip/my-call",
            WithVia(new JsonObject
            {
                ["locationId"] = locationId, ["ownerId"] = ownerId,
                ["number"] = number, ["connectionId"] = connectionId,
            }, via), PhoneJson.ClickStarted, ct);

    /// <summary>Click-to-call by a manually given own phone instead of a connection id.</summary>
    public Task<PhoneClickStarted> MyCallConnectManualAsync(string ownerId, string locationId,
        string number, string myPhone, CancellationToken ct = default, string? via = null)
        => PostAsync("/sip/my-call",
            WithVia(new JsonObject
            {
                ["locationId"] = locationId, ["ownerId"] = ownerId,
                ["number"] = number, ["myPhone"] = myPhone,
            }, via), PhoneJson.ClickStarted, ct);

    private static JsonObject WithVia(JsonObject body, string? via)
    {
        // A null or whitespace via adds nothing. Otherwise via is trimmed, so " L1 " becomes "L1".
        // The same body object is modified and returned.
        if (!string.IsNullOrWhiteSpace(via)) body["via"] = via!.Trim();
        return body;
    }

    /// <summary>Progress of a click-to-call command.</summary>
    public Task<PhoneClickStatus> MyCallStatusAsync(string ownerId, string locationId,
        string commandId, CancellationToken ct = default)
        => GetAsync("/sip/my-call/status", new Dictionary<string, string>
        {
            ["locationId"] = locationId, ["ownerId"] = ownerId, ["commandId"] = commandId,
        }, PhoneJson.ClickStatus, ct);

    /// <summary>Cancel a click-to-call command.</summary>
    public Task<PhoneClickCancel> MyCallCancelAsync(string ownerId, string locationId,
        string commandId, CancellationToken ct = default)
        => PostAsync("/sip/my-call/cancel", new JsonObject
        {
            ["locationId"] = locationId, ["ownerId"] = ownerId, ["commandId"] = commandId,
        }, PhoneJson.ClickCancel, ct);

    /// <summary>A device's own call report; the reply gives the duplicate flag and the number of
    /// warnings.</summary>
    public Task<PhoneCallReportResult> DeviceCallReportAsync(JsonObject body, CancellationToken ct = default)
        => PostAsync("/sip/my-device/call-report", body, o => new PhoneCallReportResult(
            PhoneJson.Bool(o, "duplicate") ?? false,
            PhoneJson.Prop(o, "warnings") is { ValueKind: JsonValueKind.Array } w ? w.GetArrayLength() : 0), ct);

    /// <summary>Recording detail.</summary>
    public Task<PhoneRecording> RecordingAsync(string recId, CancellationToken ct = default)
        => PostAsync("/admin/calls", new JsonObject { ["action"] = "get", ["recId"] = recId },
            PhoneJson.Recording, ct);

    /// <summary>One text of a recording.</summary>
    public Task<PhoneCallText> RecordingTextAsync(string recId, string textId,
        CancellationToken ct = default)
        => PostAsync("/admin/calls", new JsonObject
        { ["action"] = "texts.get", ["recId"] = recId, ["textId"] = textId },
            PhoneJson.CallText, ct);

    /// <summary>Request a transcription; without a job in the reply it is reported as pending.</summary>
    public Task<PhoneSttJob> TranscribeAsync(string recId, string? engine = null,
        string? language = null, CancellationToken ct = default)
    {
        // action and recId are always sent.
        var body = new JsonObject { ["action"] = "transcribe", ["recId"] = recId };
        // engine and language are each sent only when non-null, so an empty string is still passed
        // through.
        if (engine != null) body["engine"] = engine;
        if (language != null) body["language"] = language;
        return PostAsync("/admin/calls", body,
            o => PhoneJson.SttJob(o) ?? new PhoneSttJob("pending",
                PhoneJson.Str(o, "jobId"), null, null, null, 0, 0), ct);
    }

    /// <summary>Transcription job status; null when the reply has no job.</summary>
    public Task<PhoneSttJob?> TranscribeStatusAsync(string recId, CancellationToken ct = default)
        => PostAsync("/admin/calls", new JsonObject { ["action"] = "transcribe.status", ["recId"] = recId },
            o => PhoneJson.Obj(o, "job") is { } j ? PhoneJson.SttJob(j) : null, ct);

    /// <summary>Transcription settings.</summary>
    public Task<PhoneSttSettings> SttSettingsAsync(CancellationToken ct = default)
        => PostAsync("/admin/calls", new JsonObject { ["action"] = "settings.get" },
            PhoneJson.SttSettings, ct);

    /// <summary>Forget this number's recognition; returns <c>known</c> (true when absent).</summary>
    public Task<bool> FamiliarForgetAsync(string ownerId, string locationId,
        string number, CancellationToken ct = default)
        => PostAsync("/sip/familiar/forget", new JsonObject
        {
            ["ownerId"] = ownerId, ["locationId"] = locationId, ["number"] = number,
        }, o => PhoneJson.Bool(o, "known") ?? true, ct);

    // ---------------------------------------------------------------- coach

    /// <summary>Match text against a knowledge collection. <c>packReady</c> defaults to true.</summary>
    public Task<CoachSearch> CoachMatchAsync(string text, string collectionId,
        CancellationToken ct = default)
        => PostAsync("/admin/kb/coach/match", new JsonObject
        {
            ["text"] = text, ["collectionId"] = collectionId,
        }, o => new CoachSearch(
            CoachFrame.ParseCards(o, "cards", true), PhoneJson.Bool(o, "packReady") ?? true), ct);

    /// <summary>The account's knowledge collections.</summary>
    public Task<IReadOnlyList<CoachBase>> CoachCollectionsAsync(CancellationToken ct = default)
        => PostAsync("/admin/kb/coach/collections", new JsonObject(), PhoneJson.CoachBases, ct);

    /// <summary>Set the live collection for a call, optionally matching text in the same request.
    /// <c>packReady</c> defaults to false.</summary>
    public Task<CoachSearch> CoachLiveCollectionAsync(string ownerId,
        string locationId, string callId, string collectionId, string? text, int? seq,
        CancellationToken ct = default)
    {
        // The coach endpoints send ownerId under the key "userId", unlike the /sip calls, which
        // use "ownerId".
        var b = new JsonObject
        {
            ["userId"] = ownerId, ["locationId"] = locationId,
            ["callId"] = callId, ["collectionId"] = collectionId,
        };
        // text is sent only when non-null, so this request can switch collections without also
        // matching.
        if (text != null) b["text"] = text;
        // seq is sent whenever it has a value, including 0.
        if (seq != null) b["seq"] = seq;
        return PostAsync("/admin/kb/coach/live-collection", b, o => new CoachSearch(
            CoachFrame.ParseCards(o, "cards", true), PhoneJson.Bool(o, "packReady") ?? false), ct);
    }

    /// <summary>Thumbs up/down on a suggestion card.</summary>
    public Task<bool> CoachFeedbackAsync(string ownerId, string locationId, string callId,
        string cardId, bool up, int? seq, CancellationToken ct = default)
    {
        // action is "up" or "down" from the flag. The key is userId, as in the other coach calls.
        var b = new JsonObject
        {
            ["userId"] = ownerId, ["locationId"] = locationId,
            ["callId"] = callId, ["cardId"] = cardId, ["action"] = up ? "up" : "down",
        };
        // seq is left out only when null.
        if (seq != null) b["seq"] = seq;
        return PostAsync("/admin/kb/coach/feedback", b, _ => true, ct);
    }

    /// <summary>Claim or release a call in the call center.</summary>
    public Task<bool> CallCenterClaimAsync(string ownerId, string locationId,
        string callId, string? operatorName, bool release = false,
        CancellationToken ct = default)
    {
        // action is "release" or "claim" from the flag, with ownerId under the key "userId".
        var b = new JsonObject
        {
            ["action"] = release ? "release" : "claim", ["userId"] = ownerId,
            ["locationId"] = locationId, ["callId"] = callId,
        };
        // operatorName is left out when null or whitespace.
        if (!string.IsNullOrWhiteSpace(operatorName))
            b["operatorName"] = operatorName;
        return PostAsync("/admin/kb/coach/callcenter", b, _ => true, ct);
    }

    /// <summary>One CRM save in the given mode; a <see cref="PhoneApiException"/> becomes an
    /// error result.</summary>
    public async Task<CallerSaveResult> CallerSaveAsync(string ownerId, string locationId,
        string phone, string mode, string? name, string? note, string? counterpartyId,
        string requestId, CancellationToken ct = default)
    {
        // Only PhoneApiException becomes CallerSaveResult.FromError. Cancellation and other
        // exceptions still throw.
        try
        {
            return await PostAsync("/admin/calls",
                CallerSaveBody(ownerId, locationId, phone, mode, name, note, counterpartyId, requestId),
                CallerSaveResult.FromOk, ct).ConfigureAwait(false);
        }
        catch (PhoneApiException e) { return CallerSaveResult.FromError(e); }
    }

    /// <summary>The <c>caller.save</c> body.</summary>
    public static JsonObject CallerSaveBody(string ownerId, string locationId, string phone,
        string mode, string? name, string? note, string? counterpartyId, string requestId)
    {
        // action, scope, phone, mode and requestId are always present. The mode string is passed
        // through as given.
        var b = new JsonObject
        {
            ["action"] = "caller.save", ["ownerId"] = ownerId, ["locationId"] = locationId,
            ["phone"] = phone, ["mode"] = mode, ["requestId"] = requestId,
        };
        // name, note and counterpartyId are each left out when null or whitespace, so a blank
        // value never appears in the body.
        if (!string.IsNullOrWhiteSpace(name)) b["name"] = name;
        if (!string.IsNullOrWhiteSpace(note)) b[SaveNote] = note;
        if (!string.IsNullOrWhiteSpace(counterpartyId)) b["counterpartyId"] = counterpartyId;
        return b;
    }

    // ---------------------------------------------------------------- conferences, desk phones

    public Task<IReadOnlyList<PhoneConference>> ConferencesAsync(string ownerId, string locationId,
        CancellationToken ct = default)
        => GetAsync<IReadOnlyList<PhoneConference>>("/sip/conferences", Scope(ownerId, locationId),
            PhoneJson.Conferences, ct);

    /// <summary>
    /// Reads the device's desk phones with the shared scope query, parsed by
    /// MyDeskPhonesJson.Phones.
    /// </summary>
    public Task<MyDeskPhones> MyDeskPhonesAsync(string ownerId, string locationId,
        CancellationToken ct = default)
        => GetAsync("/sip/my-device/phones", Scope(ownerId, locationId), MyDeskPhonesJson.Phones, ct);

    /// <summary>
    /// The parser is handed the requested phoneId as well as the reply.
    /// </summary>
    public Task<MyDeskPhoneDetached> MyDeskPhoneDetachAsync(string ownerId, string locationId,
        string phoneId, string requestId, CancellationToken ct = default)
        => PostAsync("/sip/my-device/phones/detach", DetachBody(ownerId, locationId, phoneId, requestId),
            o => MyDeskPhonesJson.Detached(o, phoneId), ct);

    /// <summary>
    /// FreePhoneClaim builds the body and reads the reply. It is given the request's PhoneId so it
    /// can tie the result to that phone.
    /// </summary>
    public Task<FreePhoneClaimed> MyDeskPhoneClaimAsync(FreePhoneClaimRequest r,
        CancellationToken ct = default)
        => PostAsync("/sip/my-device/phones/claim", FreePhoneClaim.Body(r),
            o => FreePhoneClaim.Claimed(o, r.PhoneId), ct);

    /// <summary>
    /// All four fields are always present. requestId is whatever the caller passes, for example a
    /// value from NewRequestId.
    /// </summary>
    public static JsonObject DetachBody(string ownerId, string locationId, string phoneId, string requestId) =>
        new()
        {
            ["locationId"] = locationId, ["ownerId"] = ownerId,
            ["phoneId"] = phoneId, ["requestId"] = requestId,
        };

    /// <summary>
    /// The parser receives the requested operatorId together with the reply.
    /// </summary>
    public Task<MyBindPinResult> MyBindPinAsync(string ownerId, string locationId, string operatorId,
        string? pin, string requestId, CancellationToken ct = default)
        => PostAsync("/sip/my-device/bind-pin", BindPinBody(ownerId, locationId, operatorId, pin, requestId),
            o => MyDeskPhonesJson.BindPin(o, operatorId), ct);

    /// <summary>A null <paramref name="pin"/> sends <c>clear:true</c> instead.</summary>
    public static JsonObject BindPinBody(string ownerId, string locationId, string operatorId,
        string? pin, string requestId)
    {
        var b = new JsonObject
        {
            ["locationId"] = locationId, ["ownerId"] = ownerId,
            ["operatorId"] = operatorId, ["requestId"] = requestId,
        };
        // A null pin sends "clear": true with no pin key. An empty string is not treated as
        // clearing and is sent as "pin": "".
        if (pin == null) b["clear"] = true;
        else b["pin"] = pin;
        return b;
    }

    // ---------------------------------------------------------------- callbacks, queues, connections

    public Task<PhoneCallbacks> CallbacksListAsync(string ownerId, string? locationId,
        CancellationToken ct = default)
    {
        // locationId is left out only when null.
        var body = new JsonObject { ["action"] = "callbacks.list", ["ownerId"] = ownerId };
        if (locationId != null) body["locationId"] = locationId;
        return PostAsync("/admin/calls", body, PhoneJson.Callbacks, ct);
    }

    /// <summary>
    /// Sends the callback item id and its new status. The reply is parsed as a full PhoneCallbacks
    /// list.
    /// </summary>
    public Task<PhoneCallbacks> CallbacksSetAsync(string ownerId, string itemId, string status,
        CancellationToken ct = default)
        => PostAsync("/admin/calls", new JsonObject
        {
            ["action"] = "callbacks.set", ["ownerId"] = ownerId, ["itemId"] = itemId, ["status"] = status,
        }, PhoneJson.Callbacks, ct);

    /// <summary>
    /// Sends the shared scope query, parsed by PhoneJson.MyQueues.
    /// </summary>
    public Task<PhoneMyQueues> MyQueuesAsync(string ownerId, string locationId, CancellationToken ct = default)
        => GetAsync("/sip/my-queues", Scope(ownerId, locationId), PhoneJson.MyQueues, ct);

    /// <summary>This worker's phone connections.</summary>
    public Task<PhoneMyConnections> MyConnectionsAsync(string ownerId, string locationId,
        CancellationToken ct = default)
        => GetAsync("/sip/my-connections", Scope(ownerId, locationId), PhoneJson.MyConnections, ct);

    /// <summary>Save connection rows and/or the personal plan in one POST.</summary>
    public Task<PhoneMyConnections> SaveMyConnectionsAsync(string ownerId, string locationId,
        long? baseRev, string requestId, IReadOnlyList<PhoneConnectionChange> changes,
        VelreVan.MyPlan.MyPlanRequest? plan = null,
        CancellationToken ct = default)
        => PostAsync("/sip/my-connections",
            SaveConnectionsBody(ownerId, locationId, baseRev, requestId, changes, plan),
            PhoneJson.MyConnections, ct);

    /// <summary>The body <see cref="SaveMyConnectionsAsync"/> sends. <c>changes</c> is left out
    /// only when it is empty and a plan is given.</summary>
    public static JsonObject SaveConnectionsBody(string ownerId, string locationId,
        long? baseRev, string requestId, IReadOnlyList<PhoneConnectionChange> changes,
        VelreVan.MyPlan.MyPlanRequest? plan = null)
    {
        // Each change becomes one row, keyed by its connectionId, and rows keep the order of
        // changes.
        var rows = new System.Text.Json.Nodes.JsonArray();
        foreach (var change in changes)
        {
            var row = new System.Text.Json.Nodes.JsonObject
            {
                ["connectionId"] = change.ConnectionId,
            };
            // A null label leaves the key out, and a blank or whitespace label becomes an explicit
            // JSON null. Any other label is trimmed, so "  Front  " becomes "Front".
            if (change.Label != null)
                row["label"] = string.IsNullOrWhiteSpace(change.Label) ? null : change.Label.Trim();
            // schedule is added only when the change carries one, serialized by
            // PhoneJson.ScheduleJson.
            if (change.Schedule is { } schedule)
                row["schedule"] = PhoneJson.ScheduleJson(schedule);
            rows.Add(row);
        }
        var b = new System.Text.Json.Nodes.JsonObject
        {
            ["locationId"] = locationId, ["ownerId"] = ownerId, ["requestId"] = requestId,
        };
        // With no changes and no plan, "changes": [] is sent. With no changes but a plan, there is
        // no changes key. Any change sends the array whether or not a plan is given.
        if (rows.Count > 0 || plan == null) b["changes"] = rows;
        // pessimistic holds the plan's PersonalPlan, and personalPlan is written only when it is
        // non-null.
        var pessimistic = plan?.PersonalPlan;
        if (pessimistic != null)
            b["personalPlan"] = PhoneJson.PlanJson(pessimistic);
        // directPlan is written only when SendDirect is true. If DirectPlan is then null, the key
        // is still sent, as an explicit JSON null.
        if (plan is { SendDirect: true })
            b["directPlan"] = plan.DirectPlan is { } d ? PhoneJson.PlanJson(d) : null;
        // baseRev is sent only when non-null, so a save without a revision carries no baseRev key.
        if (baseRev != null) b["baseRev"] = baseRev;
        return b;
    }

    /// <summary>Device telemetry report.</summary>
    public Task<PhoneDeviceReportResult> DeviceReportAsync(JsonObject body, CancellationToken ct = default)
        => PostAsync("/sip/my-device/report", body, PhoneJson.DeviceReport, ct);

    // ---------------------------------------------------------------- intercom

    /// <summary>Intercom devices of this location.</summary>
    public Task<IntercomOverview> IntercomOverviewAsync(string ownerId, string locationId,
        CancellationToken ct = default)
        => GetAsync("/sip/intercom/pair", Scope(ownerId, locationId), IntercomOverview.Parse, ct);

    /// <summary>Enroll a device with its secret.</summary>
    public Task<IntercomDevice> IntercomDeviceAsync(string ownerId, string locationId,
        string deviceId, string secret, CancellationToken ct = default) =>
        PostAsync("/sip/intercom/pair", new JsonObject
        {
            ["locationId"] = locationId, ["ownerId"] = ownerId,
            ["deviceId"] = deviceId, ["secret"] = secret,
        }, IntercomDevice.Parse, ct);

    /// <summary>Open a pairing window; an empty label is not sent.</summary>
    public Task<IntercomDevice> IntercomPairStartAsync(string ownerId, string locationId,
        string deviceId, string? label, CancellationToken ct = default)
    {
        var b = new JsonObject
        {
            ["locationId"] = locationId, ["ownerId"] = ownerId, ["deviceId"] = deviceId,
        };
        // label is left out when null or empty.
        if (!string.IsNullOrEmpty(label)) b["label"] = label;
        return PostAsync("/sip/intercom/pair/start", b, IntercomDevice.Parse, ct);
    }

    /// <summary>Bind a device by code or QR payload.</summary>
    public Task<IntercomDevice> IntercomPairClaimAsync(string ownerId, string locationId,
        string codeOrQr, CancellationToken ct = default) =>
        PostAsync("/sip/intercom/pair/claim", codeOrQr.StartsWith("garvora-icom:1:", StringComparison.Ordinal)
            ? new JsonObject { ["locationId"] = locationId, ["ownerId"] = ownerId, ["qr"] = codeOrQr }
            : new JsonObject { ["locationId"] = locationId, ["ownerId"] = ownerId, ["code"] = codeOrQr },
        IntercomDevice.Parse, ct);

    /// <summary>Close the device's pairing window early; an empty secret is not sent.</summary>
    public Task<bool> IntercomPairStopAsync(string ownerId, string locationId,
        string deviceId, string? secret, CancellationToken ct = default)
    {
        // locationId, ownerId and deviceId are always sent.
        var b = new JsonObject
        {
            ["locationId"] = locationId, ["ownerId"] = ownerId, ["deviceId"] = deviceId,
        };
        // secret is left out when null or empty.
        if (!string.IsNullOrEmpty(secret)) b["secret"] = secret;
        // Only a literal ok: true yields true. A missing ok or any other value, such as the string
        // "true", gives false.
        return PostAsync("/sip/intercom/pair/stop", b,
            e => e.TryGetProperty("ok", out var v) && v.ValueKind == JsonValueKind.True, ct);
    }

    /// <summary>Mint a session token. <paramref name="point"/> means the device side, which sends
    /// the secret; otherwise the staff side, which sends <c>uiLang</c>. Empty values are not sent.</summary>
    public Task<IntercomToken> IntercomTokenAsync(string ownerId, string locationId,
        string deviceId, bool point, string? targetLang, string? secret, string? uiLang,
        CancellationToken ct = default)
    {
        // side is "point" or "staff" from the flag, together with scope and deviceId.
        var b = new JsonObject
        {
            ["locationId"] = locationId, ["ownerId"] = ownerId, ["deviceId"] = deviceId,
            ["side"] = point ? "point" : "staff",
        };
        // targetLang is sent on either side when non-empty.
        if (!string.IsNullOrEmpty(targetLang)) b["targetLang"] = targetLang;
        // secret goes only with the point side. A secret passed for the staff side is dropped.
        if (point && !string.IsNullOrEmpty(secret)) b["secret"] = secret;
        // uiLang goes only with the staff side. A point-side uiLang is dropped.
        if (!point && !string.IsNullOrEmpty(uiLang)) b["uiLang"] = uiLang;
        return PostAsync("/sip/intercom/token", b, IntercomToken.Parse, ct);
    }

    /// <summary>Report this leg's usage. False only when the reply says <c>ok:false</c>.</summary>
    public Task<bool> IntercomUsageAsync(string ownerId, string locationId, string deviceId,
        bool point, int epoch, IcomUsage u, string? secret, CancellationToken ct = default)
    {
        // Seconds are rounded to two decimals, away from zero, so 0.125 becomes 0.13 and 0.124
        // becomes 0.12.
        var b = new JsonObject
        {
            ["locationId"] = locationId, ["ownerId"] = ownerId, ["deviceId"] = deviceId,
            ["side"] = point ? "point" : "staff", ["epoch"] = epoch, ["session"] = u.Session,
            ["sentSec"] = Math.Round(u.SentSec, 2, MidpointRounding.AwayFromZero),
            ["heardSec"] = Math.Round(u.HeardSec, 2, MidpointRounding.AwayFromZero),
            ["recvSec"] = Math.Round(u.RecvSec, 2, MidpointRounding.AwayFromZero),
            ["promptTokens"] = u.PromptTokens,
        };
        // As with the token, secret is added only on the point side and only when non-empty.
        if (point && !string.IsNullOrEmpty(secret)) b["secret"] = secret;
        // This is the opposite default to IntercomPairStopAsync. A missing ok, or any value other
        // than literal false, counts as true.
        return PostAsync("/sip/intercom/usage", b,
            e => !e.TryGetProperty("ok", out var v) || v.ValueKind != JsonValueKind.False, ct);
    }

    /// <summary>The coach state of this session; pass <paramref name="commandId"/> to poll.</summary>
    public Task<MyCoach> MyCoachAsync(string ownerId, string locationId, string? commandId = null,
        CancellationToken ct = default)
    {
        var q = Scope(ownerId, locationId);
        // commandId is left out when null or empty, which turns a poll into a plain state read.
        if (!string.IsNullOrEmpty(commandId)) q["commandId"] = commandId!;
        return GetAsync("/sip/my-coach", q, MyCoachJson.Status, ct);
    }

    /// <summary>Attach or detach the coach.</summary>
    public Task<MyCoachResult> SetMyCoachAsync(string ownerId, string locationId, bool attach,
        string? callId, CancellationToken ct = default)
    {
        // action is "attach" or "detach" from the flag.
        var b = new JsonObject { ["locationId"] = locationId, ["ownerId"] = ownerId,
            ["action"] = attach ? "attach" : "detach" };
        // callId is sent only when non-empty.
        if (!string.IsNullOrEmpty(callId)) b["callId"] = callId;
        return PostAsync("/sip/my-coach", b, MyCoachJson.Result, ct);
    }

    /// <summary>One number's conversation folder (POST <c>/admin/calls</c> action
    /// <c>number.card</c>).</summary>
    public Task<PhoneNumberCard> NumberCardAsync(string ownerId, string locationId, string phone,
        string? before = null, int limit = 30, string? counterpartyId = null, CancellationToken ct = default)
        => PostAsync("/admin/calls", NumberCardBody(ownerId, locationId, phone, before, limit, counterpartyId),
            PhoneJson.NumberCard, ct);

    /// <summary>The <c>number.card</c> request body; <c>limit</c> is clamped to
    /// 1..<see cref="NumberCardPageMax"/>.</summary>
    public static JsonObject NumberCardBody(string ownerId, string locationId, string phone,
        string? before, int limit, string? counterpartyId)
    {
        // The limit is clamped to 1..NumberCardPageMax, so 0 becomes 1, 30 stays 30 and 250
        // becomes 100.
        var b = new JsonObject
        {
            ["action"] = "number.card", ["ownerId"] = ownerId, ["locationId"] = locationId,
            ["phone"] = phone, ["limit"] = Math.Clamp(limit, 1, NumberCardPageMax),
        };
        // before is left out only when null.
        if (before != null) b["before"] = before;
        // counterpartyId is left out when null or whitespace.
        if (!string.IsNullOrWhiteSpace(counterpartyId)) b["counterpartyId"] = counterpartyId!;
        return b;
    }

    /// <summary>Save the dialed number's phonebook label.</summary>
    public Task<PhoneNumberSaveResult> PhonebookNumberSetAsync(string ownerId, string locationId,
        string phone, string? name, string? description,
        CancellationToken ct = default, string? requestId = null)
        => PostAsync("/sip/my-phonebook/number",
            PhonebookNumberBody(ownerId, locationId, phone, name, description, requestId),
            PhoneJson.NumberSave, ct);

    public static JsonObject PhonebookNumberBody(string ownerId, string locationId, string phone,
        string? name, string? description, string? requestId = null)
    {
        // name is always present, and a null name is sent as an explicit JSON null.
        var b = new JsonObject
        {
            ["locationId"] = locationId, ["ownerId"] = ownerId, ["phone"] = phone, ["name"] = name,
        };
        if (description != null) b["description"] = description;        // "" clears
        // requestId is left out when null or whitespace.
        if (!string.IsNullOrWhiteSpace(requestId)) b["requestId"] = requestId;
        return b;
    }

    /// <summary>Create a person/company for this number. The caller passes the same
    /// <paramref name="requestId"/> when retrying.</summary>
    public async Task<CallerSaveResult> CallerCreateAsync(string ownerId, string locationId,
        string phone, string? name, string? note, string? kind, IReadOnlyList<string> roles,
        string requestId, CancellationToken ct = default)
    {
        // Reuses CallerSaveBody with mode SaveCreate and no counterpartyId, then adds the
        // create-only fields.
        var b = CallerSaveBody(ownerId, locationId, phone, SaveCreate, name, note, null, requestId);
        // kind is left out when null or whitespace.
        if (!string.IsNullOrWhiteSpace(kind)) b["kind"] = kind!;
        // Each role becomes a JSON string, in the given order. An empty list sends no roles key.
        if (roles.Count > 0) b["roles"] = new JsonArray(roles.Select(r => JsonValue.Create(r)).ToArray());
        // Goes through CallerSaveCoreAsync, so HTTP failures come back as an error result rather
        // than an exception.
        return await CallerSaveCoreAsync(b, ct).ConfigureAwait(false);
    }

    /// <summary>Link this number to an existing counterparty.</summary>
    public Task<CallerSaveResult> CallerLinkAsync(string ownerId, string locationId,
        string phone, string counterpartyId, string requestId, CancellationToken ct = default)
        => CallerSaveCoreAsync(CallerSaveBody(ownerId, locationId, phone, SaveLink, null, null, counterpartyId, requestId), ct);

    /// <summary>One CRM save from an already-built <c>caller.save</c> body.</summary>
    public Task<CallerSaveResult> CallerSaveBodyAsync(JsonObject body, CancellationToken ct = default)
        => CallerSaveCoreAsync(body, ct);

    /// <summary>
    /// Shared by the create, link and prebuilt-body saves. All of them post to /admin/calls, and
    /// only PhoneApiException is turned into CallerSaveResult.FromError.
    /// </summary>
    private async Task<CallerSaveResult> CallerSaveCoreAsync(JsonObject body, CancellationToken ct)
    {
        try { return await PostAsync("/admin/calls", body, CallerSaveResult.FromOk, ct).ConfigureAwait(false); }
        catch (PhoneApiException e) { return CallerSaveResult.FromError(e); }
    }

    /// <summary>Search people/companies by name or phone (POST <c>/admin/calls</c> action
    /// <c>caller.search</c>). <paramref name="role"/>, when given, narrows the search.</summary>
    public Task<PhoneCrmSearch> CallerSearchAsync(string ownerId, string locationId, string q,
        string? phone, string? role = null, CancellationToken ct = default)
        => PostAsync("/admin/calls", CallerSearchBody(ownerId, locationId, q, phone, role), PhoneJson.CrmSearch, ct);

    /// <summary>The <c>caller.search</c> body.</summary>
    public static JsonObject CallerSearchBody(string ownerId, string locationId, string q,
        string? phone, string? role)
    {
        // q is trimmed before sending, while phone, when non-blank, is sent as given.
        var b = new JsonObject { ["action"] = "caller.search", ["ownerId"] = ownerId,
            ["locationId"] = locationId, ["q"] = q.Trim() };
        if (!string.IsNullOrWhiteSpace(phone)) b["phone"] = phone;
        // A non-blank role is sent as a one-element roles array.
        if (!string.IsNullOrWhiteSpace(role)) b["roles"] = new JsonArray(JsonValue.Create(role));
        return b;
    }

    // ---------------------------------------------------------------- places, accounts, push

    /// <summary>The places this device may use; at most ten owners are sent.</summary>
    public async Task<PhonePlacesResult> PhonePlacesAsync(string deviceId, PhoneSsClient client,
        CancellationToken ct = default, IReadOnlyList<string>? owners = null)
    {
        // Built as a ready query string because RawAsync takes a finished path. Places, device id
        // and channel are always sent.
        var q = new List<string>
        {
            "places=1", "deviceId=" + Uri.EscapeDataString(deviceId),
            "channel=" + Uri.EscapeDataString(client.Channel),
        };
        // appVersion is cut to 32 characters before escaping, so escaping may make it longer on
        // the wire.
        if (!string.IsNullOrWhiteSpace(client.AppVersion)) q.Add("appVersion=" + Uri.EscapeDataString(Cut(client.AppVersion, 32)));
        // Only the first ten owners are sent, each escaped and joined with an unescaped comma.
        // Twelve owners send ten, and an empty list sends no key.
        if (owners != null && owners.Count > 0)
            q.Add("owners=" + string.Join(",", owners.Take(10).Select(o => Uri.EscapeDataString(o))));
        // RawAsync does not check the status, and it adds the brand header. Offline and
        // not-signed-in still arrive as PhoneApiException.
        var (status, text) = await RawAsync(HttpMethod.Get, "/account/phone-context?" + string.Join("&", q), null, null, ct).ConfigureAwait(false);
        if (status is >= 200 and <= 299) return PhonePlaces.Parse(text);
        // A 403 maps to "forbidden" and every other non-2xx status to "places_failed". The message
        // carries the status number.
        throw new PhoneApiException(status, status == 403 ? "forbidden" : "places_failed",
            "phone-context places: " + status);
    }

    /// <summary>The staff accounts of this sign-in; null on any failure.</summary>
    public async Task<PhoneStaffAccounts?> MyAccountsAsync(CancellationToken ct = default)
    {
        try
        {
            // Unlike MyCloudLineAsync and similar calls, this read goes through RawAsync, so it
            // carries the brand header.
            var (status, text) = await RawAsync(HttpMethod.Get, "/admin/staff/my-accounts", null, null, ct).ConfigureAwait(false);
            // Any non-2xx status gives null, and only 2xx text is handed to
            // PhoneStaffAccounts.Parse.
            return status is >= 200 and <= 299 ? PhoneStaffAccounts.Parse(text) : null;
        }
        catch (PhoneApiException) { return null; }
    }

    /// <summary>Register or refresh this installation's push token.</summary>
    public Task<bool> PutPushInstallationAsync(string installationId, string provider, string token,
        string ownerId, string locationId, string connectionId, string? appId, string? appVersion,
        string? locale, CancellationToken ct = default, JsonObject? health = null,
        IReadOnlyList<(string, string)>? phones = null)
    {
        // The body comes from the public builder, so the wire shape can be checked without
        // sending.
        var body = PushInstallationBody(provider, token, ownerId, locationId, connectionId, appId,
            appVersion, locale, health, phones);
        // The installation id is escaped as a single path segment. Going through ExchangeAsync
        // gives this PUT the same error mapping and telemetry as the other calls, and any
        // successful reply yields true.
        return ExchangeAsync(HttpMethod.Put,
            ApiRoot + "/push/installations/" + Uri.EscapeDataString(installationId),
            Encoding.UTF8.GetBytes(body.ToJsonString()), _ => true, ct);
    }

    /// <summary>Remove this installation's push registration for the phone surface.</summary>
    public Task<bool> DeletePushInstallationAsync(string installationId, string ownerId,
        CancellationToken ct = default)
        => ExchangeAsync(HttpMethod.Delete,
            ApiRoot + "/push/installations/" + Uri.EscapeDataString(installationId)
                + "?surface=phone&ownerId=" + Uri.EscapeDataString(ownerId),
            null, _ => true, ct);

    /// <summary>The push installation body. <c>appVersion</c> is cut to 64 and <c>locale</c> to 16
    /// characters; <c>phones</c> starts with the primary phone.</summary>
    public static JsonObject PushInstallationBody(string provider, string token, string ownerId,
        string locationId, string connectionId, string? appId, string? appVersion, string? locale,
        JsonObject? health = null, IReadOnlyList<(string, string)>? phones = null)
    {
        // surface, platform, provider, token, ownerId and the primary phone object are always
        // present.
        var b = new JsonObject
        {
            ["surface"] = "phone", ["platform"] = PushPlatform, ["provider"] = provider,
            ["token"] = token, ["ownerId"] = ownerId,
            ["phone"] = new JsonObject { ["locationId"] = locationId, ["connectionId"] = connectionId },
        };
        // appId is left out when null or whitespace.
        if (!string.IsNullOrWhiteSpace(appId)) b["appId"] = appId;
        // appVersion is cut to 64 characters, so a 70-character version sends its first 64.
        if (!string.IsNullOrWhiteSpace(appVersion)) b["appVersion"] = Cut(appVersion, 64);
        if (!string.IsNullOrWhiteSpace(locale)) b["locale"] = Cut(locale, 16);
        // health is sent only when it has at least one entry. It is deep-cloned so the caller's
        // node keeps its parent and stays unchanged.
        if (health != null && health.Count > 0) b["health"] = health.DeepClone();
        if (phones != null && phones.Count > 0)
        {
            // The list starts with the primary location and connection, followed by each given
            // pair in order, duplicates included. Two extra pairs give three entries.
            var list = new JsonArray(new JsonObject { ["locationId"] = locationId, ["connectionId"] = connectionId });
            foreach (var (phoneLocationId, phoneConnectionId) in phones)
                list.Add(new JsonObject { ["locationId"] = phoneLocationId, ["connectionId"] = phoneConnectionId });
            b["phones"] = list;
        }
        return b;
    }

    // ---------------------------------------------------------------- ring signals

    public Task<RingAssetsReply> RingAssetsAsync(string ownerId, string locationId, string deviceId,
        string? have, string lang, bool choices = false, CancellationToken ct = default)
        => GetAsync("/sip/my-device/ring-assets",
            RingAssetsQuery(ownerId, locationId, deviceId, have, lang, choices), RingAssetsJson.Parse, ct);

    /// <summary><c>have</c> is sent only when no choices are asked for.</summary>
    public static Dictionary<string, string> RingAssetsQuery(string ownerId, string locationId,
        string deviceId, string? have, string lang, bool choices)
    {
        var q = new Dictionary<string, string>
        {
            ["locationId"] = locationId, ["ownerId"] = ownerId, ["deviceId"] = deviceId, ["lang"] = lang,
        };
        // have is sent only when it is non-blank and choices is false. With have "abc" and choices
        // true, the query carries choices=1 and no have key.
        if (!string.IsNullOrWhiteSpace(have) && !choices) q["have"] = have!;
        if (choices) q["choices"] = "1";
        return q;
    }

    /// <summary>
    /// Posts the body built by RingSignalsBody. The reply is read with the same parser as
    /// RingAssetsAsync.
    /// </summary>
    public Task<RingAssetsReply> SetMyRingSignalsAsync(string ownerId, string locationId, string deviceId,
        IReadOnlyDictionary<string, string>? ringSignals, string lang, string requestId,
        CancellationToken ct = default)
        => PostAsync("/sip/my-device/ring-signals",
            RingSignalsBody(ownerId, locationId, deviceId, ringSignals, lang, requestId),
            RingAssetsJson.Parse, ct);

    /// <summary>
    /// A null map sends "ringSignals": null. Otherwise every key becomes a string property of a new
    /// object.
    /// </summary>
    public static JsonObject RingSignalsBody(string ownerId, string locationId, string deviceId,
        IReadOnlyDictionary<string, string>? ringSignals, string lang, string requestId) =>
        new()
        {
            ["locationId"] = locationId, ["ownerId"] = ownerId, ["deviceId"] = deviceId,
            ["ringSignals"] = ringSignals == null ? null
                : new JsonObject(ringSignals.Select(kv => KeyValuePair.Create<string, JsonNode?>(kv.Key, kv.Value))),
            ["lang"] = lang, ["requestId"] = requestId,
        };

    /// <summary>Download one ring file, unauthenticated.</summary>
    public async Task<byte[]> RingFileAsync(string url, CancellationToken ct = default)
    {
        HttpResult r;
        try
        {
            // The URL is used exactly as given, not prefixed with ApiRoot. No token or extra
            // headers are sent, and this path bypasses Telemetry.
            r = await http.SendAsync(HttpMethod.Get, url, null, null, null, null, ct).ConfigureAwait(false);
        }
        catch (Exception e) when ((e is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            // Network failures and timeouts become IOException with the original kept as the inner
            // exception. A cancelled caller token lets the exception pass unchanged.
            throw new IOException("сеть: " + e.Message, e);
        }
        // A non-success status is thrown as RingFileHttpException carrying the code, and only a
        // success returns the body bytes.
        if (!r.IsSuccess) throw new RingFileHttpException(r.StatusCode);
        return r.Body;
    }

    // ---------------------------------------------------------------- self-serve (route 8)

    /// <summary>Public context. A failed exchange degrades to
    /// <see cref="PhoneContextResult.Unavailable"/>, never a throw.</summary>
    public async Task<PhoneContextResult> PhoneContextAsync(string locationId, PhoneSsClient client,
        CancellationToken ct = default, string? ownerId = null)
    {
        // channel is always the first query key.
        var q = new List<string> { "channel=" + Uri.EscapeDataString(client.Channel) };
        // An ownerId is sent only together with a locationId.
        if (!string.IsNullOrWhiteSpace(ownerId) && !string.IsNullOrWhiteSpace(locationId))
            q.Add("ownerId=" + Uri.EscapeDataString(ownerId));
        // locationId is left out when null or whitespace.
        if (!string.IsNullOrWhiteSpace(locationId)) q.Add("locationId=" + Uri.EscapeDataString(locationId));
        // appVersion is cut to 32 characters, as in PhonePlacesAsync and CommerceContext.
        if (!string.IsNullOrWhiteSpace(client.AppVersion)) q.Add("appVersion=" + Uri.EscapeDataString(Cut(client.AppVersion, 32)));
        try
        {
            // Every status, including 4xx and 5xx, is passed to PhoneContextResult.Classify rather
            // than thrown.
            var (status, text) = await RawAsync(HttpMethod.Get, "/account/phone-context?" + string.Join("&", q), null, null, ct).ConfigureAwait(false);
            return PhoneContextResult.Classify(status, text);
        }
        catch (PhoneApiException e)
        {
            // An offline failure maps to "offline". Any other PhoneApiException, such as the
            // not-signed-in error from RawAsync, passes on its own code.
            return new PhoneContextResult.Unavailable(e.Offline ? "offline" : e.Code);
        }
    }

    /// <summary>Mint a one-use web launch URL. A 2xx body without <c>launchUrl</c> or
    /// <c>sessionId</c> is treated as unusable.</summary>
    /// <param name="purpose"><see cref="PhoneSsPurpose"/>.</param>
    /// <param name="orderId">Order-scoped purposes only.</param>
    /// <param name="returnState">Return state sent with the request.</param>
    /// <param name="pkceChallenge">Sent only when given.</param>
    public async Task<PhoneWebSession?> CreateWebSessionAsync(string purpose, string routeId,
        string locationId, string? orderId, string returnState, string? pkceChallenge,
        string idempotencyKey, PhoneSsClient client, CancellationToken ct = default)
    {
        // purpose and locationId are always sent.
        var body = new JsonObject
        {
            ["purpose"] = purpose,
            ["locationId"] = locationId,
        };
        // orderId is left out only when null.
        if (orderId != null) body["orderId"] = orderId;
        body["routeId"] = routeId;
        body["locale"] = client.Locale;
        body["returnState"] = returnState;
        // pkceChallenge is left out only when null, so an empty string is still sent.
        if (pkceChallenge != null) body["pkceChallenge"] = pkceChallenge;
        // commerceContext is built fresh from the client each call.
        body["commerceContext"] = CommerceContext(client);

        // Captured before the request, so the session keeps the brand it was minted for.
        var brand = SessionBrand;
        // Non-2xx replies throw through SsAsync. When the parser returns null for a missing
        // launchUrl or sessionId, SsAsync turns that null into PhoneApiException "bad_response",
        // so the caller sees an exception rather than a null session.
        return await SsAsync<PhoneWebSession?>(HttpMethod.Post, "/auth/web-sessions", body, idempotencyKey,
            true, o =>
            {
                // Both launchUrl and sessionId must be present. A missing expiresAt defaults to
                // "".
                var url = PhoneJson.Str(o, "launchUrl");
                var id = PhoneJson.Str(o, "sessionId");
                return url == null || id == null ? null
                    : new PhoneWebSession(url, PhoneJson.Str(o, "expiresAt") ?? "", id,
                                          brand.AdminWebBase);
            }, ct).ConfigureAwait(false);
    }

    /// <summary>Revoke by id; true on 2xx.</summary>
    public async Task<bool> RevokeWebSessionAsync(string sessionId, CancellationToken ct = default)
    {
        try
        {
            // Goes through RawAsync with no idempotency key, so only the brand header is added.
            var (status, _) = await RawAsync(HttpMethod.Post, "/auth/web-sessions/revoke",
                new JsonObject { ["sessionId"] = sessionId }, null, ct).ConfigureAwait(false);
            // Only 2xx yields true. Any other status, offline, or a missing token yields false.
            return status is >= 200 and <= 299;
        }
        catch (PhoneApiException) { return false; }
    }

    /// <summary>An order quote. Non-2xx propagates as <see cref="PhoneApiException"/>.</summary>
    public Task<PhoneOrderQuote> OrderQuoteAsync(string locationId, string presetId,
        string idempotencyKey, PhoneSsClient client, CancellationToken ct = default)
        => SsAsync(HttpMethod.Post, "/sip/orders/quote", new JsonObject
        {
            ["locationId"] = locationId,
            ["presetId"] = presetId,
            ["commerceContext"] = CommerceContext(client),
        }, idempotencyKey, false, PhoneOrderQuote.Parse, ct);

    /// <summary>Confirm an order against a quote.</summary>
    public Task<PhoneOrderCreated> OrderCreateAsync(string quoteId, string termsVersion,
        string idempotencyKey, CancellationToken ct = default)
        => SsAsync(HttpMethod.Post, "/sip/orders", new JsonObject
        {
            ["quoteId"] = quoteId,
            ["termsVersion"] = termsVersion,
            ["consent"] = true,
        }, idempotencyKey, false, PhoneOrderCreated.Parse, ct);

    /// <summary>One order, read-only.</summary>
    public Task<PhonePbxOrder> OrderAsync(string orderId, CancellationToken ct = default)
        => SsAsync(HttpMethod.Get, "/sip/orders/" + Seg(orderId), null, null, false,
            PhonePbxOrder.Parse, ct);

    /// <summary>Activate an order; returns its new state.</summary>
    public Task<string> OrderActivateAsync(string orderId, string quoteId, string idempotencyKey,
        CancellationToken ct = default)
        => SsAsync(HttpMethod.Post, "/sip/orders/" + Seg(orderId) + "/activate", new JsonObject
        {
            ["quoteId"] = quoteId,
            ["consent"] = true,
        }, idempotencyKey, false, o => PhoneJson.Str(o, "state") ?? "provisioning", ct);

    /// <summary>Cancel an order; returns its new state.</summary>
    public Task<string> OrderCancelAsync(string orderId, string idempotencyKey, CancellationToken ct = default)
        => SsAsync(HttpMethod.Post, "/sip/orders/" + Seg(orderId) + "/cancel",
            new JsonObject(), idempotencyKey, false, o => PhoneJson.Str(o, "state") ?? "cancelling", ct);

    /// <summary>Payment status by id (read-only).</summary>
    public Task<PhonePayment> PaymentAsync(string paymentId, CancellationToken ct = default)
        => SsAsync(HttpMethod.Get, "/platform-payments/payments/" + Seg(paymentId), null, null, false,
            PhonePayment.Parse, ct);

    /// <summary>The <c>commerceContext</c>: channel plus optional appVersion.</summary>
    public static JsonObject CommerceContext(PhoneSsClient client)
    {
        // channel is always present, and appVersion is added when non-blank, cut to 32 characters.
        var o = new JsonObject { ["channel"] = client.Channel };
        if (!string.IsNullOrWhiteSpace(client.AppVersion)) o["appVersion"] = Cut(client.AppVersion, 32);
        return o;
    }

    /// <summary>
    /// Parses a self-serve reply for GET and POST alike. The class constraint lets the parser's
    /// null mean "unusable reply".
    /// </summary>
    private async Task<T> SsAsync<T>(HttpMethod method, string path, JsonObject? body,
        string? idempotencyKey, bool notFoundUnavailable,
        Func<JsonElement, T> parse, CancellationToken ct) where T : class
    {
        // RawAsync supplies the brand header and the optional Idempotency-Key.
        var (status, text) = await RawAsync(method, path, body, idempotencyKey, ct).ConfigureAwait(false);
        if (status is < 200 or > 299)
        {
            // Non-2xx statuses are turned into exceptions here, because RawAsync returns them as
            // plain values.
            throw PhoneApiException.From(status, text);
        }
        T? value = null;
        try
        {
            // Empty or null text is parsed as "{}", so parsers see an empty object.
            using var doc = JsonDocument.Parse(string.IsNullOrEmpty(text) ? "{}" : text);
            value = parse(doc.RootElement);
        }
        catch (JsonException) { /* falls through to the protocol violation below */ }
        // Both a JsonException and a null from the parser end here as bad_response, carrying the
        // 2xx status that came back.
        return value ?? throw new PhoneApiException(status, "bad_response", "bad response");
    }

    private async Task<(int Status, string Text)> RawAsync(HttpMethod method, string path,
        JsonObject? body, string? idempotencyKey, CancellationToken ct)
    {
        // As in ExchangeCoreAsync, a missing token throws 401 "not_signed_in" before sending.
        // Unlike that path, nothing is reported to Telemetry.
        var tok = await idToken(ct).ConfigureAwait(false)
                  ?? throw new PhoneApiException(401, "not_signed_in", "not signed in");
        // The brand header is taken from SessionBrand.Domain on every request, so it follows the
        // current API root.
        var extra = new Dictionary<string, string> { ["X-Garvora-Brand"] = SessionBrand.Domain };
        // The Idempotency-Key header is sent only when a key is given.
        if (idempotencyKey != null) extra["Idempotency-Key"] = idempotencyKey;
        HttpResult r;
        try
        {
            // A null body sends no content and no content type.
            r = await http.SendAsync(method, ApiRoot + path,
                body == null ? null : Encoding.UTF8.GetBytes(body.ToJsonString()),
                body == null ? null : "application/json", tok, extra, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when ((ex is HttpRequestException or IOException or TaskCanceledException) && !ct.IsCancellationRequested)
        { throw new PhoneApiException(0, "offline", ex.Message); }
        // Every reply's status and text are returned, errors included. Callers decide what counts
        // as success.
        return (r.StatusCode, r.Text);
    }

    /// <summary>
    /// An id that PhonePbxOrder.ValidId rejects is replaced by "_". The raw text never reaches the
    /// path, and the request goes to the "_" segment instead.
    /// </summary>
    private static string Seg(string id) => PhonePbxOrder.ValidId(id) ? id : "_";
    /// <summary>
    /// Truncates by UTF-16 code units, so a 40-character value limited to 32 keeps its first 32.
    /// </summary>
    private static string Cut(string s, int max) => s.Length <= max ? s : s[..max];

    /// <summary>Callbacks newer than <paramref name="sinceMs"/> (Unix ms); 0 or null reads
    /// unfiltered.</summary>
    public Task<PhoneCallbacks> CallbacksListSinceAsync(string ownerId, string? locationId,
        long? sinceMs, CancellationToken ct = default)
    {
        var body = new JsonObject { ["action"] = "callbacks.list", ["ownerId"] = ownerId };
        // locationId is left out only when null.
        if (locationId != null) body["locationId"] = locationId;
        // Only a positive sinceMs is sent. Null, 0 and negative values all give an unfiltered
        // list.
        if (sinceMs is > 0) body["sinceMs"] = sinceMs;
        return PostAsync("/admin/calls", body, PhoneJson.Callbacks, ct);
    }

    // ---------------------------------------------------------------- case work (callbacks.case)

    /// <summary>Amend one caller's case. A <see cref="PhoneApiException"/> becomes an error
    /// result.</summary>
    public async Task<CallbackCaseResult> CallbacksCaseAsync(string ownerId, string? itemId,
        JsonObject @case, CancellationToken ct = default)
    {
        // The case object is deep-cloned, so the caller's node is neither modified nor reparented.
        var body = new JsonObject { ["action"] = "callbacks.case", ["ownerId"] = ownerId,
            ["case"] = @case.DeepClone() };
        // itemId is left out when null.
        if (itemId != null) body["itemId"] = itemId;
        // Only PhoneApiException becomes CallbackCaseResult.FromError, and cancellation still
        // throws.
        try { return await PostAsync("/admin/calls", body, CallbackCaseResult.FromJson, ct).ConfigureAwait(false); }
        catch (PhoneApiException e) { return CallbackCaseResult.FromError(e); }
    }

    /// <summary>Whether this account may use AI on one voicemail (<c>callbacks.ai</c>). Optional
    /// case fields are sent only when given. A <see cref="PhoneApiException"/> becomes an error
    /// result.</summary>
    public async Task<TaskAiAvailability> CallbacksAiAsync(string ownerId, string locationId,
        string? sourceCallId, string? origin, string? phone, string? lineId,
        CancellationToken ct = default)
    {
        // locationId is always inside case. The optional fields are added only when non-blank.
        var caseObj = new JsonObject { ["locationId"] = locationId };
        if (!string.IsNullOrWhiteSpace(sourceCallId)) caseObj["sourceCallId"] = sourceCallId;
        if (!string.IsNullOrWhiteSpace(origin)) caseObj["origin"] = origin;
        // phone is trimmed, while the other case fields are sent as given.
        if (!string.IsNullOrWhiteSpace(phone)) caseObj["phone"] = phone.Trim();
        if (!string.IsNullOrWhiteSpace(lineId)) caseObj["lineId"] = lineId;
        // locationId appears both at the top level and inside case.
        var body = new JsonObject { ["action"] = "callbacks.ai", ["ownerId"] = ownerId,
            ["locationId"] = locationId, ["case"] = caseObj };
        // Only PhoneApiException becomes TaskAiAvailability.FromError. Other exceptions propagate.
        try { return await PostAsync("/admin/calls", body,
                o => TaskAiAvailability.Of(o), ct).ConfigureAwait(false); }
        catch (PhoneApiException e) { return TaskAiAvailability.FromError(e); }
    }

    /// <summary>The account's task policy.</summary>
    public Task<PhoneTaskPolicy> CallbacksPolicyAsync(string ownerId, CancellationToken ct = default)
        => PostAsync("/admin/calls", new JsonObject { ["action"] = "callbacks.policy.get",
            ["ownerId"] = ownerId },
            o => PhoneTaskPolicy.Of(PhoneJson.Obj(o, "policy")), ct);

    // ---------------------------------------------------------------- live translation

    /// <summary>Current translation status; <paramref name="callRef"/> and
    /// <paramref name="uiLang"/> are sent when given.</summary>
    public Task<TranslateStatus> MyTranslateAsync(string ownerId, string locationId,
        string? callRef, string? uiLang, CancellationToken ct = default)
    {
        var q = Scope(ownerId, locationId);
        // callRef is left out when null or empty.
        if (!string.IsNullOrEmpty(callRef)) q["callRef"] = callRef!;
        // uiLang is left out when null or empty.
        if (!string.IsNullOrEmpty(uiLang)) q["uiLang"] = uiLang!;
        return GetAsync("/sip/my-translate", q, TranslateStatus.Parse, ct);
    }

    /// <summary>The dial variant of <see cref="MyTranslateAsync"/>: <c>scope=dial</c>, no callRef.</summary>
    public Task<TranslateStatus> MyTranslateDialAsync(string ownerId, string locationId,
        string? uiLang, CancellationToken ct = default)
    {
        var q = Scope(ownerId, locationId);
        // scope=dial is always added, and this variant never sends a callRef.
        q["scope"] = "dial";
        if (!string.IsNullOrEmpty(uiLang)) q["uiLang"] = uiLang!;
        return GetAsync("/sip/my-translate", q, TranslateStatus.Parse, ct);
    }

    /// <summary>Turn live translation on/off; languages are sent only when turning on.</summary>
    public Task<TranslateStatus> SetMyTranslateAsync(string ownerId, string locationId,
        string? callRef, bool on, string? staffLang, string? guestLang,
        string? uiLang, CancellationToken ct = default)
    {
        // on is always sent, so turning off is explicit.
        var b = new JsonObject { ["locationId"] = locationId, ["ownerId"] = ownerId, ["on"] = on };
        // uiLang goes in either direction when non-empty.
        if (!string.IsNullOrEmpty(uiLang)) b["uiLang"] = uiLang!;
        // When turning off, both languages are dropped. When turning on, each is sent only when
        // non-null.
        if (on)
        {
            if (staffLang != null) b["staffLang"] = staffLang;
            if (guestLang != null) b["guestLang"] = guestLang;
        }
        // callRef is sent when non-empty, whether turning on or off.
        if (!string.IsNullOrEmpty(callRef)) b["callRef"] = callRef!;
        return PostAsync("/sip/my-translate", b, TranslateStatus.Parse, ct);
    }

    /// <summary>The person's app language.</summary>
    public Task<MyTranslateLang> MyTranslateLangAsync(string ownerId, string locationId,
        CancellationToken ct = default)
        => GetAsync("/sip/my-translate-lang", Scope(ownerId, locationId), TransferJson.TranslateLang, ct);

    /// <summary>Save the person's app language.</summary>
    public Task<MyTranslateLang> SetMyTranslateLangAsync(string ownerId, string locationId,
        string lang, CancellationToken ct = default)
        => PostAsync("/sip/my-translate-lang", TranslateLangBody(ownerId, locationId, lang),
            TransferJson.TranslateLang, ct);

    /// <summary>The body <see cref="SetMyTranslateLangAsync"/> sends: locationId, ownerId, lang.</summary>
    public static JsonObject TranslateLangBody(string ownerId, string locationId, string lang) =>
        new() { ["locationId"] = locationId, ["ownerId"] = ownerId, ["lang"] = lang };

    /// <summary>My transfer favourites.</summary>
    public Task<TransferFavoritesList> MyTransferFavoritesAsync(string ownerId, string locationId,
        CancellationToken ct = default)
        => GetAsync("/sip/my-transfer-favorites", Scope(ownerId, locationId), TransferJson.Favorites, ct);

    /// <summary>Save the full ordered favourites list.</summary>
    public Task<TransferFavoritesList> SetMyTransferFavoritesAsync(string ownerId, string locationId,
        IReadOnlyList<TransferFavorite> items, CancellationToken ct = default)
        => PostAsync("/sip/my-transfer-favorites", TransferFavoritesBody(ownerId, locationId, items),
            TransferJson.Favorites, ct);

    /// <summary>The body <see cref="SetMyTransferFavoritesAsync"/> sends; the array carries the
    /// full ordered list.</summary>
    public static JsonObject TransferFavoritesBody(string ownerId, string locationId,
        IReadOnlyList<TransferFavorite> items) =>
        new() { ["locationId"] = locationId, ["ownerId"] = ownerId,
                ["items"] = TransferJson.WireItems(items) };

    /// <summary>The endpoints <see cref="MyPaAsync"/> writes to.</summary>
    public static class PaPaths
    {
        /// <summary>
        /// The same path strings the dedicated methods use, such as SetMyDndAsync and
        /// SetMyPauseAsync. MyPaAsync can post a caller-built body to them and keep the raw reply.
        /// </summary>
        public const string Dnd = "/sip/my-dnd";
        public const string Pause = "/sip/my-pause";
        public const string Queues = "/sip/my-queues";
        public const string Wrapup = "/sip/my-wrapup";
        public const string DefaultLine = "/sip/my-lines/default";
        public const string Forward = "/sip/my-forward";
        public const string Call = "/sip/my-call";
        public const string CallCancel = "/sip/my-call/cancel";
        public const string Linecheck = "/sip/my-linecheck";
        public const string Record = "/sip/my-record";
    }
}
