using System.Text.Json.Nodes;
using Garvora.Auth.Contour;
using Garvora.Auth.Sessions;
using Garvora.Core.Config;
using VelreVan.Api;

namespace VelreVan.Discovery;

/// <summary>
/// Хозяин поиска телефонии по брендам связанного аккаунта: выполняет <see cref="DiscoveryEngine"/>
/// по <see cref="PhoneApi"/> над контурами, держит последнее состояние для картинки, помнит
/// отключённые бренды и согласия на облачные контуры, собирает места уже найденных брендов.
///
/// Все поиски — строго один за другим (<see cref="SemaphoreSlim"/>).
/// </summary>
public sealed class BrandHub
{
    private readonly ContourSessions _sessions;
    private readonly Func<BrandCtx, PhoneApi> _apiFor;
    private readonly string? _path;
    private readonly Action<string> _log;
    private JsonObject _doc;
    private readonly object _gate = new();
    private readonly SemaphoreSlim _run = new(1, 1);
    private DiscoveryState _state = new(false, null);
    private PasswordAttempts _attempts = new();

    public BrandHub(ContourSessions sessions, Func<BrandCtx, PhoneApi> apiFor,
        string? statePath, Action<string>? log = null)
    {
        _sessions = sessions;
        _apiFor = apiFor;
        _path = statePath;
        _log = log ?? (_ => { });
        _doc = Load(statePath);
    }

    /// <summary>Последняя сводка.</summary>
    public DiscoveryState State
    {
        get { lock (_gate) { return _state; } }
    }

    /// <summary>Сводка сменилась — UI пересобирает строки. Поток вызова — неизвестен.</summary>
    public event Action? Changed;

    /// <summary>Бренд входа — домен основного сеанса в нижнем регистре; null — основного
    /// сеанса нет.</summary>
    public string? MainBrand
    {
        get
        {
            var s = _sessions.Sessions().FirstOrDefault(s => s.Main);
            return s == null ? null : s.Brand.Domain.ToLowerInvariant();
        }
    }

    /// <summary>Строки бренд-таблицы: бренд входа, подключённые, ждущие входа, отключённые
    /// и ошибочные, у которых есть строки.</summary>
    public IReadOnlyList<BrandOutcome> Visible()
    {
        var main = MainBrand;
        // The main brand is always shown. Error brands are shown only if they have rows.
        return State.All.Where(o => o.Brand == main || o.Status == BrandStatus.Connected
                || o.Status is BrandStatus.NeedsSignIn or BrandStatus.Disconnected
                || (o.Status == BrandStatus.Error && o.RowsOrEmpty.Count > 0))
            .ToList();
    }

    /// <summary>Места дали больше одного бренда: бренды найденных мест плюс
    /// <paramref name="placeBrands"/>.</summary>
    public bool MultiBrand(IEnumerable<string>? placeBrands = null)
    {
        var brands = new HashSet<string>(
            State.WithPlaces.Select(b => b.Brand), StringComparer.Ordinal);
        // Null and empty brands are ignored. Brands are compared ordinally, so case matters.
        if (placeBrands != null) foreach (var b in placeBrands)
            { if (!string.IsNullOrEmpty(b)) brands.Add(b); }
        return brands.Count > 1;
    }

    // ---------- согласие на облачный контур ----------

    private string? Persona => PhonePersona.Of(_sessions.Sessions()).Fingerprint;

    /// <summary>Согласие на облачный контур. Облако основного контура — всегда согласие;
    /// иначе — записанный ответ персоны.</summary>
    public CloudConsent Consent(BrandCircuit cloud)
    {
        // The main contour's own cloud is always granted and never stored.
        if (Contours.CircuitOf(_sessions.MainContour()) == cloud) return CloudConsent.Granted;
        var persona = Persona;
        // Without a persona fingerprint no answer can be looked up, so the result is Unknown.
        if (persona == null) return CloudConsent.Unknown;
        lock (_gate)
        {
            // Answers are stored per persona, then per cloud as "aws" or "yc".
            var v = (_doc["consent"] as JsonObject)?[persona]?[Wire(cloud)]?.GetValue<string>();
            return v switch
            {
                "granted" => CloudConsent.Granted,
                "denied" => CloudConsent.Denied,
                _ => CloudConsent.Unknown
            };
        }
    }

    /// <summary>Контур разрешён, если он не облачный или облако ответило «да».</summary>
    public bool AllowContour(string? contour)
    {
        var side = Contours.CircuitOf(contour);
        return side == null || Consent(side.Value) == CloudConsent.Granted;
    }

    /// <summary>Вопрос о входе в облачную сеть, если на неё ещё нет согласия. Отказ
    /// («не сейчас») спрашивается снова только при <paramref name="includeDeclined"/>.
    /// <c>null</c> — вопроса нет.</summary>
    public (BrandCircuit Cloud, IReadOnlyList<string> Domains)? ConsentQuestion(bool includeDeclined = false)
    {
        var side = Contours.CircuitOf(_sessions.MainContour());
        if (side == null) return null;
        foreach (var cloud in new[] { BrandCircuit.Aws, BrandCircuit.Yc })
        {
            // The main contour's cloud needs no question. At most one cloud is asked, Aws before
            // Yc.
            if (cloud == side) continue;
            var consent = Consent(cloud);
            if (consent == CloudConsent.Granted) continue;
            if (consent == CloudConsent.Denied && !includeDeclined) continue;
            var domains = Brands.OfCircuit(cloud)
                .Select(b => b.Domain.ToLowerInvariant()).Distinct().ToList();
            // A cloud with no known brand domains is never asked about.
            if (domains.Count > 0) return (cloud, domains);
        }
        return null;
    }

    public void SetConsent(BrandCircuit cloud, bool granted)
    {
        var persona = Persona;
        // Without a persona the answer is neither stored nor announced, and Changed is not raised.
        if (persona == null) return;
        lock (_gate)
        {
            var consent = _doc["consent"] as JsonObject ?? new JsonObject();
            _doc["consent"] = consent;
            var p = consent[persona] as JsonObject ?? new JsonObject();
            consent[persona] = p;
            p[Wire(cloud)] = granted ? "granted" : "denied";
            Save();
        }
        _log($"согласие D1 на {Wire(cloud)}: {(granted ? "да" : "не сейчас")}");
        Changed?.Invoke();
    }

    // ---------- отключение бренда ----------

    /// <summary>Бренды, отключённые пользователем.</summary>
    public IReadOnlySet<string> Dismissed()
    {
        lock (_gate)
        {
            var arr = _doc["dismissed"] as JsonArray ?? new JsonArray();
            return arr.Select(n => n?.GetValue<string>()).OfType<string>()
                .ToHashSet(StringComparer.Ordinal);
        }
    }

    /// <summary>Вход в отдельный бренд паролем. Удача снимает отметку «отключён» этого бренда
    /// и запускает поиск заново.</summary>
    public async Task<BrandSignIn> SignInBrandAsync(string brand, string password,
        CancellationToken ct = default)
    {
        var info = Brands.ByDomain(brand);
        // An unknown brand or an empty password fails before any network call.
        if (info == null || password.Length == 0) return BrandSignIn.Error;
        var contour = Contours.Of(info);
        var email = PhonePersona.Of(_sessions.Sessions()).Email;
        if (string.IsNullOrEmpty(email)) return BrandSignIn.Error;
        // A cloud contour without consent is refused before any attempt.
        if (!AllowContour(contour)) return BrandSignIn.NotAllowed;
        AdditionalResult r;
        try { r = await _sessions.SignInAdditionalAsync(contour,
            new AdditionalCredential.Password(email, password), ct).ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _log($"бренд {brand}: вход отдельно — {e.GetType().Name}");
            return BrandSignIn.Error;
        }
        var outcome = SignInOutcome(r);
        _log($"бренд {brand}: вход отдельно — {outcome}");
        if (outcome == BrandSignIn.Ok)
        {
            // The dismissed mark is cleared before the new pass so that pass does not skip the
            // brand. The pass runs with no credential.
            Undismiss(brand);
            await RunAsync(null, ct).ConfigureAwait(false);
        }
        return outcome;
    }

    /// <summary>Исход попытки — внутренняя классификация контура в картину диалога.</summary>
    public static BrandSignIn SignInOutcome(AdditionalResult result) => result switch
    {
        AdditionalResult.Accepted or AdditionalResult.AlreadyMain => BrandSignIn.Ok,
        AdditionalResult.NeedsSignIn { Reason: NeedsSignInReason.WrongPassword } => BrandSignIn.WrongPassword,
        AdditionalResult.NeedsSignIn or AdditionalResult.LinkRequired or AdditionalResult.OtherPerson => BrandSignIn.NeedsMore,
        AdditionalResult.NoAccount => BrandSignIn.NoAccount,
        AdditionalResult.NotAllowed => BrandSignIn.NotAllowed,
        _ => BrandSignIn.Error,
    };

    /// <summary>Предлагать ли вход в бренд — только когда он ждёт пароля или входа.</summary>
    public static bool SignInOffered(BrandOutcome? o) =>
        o?.Status is BrandStatus.NeedsSignIn;

    /// <summary>Отключить бренд: отметить его, показать строку «Отключён» без строк и выйти
    /// из его контура, если тот не основной и на нём не осталось подключённых брендов.</summary>
    public async Task DisconnectBrandAsync(string brand, CancellationToken ct = default)
    {
        // The mark is saved first because discovery reads Dismissed live through its ports.
        SetDismissed(brand, true);
        var info = Brands.ByDomain(brand);
        var contour = info == null ? null : Contours.Of(info);
        var s = State;
        var brands = s.All.Select(o => o.Brand == brand
                ? o with { Status = BrandStatus.Disconnected, Rows = Array.Empty<ReachRow>() }
                : o)
            .ToList();
        Set(s with { Brands = brands });
        // Sign out only from a contour other than the main one, and only if no other brand on it
        // is still Connected. The list is checked after this brand was marked Disconnected, so the
        // brand itself never counts.
        if (contour != null && contour != _sessions.MainContour()
            && !brands.Any(o => o.Contour == contour && o.Status == BrandStatus.Connected))
        {
            try { await _sessions.SignOutAsync(contour, ct).ConfigureAwait(false); }
            catch (Exception e) when (e is not OperationCanceledException)
            { _log($"выход из контура: {e.Message}"); }
        }
        _log($"ПК отключён от бренда {brand}");
    }

    /// <summary>Снять отметку «отключён» с бренда.</summary>
    public void Undismiss(string brand) => SetDismissed(brand, false);

    private void SetDismissed(string brand, bool on)
    {
        lock (_gate)
        {
            // Dismissed takes _gate again. Monitor locks are reentrant on the same thread, so this
            // read-modify-write stays under one lock.
            var set = Dismissed().ToHashSet(StringComparer.Ordinal);
            // Adding a brand that is already dismissed, or removing one that is not, changes
            // nothing and skips the file write.
            if (!(on ? set.Add(brand) : set.Remove(brand))) return;
            // Sorted ordinal order keeps the saved array stable between writes.
            _doc["dismissed"] = new JsonArray(set.OrderBy(x => x, StringComparer.Ordinal)
                .Select(x => (JsonNode?)JsonValue.Create(x)).ToArray());
            Save();
        }
    }

    /// <summary>Подключить бренд снова: снять его отметку, убрать строку «Отключён»
    /// и поднять поиск.</summary>
    public async Task<DiscoveryState> ReconnectAsync(string brand, CancellationToken ct = default)
    {
        Undismiss(brand);
        var s = State;
        // Only this brand's Disconnected row is removed, and its other rows stay.
        Set(s with { Brands = s.All.Where(o => o.Brand != brand || o.Status != BrandStatus.Disconnected).ToList() });
        _log($"бренд {brand}: подключить снова");
        return await RunAsync(null, ct).ConfigureAwait(false);
    }

    // ---------- жизненный цикл ----------

    /// <summary>Пустить поиск контурной машиной (<see cref="DiscoveryEngine"/>). Если после
    /// прохода бренд ждёт уже данного согласия — при пароле проход повторяется; оставшиеся
    /// такие бренды встают в «нужен вход». <paramref name="credential"/> — <c>null</c>:
    /// без учётных данных.</summary>
    public async Task<DiscoveryState> RunAsync(DiscoveryCredential? credential = null,
        CancellationToken ct = default)
    {
        // Поиски — строго один за другим.
        await _run.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var prev = State;
            // Running is published before the pass so the UI can show progress. The pass starts
            // from the previous state.
            Set(prev with { Running = true });
            var ports = new ContourDiscoveryPorts(_sessions, _apiFor,
                target => Consent(target), Dismissed);
            DiscoveryState final;
            try
            {
                var credential0 = credential ?? new DiscoveryCredential.None();

                final = await new DiscoveryEngine(ports)
                    .RunAsync(credential0, prev, _attempts, null, ct).ConfigureAwait(false);
                // A pass can end with a brand in ConsentNeeded whose cloud is already granted, for
                // example when consent was given while the pass ran. Only a password can use that
                // consent, so exactly one more pass runs, starting from the first pass's result.
                if (ConsentArrived(final) && credential0 is DiscoveryCredential.Password)
                {
                    final = await new DiscoveryEngine(ports)
                        .RunAsync(credential0, final, _attempts, null, ct).ConfigureAwait(false);
                }
                // Whatever still waits on a granted consent becomes NeedsSignIn with reason
                // "no_credentials", so the table offers a sign-in instead of a consent question
                // that is already answered.
                if (ConsentArrived(final))
                    final = final with { Brands = final.All
                        .Select(o => Awaits(o) ? o with { Status = BrandStatus.NeedsSignIn,
                                                          Reason = "no_credentials" } : o)
                        .ToList() };
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                _log($"поиск брендов: {e.Message}");
                // On failure the previous brands are kept, and only Running is cleared.
                final = prev with { Running = false };
            }
            _log("бренды: " + string.Join(", ", final.All.Select(o =>
                $"{o.Brand}={BrandStatusWire.Wire(o.Status)}")));
            Set(final with { Running = false });
            return final;
        }
        finally { _run.Release(); }
    }

    /// <summary>Бренд ждёт согласия, которое облако уже дало.</summary>
    private bool Awaits(BrandOutcome o)
        => o.Status == BrandStatus.ConsentNeeded
            && Contours.CircuitOf(o.Contour) is var cloud && cloud != null
            && Consent(cloud.Value) == CloudConsent.Granted;

    private bool ConsentArrived(DiscoveryState s) => s.All.Any(Awaits);

    /// <summary>Места брендов с местами, кроме основного: по пакетам владельцев
    /// (<see cref="DiscoveryPlaces.OwnerBatches"/>), без повторов ключа. Ошибка бренда
    /// пишется в журнал, и его места остаются теми, что успели прийти.</summary>
    public async Task<IReadOnlyDictionary<string, IReadOnlyList<PhonePlace>>>
        OtherPlacesAsync(string deviceId, PhoneSsClient client, CancellationToken ct = default)
    {
        var main = MainBrand;
        var outp = new Dictionary<string, IReadOnlyList<PhonePlace>>(StringComparer.Ordinal);
        foreach (var o in State.WithPlaces.Where(o => o.Brand != main))
        {
            var info = Brands.ByDomain(o.Brand);
            // A brand with no known domain gets no entry at all.
            if (info == null) continue;
            var api = _apiFor(BrandCtx.Of(info,
                (contour, force, ct) => _sessions.IdTokenAsync(contour, force, ct)));
            var all = new List<PhonePlace>();
            try
            {
                var batches = DiscoveryPlaces.OwnerBatches(o, exclude: "");
                // With no owner batches, one request is made with no key filter.
                if (batches.Count == 0) batches = new[] { (IReadOnlyList<string>)Array.Empty<string>() };
                foreach (var keys in batches)
                {
                    var part = await api.PhonePlacesAsync(deviceId, client, ct,
                        keys.Count > 0 ? keys : null).ConfigureAwait(false);
                    if (part != null) all.AddRange(part.Places);
                }
            }
            catch (Exception e) when (e is not OperationCanceledException)
            { _log($"места {o.Brand}: {e.Message}"); }
            // Duplicate keys across batches are dropped, and the first place wins. After an error,
            // the places already received stay, and the brand still gets an entry, possibly empty.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            outp[o.Brand] = all.Where(p => seen.Add(p.Key)).ToList();
        }
        return outp;
    }

    /// <summary>Сброс памяти прогона: попытки паролей, отключённые бренды и состояние.</summary>
    public void Reset()
    {
        _attempts = new PasswordAttempts();
        lock (_gate)
        {
            // Only the dismissed marks are cleared, and consent answers survive. The file is
            // written only if the key existed.
            if (_doc.Remove("dismissed")) Save();
        }
        Set(new DiscoveryState(false, null));
    }

    // ---------- внутреннее ----------

    private void Set(DiscoveryState s)
    {
        lock (_gate) _state = s;
        // Changed is raised outside the lock, on the caller's thread, so handlers can read State
        // without blocking.
        Changed?.Invoke();
    }

    /// <summary>
    /// Every circuit other than Yc is written as "aws".
    /// </summary>
    private static string Wire(BrandCircuit c) => c == BrandCircuit.Yc ? "yc" : "aws";

    private static JsonObject Load(string? path)
    {
        try
        {
            // A missing file, unreadable text or a non-object root starts an empty document. Other
            // exceptions propagate.
            if (path != null && File.Exists(path)
                && JsonNode.Parse(File.ReadAllText(path)) is JsonObject o) return o;
        }
        catch (Exception e) when (e is IOException or System.Text.Json.JsonException
                                   or UnauthorizedAccessException) { }
        return new JsonObject();
    }

    /// <summary>Атомарная запись (временный файл + переименование).</summary>
    private void Save()
    {
        if (_path == null) return;
        try
        {
            // The temp file plus overwrite move means readers never see a half-written file. A
            // failed write is only logged, and the in-memory document keeps the change.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, _doc.ToJsonString());
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { _log($"brands.json: {e.Message}"); }
    }
}
