using VelreVan.Api;
using VelreVan.UiModel;

namespace VelreVan.Coach;

/// <summary>One checklist item after merging the server's i18n keys with this device's feed state.</summary>
public sealed record LiveChecklistItem(string Id, string LabelKey, bool Done);

/// <summary>
/// Pure functions over the card's state and the live feed, so every caller derives the same view
/// from the same inputs.
/// </summary>
public static class LiveAssistLogic
{
    /// <summary>What to show in the LIVE tab: "on" wins over "attaching" wins over "refused" — an
    /// error never hides a working capture, and a sign is never pending once it's real.</summary>
    public static LiveCaptureView Capture(LiveAssistUi ui, CoachFeedState feed)
    {
        // The feed's capture wins only with a call id. A capture flag without one falls through to
        // the attempt, error and poll checks.
        if (feed.Captured && feed.CallId != null)
        {
            // Who holds the audio comes straight off the event, not the poll.
            var catchup = feed.Catchup != null
                ? PhoneLiveAssistCatchup.None
                : PhoneLiveAssistCatchups.OfWire(ui.Server?.Catchup);
            return new LiveCaptureView(PhoneLiveAssistCapture.On, PhoneLiveAssistCaptureBys.OfWire(feed.AttachedBy), catchup);
        }
        // Attaching is checked before Error, so an in-flight attempt hides a leftover error from
        // an earlier one.
        if (ui.Attaching) return new LiveCaptureView(PhoneLiveAssistCapture.Attaching, PhoneLiveAssistCaptureBy.Own, PhoneLiveAssistCatchup.None);
        if (ui.Error != null) return new LiveCaptureView(PhoneLiveAssistCapture.Failed, null, PhoneLiveAssistCatchup.None);
        var server = ui.Server;
        // A poll that still says "on" is ignored once the feed reports the call ended, so a stale
        // poll can't relight a finished capture.
        if (server != null && server.IsOn && !feed.Ended)
        {
            // A server id matching no known capturer leaves the enum's default value, not null.
            var by = Enum.GetValues<PhoneLiveAssistCaptureBy>().FirstOrDefault(b =>
                PhoneLiveAssistCaptureBys.Id(b) == server.By);
            return new LiveCaptureView(PhoneLiveAssistCapture.On, by,
                PhoneLiveAssistCatchups.OfWire(server.Catchup));
        }
        return new LiveCaptureView(PhoneLiveAssistCapture.Off, null, PhoneLiveAssistCatchup.None);
    }

    /// <summary>The chip states, from the attempt, the right and the prefs.</summary>
    public static PhoneLiveAssistChipInput ChipInput(LiveAssistUi ui, bool coachAllowed, bool consent, bool feedCaptured)
    {
        // Rights count as known once the server has answered or the feed itself shows a capture.
        var known = ui.ServerKnown || feedCaptured;
        // A null reason becomes "", which is in neither refusal set, so only an actual listed
        // reason turns a chip off.
        var reason = ui.Reason ?? "";
        // The right needs the coach permission, a known state and no no-right reason. Capability
        // fails only on the listed reasons. The legal chip fails only on "law".
        return new PhoneLiveAssistChipInput(PhoneLiveAssistPlatform.Windows, false, false,
            coachAllowed && known && !NoRight.Contains(reason), !NoCapability.Contains(reason),
            reason != "law", consent);
    }

    /// <summary>Everything a call card shows about the assist, from one place: chips, each
    /// button's displayed state, what the capture line says, and the status line.</summary>
    public static LiveAssistView View(LiveAssistUi ui, CoachFeedState feed, bool coachAllowed, bool consent)
    {
        // The capture is worked out once and shared, so the chips, both buttons and the status
        // line always agree on one state.
        var cap = Capture(ui, feed);
        return new LiveAssistView
        {
            Chips = PhoneLiveAssistModel.Chips(ChipInput(ui, coachAllowed, consent, feed.Captured)),
            TranscriptOn = ShownOn(ui.TranscriptWish, cap),
            CoachOn = ShownOn(ui.CoachWish, cap),
            Capture = cap,
            StatusKey = StatusKey(ui, cap),
        };
    }

    /// <summary>The line under the buttons: an in-flight attach, else why one failed, else — and
    /// only while it's this device's own sign — what the first transcript cost.</summary>
    public static string? StatusKey(LiveAssistUi ui, LiveCaptureView c) => c.State switch
    {
        PhoneLiveAssistCapture.Attaching => PhoneLiveAssistCaptures.LabelKey(PhoneLiveAssistCapture.Attaching),
        PhoneLiveAssistCapture.Failed => PhoneLiveAssistModel.CaptureErrorKey(ui.Error),
        PhoneLiveAssistCapture.On when c.By == PhoneLiveAssistCaptureBy.Own => PhoneLiveAssistCatchups.LabelKey(c.Catchup),
        _ => null,
    };

    /// <summary>A button is lit when asked and a capture is on or attaching.</summary>
    public static bool ShownOn(bool wish, LiveCaptureView c) => wish && c.State is
        PhoneLiveAssistCapture.On or PhoneLiveAssistCapture.Attaching;

    /// <summary>The one-click action for a change to a toggle, from the view's capture and buttons.</summary>
    public static PhoneLiveAssistCaptureAction Action(LiveAssistView v, PhoneLiveAssistChange change) =>
        PhoneLiveAssistModel.CaptureAction(v.Capture.State, v.Capture.By, v.TranscriptOn, v.CoachOn, change);

    /// <summary>The refusal reason already known before the round trip.</summary>
    public static string? KnownRefusal(LiveAssistUi ui) => ui.Reason;

    /// <summary>The coach-panel setting is a mode (Menu/Button/Both); the question asked here is
    /// only on/off — "button" and "both" both mean a button there to press.</summary>
    public static bool CoachWish(PhoneUiPrefs p)
    {
        // Menu counts as off even when the element is on, because no button is shown then.
        var s = p.Setting(PhoneUiElement.CallCoach);
        return s.On && s.Mode != PhoneUiMode.Menu;
    }

    /// <summary>Flip the coach-panel setting for the one-click buttons. Off forces the mode to Menu;
    /// on restores the preset's default mode, or Button where that has none or is Menu.</summary>
    public static PhoneUiPrefs WithCoach(PhoneUiPrefs p, bool on) => on
        ? p.SetMode(PhoneUiElement.CallCoach,
            PhoneUiElements.Default(PhoneUiElement.CallCoach, p.Preset).Mode is { } m && m != PhoneUiMode.Menu
                ? m : PhoneUiMode.Button)
        : p.SetMode(PhoneUiElement.CallCoach, PhoneUiMode.Menu);

    /// <summary>The capture's call among my calls — the feed's own when it has one, else the only
    /// call if there is exactly one.</summary>
    public static MyCoachCall? CallOf(MyCoach m, string? feedCallId) =>
        (feedCallId != null ? m.Calls.FirstOrDefault(c => c.CallId == feedCallId) : null)
        ?? (m.Calls.Count == 1 ? m.Calls[0] : null);

    /// <summary>The PBX call id to send a capture attach/detach for: the call the feed is already
    /// on, else what the card knows.</summary>
    public static string PbxCallId(LiveAssistUi ui, CoachFeedState feed)
    {
        // An empty feed id counts as no id, so the card's own id is used instead.
        var callId = feed.CallId;
        return callId is { Length: > 0 } ? callId : ui.PbxCallId;
    }

    /// <summary>The active nudge's checklist, in desk order, with the device's own ticks overlaid.</summary>
    public static IReadOnlyList<LiveChecklistItem> Checklist(CoachFeedState feed)
    {
        // No active nudge, or a key missing from the model table, gives an empty list rather than
        // an error.
        var key = feed.Nudges.Active;
        return key != null && PhoneLiveAssistModel.Nudges.TryGetValue(key, out var items)
            ? [.. items.Select(i => new LiveChecklistItem(i.Id, i.Key, CoachFeed.Done(feed.Nudges, i.Id)))]
            : [];
    }

    /// <summary>One topic's entry in the timeline: its label key, from the model table.</summary>
    public static string TopicKey(string? topic) =>
        topic != null && PhoneLiveAssistModel.Topics.TryGetValue(topic, out var key) ? key : "LaTopicUnknown";

    /// <summary>
    /// A null or unrecognised speaker is labelled Guest.
    /// </summary>
    public static string SpeakerKey(string? speaker) =>
        PhoneLiveAssistSpeakers.LabelKey(PhoneLiveAssistSpeakers.Of(speaker) ?? PhoneLiveAssistSpeaker.Guest);

    // The refusals that mean this device has no right to capture, and those that mean it can't.
    private static readonly HashSet<string> NoRight = ["no_right", "no_extension"];
    /// <summary>
    /// A reason in neither set leaves both the right and capability chips on.
    /// </summary>
    private static readonly HashSet<string> NoCapability = ["coach_disabled", "not_provisioned"];
}
