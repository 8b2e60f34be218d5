/*
 * Tracks call records for one shell. It notes when each local call ended, asks for a PBX log
 * refresh while local calls are not yet in the log, and shows missed-call notices. Start must run
 * once an engine exists: it seeds end times for calls already in the recent list and then
 * subscribes to engine and data changes. An engine change stamps newly ended calls with the
 * current time. A call that ended after being seen live may start a short ring-outcome watch
 * before a notice appears. Changed tells views when the records or the loaded context change.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using VelreVan.Api;
using VelreVan.Calllog;
using VelreVan.Calls;
using VelreVan.Contacts;
using VelreVan.Handoff;
using VelreVan.Platform;
using VelreVan.Ring;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;
using Garvora.UI.Localization;

namespace VelreVan.Ui;

/// Shell-wide call record state behind the Calls tab: local call end times, the PBX log
/// refresh and missed-call notices. One per shell.
public sealed class CallsHub
{
    /// Source tag of a call placed from a missed-call notice.
    public const string MissedSource = "missed";
    /// <summary>
    /// Keeps one hub per shell without holding the shell alive; the entry goes away with the shell.
    /// </summary>
    private static readonly ConditionalWeakTable<PhoneShell, CallsHub> All = [];

    private readonly PhoneShell _shell;
    /// <summary>
    /// Call id to Unix ms of the end as seen by this hub. Calls that were already recent at Start
    /// get their start time instead.
    /// </summary>
    private readonly Dictionary<string, long> _endedAt = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids seen among the live calls. Only a call removed from here on ending can be a missed-call
    /// candidate.
    /// </summary>
    private readonly HashSet<string> _active = new(StringComparer.Ordinal);
    private readonly MissedCallNotice _notice;
    /// <summary>
    /// Used as a one-shot timer: each tick stops it and then asks for a log refresh.
    /// </summary>
    private readonly DispatcherTimer _follow = new();
    /// <summary>
    /// The last log object seen, compared by reference to spot a newly arrived log.
    /// </summary>
    private PhonePbxLogPage? _log;
    private bool _started;

    private CallsHub(PhoneShell shell)
    {
        _shell = shell;
        _notice = new MissedCallNotice(shell.Host.Log);
        _follow.Tick += (_, _) =>
        {
            _follow.Stop();
            _shell.Data.RefreshLogAsync();
        };
    }

    /// <summary>
    /// Creates the hub on the first request for a shell and returns that same instance on every
    /// later request.
    /// </summary>
    public static CallsHub Of(PhoneShell shell) => All.GetValue(shell, s => new CallsHub(s));

    public PhoneShell Shell => _shell;
    public event Action? Changed;
    /// Unix ms when the PBX log last arrived; unset while it has not.
    public long? LogFetchedAt { get; private set; }
    /// Owner flag of the signed-in staff member (Phone API).
    public bool IsOwner { get; private set; }
    /// Vertical key from the location profile, shaping the wording.
    public string? TermsKey { get; private set; }

    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public static PhoneTexts Texts => new(
        k => { var t = PhoneStrings.Table.Get(k); return t == k ? null : t; },
        GarvoraLanguage.Current);
    public PbxWords Words => new(Texts);
    public string Guest => VerticalTerms.Guest(TermsKey, Texts);

    /// <summary>
    /// Holds at most two entries, the shell's own extension and the account's. Empty values are
    /// skipped and equal values collapse into one.
    /// </summary>
    public IReadOnlySet<string> MyExtensions
    {
        get
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            if (_shell.Data.Extension?.Extension is { Length: > 0 } own) set.Add(own);
            if (_shell.Host.Connector.Account?.Extension is { Length: > 0 } account) set.Add(account);
            return set;
        }
    }

    /// <summary>
    /// A call with no recorded end falls back to its start time. Without an engine the list is
    /// empty.
    /// </summary>
    public IReadOnlyList<LocalCall> Locals => _shell.Host.Engine?.Recent
        .Select(c => LocalCall.Of(
            c,
            _endedAt.TryGetValue(c.Id, out var ended) ? ended : c.StartedAt.ToUnixTimeMilliseconds()))
        .ToList() ?? [];

    /// View-independent — the cards, the notice and the hub stay consistent from any tab.
    public void Start()
    {
        // Without an engine this returns before setting _started, so a later call can still start.
        if (_started || _shell.Host.Engine is not { } engine) return;
        _started = true;
        // Seeds existing recent calls so OnEngine does not treat them as just ended.
        foreach (var c in engine.Recent) _endedAt[c.Id] = c.StartedAt.ToUnixTimeMilliseconds();
        engine.Changed += OnEngine;
        _shell.Data.Changed += OnData;
        // Fire-and-forget; Changed is raised when the context has loaded.
        _ = LoadContextAsync();
    }

    public void OnCallsShown() => _notice.RemoveAll();

    public void RefreshIfStale()
    {
        if (CallLogRefresh.Stale(LogFetchedAt, Now))
            _shell.Data.RefreshLogAsync();
    }

    private async Task LoadContextAsync()
    {
        // Any API failure counts as not being the owner.
        try { IsOwner = (await _shell.Host.Api.StaffMeAsync()).IsOwner; }
        catch (PhoneApiException) { IsOwner = false; }
        if (_shell.Host.Connector.Account is { } account)
        {
            try
            {
                var doc = await _shell.Host.Auth.Storage.DownloadTextAsync(
                    _shell.Host.Auth.Sessions.Brand.DataBucket,
                    $"users/{account.OwnerId}/locations/{account.LocationId}/profile.location.json");
                TermsKey = VerticalTerms.KeyOfProfile(doc);
            }
            catch (Exception e) when (e is not OutOfMemoryException) { TermsKey = null; }
        }
        Changed?.Invoke();
    }

    private void OnData()
    {
        // LogFetchedAt moves only when a new log object has arrived, not on every data change.
        if (!ReferenceEquals(_shell.Data.Log, _log))
        { _log = _shell.Data.Log; LogFetchedAt = Now; }
        PlanFollow();
    }

    private void OnEngine()
    {
        if (_shell.Host.Engine is not { } engine) return;
        var now = Now;
        var gone = false;
        foreach (var c in engine.Calls)
        {
            // An outgoing or answered call to the same number clears its pending missed-call
            // notice.
            if (c.Outgoing || c.IsTalking) _notice.Remove(c.Number);
            _active.Add(c.Id);
        }
        // A call newly in the recent list ends now.
        foreach (var c in engine.Recent)
            if (!_endedAt.ContainsKey(c.Id))
            {
                _endedAt[c.Id] = now;
                gone = true;
                if (_active.Remove(c.Id) &&
                    MissedCallRules.Candidate(c, SelfServe.SsText.T))
                    WatchMissed(c);
            }
        // Listeners and the follow-up timer are touched only when at least one call ended.
        if (gone) { Changed?.Invoke(); PlanFollow(); }
    }

    // Waits for the ring outcome (at most 2.5 s after the end) before notifying a missed call.
    private void WatchMissed(PhoneCallView c)
    {
        // Without a usable number there is nothing to notify.
        var number = MissedCallRules.Number(c);
        if (number == null) return;
        var hub = Ring.RingHub.Of(_shell);
        var watch = hub.Board.BeginOutcome(c.Id, c.RingKey, false, c.AnsweredElsewhere);
        // Without an outcome watch, Notify gets a null outcome and MissedCallRules.Confirmed
        // decides.
        if (watch == null) { Notify(number, c.Name, null, CallLine.Short(c.Line, c.LineNumber)); return; }
        var wait = hub.AwaitAnswer();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        var done = false;
        // Runs at most once. It stops the timer, unsubscribes, releases the answer wait and
        // notifies.
        void settle(RingOutcome? outcome)
        {
            if (done) return;
            done = true;
            timer.Stop();
            hub.Changed -= Poll;
            wait.Dispose();
            Notify(number, c.Name, outcome, CallLine.Short(c.Line, c.LineNumber));
        }
        // Runs on each hub change and every 250 ms. It settles on an outcome, a finished watch, or
        // 2500 ms past watch.EndedAt.
        void Poll()
        {
            var step = watch.Evaluate();
            if (step.Outcome != null || step.Done || Now - watch.EndedAt >= 2500)
                settle(step.Outcome);
        }
        hub.Changed += Poll;
        timer.Tick += (_, _) => Poll();
        timer.Start();
        // Checks at once, so an outcome that is already known settles without waiting for a tick.
        Poll();
    }

    private void Notify(string number, string? name, RingOutcome? outcome, string? line = null)
    {
        // Shows nothing while the Calls tab is visible or the outcome is not a confirmed miss.
        if (!MissedCallRules.Confirmed(outcome) || _shell.IsCallsVisible) return;
        var shownName = name ?? _shell.Data.NameOf(number);
        _notice.Show(number, shownName,
            _shell.Host.Connector.Account?.LocationId != null, line);
    }

    private void PlanFollow()
    {
        // Cancels any pending follow-up before deciding again, so at most one is scheduled.
        _follow.Stop();
        if (_shell.Data.Log is not { } log) return;
        var now = Now;
        if (CallLogRefresh.NextFollowInMs(
                CallLogRefresh.Waiting(Locals, log.Items, LogFetchedAt, now),
                LogFetchedAt, now) is { } wait)
        {
            // Waits at least 250 ms, so a requested wait of 40 becomes 250.
            _follow.Interval = TimeSpan.FromMilliseconds(Math.Max(250, wait));
            _follow.Start();
        }
    }

    /// A missed-call notice acted on: remind sets a callback reminder, callback places the
    /// call, anything else opens the Calls tab.
    public void OnNoticeAction(string number, string? name, string action)
    {
        // The notice is removed before any action runs, so it is gone whichever branch follows.
        _notice.Remove(number);
        switch (action)
        {
            case "remind":
                // A toast appears only when the reminder call returns a message.
                if (ContactsHub.Of(_shell).Reminders.Remind(
                        number, name ?? number, ReminderWhy.Missed) is { } msg)
                    GarvoraToasts.Show(_shell, msg);
                break;
            case "callback":
                _shell.ConfirmCall(new CallRequest(number, CallOrigin.Tel, name, MissedSource));
                break;
            default: _shell.OpenTab(PhoneTab.Calls); break;
        }
    }
}
