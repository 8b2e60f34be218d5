/*
 * Keeps an incoming call toast's text in step with RingHub after it is shown. Watch creates one
 * Feed per call id and subscribes it to hub.Changed. Each change rebuilds the ring line and passes
 * it to the caller's update callback. A feed unsubscribes itself as soon as the hub stops
 * reporting the call as ringing.
 */
using VelreVan.Calls;
using VelreVan.Ring;
using VelreVan.Strings;
using VelreVan.UiModel;

namespace VelreVan.Ui.Ring;

/// <summary>Поздний исход звонка на входном тосте до конца его жизни.</summary>
internal static class RingToastFeed
{
    /// <summary>
    /// Keyed by call id with ordinal comparison, so each call has at most one live feed.
    /// </summary>
    private static readonly Dictionary<string, Feed> Feeds = new(StringComparer.Ordinal);

    /// <summary>Сколько раз тост может быть обновлён, не больше.</summary>
    public const int MaxUpdates = 2;

    public static void Watch(PhoneCallView call, Action<string> update)
    {
        // Watching the same call again first drops the earlier subscription, so events are not
        // delivered twice.
        Stop(call.Id);
        RingHub? hub = RingHub.Current;
        if (hub is null) { return; }

        Feed feed = new(hub, call, update);
        Feeds[call.Id] = feed;
        hub.Changed += feed.OnChanged;
        // The first run pushes the current state without waiting for the next change.
        feed.OnChanged();
    }

    public static void Stop(string callId)
    {
        if (Feeds.Remove(callId, out Feed? feed)) { feed.Hub.Changed -= feed.OnChanged; }
    }

    private sealed class Feed(RingHub hub, PhoneCallView call, Action<string> update)
    {
        public RingHub Hub => hub;

        private string? _kind;
        private int _updates;

        public void OnChanged()
        {
            if (!hub.IsRinging(call.Id)) { RingToastFeed.Stop(call.Id); return; }

            if (hub.View.Visible(PhoneUiElement.CallAlsoRinging, true, true) &&
                hub.Board.Incoming(call.Id, call.RingKey) is { } iv) { Apply(iv); }
        }

        private void Apply(IncomingRingView v)
        {
            if (RingText.Line(v) is not { } line) { return; }

            // The toast is updated only when the category changes, and only MaxUpdates times. For
            // example, going from others to answered takes two updates, and any later change is
            // ignored.
            string k = v.Answered ? "answered" : v.OnlyMe ? "only" : "others";
            if (k == _kind || _updates >= MaxUpdates) { return; }
            _kind = k; _updates++;
            update(RingText.Group(v) is { } g ? g + "\n" + line : line);
        }
    }
}
