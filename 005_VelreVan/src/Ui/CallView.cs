/*
 * Draws the in-call screen for one live call. Render rebuilds every row and button from the
 * engine's call list, and between renders Tick rewrites only the status text, the sound-check
 * lines and the quality readings. Render picks the call to show: the one already shown, else a
 * ringing one, else any call that is not the consult leg. That choice is kept in _callId, which
 * Tick, the hotkey and the sheets read. Transfer, deflect, add-participant, quality and translate
 * sheets open in a host beside or over the card through OpenSheet, and their close callbacks lead
 * back to Render. A consult leg dialed from a sheet is tracked in _consultId and drawn as a panel
 * between the details and the controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using VelreVan.Api;
using VelreVan.Calllog;
using VelreVan.Calls;
using VelreVan.Check;
using VelreVan.Transfer;
using VelreVan.UiModel;
using VelreVan.Ui.P2p;
using VelreVan.Ui.Ring;
using VelreVan.NumberCard;
using VelreVan.Strings;
using Garvora.UI.Controls;
using Garvora.UI.Theme;
using Garvora.Voip;
using Garvora.Voip.Rtc;

namespace VelreVan.Ui;

/// <summary>
/// The in-call screen: status line, per-state buttons, the keypad. It flips between
/// ringing, talking (the control grid) and on-hold — one screen for the whole call.
/// </summary>
public sealed class CallView : UserControl
{
    /// <summary>
    /// Window width in DIPs at or above which LayoutSheet docks the sheet as a side column. Below
    /// it the sheet covers the window. At 859 the call card collapses while a sheet is open; at 860
    /// both stay visible.
    /// </summary>
    private const double SideSheetFrom = 860;

    /// <summary>
    /// The shell gives access to the engine, view settings, pages and data, and most hub lookups
    /// here are keyed on it or on its Host.
    /// </summary>
    private readonly PhoneShell _shell;
    /// <summary>
    /// Two-column grid. Column 0 (star) holds _mainFrame, and column 1 (auto) is used by the sheet
    /// host only on wide windows.
    /// </summary>
    private readonly Grid _root;
    // The card the sheet displaces on narrow windows — LayoutSheet collapses it while
    // a sheet fills the whole window.
    private readonly Border _mainFrame;
    // Row 0 of _mainFrame: the panel header.
    private readonly DockPanel _topBar;
    /// <summary>
    /// Rebuilt on every Render. Long content scrolls inside _scroll while the three slots below
    /// stay pinned.
    /// </summary>
    private readonly StackPanel _top;        // scrolls; status, number, rows
    // Consult panel sits between _top and the control grid.
    private readonly StackPanel _consultSlot;
    private readonly ContentControl _actionsSlot; // the action grid or the DTMF keypad
    private readonly ContentControl _bottomSlot;  // the big red button / answer row
    /// <summary>
    /// Holds the open sheet. It is collapsed when no sheet is open, and LayoutSheet decides its
    /// column and width.
    /// </summary>
    private readonly Border _sheetHost;
    /// <summary>
    /// _status, _card, the quality row and the two check lines are built once and moved into the
    /// fresh _top on each Render, so Tick can update them in place without a rebuild.
    /// </summary>
    private readonly TextBlock _status;
    private readonly ContentControl _card;
    private readonly CallQualityRow _quality;
    private readonly TextBlock _checkLine;
    private readonly TextBlock _checkLeft;
    private string? _callId;                 // the call shown, so its status line can tick
    /// <summary>
    /// Id of the consult leg dialed while the shown call is held. Render clears it once that call
    /// is no longer active, and Main's last fallback skips it.
    /// </summary>
    private string? _consultId;
    /// <summary>
    /// True while the DTMF keypad replaces the action grid. Render resets it when it switches to a
    /// different call.
    /// </summary>
    private bool _keypad;
    /// <summary>
    /// Digits sent on the keypad so far, trimmed to the last 24.
    /// </summary>
    private string _dialed = "";
    /// <summary>
    /// Number the caller card was built for. RenderCallerCard skips the rebuild while it matches,
    /// and setting it to null forces a rebuild on the next Render.
    /// </summary>
    private string? _cardFor;
    private UserControl? _sheet;             // the open embedded transfer/add sheet
    private readonly ScrollViewer _scroll;
    private IncomingRingPanel? _ring;        // reused so a timer tick doesn't rebuild it
    /// <summary>
    /// Call id that _ring was built for.
    /// </summary>
    private string? _ringFor;
    // One failure memoizes the session — only a new process probes again.
    private static bool _noteUnsupported;

    /// <summary>
    /// Builds the fixed layout once: a five-row grid inside _mainFrame (header, scrolling details,
    /// consult slot, actions slot, bottom slot) and the sheet host, both in _root. Render fills the
    /// content later.
    /// </summary>
    public CallView(PhoneShell shell)
    {
        _shell = shell;
        // Tapping the quality row opens a CallQualitySheet seeded with the current figures. Tick
        // keeps those figures fresh for as long as _sheet is that sheet.
        _quality = new CallQualityRow(
            () =>
            {
                var set = new CallQualitySheet(() => { CloseSheet(); Render(); });
                OpenSheet(set);
                // With no shown call, the sheet opens without figures.
                if (_callId is { } fid0) set.Update(_shell.Host.Engine.QualityOf(fid0)?.Figures);
            });
        _root = new Grid();
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Caps the call card at 480 DIPs so it stays compact on wide windows.
        _mainFrame = new Border { MaxWidth = 480 };

        _topBar = new DockPanel { Margin = new Thickness(8, 4, 8, 0), MinHeight = 44 };

        _top = new StackPanel { Margin = new Thickness(16, 0, 16, 8) };
        _consultSlot = new StackPanel { Margin = new Thickness(16, 0, 16, 0) };
        _actionsSlot = new ContentControl { Margin = new Thickness(8, 4, 8, 0) };
        _bottomSlot = new ContentControl { Margin = new Thickness(8, 12, 8, 16), HorizontalAlignment = HorizontalAlignment.Stretch };

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });              // _topBar
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // scroll
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });              // _consultSlot
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });              // _actionsSlot
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });              // _bottomSlot
        // Horizontal scrolling is disabled, so rows are measured to the viewport width and wrap
        // instead of widening.
        var scroll = new ScrollViewer { Content = _top, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        _scroll = scroll;
        // The ring panel measures its room from _scroll's viewport, so any resize asks it to lay
        // out again.
        scroll.SizeChanged += (_, _) => _ring?.Relayout();
        // The array order must match the row definitions above, because element i goes into row i.
        UIElement[] areas = [_topBar, scroll, _consultSlot, _actionsSlot, _bottomSlot];
        for (int i = 0; i < areas.Length; i++) { Grid.SetRow(areas[i], i); grid.Children.Add(areas[i]); }
        _mainFrame.Child = grid;
        _root.Children.Add(_mainFrame);

        _sheetHost = new Border { Visibility = Visibility.Collapsed };
        // Resource references follow theme changes at runtime, unlike a one-time brush lookup.
        _sheetHost.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Surface.Brush");
        _sheetHost.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
        // Added after _mainFrame, so when both share column 0 on narrow windows the sheet draws on
        // top.
        _root.Children.Add(_sheetHost);
        Content = _root;
        // Re-decides between side column and full-window sheet whenever the view's width changes.
        SizeChanged += (_, _) => LayoutSheet();
        // PreviewKeyDown tunnels, so Escape reaches OnKey before focused children inside the sheet
        // handle it.
        PreviewKeyDown += OnKey;
        // Re-render when the caller's number card changes, so the caller card catches up.
        var hub = NumberCardHub.Of(_shell);
        // The hub handler is attached only while the view is in the visual tree, added on Loaded
        // and removed on Unloaded.
        Loaded += (_, _) => hub.CallerChanged += OnCallerChanged;
        Unloaded += (_, _) => hub.CallerChanged -= OnCallerChanged;

        // These controls outlive Render calls, and each Render re-parents them into the fresh
        // _top.
        _status = Kit.Caption("");
        _card = new ContentControl();
        _checkLine = Kit.Text("", "Garvora.Text.Section");
        _checkLeft = Kit.Text("", "Garvora.Text.Body");
    }

    // The ring panel, keyed by call id — one panel however often the screen repaints,
    // so its countdown never resets under a pressed button.
    private FrameworkElement RingPanelFor(PhoneCallView c)
    {
        // A panel is built only for a new call id. Otherwise the same instance is detached from
        // its old parent and returned, which keeps its countdown running across renders.
        if (_ring == null || _ringFor != c.Id)
        {
            var panel = new IncomingRingPanel(c, RingHub.Of(_shell))
            {
                Margin = new Thickness(0, 8, 0, 0),
            };
            // Height left for the ring grid is the viewport height, minus the grid's offset from
            // the scroll viewer's top, minus an 8-DIP gap. With a 600 viewport and the grid at 352
            // that gives 240. It is null until both controls are loaded and the viewport has a
            // height.
            panel.AvailableHeight = () => panel.IsLoaded && _scroll.IsLoaded && _scroll.ViewportHeight > 0
                ? _scroll.ViewportHeight
                    - panel.GridHost.TranslatePoint(new Point(0, 0), _scroll).Y - 8
                : null;
            _ring = panel;
            _ringFor = c.Id;
        }
        (_ring.Parent as Panel)?.Children.Remove(_ring);
        return _ring;
    }

    /// <summary>
    /// Raised for any number card change. Only a change to the number the caller card shows clears
    /// _cardFor, which makes the next Render rebuild the card.
    /// </summary>
    private void OnCallerChanged(string number)
    {
        if (NumberCardHistory.SameNumber(_cardFor, number)) { _cardFor = null; Render(); }
    }

    private PhoneEngine Engine => _shell.Host.Engine;

    private PhoneCallView? Main(IReadOnlyList<PhoneCallView> calls)
    {
        // A call that is already shown keeps the screen while it is active, so a newly ringing
        // call does not replace it. With nothing shown, a ringing call wins, then any call other
        // than the consult leg. The result is null when no call qualifies.
        return calls.FirstOrDefault(c => c.Id == _callId)
               ?? calls.FirstOrDefault(c => c.IsRinging)
               ?? calls.FirstOrDefault(c => c.Id != _consultId);
    }

    /// <summary>Rebuilds the whole screen from the engine's state.</summary>
    public void Render()
    {
        // Only active calls count, so ended calls drop out of both the pick and the consult check.
        var calls = Engine.Calls.Where(c => c.IsActive).ToList();
        var main = Main(calls);
        // Drops a consult id whose call has ended, so the consult panel disappears and Main may
        // choose among the remaining calls.
        if (_consultId != null && calls.All(c => c.Id != _consultId)) _consultId = null;
        // Every Render starts from empty areas, and the reused controls are re-added below.
        _topBar.Children.Clear();
        _top.Children.Clear();
        _consultSlot.Children.Clear();
        _actionsSlot.Content = null;
        _bottomSlot.Content = null;
        if (main == null)
        {
            // No live call left: close any open sheet and leave the screen empty.
            CloseSheet();
            return;
        }

        // Moving to another call closes the keypad and forgets its digits.
        if (_callId != main.Id)
        {
            _keypad = false;                 // a different call
            _dialed = "";
        }

        _callId = main.Id;
        var view = _shell.View;
        var features = PhoneShellFeatures.Features(_shell);
        // A sound-check call hides most caller rows and shows the check lines instead.
        bool checkCall = CheckHub.For(_shell.Host).Sound.IsCheckCall(main.Id);
        var consult = _consultId is { } cid ? calls.FirstOrDefault(c => c.Id == cid) : null;
        var online = _shell.Host.Connector.Account?.LocationName;
        if (!string.IsNullOrEmpty(online))
        {
            // Current online location, docked top-right, truncated so the minimize row keeps its width.
            var onlineChip = Kit.Caption(online);
            onlineChip.VerticalAlignment = VerticalAlignment.Center;
            onlineChip.TextTrimming = TextTrimming.CharacterEllipsis;
            onlineChip.TextWrapping = TextWrapping.NoWrap;
            onlineChip.MaxWidth = 220;
            DockPanel.SetDock(onlineChip, Dock.Right);
            _topBar.Children.Add(onlineChip);
        }
        // «Свернуть» sits in the header of every non-ringing state.
        if (!main.IsRinging)
        {
            var min = new StackPanel { Orientation = Orientation.Horizontal };
            min.Children.Add(new Garvora.UI.Controls.GarvoraIcon { Concept = "minimize", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            min.Children.Add(new TextBlock { Text = PhoneStrings.Minimize, VerticalAlignment = VerticalAlignment.Center });
            var minimize = Kit.TextButton(PhoneStrings.Minimize, "call_minimize", _shell.MinimizeCall);
            minimize.Content = min;
            _topBar.Children.Add(minimize);
        }
        // The last child takes the remaining space of the header.
        _topBar.Children.Add(new Border());

        // The same resolution the ring panel uses — the blocks must agree on who's calling.
        var caller = IncomingCallerHub.Of(_shell).Pick(main.Number, main.NameResolved ? null : main.Name);
        // The name comes first from the caller hub's pick, then from the call's own name only when
        // the engine marked it resolved. A sound check overrides both. With no label, the headline
        // shows the number and the number-under-name line is skipped.
        string? label = caller.Name
            ?? (main.NameResolved ? main.Name : null);
        if (checkCall) label = PhoneStrings.SoundCheck;
        // With the keypad open the avatar is left out.
        bool narrow = _keypad;
        // The avatar needs its view setting, no consult leg, no sound check and a closed keypad.
        // Otherwise a spacer of 16 DIPs, or 4 with the keypad open, keeps the headline off the
        // header.
        if (view.Visible(PhoneUiElement.CallAvatar, true, true) && consult == null && !checkCall && !narrow)
        {
            var avatar = Kit.Avatar(label, main.Number, 96);
            avatar.Margin = new Thickness(0, 16, 0, 12);
            avatar.HorizontalAlignment = HorizontalAlignment.Center;
            _top.Children.Add(avatar.TestId(PhoneUiElements.Id(PhoneUiElement.CallAvatar)));
        }
        else _top.Children.Add(new Border { Height = narrow ? 4 : 16 });
        _top.Children.Add(Centered(Kit.Text(label ?? main.Number, "Garvora.Text.Headline")));
        if (label != null && view.Visible(PhoneUiElement.CallNumberUnderName, true, true))
            _top.Children.Add(Centered(Kit.Caption(main.Number)).TestId(PhoneUiElements.Id(PhoneUiElement.CallNumberUnderName)));
        // The brand line is tagged as the line element while ringing and as the brand element in
        // every other state.
        if (!checkCall && _shell.Host.CallBrandLine(main) is { } brandLine)
            _top.Children.Add(BrandRows.Line(brandLine,
                main.State == VoipCallState.Ringing ? PhoneUiElement.CallLine : PhoneUiElement.CallBrand));
        if (!checkCall && CallLineRow.For(main) is { } lineRow)
            _top.Children.Add(lineRow.TestId(PhoneUiElements.Id(PhoneUiElement.CallLine)));
        if (!checkCall && GreetingHintRow.For(IncomingCallerHub.Of(_shell).GreetingHint(main)) is { } greetRow)
        {
            greetRow.HorizontalAlignment = HorizontalAlignment.Center;
            _top.Children.Add(greetRow.TestId(PhoneUiElements.Id(PhoneUiElement.CallGreetingHint)));
        }
        if (!checkCall && CloudLineUi.OriginRows(main) is { } originCard)
            _top.Children.Add(originCard);
        if (!checkCall && TranslateAutoRow.For(main, CallTranslateHub.UiTagOf(_shell.Host)) is { } autoRow)
            _top.Children.Add(autoRow);
        // Auto-answered calls get a caption naming the kind: intercom, page, or any other value
        // shown as a plain auto-answer.
        if (main.AutoAnswered is { } aa)
            _top.Children.Add(Centered(Kit.Caption(aa switch
            {
                "intercom" => PhoneStrings.AaCallIntercom,
                "page" => PhoneStrings.AaCallPage,
                _ => PhoneStrings.AaCallAuto,
            })).TestId("call-auto-answered"));
        if (!checkCall && !string.IsNullOrWhiteSpace(main.Place))
            _top.Children.Add(Centered(Kit.Caption(PhoneStrings.WorkCallAt(main.Place))).TestId("call_place"));
        (_status.Parent as Panel)?.Children.Remove(_status);
        // _status was detached from the previous _top just above. Tick fills its text at once so
        // the rebuilt screen doesn't show a stale state.
        _status.Margin = new Thickness(0, 4, 0, 0);
        _top.Children.Add(Centered(_status));
        Tick();
        // A signalling reconnect takes precedence over a media reconnect, so at most one reconnect
        // banner shows.
        if (Engine.Line.Reconnecting && main.IsTalking)
            _top.Children.Add(Banner(StateBannerKind.Reconnecting, PhoneStrings.Reconnecting).TestId(PhoneUiElements.Id(PhoneUiElement.CallCriticalStates)));
        else if (main.MediaReconnecting && main.IsActive)
            _top.Children.Add(Banner(StateBannerKind.Reconnecting, PhoneStrings.Reconnecting).TestId("call_media_reconnecting"));
        // A media fault the call reports — shown only while the call is live and not on hold.
        if (main.MediaIssue is { } issue && main.IsActive && !main.HeldLocal
            && main.State != VoipCallState.HeldRemote && !main.MediaReconnecting
            && IssueText(issue) is { } issueText)
            _top.Children.Add(Banner(StateBannerKind.Warning, issueText).TestId("call_media_issue_" + issue));
        // A ringing call that isn't a sound check shows the reused ring panel. Every other state
        // drops the panel, so the next ring starts a fresh panel and countdown.
        if (main.IsRinging && !checkCall)
            _top.Children.Add(RingPanelFor(main));
        else _ring = null;                   // answered — a new ring is a new panel
        var recChip = RecordingChip.For(_shell, main);
        recChip.HorizontalAlignment = HorizontalAlignment.Center;
        _top.Children.Add(recChip);
        // The sound-check lines are kept as fields so Tick() can refresh them.
        if (checkCall)
        {
            // The two check text blocks are moved into a new centred stack on each Render, then
            // SoundCheckTick refreshes their text.
            var spk = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 8) };
            foreach (var tb in new[] { _checkLine, _checkLeft })
            {
                (tb.Parent as Panel)?.Children.Remove(tb);
                tb.HorizontalAlignment = HorizontalAlignment.Center;
                tb.TextAlignment = TextAlignment.Center;
                tb.TextWrapping = TextWrapping.Wrap;
                spk.Children.Add(tb);
            }
            _top.Children.Add(spk);
            SoundCheckTick();
        }
        // The call-quality row, gated by its view setting, while talking and not on hold.
        if (view.Visible(PhoneUiElement.CallQuality, true, true) && main.IsTalking && !main.HeldLocal)
        {
            // The quality row is a reused control, so it is detached before being added to the new
            // _top.
            var qr = _quality.Root;
            (qr.Parent as Panel)?.Children.Remove(qr);
            _top.Children.Add(qr.TestId(PhoneUiElements.Id(PhoneUiElement.CallQuality)));
        }
        // When the cloud path badge is shown, tapping it opens a quality sheet whose close also
        // re-renders.
        if (CloudLineUi.PathBadge(main, () => OpenSheet(new CallQualitySheet(() => { CloseSheet(); Render(); }))) is { } badge)
            _top.Children.Add(badge);
        // Peer-to-peer rows: the path chip and, for an unknown device, the stranger banner.
        bool p2p = PhoneEngine.IsPeer(main.Id);
        // Peer calls skip the live-assist, translate, secretary, feature, caller-card and coach
        // rows below, and their keypad and transfer buttons are disabled.
        if (P2pUi.PathChip(main) is { } p2pChip)
            _top.Children.Add(p2pChip);
        if (P2pUi.StrangerBanner(_shell.Host, main, () => _shell.Pages.Push(new P2pAddDevicePage(_shell.Host))) is { } strangerBanner)
            _top.Children.Add(strangerBanner);
        var assist = LiveAssistPanel.Of(_shell);
        // The intercom menu follows every call except a sound check, ringing or not.
        if (!checkCall) CallIntercomMenu.Of(_shell).Follow(main, this);
        if (!main.IsRinging && !checkCall && !p2p)
        {   // Live-assist toggles + the per-call translate row; a sound check has none.
            var xlate = CallTranslateHub.Of(_shell);
            xlate.Follow(main);
            _top.Children.Add(assist.Toggles(main, () => OpenTranslate(main)).TestId("call.quickToggles"));
            _top.Children.Add(xlate.UnderRow(main));
        }
        // The secretary summary shows even while ringing, but not for a sound check or a peer
        // call.
        if (!checkCall && !p2p
            && SecretarySummary(main) is { } summaryCard)
            _top.Children.Add(summaryCard.TestId(PhoneUiElements.Id(PhoneUiElement.CallSecretarySummary)));
        // Feature rows can appear on a sound check too. Only ringing and peer calls are excluded
        // here.
        if (!main.IsRinging && !p2p
            && features.CallRows(this, main) is FrameworkElement featureRow)
            _top.Children.Add(featureRow.TestId(PhoneUiElements.Id(PhoneUiElement.CallTranslate)));
        if (!main.IsRinging && !checkCall && !p2p)
        {
            var xlate = CallTranslateHub.Of(_shell);
            xlate.Follow(main);
            _top.Children.Add(xlate.LineFor(main, () => OpenTranslate(main)));
            _top.Children.Add(assist.Transcript(main).TestId("call.liveTranscript"));
            _top.Children.Add(assist.Checklist(main).TestId("call.coachChecklist"));
        }
        // The caller card is rebuilt only when its number changes, but it is re-attached on each
        // Render.
        if (!checkCall && !p2p) RenderCallerCard(main, view);
        if (!main.IsRinging && !p2p)
            _top.Children.Add(CoachPanel.For(_shell, main));

        // A ringing call gets the answer row in the bottom slot and returns here, with no consult
        // panel, keypad or action grid.
        if (main.IsRinging)
        {
            // The decline-with-callback menu is offered only when DeclineCallbackMenu.For returns
            // a callback. A sound check gets none, and no deflect or decline-all option either.
            System.Action<string, long>? declineCb = checkCall ? null
                : DeclineCallbackMenu.For(_shell, main, () => Engine.Reject(main.Id, false));
            var row = IncomingActions.Row(
                () => Engine.Reject(main.Id, false),
                () => Engine.Answer(main.Id),
                !checkCall && Engine.CanDeflect(main.Id) ? () => OpenDeflect(main) : null,
                declineCb == null ? null
                    : anchor => DeclineCallbackMenu.Open(anchor, declineCb,
                        VelreVan.Api.DeviceTimeZone.IanaId(), () => this));
            var batchDecline = checkCall ? null : DeclineAllRow.For(main, () => Engine.DeclineAll(main.Id, false));
            var claimRow = VelreVan.Ui.Ring.ClaimDeskPhoneRow.For(_shell.Host, main);
            // Decline-all and claim-desk-phone rows stack under the answer row. With neither, the
            // answer row goes in directly.
            if (batchDecline != null || claimRow != null)
            {
                var answerStack = new StackPanel();
                answerStack.Children.Add(row);
                if (batchDecline != null) answerStack.Children.Add(batchDecline);
                if (claimRow != null) answerStack.Children.Add(claimRow);
                _bottomSlot.Content = answerStack;
            }
            else _bottomSlot.Content = row;
            return;
        }

        // Features may render the consult leg themselves. When OwnsConsult returns false the
        // built-in consult panel is used instead, and the callback lets them clear _consultId.
        if (consult is not null && !features.OwnsConsult(main, consult, _consultSlot,
                () => _consultId = null))
            _consultSlot.Children.Add(ConsultPanel(main, consult));

        bool talking = main.IsTalking;
        // Calling and early media count as dialing, and mute works then. Of the two, only early
        // media also enables the keypad.
        bool dialing = main.State is VoipCallState.Calling or VoipCallState.EarlyMedia;
        bool roomHost = features.IsRoomHost(main);

        if (_keypad)
        {
            _actionsSlot.Content = CallButtons.DtmfKeypad(_dialed, d =>
            {
                var next = _dialed + d;
                // Keeps only the last 24 characters: a 25th digit pushes out the first. The digit
                // is sent to the engine regardless of trimming.
                _dialed = next.Length > 24 ? next[^24..] : _dialed + d;
                Engine.SendDtmf(main.Id, d);
            }, () => { _keypad = false; Render(); });
        }
        else
        {
            // A 3×2 grid of six actions: mic, audio, keypad, hold, transfer and more.
            var grid = new UniformGrid
            {
                Columns = 3,
                Rows = 2,
            };
            // Mute is available while talking or dialing, and its icon, state and action labels
            // flip with main.Muted.
            grid.Children.Add(CallButtons.Action(main.Muted ? "micOff" : "mic", PhoneStrings.Mic,
                on: main.Muted, enabled: talking || dialing,
                testId: "call_mic", () => Engine.Mute(main.Id, !main.Muted),
                state: main.Muted ? PhoneStrings.MicOff : PhoneStrings.MicOn,
                actionLabel: main.Muted ? PhoneStrings.MicTurnOn : PhoneStrings.MicTurnOff));
            grid.Children.Add(CallButtons.Action("audio", PhoneStrings.Audio, on: false, enabled: true,
                testId: "call_audio", () => AudioMenuAsync()));
            grid.Children.Add(CallButtons.Action("dialpad", PhoneStrings.Keypad, on: false,
                enabled: !p2p && (talking || main.State == VoipCallState.EarlyMedia),
                "call_keypad", () => { _keypad = true; Render(); }, actionLabel: PhoneStrings.KeypadInCall));
            // Hold needs a talking call and is disabled when features report this user as the room
            // host.
            grid.Children.Add(CallButtons.Action(main.HeldLocal ? "resume" : "hold",
                main.HeldLocal ? PhoneStrings.Resume : PhoneStrings.Hold,
                on: main.HeldLocal,
                enabled: talking && !roomHost,
                "call_hold", () => Engine.Hold(main.Id, !main.HeldLocal),
                state: main.HeldLocal ? PhoneStrings.YouPutOnHold : null));
            // Shows as on while a transfer sheet is open, whether lamp or cloud but not the
            // add-participant one. It needs a talking, non-peer call with no consult leg and no
            // room-host role.
            grid.Children.Add(CallButtons.Action("transfer", PhoneStrings.Transfer,
                on: _sheet is CallTransferSheet { IsAdd: false } or LampTransferSheet,
                enabled: !p2p && talking && consult == null && !roomHost,
                testId: "call_transfer", () => OpenTransfer(main)));
            // The «⋯» menu.
            Button? more = null;
            // The lambda captures the variable more, which is assigned on this same line. That way
            // the menu anchors on this very button.
            more = CallButtons.Action("more", PhoneStrings.More, on: false, enabled: true,
                testId: "call_more", () => OpenMore(main, more!));
            grid.Children.Add(more);
            _actionsSlot.Content = grid.TestId(PhoneUiElements.Id(PhoneUiElement.CallCore));
        }

        // The red end button hangs up the shown call, not the consult leg.
        _bottomSlot.Content = CallButtons.Big("callEnd", Kit.Red, PhoneStrings.End,
            "call_end", () => Engine.Hangup(main.Id));
        // Re-applies the sheet layout after a rebuild while a sheet is open.
        if (_sheet != null) LayoutSheet();
    }

    private static T Centered<T>(T e) where T : FrameworkElement
    {
        e.HorizontalAlignment = HorizontalAlignment.Center;
        if (e is TextBlock tb) tb.TextAlignment = TextAlignment.Center;
        return e;
    }

    private static StateBanner Banner(StateBannerKind kind, string text) => new()
    {
        Kind = kind,
        Text = text,
        Margin = new Thickness(0, 8, 0, 0),
    };

    /// <summary>
    /// Builds the consult card: who waits on hold, the consult leg's state, an optional merge row
    /// from features, then the join and return buttons.
    /// </summary>
    private FrameworkElement ConsultPanel(PhoneCallView held, PhoneCallView consult)
    {
        var panel = new StackPanel();
        panel.Children.Add(Kit.Text(PhoneStrings.ConsultWaiting(held.Name ?? held.Number), "Garvora.Text.Body").TestId("call_waiting_party"));
        panel.Children.Add(Kit.Text(consult.IsTalking
            ? PhoneStrings.ConsultTalking(consult.Name ?? consult.Number)
            : PhoneStrings.ConsultCalling(consult.Name ?? consult.Number), "Garvora.Text.Section", 4));

        if (PhoneShellFeatures.Features(_shell).MergeButton(held, consult) is { } mergeRow)
            panel.Children.Add(mergeRow);

        // Two equal buttons in a shared two-column grid.
        var grid = new UniformButtonRow(2);
        // Join runs an attended transfer of the held call to the consult party and toasts success
        // or failure.
        var connect = Kit.Button(PhoneStrings.ConnectWith(consult.Name ?? consult.Number), primary: false,
            testId: "consult_join", onClick: () =>
            {
                GarvoraToasts.Show(this,
                    Engine.TransferAttended(held.Id, consult.Id) ? PhoneStrings.Transferring(held.Name ?? held.Number) : PhoneStrings.TransferFailedOnLine);
            });
        // Joining is possible only once the consult party is talking.
        connect.IsEnabled = consult.IsTalking;
        // Return ends the consult leg, resumes the held call and forgets the consult id, so the
        // next Render shows the held call alone.
        var back = Kit.Button(PhoneStrings.ReturnToCaller, primary: false, testId: "consult_return", onClick: () =>
        {
            Engine.Hangup(consult.Id);
            Engine.Hold(held.Id, false);
            _consultId = null;
        });
        foreach (var btn in new[] { connect, back })
        {
            btn.HorizontalAlignment = HorizontalAlignment.Stretch;
            btn.MinHeight = 44;
            // A text label wraps instead of clipping.
            if (btn.Content is string label)
                btn.Content = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap,
                                              TextAlignment = TextAlignment.Center };
            grid.Add(btn);
        }
        panel.Children.Add(grid.Panel);
        return Kit.Card(panel, 4).TestId("call_consult");
    }

    /// <summary>The media fault banner copy; null when the fault isn't shown.</summary>
    private static string? IssueText(string issue) => issue switch
    {
        "no_rtp_in" => PhoneStrings.CqNoAudioIn,
        "mic_silent" => PhoneStrings.CqMicSilent,
        _ => null,
    };

    /// <summary>Keep the visible call's status line current.</summary>
    public void Tick()
    {
        // Nothing to update before Render has picked a call, or once that call is gone from the
        // engine's list. This lookup includes inactive calls.
        if (_callId is not { } cid) return;
        var c = Engine.Calls.FirstOrDefault(x => x.Id == cid);
        if (c == null) return;
        // Status text per state. A talking call shows the time elapsed since ConnectedAt, or
        // Connecting until that is set. A ringing call that is being answered also shows
        // Connecting.
        _status.Text = c.State switch
        {
            VoipCallState.Ringing => c.Answering ? PhoneStrings.Connecting : CallLineRow.IncomingTitle(c),
            VoipCallState.Calling or VoipCallState.EarlyMedia => PhoneStrings.CallingName(c.Name ?? c.Number),
            VoipCallState.HeldLocal => PhoneStrings.YouPutOnHold,
            VoipCallState.HeldRemote => PhoneStrings.TheyPutOnHold,
            _ => (c.ConnectedAt is { } t ? PhoneStrings.InCallTimer(Kit.Duration(DateTimeOffset.UtcNow - t)) : PhoneStrings.Connecting),
        };
        // Features refresh their own rows on the same tick.
        PhoneShellFeatures.Features(_shell).Tick(this, c);
        SoundCheckTick();
        // The quality row refreshes with the timer; held / ringing calls show no reading.
        var q = c.IsTalking ? Engine.QualityOf(c.Id) : null;
        // The row is fed only while the call is talking and the row is visible, using the mode
        // from its view setting.
        if (c.IsTalking && _shell.View.Visible(PhoneUiElement.CallQuality, true, true))
            _quality.Update(q, _shell.View.Setting(PhoneUiElement.CallQuality).Mode);
        // An open quality sheet gets null figures while the call isn't talking or is on local
        // hold.
        if (_sheet is CallQualitySheet set) set.Update(c.IsTalking && !c.HeldLocal ? q?.Figures : null);
    }

    // Sound check: one line plus a countdown under it, kept ticking by Tick().
    private void SoundCheckTick()
    {
        // Both lines are blanked when there is no shown call, no running check, or the shown call
        // isn't the check call.
        var run = CheckHub.For(_shell.Host).Sound.Run;
        if (_callId == null || run == null || !CheckHub.For(_shell.Host).Sound.IsCheckCall(_callId))
        {
            _checkLine.Text = _checkLeft.Text = "";
            return;
        }
        // While measuring, only the first line shows. Otherwise, while the run reports seconds
        // left, the speak prompt shows with the countdown under it. With neither, the texts stay
        // as they were.
        if (run.Phase == SoundCheckPhase.Measuring)
        {
            _checkLine.Text = PhoneStrings.CqMeasuring;
            _checkLeft.Text = "";
            _checkLine.TestId("sound_check_measuring");
        }
        else if (run.LeftSec is { } left)
        {
            _checkLine.Text = PhoneStrings.SoundCheckSpeak;
            _checkLeft.Text = PhoneStrings.SecondsLeft(left);
            _checkLine.TestId("sound_check_speak");
        }
        _checkLeft.TestId("sound_check_left");
    }

    /// <summary>
    /// Maps a media path to its label. Null or any other value gives the unknown label.
    /// </summary>
    internal static string MediaPathWord(MediaPath? path) => path switch
    {
        MediaPath.Direct => PhoneStrings.MediaPathDirect,
        MediaPath.TurnUdp => PhoneStrings.MediaPathTurnUdp,
        MediaPath.TurnTcp => PhoneStrings.MediaPathTurnTcp,
        MediaPath.TurnTls => PhoneStrings.MediaPathTurnTls,
        _ => PhoneStrings.MediaPathUnknown,
    };

    /// <summary>Secretary summary card: the summary on my own call's ring entry → a muted
    /// read-only card so the operator sees the ask while the call rings.</summary>
    private FrameworkElement? SecretarySummary(PhoneCallView c)
    {
        // Finds the secretary entry for this call on the current ring board, using a key built
        // from the call id and ring key. No board, no entry or no summary means no card.
        var entry = VelreVan.Ui.Ring.RingHub.Current?.Board is { } board
            ? VelreVan.Ring.RingWho.Secretary(board.MyCalls, board.KeyOf(c.Id, c.RingKey))
            : null;
        if (entry?.Summary is not { } summary) return null;
        var wrap = new StackPanel { Margin = new Thickness(16, 8, 16, 0) };
        var lbl = Kit.Caption(PhoneStrings.IncSecretarySummary);
        lbl.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
        wrap.Children.Add(lbl);
        var body = Kit.Text(summary, "Garvora.Text.Body");
        body.TextWrapping = TextWrapping.Wrap;
        body.TextTrimming = TextTrimming.CharacterEllipsis;
        // Clamp to four lines; a click expands the full text.
        body.Loaded += (_, _) =>
            body.MaxHeight = Math.Ceiling((body.FontSize * 1.4) * 4);
        wrap.Children.Add(body);
        wrap.Cursor = Cursors.Hand;
        // A click lifts the clamp, and nothing re-applies it until the card is built again.
        wrap.MouseLeftButtonUp += (_, _) => body.MaxHeight = double.PositiveInfinity;
        // Screen readers get the label and the full summary, even while the text is clamped.
        AutomationProperties.SetName(wrap,
            $"{PhoneStrings.IncSecretarySummary}: {summary}");
        return wrap;
    }

    /// <summary>The caller card under the call status: the dossier of the number, its
    /// recent calls and «all calls» link, and a save-contact button once the card is known.</summary>
    private void RenderCallerCard(PhoneCallView c, PhoneUiPrefs view)
    {
        // Numbers of five characters or fewer, or starting with '*', get no card. A four-digit
        // extension, for example, is skipped.
        if (!view.Visible(PhoneUiElement.CallCallerCard, true, true) || c.Number.Length <= 5 || c.Number.StartsWith('*'))
            return;                          // short/service numbers render nothing
        (_card.Parent as Panel)?.Children.Remove(_card);
        // The card control is re-attached on every Render, but its content is rebuilt only below,
        // for a new number or a cleared _cardFor.
        _card.Margin = new Thickness(0, 12, 0, 0);
        _top.Children.Add(_card.TestId(PhoneUiElements.Id(PhoneUiElement.CallCallerCard)));
        if (_cardFor == c.Number) return;
        _cardFor = c.Number;
        var number = c.Number;
        var hub = IncomingCallerHub.Of(_shell);
        // The number card link is offered only when this yields an external number and an account
        // is signed in.
        var ext = VelreVan.Contacts.SaveContactLogic.ExternalNumber(number);
        var handlers = new DossierHandlers
        {
            // The card's bar is not shown in the call view; its actions are the call's own.
            Close = () => { },
            Answer = () => Engine.Answer(c.Id),
            Decline = () => Engine.Reject(c.Id, false),
            DeclineMenu = anchor =>
            {
                if (DeclineCallbackMenu.For(_shell, c, () => Engine.Reject(c.Id, false)) is { } choose)
                    DeclineCallbackMenu.Open(anchor, choose, DeviceTimeZone.IanaId(), () => this);
            },
            Deflect = () => OpenDeflect(c),
            Mute = on => Engine.Mute(c.Id, on),
            Audio = () => _ = AudioMenuAsync(),
            End = () => Engine.Hangup(c.Id),
            CallBack = () => _shell.Dial(number, c.Name),
            TaskCallBack = () => Tasks.TaskForms.Open(_shell, new VelreVan.Tasks.TaskPrefill { Phone = number, Name = c.Name ?? "" }),
            // The CRM chip opens the client's card in the admin web.
            Business = id =>
            {
                if (OpenClientOnAnswer.Url(_shell.Host.Auth.Sessions.Brand.AdminWebBase, Garvora.UI.Localization.GarvoraLanguage.Current, id) is { } url)
                    SelfServe.PbxHub.OpenExternal(url);
            },
            // The number card only for an account client and an external number.
            NumberCard = _shell.Host.Connector.Account != null && ext != null
                ? () => NumberCardHub.Open(_shell, ext, hub.Peek(number)?.Counterparty?.Name) : null,
            AllCalls = () => CallsPages.AllCalls(_shell, number),
            // A recent-call row opens that call's detail, or the full list when it isn't loaded.
            OpenCall = id =>
            {
                // Matches a recent call by its own id or by the call it transferred. If the log
                // isn't loaded or has no match, the full list opens.
                var hit = _shell.Data.Log?.Items.FirstOrDefault(x =>
                    x.CallId == id || x.TransferOf == id);
                if (hit != null) CallsPages.Detail(_shell, new LogItem.Server(hit));
                else CallsPages.AllCalls(_shell, number);
            },
        };
        var dossier = new StackPanel();
        // The caller name is passed only when unresolved, matching the pick used for the headline.
        dossier.Children.Add(new VelreVan.Ui.CallerDossierView(hub, number, c.NameResolved ? null : c.Name, c, handlers,
            new DossierBarInput("none", false, false, false, null, false), false, false));
        // The save button is added once the caller card has loaded.
        var saveEntries = new WrapPanel();
        dossier.Children.Add(saveEntries);
        _card.Content = Kit.Card(dossier, 0);
        // Not awaited, so the save button is added after the caller card loads.
        _ = SaveEntryAsync(hub, number, saveEntries);
    }

    private async Task SaveEntryAsync(IncomingCallerHub hub, string number, WrapPanel entries)
    {
        // _cardFor may change while this awaits. In that case the button isn't added to a card
        // that is no longer current.
        var card = await hub.CardFor(number);
        if (_cardFor != number) return;
        if (SaveContactFlow.Button(_shell, number, null, card) is { } saveBtn)
            entries.Children.Add(saveBtn);
    }

    // The audio device picker.
    private async Task AudioMenuAsync()
    {
        // Only the RTC media factory can list devices, so with any other media backend the button
        // does nothing.
        if (_shell.Host.Media is not RtcMediaFactory media) return;
        var devices = await media.DevicesAsync();
        var dlg = AudioDevicesUi.Picker(_shell.Host, devices);
        await GarvoraDialogs.ShowAsync(this, dlg);
    }

    // The embedded transfer screen.
    private void OpenTransfer(PhoneCallView c)
    {
        // A local PBX line gets the lamp sheet: a blind transfer on that line.
        if (c.LocalLineId is { } lampLine)
        {
            // A local PBX line gets a blind transfer on that line. The failure toast is the
            // other-PBX message.
            OpenSheet(new LampTransferSheet(_shell.Host, lampLine, c.Name ?? c.Number,
                number =>
                {
                    CloseSheet();
                    GarvoraToasts.Show(this, Engine.TransferBlind(c.Id, number)
                        ? PhoneStrings.Transferring(c.Name ?? c.Number)
                        : PhoneStrings.SaTransferOtherPbx);
                    Render();
                },
                CloseSheet));
            return;
        }
        OpenCloudTransfer(c);
    }

    /// <summary>The transfer-note sender; null when the call can't carry a note.</summary>
    private System.Func<TransferNoteDraft, Task>? NoteSender(PhoneCallView c)
    {
        // No note for work-place, local-line, peer or cloud calls, or without an account.
        // TransferNoteDraft.Allowed then decides using the ring-board key and whether notes are
        // still considered supported.
        var account = _shell.Host.Connector.Account;
        if (account == null || c.Place != null || c.LocalLineId != null || c.PeerHex != null || c.CloudCallId != null)
            return null;
        var key = RingHub.Current?.Board.MyCallOf(c.Id, c.RingKey)?.Key;
        if (!TransferNoteDraft.Allowed(false, false, key, !_noteUnsupported))
            return null;
        return async d =>
        {
            try
            {
                // The ring-board key is asserted non-null here because Allowed passed with it.
                await _shell.Host.Api.MyTransferNoteAsync(account.OwnerId, account.LocationId, key!, d);
            }
            catch (PhoneApiException e) when (e.Status == 404 && e.Code != "call_not_mine")
            {
                // A 404 other than call_not_mine marks notes unsupported for the rest of the
                // process. The exception still propagates to the caller of the sender.
                _noteUnsupported = true;
                throw;
            }
        };
    }

    private void OpenCloudTransfer(PhoneCallView c)
    {
        OpenSheet(new CallTransferSheet(_shell, c.Name ?? c.Number, (number, name) =>
            {
                // Consult choice: refused with a toast while another active call exists. Otherwise
                // this call is held and the consult leg is dialed at the same place.
                CloseSheet();
                // Another live call blocks a consult dial.
                if (Engine.Calls.Any(x => x.Id != c.Id && x.IsActive))
                {
                    GarvoraToasts.Show(this, PhoneStrings.OtherCallFirst);
                    return;
                }
                Engine.Hold(c.Id, true);
                _consultId = Engine.Dial(number, name ?? _shell.Data.NameOf(number),
                    place: Engine.PlaceOf(c.Id));
                // If the dial returns no id, the held call is resumed at once.
                if (_consultId == null) Engine.Hold(c.Id, false);
                // Pins the shown call to the held one, so Main keeps it on screen rather than the
                // consult leg.
                _callId = c.Id;
                Render();
            },
            (number, _) =>
            {
                CloseSheet();
                // Blind transfer, with a toast only on success. Render runs either way.
                if (Engine.TransferBlind(c.Id, number))
                    GarvoraToasts.Show(this, PhoneStrings.Transferring(c.Name ?? c.Number));
                Render();
            },
            CloseSheet, sendNote: NoteSender(c)));
    }

    /// <summary>Forwards a ringing call: the same sheet in continue mode.</summary>
    internal void OpenDeflect(PhoneCallView c)
    {
        // Pins the ringing call as the shown one before the sheet opens, because OpenSheet renders
        // straight away.
        _callId = c.Id;
        // In deflect mode the first callback only closes the sheet, and the second deflects the
        // call to the picked number.
        OpenSheet(new CallTransferSheet(_shell, c.Name ?? c.Number, (_, _) => CloseSheet(),
            (number, name) =>
            {
                CloseSheet();
                if (Engine.Deflect(c.Id, number))
                    GarvoraToasts.Show(this, PhoneStrings.Transferring(name ?? number));
                Render();
            },
            CloseSheet, deflect: true,
            deflectAny: Engine.CanDeflectAny(c.Id)));
    }

    /// <summary>Add a participant: the transfer screen's pick starts a consult dial on the
    /// live call; a blocked add toasts instead.</summary>
    internal void OpenAddParticipant(PhoneCallView c)
    {
        OpenSheet(new CallTransferSheet(_shell, "", (number, name) =>
        {
            CloseSheet();
            // Features start the add. A null id means it was blocked, reported with the same toast
            // as a blocked consult.
            var id = PhoneShellFeatures.Features(_shell).StartAddParticipant(c, number, name ?? _shell.Data.NameOf(number));
            if (id != null) { _consultId = id; _callId = c.Id; Render(); return; }
            GarvoraToasts.Show(this, PhoneStrings.OtherCallFirst);
        }, (_, _) => CloseSheet(),
        CloseSheet, addTitle: PhoneStrings.WhomToAdd));
    }

    /// <summary>Shows the consult panel for a dialed consult leg.</summary>
    internal void ShowConsult(PhoneCallView held, string consultId)
    {
        // Sets both ids before rendering, so Main keeps the held call shown and the consult panel
        // appears.
        _consultId = consultId;
        _callId = held.Id;
        Render();
    }

    /// <summary>Opens the embedded translation sheet for the call.</summary>
    internal void OpenTranslate(PhoneCallView c)
    {
        OpenSheet(new CallTranslateSheet(CallTranslateHub.Of(_shell), c.Id,
            () => { CloseSheet(); Render(); }));
    }

    /// <summary>
    /// One sheet at a time: a new sheet replaces the host's child. Render runs after layout so
    /// buttons such as transfer reflect the open sheet.
    /// </summary>
    private void OpenSheet(UserControl sheet)
    {
        _sheet = sheet;
        _sheetHost.Child = sheet;
        _sheetHost.Visibility = Visibility.Visible;
        LayoutSheet();
        Render();                                    // keep the call underneath responsive
    }

    private void CloseSheet()
    {
        // Closing with no sheet open does nothing, so Render can call this safely when calls run
        // out.
        if (_sheet is null) return;
        _sheet = null;
        _sheetHost.Child = null;
        _sheetHost.Visibility = Visibility.Collapsed;
        LayoutSheet();
    }

    // Wide windows show the sheet as a 400 DIP side column; narrow ones let it cover
    // the whole window and collapse the call card underneath.
    private void LayoutSheet()
    {
        // Side mode keeps the call card visible. Full-window mode collapses it only while a sheet
        // is open.
        bool side = ActualWidth >= SideSheetFrom;
        _mainFrame.Visibility = _sheet != null && !side ? Visibility.Collapsed : Visibility.Visible;
        Grid.SetColumn(_sheetHost, side ? 1 : 0);
        Grid.SetColumnSpan(_sheetHost, side ? 1 : 2);
        // NaN width lets the host stretch across both columns in full-window mode.
        _sheetHost.Width = side ? 400 : double.NaN;
        _sheetHost.BorderThickness = new Thickness(side ? 1 : 0, 0, 0, 0);
    }

    // Ctrl+Shift+T: the live call's translation hotkey, unless a dialog is open.
    internal bool HandleHotkey(KeyEventArgs e)
    {
        // Only exactly Ctrl+Shift+T counts, so any extra modifier such as Alt doesn't match.
        if (e.Handled || e.Key != Key.T || Keyboard.Modifiers != (ModifierKeys.Control | ModifierKeys.Shift)) return false;
        if (DialogHost.For(this) is { IsOpen: true }) return false;
        // Needs the shown call to still be active. The translate hub then decides whether the
        // hotkey applies and opens the sheet through the callback.
        if (_callId is not { } cid || Engine.Calls.FirstOrDefault(x => x.Id == cid && x.IsActive) is not { } live) return false;
        if (!CallTranslateHub.Of(_shell).Hotkey(live, () => OpenTranslate(live))) return false;
        e.Handled = true;
        return true;
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        // Escape closes an open sheet, unless a dialog is up.
        if (e.Key != Key.Escape || _sheet is null || e.Handled) return;
        // An open dialog gets the Escape instead.
        if (DialogHost.For(this) is { IsOpen: true }) return;
        CloseSheet();
        // Renders after closing so the transfer button drops its on state.
        Render();
        e.Handled = true;
    }

    // ---- «⋯» menu -------------------------------

    private void OpenMore(PhoneCallView c, Button anchor)
    {
        // The menu anchors on the «⋯» button passed in from the action grid.
        CallMoreMenu.Open(_shell, this, c, anchor);
    }
}
