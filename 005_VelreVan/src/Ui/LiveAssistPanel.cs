using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;
using VelreVan.Calls;
using VelreVan.Coach;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>
/// The three surfaces of a live call (chips, transcript, checklist). Each surface
/// is a thin view over <see cref="CallAssistSession"/> decided by
/// <see cref="LiveAssistLogic"/>; this class only arranges it and turns a tap
/// into a consent ask, a setting change, or a checklist edit.
/// </summary>
internal sealed class LiveAssistPanel
{
    /// <summary>
    /// Keyed weakly on the shell, so one panel exists per shell and goes away with it; the events
    /// subscribed in the constructor keep it alive no longer than the hubs do.
    /// </summary>
    private static readonly ConditionalWeakTable<PhoneShell, LiveAssistPanel> All = [];

    private readonly PhoneShell _shell;
    private readonly ContactsHub _hub;
    private readonly UiaGroup _togglesRoot = new()
    {
        Margin = new Thickness(0, 8, 0, 0),
        HorizontalAlignment = HorizontalAlignment.Center,
    };

    private readonly StackPanel _toggles = new();
    private readonly UiaGroup _transcript = new()
    {
        Margin = new Thickness(0, 8, 0, 0),
    };

    private readonly UiaGroup _checklist = new()
    {
        Margin = new Thickness(0, 8, 0, 0),
    };
    private readonly ScrollViewer _scroll;
    private readonly StackPanel _lines = new();
    private readonly Button _jump;
    private bool _follow = true;

    private PhoneCallView? _call;
    private bool _queued;
    private Action? _openTranslate;

    private LiveAssistPanel(PhoneShell shell)
    {
        _shell = shell;
        _hub = ContactsHub.Of(shell);
        _togglesRoot.Child = _toggles;
        AutomationProperties.SetName(_transcript, PhoneStrings.LaTranscriptTitle);
        AutomationProperties.SetName(_checklist, PhoneStrings.LaChecklistTitle);
        _scroll = new ScrollViewer
        {
            MaxHeight = 220,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = _lines,
            Margin = new Thickness(0, 4, 0, 0),
        };
        _scroll.ScrollChanged += (_, e) =>
        {
            // Only pure scrolls by the user update follow mode; a change in content or viewport
            // size (new lines arriving, a resize) would otherwise read as leaving the bottom and
            // switch following off.
            if (e.ExtentHeightChange != 0 || e.ViewportHeightChange != 0) return;
            // The user being somewhere else is recorded, not fought: the window
            // keeps filling and the count waits on its own button.
            _follow = _scroll.VerticalOffset >= _scroll.ScrollableHeight - 4;
            _jump.Visibility = _follow ? Visibility.Collapsed : Visibility.Visible;
        };
        _jump = Kit.TextButton(PhoneStrings.LaJumpLatest, "transcript-jump-latest", () =>
        {
            _follow = true;
            _scroll.ScrollToEnd();
            _jump.Visibility = Visibility.Collapsed;
        });
        _jump.Visibility = Visibility.Collapsed;

        // The session and the grant change asynchronously; either one decides
        // whether a surface is ours to show and what it says.
        _hub.Assist.Changed += Queue;
        _hub.Consent.Changed += Queue;
        CallTranslateHub.Of(shell).Changed += Queue;
    }

    /// <summary>
    /// Always returns the same panel for a shell, so the three surfaces share one call, one scroll
    /// position and one follow flag.
    /// </summary>
    public static LiveAssistPanel Of(PhoneShell shell) => All.GetValue(shell, s => new LiveAssistPanel(s));

    /// <summary>The chip row, and beneath it the capture status line.</summary>
    public FrameworkElement Toggles(PhoneCallView call, Action openTranslate)
    {
        _openTranslate = openTranslate;
        return Attach(_togglesRoot, call);
    }

    public FrameworkElement Transcript(PhoneCallView call) => Attach(_transcript, call);

    public FrameworkElement Checklist(PhoneCallView call) => Attach(_checklist, call);

    private T Attach<T>(T root, PhoneCallView call) where T : FrameworkElement
    {
        // A borrowed element keeps whatever visual parent it is right now; take
        // it first so the call info's copy and the standby copy can't both hold it.
        (root.Parent as Panel)?.Children.Remove(root);
        // Following restarts only for a different call; attaching the same call again keeps the
        // user's scroll choice.
        if (_call?.Id != call.Id) _follow = true;
        _call = call;
        Render();
        return root;
    }

    // --- state ---

    private CallAssistSession? Session
    {
        get
        {
            var call = _call;
            // A session belonging to another call id counts as none, so a surface never shows a
            // different call's transcript or checklist.
            return call is null || _hub.Assist.CallId != call.Id ? null : _hub.Assist.Session;
        }
    }

    private bool Allowed => _hub.Consent.CoachAllowed;

    /// <summary>
    /// One queued back onto the dispatcher, because notifications can land while
    /// the window is mid-arrange and reading <c>ActualHeight</c> there lies. The
    /// event thread never touches the window either.
    /// </summary>
    private void Queue()
    {
        // Collapses a burst of notifications into one render: while a render is queued, further
        // changes are dropped because that render will read the latest state anyway.
        if (_queued) return;
        _queued = true;
        _shell.Dispatcher.BeginInvoke(() =>
        {
            // Cleared before rendering, so a change raised during this render queues another pass
            // instead of being lost.
            _queued = false;
            Render();
        });
    }

    private void Render()
    {
        var session = Session;
        var call = _call;
        // A ringing call shows none of the three surfaces, not even the toggles.
        if (call is null || call.IsRinging)
        {
            foreach (FrameworkElement p in new FrameworkElement[] { _togglesRoot, _transcript, _checklist })
                p.Visibility = Visibility.Collapsed;
            return;
        }

        // No session yet (standby, or a call this process isn't handling): the
        // toggles drive the standing setting so the choice is ready when it lands.
        if (session is null)
        {
            RenderToggles(null, call);
            _transcript.Visibility = _checklist.Visibility = Visibility.Collapsed;
            return;
        }

        // The status interval read lags a change made elsewhere; a call already
        // connected is the cheap moment to refresh it.
        if (call.IsTalking && Allowed) session.LoadStatusAsync(default);

        var view = session.View(Allowed);
        RenderToggles(view, call);
        RenderTranscript(session, view);
        RenderChecklist(session, view);
    }

    // --- toggles ---

    private void RenderToggles(LiveAssistView? v, PhoneCallView call)
    {
        _toggles.Children.Clear();

        var row = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center };
        // Without a view the row has no assist chips, and only the translation chip can appear.
        foreach (var toggle in v is null
                     ? []
                     : new[] { PhoneLiveAssistToggle.Transcript, PhoneLiveAssistToggle.Coach })
        {
            var state = v!.Chips.Of(toggle);
            if (state == PhoneLiveAssistChipState.Hidden) continue;
            var label = PhoneStrings.Table.Get(PhoneLiveAssistToggles.LabelKey(toggle));
            // A chip that needs consent always shows as off, whatever the stored wish, until the
            // grant is given.
            var on = state == PhoneLiveAssistChipState.Available && toggle switch
            {
                PhoneLiveAssistToggle.Transcript => v.TranscriptOn,
                _ => v.CoachOn,
            };
            var tooltip = state == PhoneLiveAssistChipState.Consent
                ? label + ". " + PhoneStrings.LaChipNeedsConsent
                : on ? PhoneStrings.LaChipStateOn(label) : PhoneStrings.LaChipStateOff(label);
            var button = PhoneChips.Toggle(label, on, PhoneLiveAssistToggles.Anchor(toggle),
                tooltip, () => _ = TapAsync(toggle));
            // The consent tooltip replaces the one passed in, so hovering shows only the consent
            // note without the label.
            if (state == PhoneLiveAssistChipState.Consent)
                button.ToolTip = PhoneStrings.LaChipNeedsConsent;
            row.Children.Add(button);
        }

        // Call translation, where its own consent is satisfied, adds its chip to
        // the same row.
        if (_openTranslate is { } open && CallTranslateHub.Of(_shell).Chip(call, open) is { } translation)
            row.Children.Add(translation);

        // An empty row hides the whole group, and any capture status is hidden with it.
        if (row.Children.Count == 0)
        {
            _togglesRoot.Visibility = Visibility.Collapsed;
            return;
        }

        _toggles.Children.Add(row);

        // A capture status, when there is one, sits under the row; a paused
        // capture reads as danger.
        var key = v?.StatusKey;
        if (key is not null)
        {
            var status = Kit.Caption(PhoneStrings.Table.Get(key));
            status.TextAlignment = TextAlignment.Center;
            status.TextWrapping = TextWrapping.Wrap;
            // The null-forgiving operator holds because a non-null status key comes only from a
            // non-null view.
            if (v!.Capture.State == PhoneLiveAssistCapture.Failed)
                Kit.Colored(status, "Garvora.Brand.Danger.Brush");
            _toggles.Children.Add(status.TestId("call-capture-state"));
        }

        _togglesRoot.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Asks once for coaching when that is what the tap needs, then sets the
    /// value. A choice already made is never re-asked, and refusing leaves it off.
    /// </summary>
    private async Task TapAsync(PhoneLiveAssistToggle toggle)
    {
        var session = Session;
        if (session is null) return;
        var v = session.View(Allowed);
        bool on;
        // A grant ask awaits a dialog; if the session changed meanwhile, the
        // answer no longer applies to it.
        if (v.Chips.Of(toggle) == PhoneLiveAssistChipState.Consent)
        {
            // Declining, or the call's session being swapped out while the dialog was open, ends
            // the tap with nothing changed.
            if (!await AiConsentUi.ShowFromCallAsync(_shell) || !ReferenceEquals(Session, session)) return;
            // Granting consent from a tap always turns the toggle on rather than flipping it.
            on = true;
        }
        else
        {
            // Outside consent the tap flips the current value as the view reports it.
            on = !(toggle == PhoneLiveAssistToggle.Transcript ? v.TranscriptOn : v.CoachOn);
        }
        var host = _shell.Host;
        if (toggle == PhoneLiveAssistToggle.Transcript)
        {
            // The standing toggle, kept for the signed-in user.
            if (host.Sub is { } uid) host.Prefs.SetLiveTranscriptOn(uid, on);
        }
        else
        {
            // Coaching is kept as part of the shell's view rather than per user.
            host.SetView(LiveAssistLogic.WithCoach(_shell.View, on));
        }
        await session.SetWishAsync(toggle == PhoneLiveAssistToggle.Transcript
            ? on ? PhoneLiveAssistChange.TranscriptOn : PhoneLiveAssistChange.TranscriptOff
            : on ? PhoneLiveAssistChange.CoachOn : PhoneLiveAssistChange.CoachOff,
            Allowed);
    }

    // --- transcript ---

    private void RenderTranscript(CallAssistSession s, LiveAssistView v)
    {
        // Both the view's choice and the session's AI state must allow it; either one alone hides
        // the transcript.
        if (!v.TranscriptShown || !s.AiOn)
        {
            _transcript.Visibility = Visibility.Collapsed;
            return;
        }
        var feed = s.Feed;
        var col = new StackPanel();
        col.Children.Add(Kit.Label(PhoneStrings.LaTranscriptTitle));

        // The catchup is prepended, never in the window: the window's ordering
        // stays simple and the catchup reads as one finished thought.
        if (feed.Catchup is { } catchup)
        {
            var box = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };
            box.Children.Add(Kit.Caption(PhoneStrings.LaCatchupTitle));
            box.Children.Add(Wrap(Kit.Text(catchup.Text, "Garvora.Text.Body")));
            col.Children.Add(UiaGroup.Of(Kit.Card(box), "transcript-catchup", PhoneStrings.LaCatchupTitle));
        }

        // Lines are rebuilt on every render; only the scroll viewer that holds them is reused.
        _lines.Children.Clear();
        foreach (var line in feed.Lines) _lines.Children.Add(LineView(line));

        // The provisional line reads as provisional and is rebuilt with every
        // render.
        if (feed.Partial is { } partial)
        {
            var text = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontStyle = FontStyles.Italic,
                Margin = new Thickness(0, 2, 0, 2),
            };
            // A partial is always labelled as the guest, whoever is actually speaking.
            text.Inlines.Add(new Run(PhoneStrings.LaSpeakerGuest + ": ") { FontWeight = FontWeights.SemiBold });
            // The trailing space separates the partial text from the provisional marker run.
            text.Inlines.Add(new Run(partial + " "));
            text.Inlines.Add(new Run(PhoneStrings.LaPartial));
            text.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
            _lines.Children.Add(text.TestId("transcript-partial"));
        }

        // The empty caption appears only when there are no lines, no partial and no catchup.
        if (_lines.Children.Count == 0 && feed.Catchup is null)
            _lines.Children.Add(Kit.Caption(PhoneStrings.LaTranscriptEmpty));

        // The scroll pane is kept and filled in place, so the scroll position
        // survives a render.
        (_scroll.Parent as Panel)?.Children.Remove(_scroll);
        (_jump.Parent as Panel)?.Children.Remove(_jump);
        col.Children.Add(_scroll);
        col.Children.Add(_jump);

        var caption = Kit.Caption(PhoneStrings.LaTranscriptOnlyNow, 4);
        caption.TextWrapping = TextWrapping.Wrap;
        col.Children.Add(caption);
        _transcript.Child = Kit.Card(col);
        _transcript.Visibility = Visibility.Visible;

        // Scrolling runs at Loaded priority so it happens after layout has measured the new lines;
        // the flag is checked again in case the user scrolled away before then.
        if (_follow) _scroll.Dispatcher.BeginInvoke(() =>
        {
            if (_follow) _scroll.ScrollToEnd();
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private static TextBlock LineView(CoachFeedLine line)
    {
        // An unrecognised speaker is shown as the guest instead of being dropped.
        var speaker = PhoneLiveAssistSpeakers.Of(line.Speaker) ?? PhoneLiveAssistSpeaker.Guest;
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };
        var label = new Run(PhoneStrings.Table.Get(PhoneLiveAssistSpeakers.LabelKey(speaker)) + ": ")
        {
            FontWeight = FontWeights.SemiBold,
        };
        // The accent is carried on the label only: the text itself says who
        // this is.
        if (PhoneLiveAssistSpeakers.Tone(speaker) == "accent")
            label.SetResourceReference(TextElement.ForegroundProperty, "Garvora.Brand.Brand.Brush");
        text.Inlines.Add(label);
        text.Inlines.Add(new Run(line.Text));
        // The id of the speaker, after the fallback above, is taken to be non-null.
        return text.TestId(PhoneLiveAssistModel.AnchorTranscriptLine(PhoneLiveAssistSpeakers.Id(speaker)!));
    }

    // --- checklist ---

    private void RenderChecklist(CallAssistSession s, LiveAssistView v)
    {
        var feed = s.Feed;
        // Beyond the transcript's two conditions, the checklist also needs the feed to carry one.
        if (!v.CoachShown || !s.AiOn || !feed.HasChecklist)
        {
            _checklist.Visibility = Visibility.Collapsed;
            return;
        }
        var items = LiveAssistLogic.Checklist(feed);
        var col = new StackPanel();

        var head = new DockPanel();
        // The progress count, for example "2 of 5", appears only when there are items, so an empty
        // list shows no "0 of 0".
        if (items.Count > 0)
        {
            var count = Kit.Caption(
                PhoneStrings.LaChecklistProgress(items.Count(i => i.Done), items.Count));
            count.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(count, Dock.Right);
            head.Children.Add(count);
        }
        head.Children.Add(Kit.Label(PhoneStrings.LaChecklistTitle));
        col.Children.Add(head);

        // The model holds one active topic, so the choice is a menu rather than
        // several chips that fight.
        var topic = Kit.TextButton(
            PhoneStrings.Table.Get(LiveAssistLogic.TopicKey(feed.Nudges.Active)) + " ▾",
            "checklist-topic", () => { });
        var topicMenu = new ContextMenu();
        foreach (var id in CoachFeed.Topics)
        {
            var item = new MenuItem
            {
                Header = PhoneStrings.Table.Get(LiveAssistLogic.TopicKey(id)),
                IsChecked = feed.Nudges.Active == id,
            };
            // Pinning the topic only changes the session; the rebuild comes back through its
            // change notification.
            item.Click += (_, _) => s.PinTopic(id);
            topicMenu.Items.Add(item);
        }
        topic.ContextMenu = topicMenu;
        // A button opens its own menu on a plain click: the context menu stays
        // for the keyboard, the click is this.
        topic.Click += (_, _) =>
        {
            topicMenu.PlacementTarget = topic;
            topicMenu.IsOpen = true;
        };
        topic.HorizontalAlignment = HorizontalAlignment.Left;
        col.Children.Add(topic);

        foreach (var item in items)
        {
            var cb = new CheckBox
            {
                Content = Wrap(new TextBlock { Text = PhoneStrings.Table.Get(item.LabelKey) }),
                IsChecked = item.Done,
                Margin = new Thickness(0, 3, 0, 3),
            };
            // The id is copied to a local so each handler keeps its own item.
            var id = item.Id;
            // The check box has already flipped when Click fires, so its new state is what gets
            // sent.
            cb.Click += (_, _) => s.ToggleItem(id, cb.IsChecked == true);
            col.Children.Add(cb.TestId(PhoneLiveAssistModel.AnchorChecklistItem(item.Id)));
        }

        foreach (var alert in feed.Alerts)
        {
            // Alert detail, when present, follows the text after a dash.
            var text = Wrap(Kit.Caption($"⚠ {alert.Text}" + (alert.Detail is null ? "" : $" — {alert.Detail}"), 4));
            col.Children.Add(Kit.Colored(text, "Garvora.Brand.Warning.Brush")
                .TestId($"checklist-alert-{alert.Kind}"));
        }

        _checklist.Child = Kit.Card(col);
        _checklist.Visibility = Visibility.Visible;
    }

    private static TextBlock Wrap(TextBlock t)
    {
        t.TextWrapping = TextWrapping.Wrap;
        return t;
    }

    // --- other surfaces of the same feed ---

    /// <summary>
    /// The paused line, shared with the post-call panel: a checklist that stopped
    /// adding says so in the summary too. Visible but inert.
    /// </summary>
    public static UIElement? PausedLine(CoachFeedState feed)
    {
        // Returns null when coaching isn't paused, so callers add nothing.
        if (!feed.Paused) return null;
        var key = PhoneLiveAssistModel.PausedKey(feed.PausedReason);
        return Kit.Colored(Wrap(Kit.Caption(PhoneStrings.Table.Get(key), 2)), "Garvora.Brand.Warning.Brush")
            .TestId("coach-paused");
    }

    /// <summary>
    /// The guest's card: name, orders, reservation and an open callback, as far
    /// as the feed carries them.
    /// </summary>
    public static UIElement? GuestCard(CoachFeedState feed)
    {
        if (feed.GuestCard is not { } card) return null;
        var col = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };
        col.Children.Add(Kit.Caption(PhoneStrings.LaGuestTitle));
        // An unknown guest, or a known one without a name, shows the new-guest text.
        col.Children.Add(Kit.Text((card.Known ? card.Name : null) ?? PhoneStrings.LaGuestNew, "Garvora.Text.Section"));
        if (card.OrdersCount is { } orders && orders > 0)
            col.Children.Add(Kit.Caption(PhoneStrings.LaGuestOrders(orders)));
        if (card.ReservationStart is { } start)
        {
            // A start without an offset is read as UTC before conversion to local time; text that
            // cannot be parsed is shown as it came.
            var when = DateTimeOffset.TryParse(start, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var at)
                ? at.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
                : start;
            // A party size of zero or none is left off; otherwise it is appended, for example
            // "start · 4".
            if (card.PartySize is { } party && party > 0)
                when += " · " + party.ToString(CultureInfo.CurrentCulture);
            col.Children.Add(Kit.Caption(PhoneStrings.LaGuestReservation(when)));
        }
        if (card.OpenCallback)
            col.Children.Add(Kit.Caption(PhoneStrings.LaGuestCallback));
        return UiaGroup.Of(col, "coach-guest-card", PhoneStrings.LaGuestTitle);
    }
}

/// <summary>
/// A call surface named as one group for automation; the controls inside keep
/// their own names and behaviour.
/// </summary>
internal sealed class UiaGroup : Border
{
    public static UiaGroup Of(UIElement child, string testId, string? name = null)
    {
        var g = new UiaGroup { Child = child };
        if (name is not null) AutomationProperties.SetName(g, name);
        return g.TestId(testId);
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new Peer(this);

    /// <summary>
    /// Reports the border as a Group named after this class instead of the default peer, so
    /// automation sees one named surface.
    /// </summary>
    private sealed class Peer(UiaGroup owner) : FrameworkElementAutomationPeer(owner)
    {
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Group;
        protected override string GetClassNameCore() => nameof(UiaGroup);
    }
}
