/*
 * Shows live coach tips and transcript lines for a single call in a supervisor window. When the
 * window loads, it checks the supervisor coach gate against the current board. If the call is
 * allowed, it runs a coach client off the UI thread. Each frame for this call is marshalled back
 * to the dispatcher, folded into the transcript state and re-rendered. Every board change
 * re-checks the gate and closes the window once the call is no longer allowed. Closing marks the
 * window as closing, unsubscribes from the board and cancels the client.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using Garvora.Auth;
using Garvora.Auth.Session;
using Garvora.Core.Support;
using VelreVan.Board;
using VelreVan.Coach;
using VelreVan.Strings;
using Garvora.UI.Controls;

namespace VelreVan.Ui.SelfServe;

/// <summary>
/// Суфлёр/расшифровка: живой канал реплик и советов ТОЛЬКО для
/// супервизора. Окно привязано к одному звонку и закрывается, когда доска
/// больше не разрешает суфлёра для него или канал закрыт по правам;
/// лог не содержит текста расшифровки.
/// </summary>
internal sealed class TranscriptWindow : SsWindow
{
    private readonly string _callId;
    private readonly string _locationId;
    private readonly StackPanel _content = new();
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Set first on Closed, so dispatcher callbacks that were already queued do nothing once the
    /// window has gone.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Replaced by Apply on each matching frame; Build reads only this value.
    /// </summary>
    private SupervisorCoachTranscript _t;

    public TranscriptWindow(PbxHub hub, string callId, string locationId)
        : base(hub, PhoneStrings.Transcript, 520d, 640d)
    {
        _callId = callId;
        _locationId = locationId;
        _t = new SupervisorCoachTranscript(callId, null, null, false);
        Body.TestId("console.transcript");
        Body.Children.Add(_content);
        // Paired with the unsubscribe on Closed; without that pairing the hub would keep calling
        // OnBoard after the window closes.
        hub.Board.Changed += OnBoard;
        Loaded += (_, _) =>
        {
            Render();
            // Started without awaiting; cancellation ends it through the catch in RunAsync.
            _ = RunAsync();
        };
        Closed += (_, _) =>
        {
            _closing = true;
            hub.Board.Changed -= OnBoard;
            // Cancelling stops both client.RunAsync and the surrounding Task.Run.
            _cts.Cancel();
        };
    }

    public string CallId => _callId;

    // Текущее время в мс UTC от 1970.
    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    private void OnBoard() => Dispatcher.BeginInvoke(() =>
    {
        // The board view aged by 0 ms is checked for this location, call and the current time; the
        // _closing check avoids a second Close.
        if (!_closing && !SupervisorCoachGate.Allowed(
            WallModel.Aged(Hub.Board.View, 0L), _locationId, _callId, Now))
        {
            Close();
        }
    });

    private async Task RunAsync()
    {
        // Checking before connecting means no channel is opened for a call the gate does not
        // allow.
        if (!SupervisorCoachGate.Allowed(
            WallModel.Aged(Hub.Board.View, 0L), _locationId, _callId, Now))
        {
            Close();
            return;
        }
        SessionManager sessions = Hub.Host.Auth.Sessions;
        // The lambdas read the URL, the ID token and the admin base on demand, not once at
        // construction.
        var client = new CoachLiveClient(new ClientWebSocketCoachTransport(),
            () => sessions.WsUrl, ct => sessions.CurrentIdTokenAsync(ct),
            () => sessions.Brand.AdminWebBase);
        CancellationToken token = _cts.Token;
        try
        {
            // A true result is treated as the channel being closed for permissions. In that case
            // the code logs without any transcript text, refreshes the board and closes. If the
            // window is already closing, the code skips these steps.
            if (await Task.Run(
                () => client.RunAsync(_locationId, frame => Dispatcher.BeginInvoke(() =>
                {
                    // The channel is opened per location, so frames for other calls on it are
                    // ignored.
                    if (!_closing && frame.CallId == _callId)
                    {
                        _t = _t.Apply(frame);
                        Render();
                    }
                }), token), token) && !_closing)
            {
                Hub.Host.Log.Info("coach", "суфлёр чужого звонка: канал закрыт по правам");
                Hub.Board.Retry();
                Close();
            }
        }
        catch (OperationCanceledException) { }
    }

    private void Render() => BoardUi.Rebuild(_content, Build);

    private void Build()
    {
        // The tips section and the Transcript heading appear only when at least one card exists.
        if (_t.Cards.Count > 0)
        {
            _content.Children.Add(Kit.Label(PhoneStrings.Tips));
            foreach (CoachCard c in _t.Cards)
            {
                var stack = new StackPanel();
                if (c.Title is { } title)
                {
                    stack.Children.Add(Kit.Text(title, "Garvora.Text.Section"));
                }
                stack.Children.Add(Kit.Text(c.Answer));
                _content.Children.Add(Kit.Card(stack, 8d).TestId("console.transcript.tip." + c.Id));
            }
            _content.Children.Add(Kit.Label(PhoneStrings.Transcript, 16d));
        }
        if (_t.Lines.Count == 0)
        {
            _content.Children.Add(
                Kit.Caption(SsText.T("brdNoData")).TestId("console.transcript.empty"));
        }
        foreach (SupervisorCoachTranscript.Line l in _t.Lines)
        {
            var stack = new StackPanel { Margin = new Thickness(0d, 8d, 0d, 0d) };
            // Only the speaker value "guest" is labelled as the guest; every other value is
            // labelled as staff.
            string kind = l.Speaker == "guest"
                ? SsText.T("brdSpeakerGuest")
                : SsText.T("ssKindStaff");
            stack.Children.Add(Kit.Caption(kind));
            TextBlock text = Kit.Text(l.Text);
            // Partial lines are shown in italics until a frame replaces them.
            if (l.Partial)
            {
                text.FontStyle = FontStyles.Italic;
            }
            stack.Children.Add(text);
            BoardUi.AutomationName(stack, kind + ": " + l.Text);
            _content.Children.Add(stack);
        }
        if (_t.Ended)
        {
            _content.Children.Add(
                Kit.Caption(SsText.T("brdNoLiveCalls"), 12d).TestId("console.transcript.ended"));
        }
        // Auto-scrolls only if the view was within 24 px of the bottom. For example, with a
        // ScrollableHeight of 500, an offset of 480 scrolls to the end, while an offset of 300
        // stays put. The scroll is deferred so that it runs after layout.
        if (Scroll.VerticalOffset >= Scroll.ScrollableHeight - 24d)
        {
            Dispatcher.BeginInvoke(Scroll.ScrollToEnd);
        }
    }
}
