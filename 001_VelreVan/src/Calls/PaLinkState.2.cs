using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Garvora.Voip;

namespace VelreVan.Calls
{
    /// <summary>
    /// Состояние доверия к одной точке (TransportManifests/TransportTrust):
    /// каким её объявлениям вообще можно верить.
    /// </summary>
    public sealed class PaLinkState
    {
        // Все доступы к полям — под этим замком. Уведомление слушателя идёт
        // после отпускания замка.
        private readonly Lock _lock = new();
        private readonly Func<string?> _load;
        private readonly Action<string> _save;
        private readonly Func<DateTimeOffset> _now;
        private readonly Action<string> _log;

        private string? _tenant;
        private TransportTrust? _trust;
        private string? _token;
        private TransportManifest? _manifest;
        private HashSet<string> _features = new(StringComparer.Ordinal);
        private bool _hello; // получены ли возможности от самой точки (pa-hello)
        private bool _cloudSip; // был ли в брифе ?sip=1 (облако сообщило о SIP) — до нашего hello
        private bool _loaded;
        /// <summary>Возможность точки: SIP через WebSocket.</summary>
        public const string SipWsFeature = "pa-sipws-v1";

        // Известные возможности транспорта; прочие объявления отбрасываются.
        public static readonly IReadOnlySet<string> TransportFeatures = new HashSet<string>(StringComparer.Ordinal)
            { "pa-transport-v1", "pa-sipws-v1", "pa-wss-v1", "pa-turn-v1", "pa-files-v1" };

        public event Action? Changed;

        public PaLinkState(
            Func<string?>? load = null, Action<string>? save = null,
            Func<DateTimeOffset>? now = null, Action<string>? log = null)
        {
            _load = load ?? (() => null);
            _save = save ?? (_ => { });
            _now = now ?? (() => DateTimeOffset.UtcNow);
            _log = log ?? (_ => { });
        }

        public string? Tenant { get { lock (_lock) { Load(); return _tenant; } } }
        public TransportTrust? Trust { get { lock (_lock) { Load(); return _trust; } } }
        public TransportManifest? Manifest { get { lock (_lock) { Load(); return _manifest; } } }
        public IReadOnlySet<string> Features
        {
            get
            {
                // Returns a copy, so callers never see later mutations made under the lock.
                lock (_lock) { Load(); return new HashSet<string>(_features, StringComparer.Ordinal); }
            }
        }

        // ---- переходы (под замком; изменилось ли — чтобы тихо не будить UI) -----------

        /// <summary>
        /// Привязка к точке: другая точка стирает доверие к прежней.
        /// </summary>
        public void Bind(string tenant)
        {
            lock (_lock)
            {
                // Load before comparing; otherwise a persisted tenant would look null and be
                // overwritten without being forgotten.
                Load(); // прочитать ДО сравнения (LazyInit): иначе забудем прежнюю привязку
                if (_tenant == tenant) { return; }
                if (_tenant != null)
                {
                    _log("прямой канал: другая точка — доверие к прежней АТС стёрто");
                }
                _tenant = tenant;
                _trust = null;
                _token = null;
                _manifest = null;
                _features.Clear();
                _hello = false;
                _cloudSip = false;
                Persist();
            }
        }

        /// <summary>Забыть точку и всё доверие к ней.</summary>
        public void Forget()
        {
            lock (_lock)
            {
                Load(); _tenant = null; _trust = null; _token = null;
                _manifest = null; _features.Clear();
                _hello = false; _cloudSip = false;
                Persist();
            }
        }

        /// <summary>
        /// Ключ идентичности точки от облака: новому ключу — новое доверие.
        /// cloudSip — был ли в брифе ?sip=1. Возвращает причину отказа или null.
        /// </summary>
        public string? OfferBootstrap(string identityKey, string? manifest, bool? cloudSip = null)
        {
            string? err = null;
            var changed = false;
            lock (_lock)
            {
                Load();
                if (_tenant is null) { return "no_tenant"; }
                // A different identity key (or no trust yet) restarts trust from scratch. The
                // token, manifest, features and hello all belong to the old identity.
                if (_trust?.Key != identityKey)
                {
                    _trust = TransportTrust.Bootstrap(_tenant, identityKey);
                    _token = null;
                    _manifest = null;
                    _features.Clear();
                    _hello = false; // новая идентичность — прежнее знание о точке недостоверно
                    changed = true;
                    Persist();
                }
                if (cloudSip is bool cs && cs != _cloudSip)
                {
                    _cloudSip = cs;
                    // After hello, the point's own feature list replaces the cloud hint, so
                    // changing cloudSip is not visible to listeners.
                    if (!_hello) { changed = true; } // до hello это меняет видимые возможности
                    Persist();
                }
                // A manifest equal to the accepted token is skipped. A rejected one leaves the
                // earlier manifest in place and returns the reason.
                if (manifest is not null && manifest != _token)
                {
                    err = AcceptLocked(manifest, "облако");
                    changed |= err is null;
                }
            }
            if (changed) { Notify(); }
            return err;
        }

        /// <summary>Манифест от АТС (pa-transport-v1). null — принят, иначе причина отказа.</summary>
        public string? OfferManifest(string token)
        {
            string? err;
            lock (_lock)
            {
                Load();
                // Re-offering the accepted token succeeds without verifying again or notifying.
                if (token == _token) { return null; }
                err = AcceptLocked(token, "АТС");
            }
            if (err is null) { Notify(); }
            return err;
        }

        // --- CALLED ONLY UNDER THE LOCK ---
        private string? AcceptLocked(string token, string from)
        {
            var trust = _trust;
            if (trust is null) { return "no_trust"; }
            // Verification may return updated trust, for example an advanced revision. It is
            // stored only on success.
            var (m, ntrust, reason) = TransportManifests.TryVerify(token, trust, _now());
            if (reason is not null || m is null)
            {
                _log($"прямой канал: манифест ({from}) отвергнут — {reason}");
                return reason;
            }
            _trust = ntrust;
            _token = token;
            _manifest = m;
            _log($"прямой канал: манифест ({from}) принят, rev {m.Rev}, эпоха {m.MachineEpoch}");
            Persist();
            return null;
        }

        // После hello возможности точки заменяются целиком её объявлением.
        public void NoteFeatures(IEnumerable<string> features)
        {
            // Filtered before taking the lock; unknown feature names never enter the set.
            var next = features.Where(TransportFeatures.Contains).ToHashSet(StringComparer.Ordinal);
            lock (_lock)
            {
                Load();
                // Before the first hello the call always proceeds, so that hello gets recorded
                // even if the set is unchanged.
                if (_hello && next.SetEquals(_features)) { return; }
                var before = new HashSet<string>(_features, StringComparer.Ordinal);
                // до hello облачный ?sip=1 уже считался возможностью sipws
                if (!_hello && _cloudSip) { before.Add(SipWsFeature); }
                // True when the visible feature set is unchanged, including a cloud ?sip=1 assumed
                // before hello. Only then is the listener left alone, although the new set is
                // still stored.
                var grew = before.SetEquals(next);
                _features = next;
                _hello = true;
                Persist();
                // видимые возможности не изменились — слушателя не будим
                if (grew) { return; }
            }
            Notify();
        }

        /// <summary>pin-set из принятого манифеста; null — манифеста нет или он устарел (а НЕ «пусто»).</summary>
        public string? PinSet(int port)
        {
            lock (_lock)
            {
                Load();
                // A stale manifest yields null, the same as having no manifest, so callers cannot
                // tell the two apart.
                return _manifest is { } m && m.Fresh(_now()) ? m.PinSet(port) : null;
            }
        }

        /// <summary>
        /// Точка подключения для возможности из свежего манифеста;
        /// null — возможности нет или манифест устарел.
        /// </summary>
        public PbxWssEndpoint? Endpoint(string feature, string fallbackHost)
        {
            lock (_lock)
            {
                Load();
                // The feature must be present, including one inferred from cloud SIP before hello,
                // and the manifest must be fresh at the current time.
                if (!HasLocked(feature) || _manifest is not { } m || !m.Fresh(_now())) { return null; }
                return PbxWssEndpoint.FromManifest(m, fallbackHost, 443);
            }
        }

        // до hello облачный ?sip=1 означает возможность sipws
        private bool HasLocked(string feature) =>
            _features.Contains(feature) || (!_hello && _cloudSip && feature == SipWsFeature);

        private void Notify()
        {
            // A throwing listener is logged by exception type only and does not propagate to the
            // caller that changed state.
            try { Changed?.Invoke(); }
            catch (Exception e) { _log($"прямой канал: слушатель: {e.GetType().Name}"); }
        }

        // ---- хранение ------------------------------------------------------------

        // Вызывается под замком.
        private void Load()
        {
            if (_loaded) { return; }
            // Set before reading, so a failing or corrupt load is not repeated on every access
            // under the lock.
            _loaded = true;
            try
            {
                var text = _load();
                // Empty or non-object stored text leaves the fresh defaults. _loaded is already
                // set, so loading is never retried.
                if (text is not { Length: > 0 } || JsonNode.Parse(text) is not JsonObject o) { return; }
                _tenant = PaWire.Str(o, "tenant");
                _trust = TransportTrust.FromJson(o["trust"] as JsonObject);
                var feats = o["features"] as JsonArray;
                if (feats is not null)
                {
                    _features = feats.Select(n => PaWire.Str(n)).OfType<string>().Where(TransportFeatures.Contains)
                        .ToHashSet(StringComparer.Ordinal);
                }
                // Файл без поля hello: считаем, что hello был, если возможности записаны.
                _hello = o["hello"] is JsonValue hv && hv.TryGetValue<bool>(out var hl)
                    ? hl : _features.Count > 0;
                _cloudSip = o["cloudSip"] is JsonValue cv && cv.TryGetValue<bool>(out var cs) && cs;
                var t = PaWire.Str(o, "manifest");
                if (t is not null && _trust is not null)
                {
                    var m = TransportManifests.PayloadOf(t);
                    // A stored manifest is restored only if its payload segment, the second
                    // dot-separated part, equals the payload the trust last recorded. Otherwise it
                    // is dropped and the trust stays without a manifest.
                    if (m is not null && _trust.Payload == t.Split('.')[1])
                    {
                        _token = t;
                        _manifest = m;
                    }
                }
            }
            catch (Exception e) when (e is System.Text.Json.JsonException or InvalidOperationException)
            {
                _log("прямой канал: файл доверия битый — начинаем заново");
            }
        }

        private void Persist()
        {
            // Version 1 format. Empty features and false flags are omitted, and Load treats a
            // missing value as the default.
            var o = new JsonObject { ["v"] = 1, ["tenant"] = _tenant };
            if (_trust is not null) { o["trust"] = _trust.ToJson(); }
            if (_token is not null) { o["manifest"] = _token; }
            // Sorted ordinally so the saved text does not depend on hash set order.
            if (_features.Count > 0) { o["features"] = new JsonArray([.. _features.Order(StringComparer.Ordinal).Select(f => (JsonNode?)f)]); }
            if (_hello) { o["hello"] = true; }
            if (_cloudSip) { o["cloudSip"] = true; }
            // A failing save is only logged; in-memory state stays changed.
            try { _save(o.ToJsonString()); }
            catch (Exception e) { _log($"прямой канал: сохранить доверие: {e.GetType().Name}"); }
        }
    }
}
