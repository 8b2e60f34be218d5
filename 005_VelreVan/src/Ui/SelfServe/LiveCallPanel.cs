using System.Windows;
using System.Windows.Controls;
using VelreVan.Api;
using VelreVan.Board;
using VelreVan.Offline;
using VelreVan.Strings;
using VelreVan.Ui;
using Garvora.UI.Controls;

namespace VelreVan.Ui.SelfServe;

// The in-page twin of one call's console body: while the call is still live on the hub's
// shared board, the panel shows the console's own rendered call body with its actions; once
// the call leaves the board, the panel empties. It re-renders in place on board changes,
// command changes and a one-second tick; the host only learns WHETHER a live call is up
// (LiveChanged), to demote its "no live call" chrome.
internal sealed class LiveCallPanel : StackPanel
{
    private readonly PbxHub _hub;
    private readonly string _pbxCallId;
    private readonly ConsoleCommandCenter _center;
    private IDisposable? _hold;
    private TranscriptWindow? _transcript;
    private bool _live;

    public LiveCallPanel(PhoneShell shell, string pbxCallId)
    {
        _hub = PbxHub.For(shell);
        _pbxCallId = pbxCallId;
        var hub = _hub;
        // Every send goes through the shared console command path; the ops engine is passed
        // only when the connected account is this place's owner and location.
        _center = new ConsoleCommandCenter((cmd, place) =>
        {
            // The ops engine is passed only when the connected account's owner and location match
            // the command's place; otherwise null goes through and the command is sent through the
            // API alone.
            var ops = hub.Host.Connector.Account is { } a
                && a.OwnerId == place.OwnerId && a.LocationId == place.LocationId
                    ? hub.Host.Ops
                    : null;
            return ConsoleCommandCenter.Send(hub.Host.Api, cmd, place, default, ops);
        });
        _center.Changed += Schedule;
        this.TestId("detail_live");
        _tick.Tick += (_, _) =>
        {
            _center.Tick();
            Render();
        };
    }

    public event Action<bool>? LiveChanged;

    public bool IsLive => _live;

    /// <summary>
    /// The one-second tick keeps call timers current between board changes, and it calls the
    /// center's Tick before repainting.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _tick = new()
    {
        Interval = TimeSpan.FromSeconds(1),
    };

    public void Start()
    {
        // Start is idempotent: a second call while the board is held adds no second Changed
        // handler and takes no second hold.
        if (_hold is not null) return;
        // Hold the board while the panel is shown; released in Stop().
        _hub.Board.Changed += Schedule;
        _hold = _hub.Board.Hold();
        _tick.Start();
        Render();
    }

    public void Stop()
    {
        // Stop is idempotent as well and mirrors Start: unsubscribe, stop the tick, release the
        // hold, then close any transcript window this panel opened.
        if (_hold is null) return;
        _hub.Board.Changed -= Schedule;
        _tick.Stop();
        _hold.Dispose();
        _hold = null;
        _transcript?.Close();
    }

    /// <summary>
    /// Changed can be raised off the UI thread, so the repaint is queued on the dispatcher instead
    /// of touching Children directly.
    /// </summary>
    private void Schedule() =>
        Dispatcher.BeginInvoke(new Action(Render));

    private void Render()
    {
        if (_hold is null) return; // Stop() already ran; a late Changed must not repaint a frozen page.
        var view = _hub.Board.View;
        // The center sees each board view before the screen is built, so the command statuses
        // passed to Screen match this view.
        _center.Observe(view);
        var screen = ConsoleModel.Screen(view, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), _center.Statuses);
        var card = screen.Calls?.FirstOrDefault(c => c.Id == _pbxCallId);
        Children.Clear();
        if (card is not null)
        {
            // The reception console's own rendered body (ConsoleWindow.CallBody), under a
            // "live call" heading.
            Children.Add(Kit.Text(PhoneStrings.LogCallLive, "Garvora.Text.Section"));
            var body = ConsoleWindow.CallBody(card, screen.Stale);
            AddActions(card, body);
            var pinned = Kit.Card(body, 8);
            // The card's accessible name is the call's From, followed by its To when known.
            BoardUi.AutomationName(pinned, card.From + (card.To.Length > 0 ? " → " + card.To : ""));
            Children.Add(pinned.TestId("detail_live.card"));
        }
        // LiveChanged fires only on a change from not live to live or back, not on every repaint.
        if (_live != (card is not null))
        {
            _live = card is not null;
            LiveChanged?.Invoke(_live);
        }
    }

    // The call's actions under its body: Transcript opens this call's transcript window; the
    // other actions are switches whose command is performed through the center.
    private void AddActions(ConsoleCallCard card, Panel host)
    {
        foreach (var action in card.Actions)
        {
            Control control;
            if (action.Kind == ConsoleCallActionKind.Transcript)
            {
                var transcript = Kit.Button(
                    PhoneStrings.Transcript,
                    testId: "detail_live.transcript",
                    onClick: () => OpenTranscript(card.Id));
                transcript.Margin = new Thickness(0, 8, 0, 0);
                transcript.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                control = transcript;
            }
            else
            {
                // Any action that is not a transcript is expected to carry a command; the
                // null-forgiving operator assumes it does.
                var command = action.Command!;
                control = Kit.Switch(
                    PhoneStrings.Tips,
                    null,
                    action.Kind == ConsoleCallActionKind.CoachDetach,
                    testId: "detail_live.coach",
                    onChange: _ =>
                    {
                        if (_hub.OwnerId is { } owner && _hub.LocationId is { } location)
                        {
                            // The returned task is not awaited; the result comes back through the
                            // center's Changed event, which schedules a repaint.
                            _center.PerformAsync(command, new ConsolePlace(owner, location));
                        }
                        else
                        {
                            // Repainting resets the switch to the state the board reports, because
                            // no command was sent.
                            Render(); // No page address means no place: do nothing, repaint once.
                        }
                    });
                control.Margin = new Thickness(0, 8, 0, 0);
            }
            control.IsEnabled = action.Enabled;
            if (!action.Enabled && action.ReasonKey is { } reason)
            {
                // Disabled is always announced WITH its visible reason — the key's owner copy,
                // never its raw string.
                control.ToolTip = SsText.T(reason);
            }
            host.Children.Add(control);
            // A command status takes priority over the disabled reason, so at most one caption
            // goes under each control.
            if (action.Status is { } answer)
            {
                host.Children.Add(Kit.Caption(ConsoleWindow.CommandText(answer), top: 2));
            }
            else if (!action.Enabled && action.ReasonKey is { } gate)
            {
                host.Children.Add(Kit.Caption(SsText.T(gate), top: 2));
            }
        }
    }

    // Opens this call's transcript window, or brings the open one back to the front.
    private void OpenTranscript(string callId)
    {
        if (_hub.LocationId is not { } location) return;
        // IsLoaded is false once the window has closed, so a closed window is replaced instead of
        // reactivated.
        if (_transcript is { IsLoaded: true } open)
        {
            if (open.WindowState == WindowState.Minimized) open.WindowState = WindowState.Normal;
            open.Activate();
            return;
        }
        var window = new TranscriptWindow(_hub, callId, location)
        {
            Owner = Window.GetWindow(this),
        };
        window.Closed += (_, _) =>
        {
            // The reference is cleared only if it still points at this window, so a later window
            // that was opened in the meantime is not lost.
            if (ReferenceEquals(_transcript, window)) _transcript = null;
        };
        _transcript = window;
        window.Show();
    }

    // The ids among the candidate ids whose call is STILL live on the board.
    public static HashSet<string> LiveIds(PbxHub hub, IReadOnlyCollection<string> candidates)
    {
        // Ids are compared ordinally; with no candidates the board is never read.
        var result = new HashSet<string>(StringComparer.Ordinal);
        if (candidates.Count == 0) return result;
        // A board with no snapshot yet counts as having no live calls.
        var calls = hub.Board.View.Snapshot?.Calls ?? Array.Empty<BoardCall>();
        foreach (var call in calls)
        {
            if (candidates.Contains(call.Id)) result.Add(call.Id);
        }
        return result;
    }
}
