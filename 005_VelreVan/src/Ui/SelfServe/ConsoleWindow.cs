/*
 * Runs the live dispatch console window. It redraws its whole content every second and whenever
 * the board, the monitor or the command center reports a change. Render passes the board view to
 * the command center first, builds a screen model from the view, the current time and the command
 * statuses, then has Build append the summary, calls, operators and queues to _content. Operator
 * and call actions go to the command center through the send delegate set up in the constructor.
 * Loaded takes a board hold and starts the tick; Closed detaches the board and monitor handlers,
 * stops the tick, releases the hold and closes any transcript panel.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using VelreVan.Api;
using VelreVan.Board;
using VelreVan.Calls;
using VelreVan.SelfServe;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;
using Garvora.UI.Controls.Layouts;
using Garvora.UI.Strings;

namespace VelreVan.Ui.SelfServe;

/// <summary>The live Dispatch Desk — summary tiles, call cards with actions, operators + queues.</summary>
sealed class ConsoleWindow : SsWindow
{
    /// <summary>
    /// The one-second tick advances the command center and redraws, so wait and talk times move
    /// even when the board does not change.
    /// </summary>
    readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };
    readonly StackPanel _content = new();
    readonly ConsoleCommandCenter _center;
    /// <summary>
    /// The hold comes from hub.Board.Hold when the window loads and is disposed when it closes.
    /// </summary>
    IDisposable? _hold;
    /// <summary>
    /// Stored in a field so the operators' expanded or collapsed state survives each full rebuild.
    /// </summary>
    bool _showMore;
    /// <summary>Per-extension calls answered today, joined onto the operator tiles.</summary>
    Dictionary<string, int> _answeredToday = new(StringComparer.Ordinal);
    /// <summary>
    /// The single transcript panel, if one is open; its own Closed handler sets this back to null.
    /// </summary>
    TranscriptWindow? _transcript;

    public ConsoleWindow(PbxHub hub) : base(hub, SsText.T("brdConsoleTitle"), 1040, 760)
    {
        Body.TestId(PhoneUiElements.Id(PhoneUiElement.ConsoleScreen));
        // Operator ops are passed on only when the connected account's OwnerId and LocationId both
        // match the target place. For example, account A/L1 acting on place A/L2 sends with ops
        // null.
        _center = new ConsoleCommandCenter((command, place) =>
        {
            var api = hub.Host.Api;
            var account = hub.Host.Connector.Account;
            var ops = account is not null && account.OwnerId == place.OwnerId && account.LocationId == place.LocationId
                ? hub.Host.Ops : null;
            return ConsoleCommandCenter.Send(api, command, place, default, ops);
        });
        // Change events go through Schedule rather than Render, so a change raised off the UI
        // thread is drawn on the window's dispatcher.
        _center.Changed += Schedule;
        _center.Revoked += () => hub.Board.Retry();

        var actions = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        actions.Children.Add(Kit.Button(UiStrings.Refresh, false, "console.refresh", hub.Board.Retry));
        Body.Children.Add(actions);
        Body.Children.Add(_content);

        // A DispatcherTimer fires on the UI thread, so Render can be called directly here.
        _tick.Tick += (_, _) => { _center.Tick(); Render(); };
        hub.Board.Changed += Schedule;
        hub.Monitor.Changed += Schedule;
        // Rendering at once on load shows content without waiting for the first tick.
        Loaded += (_, _) => { _hold = hub.Board.Hold(); _tick.Start(); Render(); };
        Closed += (_, _) =>
        {
            hub.Board.Changed -= Schedule;
            hub.Monitor.Changed -= Schedule;
            _tick.Stop();
            _hold?.Dispose();
            _transcript?.Close();
        };
    }

    /// <summary>
    /// BeginInvoke queues a render without blocking the caller; every event queues its own render.
    /// </summary>
    void Schedule() => Dispatcher.BeginInvoke(Render);

    /// <summary>The PBX this console acts on — the connected account's office.</summary>
    ConsolePlace? Place
    {
        // Null unless both Hub.OwnerId and Hub.LocationId are set; callers skip sending a command
        // when it is null.
        get
        {
            var owner = Hub.OwnerId;
            var location = Hub.LocationId;
            return owner is not null && location is not null ? new ConsolePlace(owner, location) : null;
        }
    }

    void Render()
    {
        // The view is read once, so the command center and the model both see the same snapshot.
        var view = Hub.Board.View;
        // Observe runs before the model is built, so _center.Statuses already reflect this view.
        _center.Observe(view);
        var m = ConsoleModel.Screen(view, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), _center.Statuses);
        BoardUi.Rebuild(_content, () => Build(view, m));
    }

    void Build(BoardView view, ConsoleScreenModel m)
    {
        MonitorBar();
        // Denied and NoData show a single message and stop. Idle adds a hint and goes on to the
        // summary. Every other phase falls through.
        switch (m.Phase)
        {
            case ConsolePhase.Denied:
                // Uses the model's error key when it has one, otherwise the scope-forbidden text,
                // with the board retry as the message action.
                _content.Children.Add(BoardUi.Message(SsText.T(m.ErrorKey ?? "sseScopeForbidden"), "console.denied", Hub.Board.Retry));
                return;
            case ConsolePhase.NoData:
                _content.Children.Add(BoardUi.Message(SsText.T("brdNoData"), "console.idle", null));
                return;
            case ConsolePhase.Idle:
                _content.Children.Add(Kit.Caption(SsText.T("brdNoDataHint")).TestId("console.noData"));
                break;
        }
        // The stale banner appears only in the Ready phase, even though stale fading applies
        // elsewhere.
        if (m.Stale && m.Phase == ConsolePhase.Ready) _content.Children.Add(BoardUi.Stale(m.AgeSec));
        if (m.ReadOnly) _content.Children.Add(Kit.Caption(SsText.T("brdReadOnly")).TestId("console.readOnly"));

        Summary(m);
        // Calls, operators and queues are drawn only when Ready; Idle ends after the summary.
        if (m.Phase != ConsolePhase.Ready) return;
        Calls(view, m);
        Operators(view, m);
        Queues(m);
    }

    void Section(string labelKey) => _content.Children.Add(Kit.Label(SsText.T(labelKey), 16));

    void Summary(ConsoleScreenModel m)
    {
        Section("brdSummary");
        var grid = new UniformGrid { Columns = 4 }.TestId("console.summary");
        // Every banner header tile that has a history card opens it (answered/abandoned/agents/waiting);
        // the open-queue count already opens its per-queue cards. Same stop-safe target as the wall.
        foreach (var tile in m.Summary ?? [])
        {
            // Only tiles that map to a history metric are clickable; for the rest, open stays
            // null.
            var metric = WallHistory.MetricOfTile(tile.Tile.Id);
            Action? open = metric is {} mm
                ? () => OpenHistory(new WallHistoryTarget(WallHistoryScope.All, mm), null) : null;
            grid.Children.Add(BoardUi.Tile(tile, 28, open).TestId("console.tile." + tile.Tile.Id));
        }
        _content.Children.Add(grid);

        // The reserve button needs both a reserve item in the model and the reserve entry to be
        // visible in the hub context, with NoCtx used when the context is null.
        if (m.Reserve is { } r && PhoneSsEntry.ConsoleReserve.Visible(Hub.Ctx ?? NoCtx))
            _content.Children.Add(CommandButton(r, SsText.T("brdReserve"), SsText.T("brdReserveHint"),
                PhoneUiElements.Id(PhoneUiElement.ConsoleReserve)));
    }

    /// <summary>Opens the history card for <paramref name="target"/> over this console's connection.</summary>
    void OpenHistory(WallHistoryTarget target, string? scopeName) =>
        WallHistoryWindow.Open(this, Hub, target, scopeName);

    void Calls(BoardView view, ConsoleScreenModel m)
    {
        Section("brdLiveCalls");
        var calls = m.Calls ?? [];
        if (calls.Count == 0)
        {
            _content.Children.Add(Kit.Text(SsText.T("brdNoLiveCalls"), "Garvora.Text.Body").TestId("console.noCalls"));
            return;
        }
        foreach (var c in calls)
        {
            // Call actions and the monitor offer are appended to the same body before it is
            // wrapped in a card.
            var body = CallBody(c, m.Stale);
            CallActions(c, body);
            MonitorOffer(view, c.Id, body);
            var card = Kit.Card(body, 8);
            // The accessible name is From alone, or From → To when To is non-empty, such as "101 →
            // 202".
            BoardUi.AutomationName(card, c.From + (c.To.Length > 0 ? " → " + c.To : ""));
            _content.Children.Add(card.TestId("console.call." + c.Id));
        }
    }

    /// <summary>Who is on the call and how far along it is — the card's text, no actions.</summary>
    internal static StackPanel CallBody(ConsoleCallCard c, bool stale)
    {
        var body = new StackPanel();
        // An empty caller shows a dash so the heading line is never blank.
        body.Children.Add(Kit.Text(c.From.Length == 0 ? "—" : c.From, "Garvora.Text.Section"));
        if (c.Quality is { } quality)
        {
            // A stale board fades whole — the colour would over-claim.
            var line = Kit.Caption(SsText.T(quality.LabelKey));
            // When the board is stale, the quality line keeps the default colour.
            if (!stale && BoardUi.ToneBrush(quality.Tone) is { } brush) line.Foreground = brush;
            body.Children.Add(line);
        }
        if (c.To.Length > 0) body.Children.Add(Kit.Caption("→ " + c.To, 2));
        if (c.RingingAt.Count > 0)
            body.Children.Add(Kit.Text(SsText.F("brdCallRingingAt", ("names", string.Join(", ", c.RingingAt))), "Garvora.Text.Body", 2));
        // Null parts are dropped and duplicates removed before joining. For example, Line "Main"
        // with QueueName "Main" gives just "Main".
        var meta = string.Join(" · ", new[] { c.Line, c.QueueName }.OfType<string>().Distinct());
        if (meta.Length > 0) body.Children.Add(Kit.Caption(SsText.F("brdCallLine", ("line", meta)), 2));
        // A waiting call shows its wait time only when WaitSec is set. Otherwise the talk time is
        // shown if present, and with neither, no time line is added.
        if (c.Waiting && c.WaitSec is { } wait)
        {
            var waited = Kit.Caption(SsText.F("brdCallWaiting", ("time", WallModel.FormatDuration(wait))), 2);
            if (!stale && BoardUi.ToneBrush(c.WaitTone) is { } brush) waited.Foreground = brush;
            body.Children.Add(waited);
        }
        else if (c.TalkSec is { } talk)
        {
            body.Children.Add(Kit.Caption(SsText.F("brdCallTalking", ("time", WallModel.FormatDuration(talk))), 2));
        }
        if (stale) body.Opacity = 0.6;
        return body;
    }

    void CallActions(ConsoleCallCard c, Panel host)
    {
        // A call with no actions gets no actions block at all.
        if (c.Actions.Count == 0) return;
        var block = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        block.Children.Add(Kit.Text(SsText.T("brdActionsTitle"), "Garvora.Text.Section"));
        foreach (var a in c.Actions)
        {
            System.Windows.Controls.Control control;
            // Transcript actions become a button. Every other kind must carry a Command and
            // becomes a switch, starting in the on position only for CoachDetach.
            if (a.Kind == ConsoleCallActionKind.Transcript)
            {
                var transcript = Kit.Button(PhoneStrings.Transcript, false, "console.act.transcript:" + c.Id,
                            () => OpenTranscript(c.Id));
                transcript.Margin = new Thickness(0, 6, 0, 0);
                control = transcript;
            }
            else
            {
                var cmd = a.Command!;
                // Any toggle performs the command whatever the switch's new value. Without a
                // place, it redraws so the switch is rebuilt from the model instead.
                control = Kit.Switch(PhoneStrings.Tips, null, a.Kind == ConsoleCallActionKind.CoachDetach, "console.act." + cmd.Key,
                    _ => { if (Place is { } place) _center.PerformAsync(cmd, place); else Render(); });
            }
            // A disabled action shows its reason both as a tooltip and, when it has no command
            // status, as a caption.
            control.IsEnabled = a.Enabled;
            if (!a.Enabled && a.ReasonKey is { } key) control.ToolTip = SsText.T(key);
            block.Children.Add(control);
            // A command status caption takes precedence over the reason caption.
            if (a.Status is { } st) block.Children.Add(Kit.Caption(CommandText(st), 2).TestId("console.cmd." + st.Command.Key));
            else if (!a.Enabled && a.ReasonKey is { } r) block.Children.Add(Kit.Caption(SsText.T(r), 2));
        }
        host.Children.Add(block);
    }

    /// <summary>Opens (or raises) the transcript panel for <paramref name="callId"/>. Only one panel exists.</summary>
    void OpenTranscript(string callId)
    {
        var location = Hub.LocationId;
        // Without a location, no transcript is opened.
        if (location is null) return;
        var open = _transcript;
        // The same call with a loaded panel is restored and brought forward; any other case closes
        // the existing panel and opens a new one.
        if (open is not null && open.CallId == callId && open.IsLoaded)
        {
            if (open.WindowState == WindowState.Minimized) open.WindowState = WindowState.Normal;
            open.Activate();
            return;
        }
        _transcript?.Close();
        var window = new TranscriptWindow(Hub, callId, location) { Owner = this };
        // The reference check stops a replaced panel's late Closed event from clearing the newer
        // panel.
        window.Closed += (_, _) => { if (ReferenceEquals(_transcript, window)) _transcript = null; };
        _transcript = window;
        window.Show();
    }

    void MonitorOffer(BoardView view, string callId, Panel host)
    {
        var offer = Hub.Monitor.Offer(view, callId);
        // An invisible offer adds nothing to the card.
        if (!offer.Visible) return;
        var block = new StackPanel { Margin = new Thickness(0, 8, 0, 0) }.TestId(PhoneUiElements.Id(PhoneUiElement.ConsoleMonitor));
        block.Children.Add(Kit.Text(SsText.T("brdMonitorTitle"), "Garvora.Text.Section"));
        block.Children.Add(Kit.Caption(SsText.T("brdMonThisPhone")));
        var modes = new WrapPanel();
        foreach (var opt in offer.Modes)
        {
            var mode = opt.Mode;
            var b = Kit.Button(SsText.T(MonitorModes.LabelKey(mode)), mode == PhoneSsMonitorMode.Listen,
                "console.monitor." + MonitorModes.Id(mode),
                () => _ = StartMonitorAsync(callId, mode, offer.OwnCallBusy));
            // A mode stays clickable when the operator's own call is busy even if the offer is
            // disabled, so the flow that ends that call can run.
            b.IsEnabled = opt.Enabled && (offer.Enabled || offer.OwnCallBusy);
            b.Margin = new Thickness(0, 6, 8, 0);
            // A disabled mode explains itself only through its tooltip.
            if (!opt.Enabled && opt.ReasonKey is { } why) b.ToolTip = SsText.T(why);
            modes.Children.Add(b);
        }
        block.Children.Add(modes);
        if (offer.ReasonKey is { } reason)
            block.Children.Add(Kit.Caption(SsText.T(reason), 4).TestId("console.monitor.reason"));
        host.Children.Add(block);
    }

    /// <summary>Starts a listen on <paramref name="callId"/>, first ending the operator's own calls
    /// and confirming the mode when needed.</summary>
    async Task StartMonitorAsync(string callId, PhoneSsMonitorMode mode, bool ownCallBusy)
    {
        if (ownCallBusy)
        {
            // Declining ends the flow before any call is hung up or any monitor begins.
            var end = await GarvoraDialogs.ConfirmIrreversibleAsync(Scaffold,
                SsText.T("brdMonEndMyCall"), SsText.T("brdMonEndMyCallHint"), SsText.T("brdMonEndMyCall"));
            if (!end) return;
            var engine = Hub.Host.Engine;
            // The active calls are copied to a list before hanging up, so hangups do not change
            // the sequence being walked. A null engine hangs up nothing.
            foreach (var own in engine?.Calls.Where(c => c.IsActive).ToList() ?? [])
                engine!.Hangup(own.Id);
        }
        // Listen starts without confirmation; every other mode must be confirmed first.
        if (mode != PhoneSsMonitorMode.Listen && !await ConfirmModeAsync(mode)) return;
        Hub.Monitor.Begin(callId, mode);
    }

    Task<bool> ConfirmModeAsync(PhoneSsMonitorMode mode) => MonitorBarUi.ConfirmModeAsync(Scaffold, mode);

    /// <summary>The session bar above the console's content.</summary>
    void MonitorBar()
    {
        var bar = MonitorBarUi.Build(Hub, Scaffold);
        // MonitorBarUi may return null, and then no bar is shown.
        if (bar is not null) _content.Children.Add(bar);
    }

    void Operators(BoardView view, ConsoleScreenModel m)
    {
        Section("brdOperators");
        // Rebuilt from today's stats on every render, keeping only agents with Answered above
        // zero; a null Today gives an empty map. Two agents with the same extension make
        // ToDictionary throw.
        _answeredToday = view.Today?.Agents.Where(a => a.Answered is > 0)
                             .ToDictionary(a => a.Extension, a => a.Answered!.Value, StringComparer.Ordinal)
                         ?? new Dictionary<string, int>(StringComparer.Ordinal);
        var host = new StackPanel().TestId(PhoneUiElements.Id(PhoneUiElement.ConsoleOperatorActions));
        host.Children.Add(OperatorGrid(m.Operators ?? [], m));
        var more = m.MoreOperators ?? [];
        if (more.Count > 0)
        {
            // The label shows the hidden count and an arrow for the current state, for example
            // "More operators (3) ▾".
            host.Children.Add(Kit.TextButton(
                $"{SsText.T("brdMoreOperators")} ({more.Count}){(_showMore ? " ▴" : " ▾")}",
                "console.moreOperators", () => { _showMore = !_showMore; Render(); }));
            // The extra operators are drawn only while _showMore is set.
            if (_showMore) host.Children.Add(OperatorGrid(more, m));
        }
        _content.Children.Add(host);
    }

    WrapPanel OperatorGrid(IReadOnlyList<ConsoleOperatorTile> tiles, ConsoleScreenModel m)
    {
        var grid = new WrapPanel();
        foreach (var t in tiles) grid.Children.Add(OperatorTile(t, m));
        return grid;
    }

    Border OperatorTile(ConsoleOperatorTile t, ConsoleScreenModel m)
    {
        var body = new StackPanel();
        body.Children.Add(Kit.Text(t.Name, "Garvora.Text.Section"));
        body.Children.Add(Kit.Caption(t.Extension));
        var status = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        status.Children.Add(new System.Windows.Shapes.Ellipse
        {
            Width = 8, Height = 8, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center,
            Fill = (m.Stale ? null : BoardUi.ToneBrush(t.Status.Tone)) ?? Kit.Gray,
        });
        // The status label gets " · reason" appended when the status carries a reason.
        var label = SsText.T(t.Status.LabelKey) + (t.Status.Reason is { } why ? " · " + why : "");
        status.Children.Add(Kit.Caption(label));
        body.Children.Add(status);

        // Only operators with at least one answered call today get the clickable count.
        if (_answeredToday.TryGetValue(t.Extension, out var answeredToday))
        {
            // Today's answered count, filtered to this operator — tap it for which callers they took.
            var answeredText = WallHistoryStrings.Fill(BoardUi.HistoryStrings.AgentAnswered,
                ("n", answeredToday.ToString(CultureInfo.CurrentCulture)));
            var caption = Kit.Caption(answeredText, 2);
            caption.TextDecorations = TextDecorations.Underline;
            // The scope name is left out when the name is just the extension, so the history card
            // does not repeat it.
            var scopeName = t.Name == t.Extension ? null : t.Name;
            var openHistory = BoardUi.Clickable(
                caption,
                t.Name + ": " + answeredText,
                BoardUi.HistoryHint("brdAnswered"),
                () => OpenHistory(new WallHistoryTarget(new WallHistoryScope.Agent(t.Extension), WallHistoryMetric.Answered),
                    scopeName));
            body.Children.Add(openHistory.TestId("console.operator." + t.Extension + ".answered"));
        }

        // The first action that has a command status supplies the single status line shown above
        // the buttons.
        if (t.Actions.FirstOrDefault(a => a.Status is not null)?.Status is { } tileStatus)
            body.Children.Add(Kit.Caption(CommandText(tileStatus), 2));
        var actions = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        foreach (var a in t.Actions)
        {
            // Ready and Pause have fixed labels. Other actions use their board label with a check
            // mark when on, and a null action falls back to the enum default.
            var tileAction = a.Action switch
            {
                PhoneSsOperatorAction.Ready => SsText.T("brdActReady"),
                PhoneSsOperatorAction.Pause => SsText.T("brdActPause"),
                _ => SsText.T(PhoneSsBoardLabels.LabelKey(a.Action ?? default)) + (a.IsOn ? " ✓" : ""),
            };
            var b = Kit.Button(tileAction, false, "console.act." + a.Id, () => _ = PerformAsync(a, t, m));
            b.IsEnabled = a.Enabled;
            b.Margin = new Thickness(0, 0, 6, 0);
            if (!a.Enabled && a.ReasonKey is { } r) b.ToolTip = SsText.T(r);
            actions.Children.Add(b);
        }
        if (actions.Children.Count > 0) body.Children.Add(actions);
        // A stale board fades the whole tile, as it does for call cards.
        if (m.Stale) body.Opacity = 0.6;
        var card = Kit.Card(body);
        card.Margin = new Thickness(0, 0, 8, 8);
        card.MinWidth = 200;
        BoardUi.AutomationName(card, t.Name + " " + t.Extension + ": " + label);
        return card.TestId("console.operator." + t.Extension);
    }

    /// <summary>Pause asks for a reason when the PBX keeps a list; everything else performs directly.</summary>
    async Task PerformAsync(ConsoleActionItem a, ConsoleOperatorTile t, ConsoleScreenModel m)
    {
        var command = a.Command!;
        // A reason is asked for only when turning pause on with a non-empty reason list, and only
        // when the operator's own pause needs one or the tile is someone else's. For example, your
        // own tile with OwnPauseNeedsReason false pauses without asking.
        if (command is ConsoleCommand.Pause { On: true } pause && (m.PauseReasons?.Count ?? 0) > 0
            && (m.OwnPauseNeedsReason || !t.IsMe))
        {
            // A reason is mandatory only on the operator's own tile when their pause needs one.
            var reason = await PickReasonAsync(m.PauseReasons!, required: m.OwnPauseNeedsReason && t.IsMe);
            // Null means the dialog was cancelled; an empty string means pause with no reason,
            // sent as a null Reason.
            if (reason is null) return;
            command = pause with { Reason = reason.Length == 0 ? null : reason };
        }
        if (Place is { } place) await _center.PerformAsync(command, place);
    }

    async Task<string?> PickReasonAsync(IReadOnlyList<BoardPauseReason> reasons, bool required)
    {
        var stack = new StackPanel();
        // When a reason is optional, picked starts as "" so confirming untouched gives a plain
        // pause. When required, it starts as null, so confirming with nothing chosen cancels.
        string? picked = required ? null : "";
        if (!required)
        {
            var none = new RadioButton { Content = SsText.T("brdActPause"), GroupName = "pause-reason", IsChecked = true, MinHeight = 32 }
                .TestId("pause-reason-none");
            none.Checked += (_, _) => picked = "";
            stack.Children.Add(none);
        }
        foreach (var r in reasons)
        {
            // The choice is labelled by Label, then Code, then Id, whichever is first non-null.
            var rb = new RadioButton { Content = r.Label ?? r.Code ?? r.Id, GroupName = "pause-reason", MinHeight = 32 }
                .TestId("pause-reason-" + r.Id);
            rb.Checked += (_, _) => picked = r.Id;
            stack.Children.Add(rb);
        }
        // Dismissing the dialog returns null whatever was selected.
        return await GarvoraDialogs.ShowAsync(Scaffold, new GarvoraDialog
        {
            Title = SsText.T("brdActPauseReason"),
            Content = stack,
            PrimaryText = SsText.T("brdActPause"),
        }.TestId("console.pauseReason")) ? picked : null;
    }

    /// <summary>
    /// Sending, Accepted and Applied have fixed texts; every other state shows its failure key, or
    /// the unknown-error text when there is none.
    /// </summary>
    internal static string CommandText(ConsoleCommandStatus s) => s.State switch
    {
        PhoneSsCommandState.Sending => SsText.T("brdCmdSending"),
        PhoneSsCommandState.Accepted => SsText.T("brdCmdAccepted"),
        PhoneSsCommandState.Applied => SsText.T("brdCmdApplied"),
        _ => SsText.T(s.FailureKey ?? "sseUnknown"),
    };

    void Queues(ConsoleScreenModel m)
    {
        Section("brdQueues");
        var queues = m.Queues ?? [];
        if (queues.Count == 0)
        {
            _content.Children.Add(Kit.Text(SsText.T("brdNoQueues"), "Garvora.Text.Body").TestId("console.noQueues"));
            return;
        }
        var grid = new WrapPanel();
        // Queue reserve buttons use the same visibility gate as the summary's reserve button.
        var historyOpen = PhoneSsEntry.ConsoleReserve.Visible(Hub.Ctx ?? NoCtx);
        foreach (var q in queues)
        {
            var card = WallWindow.QueueCard(q.Queue, OpenHistory)
                .TestId("console.queue." + q.Id);
            // The reserve button is added only when the queue card's child is a panel that can
            // hold it.
            if (q.Reserve is { } r && historyOpen && card.Child is Panel host)
                host.Children.Add(CommandButton(r, SsText.T("brdReserve"), null, "console.reserve." + q.Id));
            grid.Children.Add(card);
        }
        _content.Children.Add(grid);
    }

    /// <summary>
    /// A context built from null, used whenever Hub.Ctx is null.
    /// </summary>
    static readonly PhoneSsContext NoCtx = PhoneSsContext.Of(null);

    StackPanel CommandButton(ConsoleActionItem item, string label, string? hint, string testId)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        // Clicking without a place does nothing.
        var b = Kit.Button(label, false, testId, () => { if (Place is { } place) _center.PerformAsync(item.Command!, place); });
        b.IsEnabled = item.Enabled;
        if (!item.Enabled && item.ReasonKey is { } r) b.ToolTip = SsText.T(r);
        panel.Children.Add(b);
        // A command status shows with its Sent value appended after " · " when present; otherwise
        // the hint is shown, if any.
        if (item.Status is { } s)
            panel.Children.Add(Kit.Caption(CommandText(s) + (s.Sent is { } n ? " · " + n : ""), 2).TestId("console.cmd." + s.Command.Key));
        else if (hint is not null)
            panel.Children.Add(Kit.Caption(hint, 2));
        return panel;
    }
}
