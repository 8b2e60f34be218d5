/*
 * Queues device reports, sends them to the cloud in order, and keeps the cloud's last reply
 * (health, problems, support code, next interval) for the UI. Every report goes through
 * EnqueueAsync, which gathers facts, binds the owner, offers the body to the outbox, saves and
 * then calls FlushAsync. A reply can carry a diagnostic request, which HandleDiagAsync runs as a
 * remote check or log upload, tracks in the journal and feeds back as another report. State is
 * read from storage once and saved after each change, and the _epoch counter makes any await that
 * spans a reset drop its result.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using VelreVan.Api;
using VelreVan.UiModel;

namespace VelreVan.Diag;

public sealed class DeviceReporter {
  /// <summary>
  /// Used until the cloud sends its own interval: 21600 seconds is six hours, and Reset restores
  /// it.
  /// </summary>
  public const int DefaultNextReportSec = 21600;

  private readonly Func<JsonObject, CancellationToken, Task<PhoneDeviceReportResult>> _send;
  private readonly Func<CancellationToken, Task<Facts?>> _facts;
  /// <summary>
  /// Throttles reg_error reports; it is built with 6 and 3600 * 1000 ms (one hour) and is asked at
  /// the current time by ReportAsync.
  /// </summary>
  private readonly RateWindow _regErrors;
  private ReportOutbox _outbox;
  private RemoteJournal _journal;
  private bool _loaded;
  /// <summary>
  /// Set while a FlushAsync loop runs, so a second call returns at once; an item offered meanwhile
  /// is picked up by the running loop's Peek.
  /// </summary>
  private bool _flushing;
  /// <summary>
  /// Owner the queue belongs to; it is restored by Load and replaced only through BindOwner or
  /// Reset.
  /// </summary>
  private string? _owner;
  /// <summary>
  /// Generation counter: each Reset increments it, and async paths capture it before awaiting and
  /// abandon their results if it has changed.
  /// </summary>
  private int _epoch;

  public sealed record Facts(ReportScope Scope, PcFacts Pc, EngineFacts Engine,
    JsonObject? Transport = null, JsonObject? EchoLoop = null, JsonObject? Answer = null);
  private readonly (string App, string Version) _app;
  private readonly Func<long> _nowMs;
  private readonly Func<string, CancellationToken, Task<PhoneCheckRun>>? _runRemote;
  private readonly Func<string?>? _load;
  private readonly Action<string>? _save;
  private readonly Action<string>? _log;
  private readonly Func<CancellationToken, Task<DiagnosticsSent>>? _sendLog;
  private readonly Func<string?>? _currentOwner;

  public DeviceReporter(Func<JsonObject, CancellationToken, Task<PhoneDeviceReportResult>> send,
      Func<CancellationToken, Task<Facts?>> facts, (string App, string Version) app,
      Func<long> nowMs, Func<string, CancellationToken, Task<PhoneCheckRun>>? runRemote = null,
      Func<string?>? load = null, Action<string>? save = null, Action<string>? log = null,
      Func<CancellationToken, Task<DiagnosticsSent>>? sendLog = null,
      Func<string?>? currentOwner = null) {
    _send = send;
    _facts = facts;
    _app = app;
    _nowMs = nowMs;
    _runRemote = runRemote;
    _load = load;
    _save = save;
    _log = log;
    _sendLog = sendLog;
    _currentOwner = currentOwner;
    _regErrors = new RateWindow(6, 3600 * 1000L);
    _outbox = new ReportOutbox();
    _journal = new RemoteJournal();
    Problems = Array.Empty<PhoneReportProblem>();
    NextReportSec = DefaultNextReportSec;
  }

  public event Action? Changed;

  public long? LastSentAtMs { get; private set; }
  public string? Health { get; private set; }
  public IReadOnlyList<PhoneReportProblem> Problems { get; private set; }
  public string? SupportCode { get; private set; }
  public int NextReportSec { get; private set; }
  public PhoneCheckRun? LastRun { get; private set; }
  /// <summary>
  /// Both properties call Load first, so reading them before any report restores the saved queue
  /// and journal.
  /// </summary>
  public int Queued { get { Load(); return _outbox.Count; } }
  public IReadOnlyList<RemoteJournal.Entry> Remote { get { Load(); return _journal.Entries; } }

  // ежесуточный отчёт по таймеру периодики опирается на то же время, чем считался
  // интервал от облака: периодика и отчёт не расходятся.
  public bool PeriodicDue(long now) => LastSentAtMs is not { } at || now - at >= NextReportSec * 1000L;

  public async Task ReportAsync(string trigger, CancellationToken ct = default) {
    // Only reg_error is throttled; when the window refuses, the report is dropped and never
    // queued.
    if (trigger == "reg_error" && !_regErrors.TryAcquire(_nowMs())) return;
    await EnqueueAsync(trigger, null, null, ct);
  }

  public Task CheckFinishedAsync(PhoneCheckRun run, CancellationToken ct = default) {
    LastRun = run;
    Changed?.Invoke();
    // A run tied to a remote request is reported with trigger remote and its request id, and a
    // local run with check.
    return EnqueueAsync(run.RequestId is null ? "check" : "remote", run, run.RequestId, ct);
  }

  public Task SupportSentAsync(string diagId, CancellationToken ct = default) =>
    EnqueueAsync("support", null, null, ct, new SupportRef(diagId, _nowMs()));

  private async Task EnqueueAsync(string trigger, PhoneCheckRun? run, string? requestId,
      CancellationToken ct, SupportRef? support = null) {
    Load();
    // Captured before awaiting facts: if Forget or an owner change runs meanwhile, the epoch
    // differs and the report is discarded, as it is for null facts.
    var epoch = _epoch;
    var facts = await _facts(ct);
    if (facts is null || epoch != _epoch) return;
    // Binding before Offer means a report for a new owner first clears the previous owner's queue
    // and reply.
    BindOwner(facts.Scope.OwnerId);
    var now = _nowMs();
    // run ?? LastRun lets reports from other triggers still carry the most recent check.
    _outbox.Offer(now, DeviceReportBody.Build(facts.Scope, trigger, now,
      _app, facts.Pc, facts.Engine, run, run ?? LastRun, requestId, support,
      facts.Transport, facts.EchoLoop, facts.Answer));
    // Saved before sending, so the queued report survives a failed flush or a restart.
    Persist();
    await FlushAsync(ct);
  }

  public async Task FlushAsync(CancellationToken ct = default) {
    Load();
    // без действующей сессии очередь не уходит — отчёт чужого кабинета не улетает
    // в облако нового.
    if (_currentOwner is not null) {
      // When a non-null owner comes back, it is bound first, which may clear a queue held for
      // another owner.
      var owner = _currentOwner();
      if (owner is null) return;
      BindOwner(owner);
    }
    if (_flushing) return;
    _flushing = true;
    var epoch = _epoch;
    PhoneDiagRequest? request = null;
    try {
      while (_outbox.Peek() is { } item) {
        // Items stamped with another owner are dropped unsent; items without an ownerId are sent.
        if (_owner is not null && OwnerOf(item.Body) is { } body && body != _owner) {
          _log?.Invoke("отчёт другого кабинета не отправлен");
          _outbox.Remove(item);
          continue;
        }
        PhoneDeviceReportResult result;
        try {
          result = await _send(item.Body, ct);
        }
        catch (PhoneApiException e) when (e.Offline || e.Status == 429 || e.Status >= 500) {
          _log?.Invoke($"отчёт отложен: {e.Status} {e.Code}");
          break; // повтор — по таймеру
        }
        catch (PhoneApiException e) when (epoch == _epoch) {
          _log?.Invoke($"отчёт отвергнут: {e.Status} {e.Code}");
          _outbox.Remove(item);
          MarkRemote(item.Body, RemoteJournal.States.Failed);
          continue;
        }
        // Returning here still runs finally, which skips Persist for the changed epoch.
        if (epoch != _epoch) return; // вышли из кабинета: эти сведения не могут дописать старую базу
        _outbox.Remove(item);
        LastSentAtMs = _nowMs();
        Health = result.Health;
        Problems = result.ProblemList;
        // A reply without a support code keeps the previous one, and NextReportSec changes only
        // when the reply has a value.
        SupportCode = result.SupportCode ?? SupportCode;
        if (result.NextReportSec is { } sec) NextReportSec = sec;
        if (result.Warnings is { Count: > 0 })
          _log?.Invoke("отчёт: " + string.Join("; ", result.Warnings));
        MarkRemote(item.Body, RemoteJournal.States.Sent);
        // Only the last diagnostic request seen in this pass is kept, and it is handled after the
        // loop ends.
        if (result.DiagRequest is { } r) request = r;
      }
    }
    catch (PhoneApiException) when (epoch != _epoch) {
      // кабинет сменился посередине: ответ старого облака не записывается поверх нового состояния
    }
    finally {
      _flushing = false;
      // Skipped after an epoch change, leaving the saved state to the reset that caused it.
      if (epoch == _epoch) Persist();
      Changed?.Invoke();
    }
    if (request is not null && epoch == _epoch) await HandleDiagAsync(request, ct);
  }

  // выход из кабинета стирает очередь, журнал удалённых запросов и последний ответ облака
  public void Forget() {
    // Reset bumps the epoch, so flushes and remote runs still in flight discard their results.
    Load();
    Reset();
    Persist();
    Changed?.Invoke();
  }

  // вход в кабинет сменил владельца очереди: отчёты прежнего кабинета и — главное —
  // последний ответ его облака (SupportCode, последняя проверка) стираются, чтобы
  // новый кабинет не наследовал чужое
  public void BindOwner(string? ownerId) {
    Load();
    // Null ids and the current owner are no-ops, so binding the same owner again keeps the queue.
    if (ownerId is null || ownerId == _owner) return;
    // Foreign when a different owner was bound or any queued body names another owner; for
    // example, with no owner bound, a queued body for A and ownerId B, the queue is reset.
    var foreign = _owner is not null
                  || _outbox.Entries.Any(item => OwnerOf(item.Body) is { } body && body != ownerId);
    if (foreign) {
      _log?.Invoke("отчёт устройства: другой кабинет — очередь и ответ облака прежнего стёрты");
      Reset();
    }
    // Saved even when nothing was reset, so the owner survives a restart.
    _owner = ownerId;
    Persist();
    if (foreign) Changed?.Invoke();
  }

  private void Reset() {
    // Bumping the epoch makes every captured epoch stale; the interval returns to the default.
    _epoch++;
    _owner = null;
    _outbox = new ReportOutbox();
    _journal = new RemoteJournal();
    LastSentAtMs = null;
    Health = null;
    Problems = Array.Empty<PhoneReportProblem>();
    SupportCode = null;
    NextReportSec = DefaultNextReportSec;
    LastRun = null;
  }

  /// <summary>
  /// A missing, non-string or empty ownerId yields null, which the owner checks treat as belonging
  /// to no owner.
  /// </summary>
  private static string? OwnerOf(JsonObject body) =>
    body["ownerId"] is JsonValue v && v.TryGetValue<string>(out var id) && id.Length > 0 ? id : null;

  public async Task HandleDiagAsync(PhoneDiagRequest request, CancellationToken ct = default) {
    Load();
    var now = _nowMs();
    // Expired requests and ids already in the journal are ignored, so a request repeated across
    // replies runs once.
    if (request.Expired(now) || _journal.Has(request.Id)) return;
    if (request.Kind == "log") {
      await HandleLogAsync(request, now, ct);
      return;
    }
    // Unknown kinds, and checks when no runner was given, are journaled as Failed at once.
    if (request.Kind != "checks" || _runRemote is null) {
      _journal.Put(new RemoteJournal.Entry(request.Id, request.Kind,
        request.AtMs ?? now, RemoteJournal.States.Failed));
      Persist();
      Changed?.Invoke();
      return;
    }
    // Running is saved and announced before the check starts, so it shows while the check runs.
    _journal.Put(new RemoteJournal.Entry(request.Id, request.Kind,
      request.AtMs ?? now, RemoteJournal.States.Running));
    Persist();
    Changed?.Invoke();
    var epoch = _epoch;
    PhoneCheckRun? run = null;
    try {
      run = await _runRemote(request.Id, ct);
    }
    catch (Exception e) when (e is not OperationCanceledException) { _log?.Invoke("удалённая проверка: " + e.Message); }
    // Failures other than cancellation leave run null and are journaled as Failed below;
    // cancellation propagates with the entry still Running.
    if (epoch != _epoch) return;
    if (run is null) {
      _journal.Put(new RemoteJournal.Entry(request.Id, request.Kind,
        request.AtMs ?? now, RemoteJournal.States.Failed));
      Persist();
      Changed?.Invoke();
      return;
    }
    // The verdict is recorded while the state stays Running; MarkRemote sets Sent or Failed when
    // the report carrying this request id is answered.
    _journal.Put(new RemoteJournal.Entry(request.Id, request.Kind,
      request.AtMs ?? now, RemoteJournal.States.Running, run.Verdict));
    await CheckFinishedAsync(run with { RequestId = request.Id }, ct);
  }

  // журнал по запросу помощника: он просит, и после выгрузки у него есть код журнала
  private async Task HandleLogAsync(PhoneDiagRequest request, long now, CancellationToken ct) {
    // The request's own time is preferred for the journal entry, falling back to the handling
    // time.
    var at = request.AtMs ?? now;
    if (_sendLog is null) {
      _journal.Put(new RemoteJournal.Entry(request.Id, request.Kind, at, RemoteJournal.States.Failed));
      Persist();
      Changed?.Invoke();
      return;
    }
    _journal.Put(new RemoteJournal.Entry(request.Id, request.Kind, at, RemoteJournal.States.Running));
    Persist();
    Changed?.Invoke();
    var epoch = _epoch;
    DiagnosticsSent? sent = null;
    // As with checks, errors other than cancellation become a null result and a Failed entry.
    try { sent = await _sendLog(ct); }
    catch (Exception e) when (e is not OperationCanceledException) { _log?.Invoke("журнал администратору: " + e.Message); }
    if (epoch != _epoch) return;
    if (sent is null) {
      _journal.Put(new RemoteJournal.Entry(request.Id, request.Kind, at, RemoteJournal.States.Failed));
      Persist();
      Changed?.Invoke();
      return;
    }
    _log?.Invoke($"журнал выгружен: diag={sent.DiagId}, частей {sent.Parts}");
    // The upload is reported as a remote report with the request id and a support reference tagged
    // log, so its diag id reaches the cloud.
    await EnqueueAsync("remote", null, request.Id, ct, new SupportRef(sent.DiagId, _nowMs(), "log"));
  }

  private void MarkRemote(JsonObject body, RemoteJournal.States state) {
    // Bodies without a string requestId, or whose id is not in the journal, change nothing.
    if (body["requestId"] is not JsonValue rv || !rv.TryGetValue<string>(out var id)) return;
    if (_journal.State(id) is null) return;
    var entry = _journal.Entries.First(x => x.Id == id);
    _journal.Put(entry with { State = state });
  }

  private void Load() {
    if (_loaded) return;
    // Set before reading, so a failed or partial read is not retried and later calls keep whatever
    // was restored.
    _loaded = true;
    try {
      var raw = _load?.Invoke();
      // Empty or non-object storage keeps the defaults.
      if (raw is not { Length: > 0 } || JsonNode.Parse(raw) is not JsonObject j) return;
      _outbox = ReportOutbox.Decode(j["outbox"]?.GetValue<string>());
      _journal = RemoteJournal.Decode(j["journal"]?.GetValue<string>());
      LastSentAtMs = j["lastSentAt"]?.GetValue<long>();
      SupportCode = j["supportCode"]?.GetValue<string>();
      _owner = j["owner"]?.GetValue<string>();
      // A missing or non-positive interval keeps the current value.
      if (j["nextReportSec"]?.GetValue<int>() is { } sec && sec > 0) NextReportSec = sec;
    }
    catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException) {
      // Only parse and type errors are caught here; other exceptions from the load callback
      // propagate.
      _log?.Invoke("состояние отчёта не прочитано: " + e.Message);
    }
  }

  private void Persist() {
    // Without a save callback the state lives only in memory.
    if (_save is null) return;
    var obj = new JsonObject {
      ["outbox"] = _outbox.Encode(),
      ["journal"] = _journal.Encode(),
      ["nextReportSec"] = NextReportSec,
    };
    // Null values are left out, so Load leaves them null on the next start.
    if (LastSentAtMs is { } at) obj["lastSentAt"] = at;
    if (SupportCode is not null) obj["supportCode"] = SupportCode;
    if (_owner is not null) obj["owner"] = _owner;
    _save(obj.ToJsonString());
  }
}
