using System.IO;
using System.Windows.Threading;
using Garvora.Auth.UI;
using Garvora.Core.Support;
using VelreVan.Calls;
using VelreVan.Device;
using VelreVan.Platform;
using VelreVan.Push;
using VelreVan.Tasks;
using VelreVan.Ui.Tasks;
using Windows.Networking.PushNotifications;
using Garvora.Platform;

namespace VelreVan.Ui;

/// <summary>
/// Inbound wakeups for calls when the app is not running, or not ringing.
/// </summary>
/// <remarks>
/// Registers this device's push endpoint with the switch, turns incoming
/// pushes into engine actions and owns the wait deadline after a wake
/// push, reporting the call as missed when no invite arrives in time
/// (see <see cref="PhoneWakeFlow"/>).
/// </remarks>
internal sealed class PhoneWake : IDisposable
{
    /// <summary>The MSIX identity, whose family name keys the endpoints.</summary>
    public const string IdentityName = "EvsaBex.VelreVan";

    private readonly PhoneHost _host;
    private readonly ICoreLog _log;
    private readonly Dispatcher _ui;
    private readonly Action<string> _removeWakeToast;
    private readonly Action _missed;
    private readonly Action<string> _answerRinging;
    private readonly Action<PbxEventPush, PbxEventAction> _pbxEvent;
    private readonly EntraPushChannel? _push;
    private readonly PhonePushRegistrar _registrar;
    /// <summary>
    /// Holds at most one invite timer per call id, and ids match exactly. Every access runs on the
    /// UI dispatcher.
    /// </summary>
    private readonly Dictionary<string, DispatcherTimer> _waits = new(StringComparer.Ordinal);

    /// <summary>Drops repeated PBX event pushes.</summary>
    private readonly PbxEventDedup _events = new();

    public PhoneWake(
        PhoneHost host,
        ICoreLog log,
        Dispatcher ui,
        Action<string> removeWakeToast,
        Action missed,
        Action<string> answerRinging,
        Action<PbxEventPush, PbxEventAction> pbxEvent)
    {
        _host = host;
        _log = log;
        _ui = ui;
        _removeWakeToast = removeWakeToast;
        _missed = missed;
        _answerRinging = answerRinging;
        _pbxEvent = pbxEvent;
        Flow = new PhoneWakeFlow(
            new PushCallBook(null, 12_000, 600_000, 20_000), null,
            m => log.Info("wake", m), host.WakeTraces);
        // Only a live WNS channel receives pushes; otherwise incoming
        // calls rely on the permanent registration.
        var identity = WindowsAppPaths.Package();
        var channel = InstallChannels.Classify(identity.FamilyName);
        if (EntraPushChannel.Current is { } wns)
        {
            _push = wns;
            // Raw pushes are posted to the UI dispatcher, so Flow, _waits and the timers are only
            // touched from that thread.
            _push.Attach(raw => _ui.BeginInvoke(() => OnRaw(raw)));
            // A new endpoint forces re-registration. The task is not awaited; SyncAsync logs its
            // own failures.
            _push.ChannelChanged += uri => _ui.BeginInvoke(() => SyncAsync(force: true));
        }
        else if (channel == InstallChannel.Sideload)
        {
            log.Info("wake", "push Windows App SDK не поднялся — входящие по постоянной регистрации");
        }
        else
        {
            log.Info("wake", $"установка {channel}: канала WNS нет — входящие по постоянной регистрации");
        }

        // The package family name without its publisher id prefixes the
        // token; without a package the identity name stands in.
        var prefix = identity.FamilyName is { } fn && fn.LastIndexOf('_') is > 0 and var cut
            ? fn[..cut] : IdentityName;

        _registrar = new PhonePushRegistrar(
            host.Api,
            new JsonFilePhonePushStore(Path.Combine(host.Layout.Root, "phone-push.json")),
            () => _push is null ? null : new WnsChannel(_push), prefix,
            Program.Version,
            null,
            null,
            m => log.Info("wake", m),
            ct => PcHealth.ReadAsync(host, ct),
            host.BrandApi);
    }

    /// <summary>Per-call state and the pure transitions over it.</summary>
    public PhoneWakeFlow Flow { get; }

    /// <summary>Whether an endpoint is now remembered under the account.</summary>
    public bool HasChannel => _registrar.Current is not null;

    /// <summary>
    /// Registers the push endpoint with the switch for the active account
    /// and for the other accounts that are not revoked.
    /// </summary>
    /// <param name="force">
    /// <c>True</c> whenever the channel reports a new endpoint.
    /// </param>
    public async Task SyncAsync(bool force = false)
    {
        try
        {
            var connector = _host.Connector;
            // Revoked accounts are not registered.
            var others = connector.Others
                .Where(o => !connector.IsRevoked(o))
                .ToList();
            // Only Unchanged leads to verification. Any other result means the registrar already
            // pushed a new registration.
            if (await _registrar.SyncAsync(connector.Account, force, default, others) ==
                    PhonePushSyncResult.Unchanged)
            {
                // The endpoint is unchanged: verify the registration
                // instead.
                var engine = _host.Engine;
                // With no engine running, the connector verifies the account's registration
                // directly.
                if (engine != null) await engine.MaintainAsync();
                else await _host.Connector.VerifyAsync();
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log.Warn("wake", "регистрация канала: " + ex.Message);
        }
    }

    /// <summary>Removes the push registration at the switch, for sign-out.</summary>
    public async Task DropAsync()
    {
        try
        {
            // A null account drops the registration for this device rather than registering one.
            await _registrar.SyncAsync(null, false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log.Warn("wake", "снятие канала: " + ex.Message);
        }
    }

    /// <summary>Handles a toast Answer/Open against the running engine.</summary>
    public void OnActivation(PhoneWakeActivation a, bool cold = false)
    {
        _log.Info("wake", $"toast входящего: " +
            (a.Answer ? "ответить" : "открыть") + (cold ? " (холодный старт)" : ""));
        // A cold start passes an empty call list when no engine exists yet.
        Apply(a.Push, Flow.OnPush(
            a.Push, a.Answer, _host.Engine?.Calls ?? [], cold));
    }

    /// <summary>
    /// Reports an arriving invite to the flow and clears the call's wait
    /// and wake toast.
    /// </summary>
    public WakeInviteAction OnInvite(PhoneCallView call)
    {
        var action = Flow.OnInvite(call);
        if (call.PbxCallId is { } id)
        {
            // Whatever the action, this device is past waking: no wait
            // left running, no toast left behind telling a ring is pending.
            StopWait(id);
            _removeWakeToast(id);
        }
        return action;
    }

    /// <summary>
    /// Passes the calls currently on screen to the flow.
    /// </summary>
    public void Observe(IReadOnlyList<PhoneCallView> calls) => Flow.Observe(calls);

    private void OnRaw(string json)
    {
        // Task notification pushes go to the task hub.
        if (CallbackTaskSignal.WnsData(json) is { } taskFields)
        {
            // A task push returns here even when no task hub exists, so it never reaches the call
            // parser.
            Ui.Tasks.TaskHub.Current?.OnPush(taskFields);
            return;
        }

        // A PBX event is neither a call invite nor a cancel, so it is
        // checked before the call parser.
        if (PbxEventPush.FromRaw(json) is { } evt)
        {
            // A repeated event counts as None. It is still logged but not dispatched.
            var action = _events.Fresh(evt) ? evt.OnRaw() : PbxEventAction.None;
            _log.Info("wake", $"событие АТС {evt.Kind}: {action}");
            if (action != PbxEventAction.None) _pbxEvent(evt, action);
            return;
        }

        var push = PhoneWakeFlow.FromRaw(json);
        // JSON that is not a call push is dropped silently.
        if (push is null) return;

        // A cancel ends the attempt and removes the wake toast.
        if (push.Type == CallPushType.Cancel)
        {
            // The wait is stopped and the attempt closed only when the flow accepts the cancel.
            // The toast is removed either way.
            if (Flow.OnCancel(push.CallId))
            {
                StopWait(push.CallId);
                Attempt(push.CallId, "cancelled");
            }
            _removeWakeToast(push.CallId);
            return;
        }

        Apply(push, Flow.OnPush(
            push, false,
            _host.Engine?.Calls ?? [], cold: false));
    }

    private void Apply(CallPush push, WakePushOutcome o)
    {
        // The engine is told about the wake before any register, answer or missed action runs for
        // it.
        _host.Engine?.AttachWake(push.CallId);
        // Remember the line the push names, for the invite that follows.
        if (push.Line is not null || push.LineNumber is not null || push.LineId is not null ||
            push.FreePhone is not null)
            _host.Engine?.RememberPushLine(push.CallId, push.Line, push.LineNumber, push.LineId, push.FreePhone);
        // Register, AnswerNow, Missed and WaitMs are checked independently, so one outcome can
        // trigger several of them.
        if (o.Register)
            _host.Engine?.WakeRegister(push.ConnectionId);
        if (o.AnswerNow is { } pbxCallId)
            _answerRinging(pbxCallId);

        // Too late to ring: report the call as missed.
        if (o.Missed) { _removeWakeToast(push.CallId); _missed(); Attempt(push.CallId, "late"); }

        // Wait for the invite; if none arrives in time, report the call
        // as missed.
        if (o.WaitMs is { } wait)
        {
            // A repeated push for the same call restarts the deadline instead of leaving a second
            // timer running.
            StopWait(push.CallId);
            var timer = new DispatcherTimer(DispatcherPriority.Normal,
                _ui) { Interval = TimeSpan.FromMilliseconds(wait) };
            timer.Tick += (_, _) =>
            {
                // Removing the timer first makes each wait fire at most once.
                StopWait(push.CallId);
                // Read before the flow closes the record.
                var outcome = Flow.TimeoutOutcome(push.CallId);
                if (!Flow.OnInviteTimeout(push.CallId)) return; // answered already
                _removeWakeToast(push.CallId);
                _missed();
                Attempt(push.CallId, outcome);
            };
            _waits[push.CallId] = timer;
            timer.Start();
        }
    }

    /// <summary>
    /// Closes an attempt record that ended short of a ring and offers
    /// its trace to the engine.
    /// </summary>
    private void Attempt(string callId, string outcome)
    {
        // A null trace means no open attempt was left to close, so nothing is logged or offered.
        var t = Flow.EndAttempt(callId, outcome);
        if (t is null) return;
        _log.Info("wake", $"попытка без звонка: {outcome}");
        _host.Engine?.OfferAttempt(t);
    }

    private void StopWait(string callId)
    {
        if (_waits.Remove(callId, out var t)) t.Stop();
    }

    public void Dispose()
    {
        // Stopping every timer keeps a late tick from reporting a missed call after disposal.
        foreach (var t in _waits.Values) t.Stop();
        _waits.Clear();
        // Detaching stops further raw pushes from being posted to the dispatcher.
        _push?.Detach();
    }

    /// <summary>The decision core's view of the WNS channel.</summary>
    private sealed class WnsChannel(EntraPushChannel wns) : IPhonePushChannel
    {
        public string Provider => wns.Provider;

        public async Task<string?> TokenAsync(CancellationToken ct = default)
        {
            // Cancellation still propagates to the caller; only other failures become null.
            try { return await wns.TokenAsync(ct); }
            // No token yet counts the same as no channel.
            catch (Exception ex) when (ex is not OperationCanceledException and
                                           not OutOfMemoryException) { return null; }
        }
    }
}
