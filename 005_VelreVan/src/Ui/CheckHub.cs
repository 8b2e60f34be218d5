using System.Runtime.CompilerServices;
using VelreVan.Api;
using VelreVan.Calls;
using VelreVan.Check;
using Voip = Garvora.Voip;
using Garvora.Core.Support;

namespace VelreVan.Ui;

/// <summary>Связь проверок с живой линией телефона: занятость для проверки, статус звонка,
/// последний входящий.</summary>
public sealed class CheckHub : ICheckLine
{
    /// <summary>
    /// A weak table keyed by the host, so a hub lives exactly as long as its PhoneHost window and
    /// is not created twice for it.
    /// </summary>
    private static readonly ConditionalWeakTable<PhoneHost, CheckHub> All = new();

    /// <summary>Один хаб на окно <see cref="PhoneHost"/>; при каждом обращении привязывает движок,
    /// если он уже появился.</summary>
    public static CheckHub For(PhoneHost host)
    {
        CheckHub hub = All.GetValue(host, h => new(h));
        // Binding is retried on every lookup because the engine can appear after the hub was first
        // created.
        hub.Bind();
        return hub;
    }

    private readonly PhoneHost _host;
    private PhoneEngine? _engine;
    private string? _lastIncoming;
    private long _registeredAt;
    private bool _wasRegistered;

    private CheckHub(PhoneHost host)
    {
        _host = host;
        Sound = new SoundCheck(this, () => Environment.TickCount64, () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), Task.Delay);
        Incoming = new IncomingCheck(this, () => Environment.TickCount64, Task.Delay);
        Sound.Changed += () => Changed?.Invoke();
        Incoming.Changed += () => Changed?.Invoke();
        Sound.LoopMeasured += rep =>
        {
            // после измерения петли — отчет устройства
            DeviceReports.For(host).ReportAsync("check");
        };
    }

    /// <summary>Проверка звука.</summary>
    public SoundCheck Sound { get; }
    /// <summary>Проверка входящего звонка.</summary>
    public IncomingCheck Incoming { get; }

    /// <summary>Идет запрос «Позвони мне».</summary>
    public bool CallMeBusy { get; private set; }

    /// <summary>Состояние проверок изменилось: перерисовать строку.</summary>
    public event Action? Changed;

    private void Bind()
    {
        // Binds only once: a second subscription would double the IncomingCall and Changed
        // handlers.
        if (_engine != null || _host.Engine is not { } e) { return; }
        _engine = e;
        e.IncomingCall += c => _lastIncoming = c.Id;
        e.Changed += () =>
        {
            // отметка момента, когда линия зарегистрировалась
            bool reg = e.Line.Registered;
            // The time is stamped only on the transition from unregistered to registered, so
            // repeated Changed events while registered keep the original moment.
            if (reg && !_wasRegistered) { _registeredAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }
            _wasRegistered = reg;
        };
        // The Changed handler sees only later transitions, so a line that is already registered at
        // bind time is stamped here.
        if (e.Line.Registered)
        {
            _wasRegistered = true;
            _registeredAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
    }

    /// <summary>Занят: на телефоне есть активный звонок.</summary>
    public bool Busy
    {
        // False, not an exception, when no engine is bound yet.
        get => _engine?.Calls.Any(c => c.IsActive) == true;
    }

    /// <summary>Активный звонок с таким id.</summary>
    public PhoneCallView? ActiveCall(string id) => _engine?.Calls.FirstOrDefault(c => c.Id == id && c.IsActive);

    /// <summary>Id последнего входящего звонка.</summary>
    public string? LastIncomingId => _lastIncoming;

    /// <summary>Набрать тестовый звонок.</summary>
    public string? Dial(string code) => _engine?.Dial(code, null, "soundcheck");

    /// <summary>Положить тестовый звонок.</summary>
    public void Hangup(string id) => _engine?.Hangup(id);

    public IEchoLoopMeter? EchoLoopMeter(string callId)
        => _engine?.EchoLoopMeter(callId, m => _host.Log.Info("check", m));

    /// <summary>Когда линия последний раз зарегистрировалась (мс Unix).
    /// 0 - телефон не был зарегистрирован.</summary>
    public long RegisteredAtMs => _registeredAt;

    /// <summary>Медиастатистика звонка.</summary>
    public Task<Voip.MediaStats?> CallStatsAsync(string callId) => _engine?.StatsAsync(callId) ?? Task.FromResult<Voip.MediaStats?>(null);

    /// <summary>Зарегистрирована ли линия для тестового звонка; null — нет учетной записи или движка.</summary>
    public bool? CallTestLine
    {
        get
        {
            // Binds before reading, so an engine created since the last lookup is seen here.
            Bind();
            // Null means "cannot tell" (no account or engine), which differs from false, "known to
            // be unregistered".
            if (_host.Connector.Account != null && _engine != null) { return _engine.Line.Registered; }
            return null;
        }
    }

    /// <summary>Можно запускать проверку звука: есть учетная запись и движок, телефон не занят,
    /// проверка звука не идет.</summary>
    public bool SoundAllowed => _host.Connector.Account != null && _engine != null && Busy == false
        && Sound.Run?.Active != true;

    /// <summary>Тестовый звонок на *43 с итогом в журнале.</summary>
    public async Task<CallTestRun?> CallTestAsync(CancellationToken ct)
    {
        Bind();
        // Without an engine there is nothing to dial, so no log line is written and null is
        // returned.
        if (_engine == null) { return null; }
        _host.Log.Info("check", "тестовый звонок: *43");
        // A null result means the phone was busy with a call or a sound check; the log below
        // relies on that.
        CallTestRun? r = await Sound.CallTestAsync(ct);
        _host.Log.Info("check", r == null ? "тестовый звонок: занято (звонок или проверка звука)"
            : "тестовый звонок: " + (r.NoConnect ? "не соединился" : $"{r.Stats.Seconds} с, rx {r.Stats.RxSeconds} с, tx {r.Stats.TxSeconds} с")
              + (r.FullWindow ? "" : " · прервано") + (r.Loop is { } lp ? " · " + lp.Summary : ""));
        return r;
    }

    /// <summary>Запросить входящий звонок на это устройство. Результат: принято или ошибка.</summary>
    public async Task<(bool Ok, Exception? Error)> CallMeAsync()
    {
        // Guards against a second request while one is pending; also quietly refuses when there is
        // no account.
        if (CallMeBusy || _host.Connector.Account == null) { return (false, null); }
        CallMeBusy = true;
        // Raised so the row can show the busy state before the network request starts.
        Changed?.Invoke();
        // последний входящий до запроса
        string before = Incoming.LastIncomingId();
        try
        {
            (PhoneLinecheck? res, Exception? err) = await IncomingCheck.CallMeAsync(
                () => VelreVan.Calls.PaCallActions.LinecheckAsync(_host.Ops, _host.Connector.DeviceId),
                () => RegisteredAtMs, () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), Task.Delay);
            // A result means the request was accepted; the ring plan falls back to the last known
            // status when the reply carries none.
            if (res is { })
            {
                PhoneRingPlan? ring = res.RingPlan ?? _host.Connector.LastStatus?.RingPlan;
                _host.Log.Info("check", "позвони мне: принято (" + res.CommandId + ")"
                    + (ring?.Included == false ? " · вне плана обзвона" : ""));
                // The incoming id taken before the request lets the check tell the new ring apart
                // from an older one.
                Incoming.Started(before, ring?.Included == false);
                return (true, null);
            }
            // API errors are logged by status and code, other errors by message.
            _host.Log.Warn("check", "позвони мне: " + (err is PhoneApiException pe
                ? $"{pe.Status} {pe.Code}" : err?.Message));
            Incoming.Failed();
            return (false, err);
        }
        finally { CallMeBusy = false; Changed?.Invoke(); }
    }
}
