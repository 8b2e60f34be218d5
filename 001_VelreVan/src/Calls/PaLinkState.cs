using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Voip;

namespace VelreVan.Calls;

/// <summary>
/// Что телефон знает о прямом канале к АТС: к какой точке ведёт, какому ключу
/// доверяет, что та умеет. Все поля читаются и пишутся только под <see cref="_lock"/>,
/// состояние сохраняется через переданный при создании обработчик записи.
/// </summary>
public sealed class PaLinkState
{
    /// <summary>Фича «сигналинг по своему WSS».</summary>
    public const string SipWsFeature = "pa-sipws-v1";

    /// <summary>Что этот телефон умеет вообще: фичи вне этого набора отбрасываются.</summary>
    public static readonly IReadOnlySet<string> TransportFeatures = new HashSet<string>(StringComparer.Ordinal)
    {
        "pa-transport-v1", "pa-sipws-v1", "pa-wss-v1", "pa-turn-v1", "pa-files-v1",
    };

    /// <summary>
    /// Every field is read and written only under this lock; Changed is raised only after it is
    /// released.
    /// </summary>
    private readonly System.Threading.Lock _lock = new();

    private readonly Func<string?> _load;
    private readonly Action<string> _save;
    private readonly Func<DateTimeOffset> _now;
    private readonly Action<string> _log;

    private string? _tenant;
    private TransportTrust? _trust;
    private string? _token;
    private TransportManifest? _manifest;
    private HashSet<string> _features = new(StringComparer.Ordinal);
    private bool _hello;
    private bool _cloudSip;
    /// <summary>
    /// The stored state is read at most once, lazily, on the first access under the lock.
    /// </summary>
    private bool _loaded;

    public PaLinkState(
        Func<string?>? load = null,
        Action<string>? save = null,
        Func<DateTimeOffset>? now = null,
        Action<string>? log = null)
    {
        // With no loader the state starts empty, and with no saver every change lives only in
        // memory.
        _load = load ?? (() => null);
        _save = save ?? (_ => { });
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _log = log ?? (_ => { });
    }

    /// <summary>Состояние изменилось (манифест, возможности, новое доверие). Вызывается
    /// вне блокировки; исключение слушателя глотается и пишется в лог.</summary>
    public event Action? Changed;

    // Читающие берут блокировку и считывают файл до чтения полей.
    /// <summary>К какой точке ходим: имя тенанта.
    /// <c>null</c> — прямой канал не настроен.</summary>
    public string? Tenant { get { lock (_lock) { Load(); return _tenant; } } }

    /// <summary>Какому ключу точки доверяем.</summary>
    public TransportTrust? Trust { get { lock (_lock) { Load(); return _trust; } } }

    /// <summary>Последний принятый манифест; свежесть сверяет вызывающий.</summary>
    public TransportManifest? Manifest { get { lock (_lock) { Load(); return _manifest; } } }

    /// <summary>Что АТС заявила о себе в последнем <c>HELLO</c> — копия, чтобы
    /// никто не читал изменяемую коллекцию вне замка.</summary>
    public IReadOnlySet<string> Features
    {
        get { lock (_lock) { Load(); return new HashSet<string>(_features, StringComparer.Ordinal); } }
    }

    /// <summary>Привязать к точке <paramref name="tenant"/>. Та же точка — ничего не
    /// меняется; другая — доверие к прежней АТС стирается.</summary>
    public void Bind(string tenant)
    {
        lock (_lock)
        {
            Load();
            // Binding the same tenant again keeps trust, manifest and features and writes nothing.
            if (_tenant == tenant) return;
            if (_tenant is not null) _log("прямой канал: другая точка — доверие к прежней АТС стёрто");
            _tenant = tenant;
            _trust = null;
            _token = null;
            _manifest = null;
            _features.Clear();
            _hello = false;
            _cloudSip = false;
            // Bind does not raise Changed.
            Persist();
        }
    }

    /// <summary>К этой точке больше не ходим: стираются и точка, и всё доверие.</summary>
    public void Forget()
    {
        lock (_lock)
        {
            Load();
            _tenant = null;
            _trust = null;
            _token = null;
            _manifest = null;
            _features.Clear();
            _hello = false;
            _cloudSip = false;
            Persist();
        }
    }

    /// <summary>
    /// Бутстрап от облака: ключ точки, при наличии — манифест и явный cloud-SIP, всё
    /// одним состоянием. Тот же ключ — доверие не пересоздаётся; новый ключ — новое
    /// доверие и чистый лист манифеста и возможностей.
    /// </summary>
    public string? OfferBootstrap(string identityKey, string? manifest, bool? cloudSip = null)
    {
        string? result = null;
        var changed = false;
        lock (_lock)
        {
            Load();
            // Without a tenant nothing is stored, and the error comes back as a code string; null
            // means success, as in AcceptLocked.
            if (_tenant is null) return "no_tenant";
            // This also holds when there is no trust yet, so the first bootstrap always creates
            // trust.
            if (_trust?.Key != identityKey)
            {
                _trust = TransportTrust.Bootstrap(_tenant, identityKey);
                // The token is cleared so that a manifest offered in the same call is verified
                // against the new key, even if its text matches the old token.
                _token = null;
                _manifest = null;
                _features.Clear();
                _hello = false;
                changed = true;
                Persist();
            }
            // A null cloudSip leaves the stored flag unchanged.
            if (cloudSip is { } requested && requested != _cloudSip)
            {
                _cloudSip = requested;
                // Cloud-SIP only changes the effective features before the first HELLO, so only
                // then is the change visible to listeners.
                changed |= !_hello;
                Persist();
            }
            // A manifest equal to the stored token is not verified again.
            if (manifest is not null && manifest != _token)
            {
                result = AcceptLocked(manifest, "облако");    // отвергнутый манифест доверие не трогает
                changed |= result is null;
            }
        }
        if (changed) Notify();
        return result;
    }

    /// <summary>
    /// Манифест от АТС. Тот же токен — выходим сразу, не проверяя подпись повторно.
    /// </summary>
    public string? OfferManifest(string token)
    {
        string? result;
        lock (_lock)
        {
            Load();
            if (token == _token) return null;            // повтор без замены памяти
            result = AcceptLocked(token, "АТС");
        }
        if (result is null) Notify();                    // отвергнутый манифест ничего не меняет
        return result;
    }

    private string? AcceptLocked(string token, string from)
    {
        // Вызывать ТОЛЬКО под замком.
        var trust = _trust;
        // Errors are returned as code strings, and null means the manifest was accepted.
        if (trust is null) return "no_trust";            // манифест без рукопожатия не принять
        var accepted = TransportManifests.TryVerify(token, trust, _now());
        var why = accepted.Code;
        if (why is not null || accepted.Manifest is not { } m)
        {
            _log($"прямой канал: манифест ({from}) отвергнут — {why}");
            return why;
        }
        // Trust is replaced by the one verification returned; Load restores a manifest only when
        // its payload matches this trust.
        _trust = accepted.Trust;
        _token = token;
        _manifest = m;
        _log($"прямой канал: манифест ({from}) принят, rev {m.Rev}, эпоха {m.MachineEpoch}");
        Persist();
        return null;
    }

    /// <summary>Записать возможности из <c>HELLO</c> АТС; чужие фичи отбрасываются.
    /// Тот же набор, что уже подтверждён, ничего не меняет; смена набора сообщается
    /// через <see cref="Changed"/>.</summary>
    public void NoteFeatures(IEnumerable<string> features)
    {
        // Unknown features are dropped before locking, so an empty set is a valid confirmed set.
        var set = new HashSet<string>(features.Where(TransportFeatures.Contains), StringComparer.Ordinal);
        // В замке никакого события: слушатель читает нас же (не-реентрантный Lock).
        lock (_lock)
        {
            Load();
            // Точка подтвердила прежний набор — ни в файл, ни наружу.
            if (_hello && set.SetEquals(_features)) return;
            // До первого HELLO при явном cloud-SIP действующий набор включал SipWsFeature.
            HashSet<string> erasing = new(_features, StringComparer.Ordinal);
            // Example: before any HELLO, with cloudSip set and no stored features, the effective
            // set is {pa-sipws-v1}. A HELLO with just that feature is saved but raises no Changed.
            if (!_hello && _cloudSip) erasing.Add(SipWsFeature);
            var flipped = erasing.SetEquals(set);
            _features = set;
            // From now on HasLocked ignores cloudSip.
            _hello = true;
            Persist();
            if (flipped) return;                 // действующий набор не изменился
        }
        Notify();
    }

    /// <summary>Пин-набор для <paramref name="port"/> — только из свежего манифеста текущей точки.</summary>
    public string? PinSet(int port)
    {
        lock (_lock)
        {
            Load();
            // A stale manifest yields null, never an older pin set.
            return _manifest is { } m && m.Fresh(_now()) ? m.PinSet(port) : null;
        }
    }

    /// <summary>Адрес АТС для <paramref name="feature"/> из свежего манифеста;
    /// <paramref name="fallbackHost"/> — имя, если манифест его не задаёт. Фичи нет
    /// или манифест не свежий — <c>null</c>.</summary>
    public PbxWssEndpoint? Endpoint(string feature, string fallbackHost)
    {
        lock (_lock)
        {
            Load();
            var m = HasLocked(feature) ? _manifest : null;
            return m is { } v && v.Fresh(_now())
                ? PbxWssEndpoint.FromManifest(v, fallbackHost, 443)
                : null;
        }
    }

    /// <summary>Фича есть, если её заявил <c>HELLO</c>; до первого <c>HELLO</c> при явном
    /// cloud-SIP признаётся только <see cref="SipWsFeature"/>.</summary>
    private bool HasLocked(string feature) =>
        _features.Contains(feature) || (!_hello && _cloudSip && feature == SipWsFeature);

    // -------- файл: tenant + доверие + манифест + возможности --------

    private void Notify()
    {
        // Слушатель не должен ронять вызывающего.
        try { Changed?.Invoke(); }
        catch (Exception ex) { _log("прямой канал: слушатель: " + ex.GetType().Name); }
    }

    private void Load()
    {
        if (_loaded) return;
        // This is set before reading, so a failing loader or a broken file is not retried.
        // Exceptions other than these two JSON errors reach the caller.
        _loaded = true;                                  // сломанный файл — один раз, и начинаем заново
        try
        {
            var raw = _load();
            if (string.IsNullOrEmpty(raw) || JsonNode.Parse(raw) is not JsonObject o) return;
            _tenant = PaWire.Str(o, "tenant");
            _trust = TransportTrust.FromJson(o["trust"] as JsonObject);
            if (o["features"] is JsonArray fs)
                _features = new HashSet<string>(
                    fs.Select(PaWire.Str).OfType<string>().Where(TransportFeatures.Contains),
                    StringComparer.Ordinal);
            // When the hello flag is absent, a non-empty feature set counts as proof that a HELLO
            // was seen.
            _hello = o["hello"] is JsonValue jv && jv.TryGetValue(out bool h) ? h : _features.Count > 0;
            // Anything other than a JSON true reads as false.
            _cloudSip = o["cloudSip"] is JsonValue cv && cv.TryGetValue(out bool cs) && cs;
            // Манифест поднимают только при уже поднятом доверии и только если он
            // совпадает с тем, что помнит доверие.
            if (PaWire.Str(o, "manifest") is { } token && _trust is not null)
            {
                var body = TransportManifests.PayloadOf(token);
                // The restored manifest is not verified again; it is kept only when its second
                // dot-separated segment equals the payload that trust remembers.
                if (body is not null && _trust.Payload == token.Split('.')[1])
                {
                    _token = token;
                    _manifest = body;
                }
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            _log("прямой канал: файл доверия битый — начинаем заново");
        }
    }

    /// <summary>Записать состояние; ошибка записи только пишется в лог.</summary>
    private void Persist()
    {
        // Format version 1. The tenant key is written even when it is null.
        var o = new JsonObject { ["v"] = 1, ["tenant"] = _tenant };
        if (_trust is not null) o["trust"] = _trust.ToJson();
        if (_token is not null) o["manifest"] = _token;
        // Features are sorted ordinally, so the same set always produces the same file text.
        if (_features.Count > 0) o["features"] = new JsonArray(_features.Order(StringComparer.Ordinal)
            .Select(f => (JsonNode?)f).ToArray());
        if (_hello) o["hello"] = true;
        if (_cloudSip) o["cloudSip"] = true;
        // A failed save leaves the in-memory state changed.
        try { _save(o.ToJsonString()); } catch (Exception ex) { _log("прямой канал: сохранить доверие: " + ex.GetType().Name); }
    }
}
