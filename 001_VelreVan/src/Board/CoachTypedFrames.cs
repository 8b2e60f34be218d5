using VelreVan.Api;
using VelreVan.Coach;
using Garvora.Voip;

namespace VelreVan.Board;

/// <summary>coach.frame merging: within one call the same frame identity is
/// accepted once, over a window of the last 256 identities. A frame of another
/// kind is not merged.</summary>
public sealed class CoachMerge
{
    /// <summary>The number of frame identities remembered.</summary>
    public const int Remember = 256;

    private readonly Lock _lock = new();
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);
    private readonly Queue<string> _order = new();

    public bool Accept(CoachFrame f)
    {
        // Line identity uses the text length, not the text, so two lines with the same call, seq,
        // speaker, partial flag and length count as one.
        string? key = f switch
        {
            CoachFrame.CallStart s => "s|" + s.CallId,
            CoachFrame.CallEnd e => "e|" + e.CallId,
            CoachFrame.Line l => $"l|{l.CallId}|{l.Seq}|{l.Speaker}|{l.Partial}|{l.Text.Length}",
            CoachFrame.Hints h => $"h|{h.CallId}|{h.Seq}|{h.Preliminary}|{string.Join(',', h.Cards.Select(c => c.Id))}",
            CoachFrame.GuestCard g => $"g|{g.CallId}|{g.Known}|{g.OrdersCount}",
            _ => null, // any other frame is not merged
        };
        if (key is null) return true;
        lock (_lock)
        {
            // A repeated key does not refresh its place, so a key still in the window stays where
            // it first entered.
            if (!_seen.Add(key)) return false;
            _order.Enqueue(key);
            while (_order.Count > Remember) _seen.Remove(_order.Dequeue());
            return true;
        }
    }
}

/// <summary>coach.frame on the signed-in link: watches the topic, tracks the
/// feed's state, drops expired and repeated events and hands the decoded
/// frames on.</summary>
public sealed class PaCoachFeed : IPaTopicListener
{
    public const string WatchKey = "pa-coach";
    /// <summary>The number of event ids remembered for dedup.</summary>
    public const int RememberEvents = 512;

    private readonly IPaPhoneChannel _ch;
    private readonly IPaLoop _loop;
    private Action<CoachFrame>? _onFrame;
    private Action<string>? _onState;
    private Action? _onRevoked;
    private IDisposable? _hold;
    private int _gen;
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);
    private readonly Queue<string> _seenOrder = new();

    public PaCoachFeed(IPaPhoneChannel channel, IPaLoop? loop = null)
    {
        _ch = channel;
        _loop = loop ?? new PaLoop();
        _ch.Changed += why => _loop.Post(() => OnChannel(why));
    }

    /// <summary>The feed's state as the last frame stated it (for example
    /// active, expired, not_authorized); null until one does.</summary>
    public string? State { get; private set; }
    /// <summary>The feed's word for the legacy frames ("keep" until the first
    /// frame says otherwise).</summary>
    public string Legacy { get; private set; } = "keep";

    public bool Equipped => _ch.HasSession && _ch.Has("pa-wss-v1") && _ch.Has("pa-coach-v1");

    public void Start(Action<CoachFrame> onFrame, Action<string>? onState = null, Action? onRevoked = null)
        => _loop.Post(() =>
        {
            _gen++;
            _onFrame = onFrame;
            _onState = onState;
            _onRevoked = onRevoked;
            Sync();
        });

    public void Stop() => _loop.Post(() =>
    {
        _gen++;
        _onFrame = null;
        _onState = null;
        _onRevoked = null;
        Unwatch();
    });

    private void Sync()
    {
        if (_onFrame is null) return;
        if (!Equipped) { Unwatch(); return; }
        // Unlike the board source, the topic set here is fixed, so an existing hold means nothing
        // to redo.
        if (_hold is not null) return;
        _hold = _ch.Hold();
        _ch.Watch(WatchKey, new HashSet<string>(StringComparer.Ordinal) { "coach.frame" }, this);
    }

    private void Unwatch()
    {
        if (_hold is null) return;
        _ch.Watch(WatchKey, new HashSet<string>(), this);
        _hold.Dispose();
        _hold = null;
    }

    private void OnChannel(string why)
    {
        if (why.StartsWith("session:Stopped:", StringComparison.Ordinal)
            && PaBoardSource.RevokeReasons.Contains(why["session:Stopped:".Length..]))
        {
            // Fires only while watching, so a stopped or unequipped feed is not revoked twice.
            if (_hold is not null) _onRevoked?.Invoke();
            return;
        }
        // Other session events are ignored here. A link drop leaves the feed watched and its State
        // unchanged.
        if (why == "caps") Sync();
    }

    public void OnFrame(string topic, string epoch, string seq, string rev,
        System.Text.Json.Nodes.JsonObject data, bool snapshot)
    {
        if (topic != "coach.frame") return;
        var copy = (System.Text.Json.Nodes.JsonObject)data.DeepClone();
        int gen = _gen;
        _loop.Post(() => Frame(gen, copy));
    }

    private void Frame(int gen, System.Text.Json.Nodes.JsonObject data)
    {
        if (gen != _gen || _onFrame is not { } onFrame) return;

        var p = System.Text.Json.JsonSerializer.SerializeToElement(data);
        if (PhoneJson.Str(p, "state") is { } state)
        {
            State = state;
            Legacy = PhoneJson.Str(p, "legacy") ?? Legacy;
            // The state callback runs before the revocation, so a listener sees "expired" or
            // "not_authorized" first.
            _onState?.Invoke(state);
            // A feed that is no longer authorized or has expired ends the copy.
            if (state is "not_authorized" or "expired") _onRevoked?.Invoke();
        }
        // Expiry is judged on the PBX clock; the phone's own wall clock is the
        // last resort.
        long pbxNow = _ch.PbxWallMs ?? _loop.WallMs();
        // Either a single per-call envelope or the calls[] of several.
        if (PhoneJson.Str(p, "callId") is not null) Calls(new[] { p }, pbxNow, onFrame);
        // Both shapes are processed when both are present. Objects is expected to yield nothing
        // for a missing "calls".
        Calls(PhoneJson.Objects(p, "calls"), pbxNow, onFrame);
    }

    private void Calls(IEnumerable<System.Text.Json.JsonElement> calls, long pbxNow, Action<CoachFrame> onFrame)
    {
        foreach (var call in calls)
            foreach (var ev in PhoneJson.Objects(call, "frames"))
            {
                // Exactly equal to PBX now counts as expired. Events without expiresAt never
                // expire here.
                if (PhoneJson.TimeMs(ev, "expiresAt") is { } exp && exp <= pbxNow) continue; // already expired
                // An event seen before is delivered only once.
                var eventId = PhoneJson.Str(ev, "eventId");
                // Recorded before the frame is checked, so an event whose frame fails to decode
                // still occupies its id.
                if (eventId is not null && !Remember(eventId)) continue;
                if (PhoneJson.Obj(ev, "frame") is not { } f) continue;
                var frame = CoachFrame.Of(f);
                // Unknown and task signal frames are not delivered.
                if (frame is null or CoachFrame.TaskSignal) continue;
                onFrame(frame);
            }
    }

    /// <summary>Whether an eventId is new within the last 512 remembered.</summary>
    private bool Remember(string id)
    {
        // The window is per feed and outlives Stop and Start, so a replay after a restart is still
        // dropped while it stays within the last 512 ids.
        if (!_seen.Add(id)) return false;
        _seenOrder.Enqueue(id);
        while (_seenOrder.Count > RememberEvents) _seen.Remove(_seenOrder.Dequeue());
        return true;
    }
}
