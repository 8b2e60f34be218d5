using VelreVan.Api;
using VelreVan.UiModel;

namespace VelreVan.Coach;

/// <summary>
/// Gesprächshelfer-Sitzung: Coach-Karten, Tippsuche, Datenbasis-Wahl, Bewertung,
/// Gesprächsübernahme und Live-Assist-Wünsche des laufenden Gesprächs.
/// Jede Änderung meldet sich über <see cref="Changed"/>.
/// </summary>
public sealed class CallAssistSession
{
    public CallAssistSession(PhoneApi api, string ownerId, string locationId,
        string myExtension, Func<AiConsentState> consent)
    {
        _api = api;
        _ownerId = ownerId;
        _locationId = locationId;
        _consent = consent;
        _filter = new CoachFilter(myExtension);
        _rated = new Dictionary<string, bool>(StringComparer.Ordinal);
        Coach = new CoachUi(false, null, false, null, null, null, null);
        Search = new TipSearchUi(false, null, false);
        Work = new WorkUi(false, false, null, false);
        Bases = [];
        Feed = new CoachFeedState();
        Live = new LiveAssistUi();
        // Default waiting is Task.Delay. Tests may replace it through init.
        Delay = Task.Delay;
    }

    /// <summary>Irgendein Teil der Sitzung hat sich gerührt — die Oberfläche holt neu ab.</summary>
    public event Action? Changed;

    public string OwnerId => _ownerId;

    public string LocationId => _locationId;

    public CoachUi Coach { get; private set; }

    public TipSearchUi Search { get; private set; }

    public WorkUi Work { get; private set; }

    /// <summary>Wählbare Datenbasen; leer, solange es nicht mehr als eine gibt.</summary>
    public IReadOnlyList<CoachBase> Bases { get; private set; }

    /// <summary>Gewählte Datenbasis. Null = Standard.</summary>
    public CoachBase? Base { get; private set; }

    /// <summary>Kartenbewertung: hilfreich=true, nicht hilfreich=false.</summary>
    private readonly Dictionary<string, bool> _rated;
    public IReadOnlyDictionary<string, bool> Rated => _rated;

    /// <summary>Die KI-Zustimmung erlaubt die Tool-Aufrufe.</summary>
    public bool AiOn => AiConsent.ToolsAllowed(_consent());

    /// <summary>Eine laufende Begleitung ist da — Karten, Bewertung, Ziehen laufen nur dann.</summary>
    public bool HasCoach => Coach.CallId is not null
        || Coach.CardList.Count > 0 || Coach.LastGuest is not null;

    /// <summary>
    /// Ein Coach-Frame: gefiltert, dann in Coach und Feed eingerechnet; bei erteilter
    /// Zustimmung kommen die Karten aus dem Feed.
    /// </summary>
    public void OnFrame(CoachFrame frame)
    {
        // Frames rejected by the filter change nothing and raise no Changed.
        if (!_filter.Accept(frame)) { return; }
        var consent = _consent();
        Coach = AiConsent.Reduce(Coach, frame, consent);
        Feed = CoachFeed.Reduce(Feed, frame, consent);
        // Only hint, collection and call-end frames with granted consent rebuild the cards from
        // the feed. For other frames, the cards stay as AiConsent.Reduce left them.
        if ((frame is CoachFrame.Hints or CoachFrame.Collection or CoachFrame.CallEnd)
            && consent == AiConsentState.Granted)
        {
            Coach = Coach with
            {
                Cards = [.. Feed.Hints.Select(h => h.Card)],
                Preliminary = Feed.Hints.Any(h => h.Preliminary),
            };
        }
        // A call start resets the live-assist state for the new call.
        if (frame is CoachFrame.CallStart) { Live = Live.Captured(); }   // ein neues Gespräch
        Changed?.Invoke();
    }

    /// <summary>Login weg: Stand fort.</summary>
    public void OnAuthRejected()
    {
        // A lost login clears the coach and feed state. Search, live assist and ratings stay.
        Coach = new CoachUi(false, null, false, null, null, null, null);
        Feed = new CoachFeedState();
        Changed?.Invoke();
    }

    /// <summary>
    /// Die KI-Zustimmung hat sich geändert: aus = Suche und KI-Anteil des Feeds fort,
    /// an = Stand wieder aufnehmen.
    /// </summary>
    public void OnConsentChanged()
    {
        var ok = AiOn;
        Coach = ok ? AiConsent.Resumed(Coach) : AiConsent.WithoutAi(Coach);
        // Turning consent off also drops any open search result.
        if (!ok)
        {
            Search = new TipSearchUi(false, null, false);
            Feed = CoachFeed.WithoutAi(Feed);
        }
        Changed?.Invoke();
    }

    /// <summary>Transkript- und Hinweis-Feed des Gesprächs.</summary>
    public CoachFeedState Feed { get; private set; }

    // --- Live-Assist ---

    /// <summary>Live-Assist-Zustand: Transkript-/Coach-Wunsch und Anbindung.</summary>
    public LiveAssistUi Live { get; private set; }

    /// <summary>Wartezeit zwischen den Befehlsabfragen — in Tests ersetzbar.</summary>
    public Func<TimeSpan, CancellationToken, Task> Delay { get; init; }

    /// <summary>Die Ansicht des Live-Assists.</summary>
    public LiveAssistView View(bool coachAllowed) =>
        LiveAssistLogic.View(Live, Feed, coachAllowed, _consent() == AiConsentState.Granted);

    /// <summary>Die Wünsche aus den Einstellungen (beim Start); Änderung hinterher: SetWishAsync.</summary>
    public void InitWishes(bool transcript, bool coach)
    {
        Live = Live with { TranscriptWish = transcript, CoachWish = coach };
        Changed?.Invoke();
    }

    /// <summary>Den Coach-Status einmalig abfragen.</summary>
    public async Task LoadStatusAsync(CancellationToken ct = default)
    {
        // The flag is set before the await, so the status is requested once per session even if
        // the request fails or a second call overlaps.
        if (_statusAsked) { return; }
        _statusAsked = true;
        try { Live = Live.WithStatus(await _api.MyCoachAsync(_ownerId, _locationId, null, ct), Feed.CallId); }
        catch (PhoneApiException) { Live = Live.StatusFailed(); }
        Changed?.Invoke();
    }

    /// <summary>
    /// Einen Wunsch umschalten und das Gespräch je nach Ansicht an- oder abbinden.
    /// </summary>
    public async Task SetWishAsync(PhoneLiveAssistChange change, bool coachAllowed, CancellationToken ct = default)
    {
        // The action is taken from the view before the wish changes, so attach or detach follows
        // the state the user switched from.
        var action = LiveAssistLogic.Action(View(coachAllowed), change);
        Live = change switch
        {
            PhoneLiveAssistChange.TranscriptOn => Live with { TranscriptWish = true },
            PhoneLiveAssistChange.TranscriptOff => Live with { TranscriptWish = false },
            PhoneLiveAssistChange.CoachOn => Live with { CoachWish = true },
            _ => Live with { CoachWish = false },
        };
        Changed?.Invoke();
        switch (action)
        {
            case PhoneLiveAssistCaptureAction.Attach:
                await AttachAsync(ct);
                break;
            case PhoneLiveAssistCaptureAction.Detach:
                await DetachAsync(ct);
                break;
        }
    }

    /// <summary>Anbinden: eine bekannte Ablehnung sofort melden, sonst senden und den Befehl abfragen.</summary>
    private async Task AttachAsync(CancellationToken ct)
    {
        // A refusal that is already known fails at once, without a server round trip.
        var refusal = LiveAssistLogic.KnownRefusal(Live);
        if (refusal is not null)
        {
            Live = Live.AttachFailed(refusal);
            Changed?.Invoke();
            return;
        }
        // The pending state is shown before the request so the UI reacts immediately.
        Live = Live.AttachSent();      // sofort zeigen
        Changed?.Invoke();
        try
        {
            var result = await _api.SetMyCoachAsync(_ownerId, _locationId, true, LiveAssistLogic.PbxCallId(Live, Feed), ct);
            // The attach result is applied only if the state is still attaching. A detach or
            // failure that arrived during the await would otherwise be overwritten.
            if (Live.Attaching) { Live = Live.AttachDone(result); }
        }
        catch (PhoneApiException e) { Live = Live.AttachFailed(MyCoachJson.Code(e)); }
        Changed?.Invoke();
        // Polls at most CommandPolls times, CommandPollStep apart (10 × 1500 ms = up to 15 s). It
        // runs only while an attach is pending and has a command id.
        for (var i = 0; i < CommandPolls && Live is { Attaching: true, CommandId: { } cmd }; i++)
        {
            await Delay(CommandPollStep, ct);
            // Rechecked after each wait. A detach, a failure or a newer attach with another
            // command id during the delay ends this loop, so a stale poll never overwrites the
            // newer state.
            if (!Live.Attaching || Live.CommandId != cmd) { break; }
            try
            {
                var status = await _api.MyCoachAsync(_ownerId, _locationId, cmd, ct);
                Live = Live.WithCommand(status, Feed.CallId, out var settled);
                Changed?.Invoke();
                if (settled) { break; }
            }
            catch (PhoneApiException) { }
        }
    }

    private async Task DetachAsync(CancellationToken ct)
    {
        // If detaching fails, the live state stays unchanged, but Changed is still raised.
        try { Live = Live.DetachDone(await _api.SetMyCoachAsync(_ownerId, _locationId, false, LiveAssistLogic.PbxCallId(Live, Feed), ct)); }
        catch (PhoneApiException) { }   // Stand bleibt
        Changed?.Invoke();
    }

    /// <summary>Thema anheften.</summary>
    public void PinTopic(string topic) { Feed = CoachFeed.Pin(Feed, topic); Changed?.Invoke(); }

    /// <summary>Einen Eintrag abhaken oder den Haken entfernen.</summary>
    public void ToggleItem(string id, bool done) { Feed = CoachFeed.Toggle(Feed, id, done); Changed?.Invoke(); }

    /// <summary>Die Datenbasen laden; zur Wahl gestellt erst ab zwei.</summary>
    public async Task LoadBasesAsync(CancellationToken ct = default)
    {
        try
        {
            var known = await _api.CoachCollectionsAsync(ct);
            // A single known base is never offered, so Bases stays empty. Load errors keep the
            // previous list.
            if (known.Count > 1) { Bases = known; Changed?.Invoke(); }
        }
        catch (PhoneApiException) { /* stummes Weitermachen */ }
    }

    /// <summary>Den Tipp manuell suchen; höchstens drei Karten.</summary>
    public async Task SearchTipAsync(string text, CancellationToken ct = default)
    {
        var query = text.Trim();
        // Whitespace-only text and missing consent make no request and leave the search state as
        // it is.
        if (query.Length == 0 || !AiOn) { return; }
        Search = new TipSearchUi(true, null, false);
        Changed?.Invoke();
        try
        {
            // Without a chosen base, an empty id is sent.
            var search = await _api.CoachMatchAsync(query, Base?.Id ?? "", ct);
            // At most three cards are kept from the match result.
            Search = new TipSearchUi(false, [.. search.Cards.Take(3)], false);
        }
        catch (PhoneApiException)
        {
            Search = new TipSearchUi(false, null, true);
        }
        Changed?.Invoke();
    }

    /// <summary>Das Suchergebnis schließen.</summary>
    public void ClearSearch() { Search = new TipSearchUi(false, null, false); Changed?.Invoke(); }

    /// <summary>
    /// Die Datenbasis für das laufende Gespräch wechseln; ohne Treffer bleiben
    /// die bisherigen Karten stehen.
    /// </summary>
    public async Task SwitchBaseAsync(CoachBase b, CancellationToken ct = default)
    {
        // Needs AI consent and a running call. The guest and its sequence are read before the
        // await, so the request uses the values from when the switch was pressed.
        if (!AiOn || Coach.CallId is not { } cid) { return; }
        var guest = Coach.LastGuest;
        var guestSeq = Coach.GuestSeq;
        try
        {
            var cards = await _api.CoachLiveCollectionAsync(_ownerId, _locationId, cid, b.Id, guest, guestSeq, ct);
            // The base is switched even when no cards come back. Only a non-empty result replaces
            // the cards, capped at three.
            Base = b;
            if (cards.Cards.Count > 0)
            {
                Coach = Coach with { Cards = [.. cards.Cards.Take(3)] };
            }
            Changed?.Invoke();
        }
        catch (PhoneApiException) { /* wirkungslose Taste */ }
    }

    /// <summary>Einen Vorschlag bewerten — ein Wert je Karte.</summary>
    public async Task RateAsync(string cardId, bool up, CancellationToken ct = default)
    {
        // One rating per card. It is recorded before sending and kept if sending fails, so a
        // second rating for the same card is always ignored, even after a failure.
        if (!AiOn || Coach.CallId is not { } cid || _rated.ContainsKey(cardId)) { return; }
        _rated[cardId] = up;            // sofort zeigen
        Changed?.Invoke();
        try { await _api.CoachFeedbackAsync(_ownerId, _locationId, cid, cardId, up, Coach.Seq, ct); }
        catch (PhoneApiException) { }  // die Bewertung bleibt stehen
    }

    /// <summary>Das Gespräch übernehmen oder freigeben.</summary>
    public async Task ClaimAsync(string operatorName, bool release = false, CancellationToken ct = default)
    {
        var callId = Coach.CallId;
        if (callId is null) { return; }
        // Failed is reset at the start of each attempt so an earlier error does not linger.
        Work = Work with { Busy = true, Failed = false };
        Changed?.Invoke();
        try
        {
            await _api.CallCenterClaimAsync(_ownerId, _locationId, callId, operatorName, release, ct);
            // On success, claimed is true after a claim and false after a release.
            Work = new WorkUi(!release, false, null, false);
        }
        catch (PhoneApiException e)
        {
            Work = ClaimFailed(Work, e);
        }
        Changed?.Invoke();
    }

    /// <summary>Fehler beim Übernehmen: schon vergeben zeigt den Übernehmer.</summary>
    public static WorkUi ClaimFailed(WorkUi cur, PhoneApiException e)
    {
        // Only "already_claimed" shows who took the call. Any other error keeps the current state
        // and marks it failed.
        if (e.Code != "already_claimed") { return cur with { Busy = false, Failed = true }; }
        var d = e.Body;
        var taker = d is { ValueKind: System.Text.Json.JsonValueKind.Object }
            ? PhoneJson.Str(d.Value, "claimedByName") : null;
        // "—" stands in when the body is not an object or has no claimedByName.
        return new WorkUi(false, false, taker ?? "—", false);
    }

    private PhoneApi _api;
    private string _ownerId;
    private string _locationId;
    private Func<AiConsentState> _consent;
    private readonly CoachFilter _filter;
    private bool _statusAsked;   // einmal je Sitzung
    public const int CommandPolls = 10;
    public static readonly TimeSpan CommandPollStep = TimeSpan.FromMilliseconds(1500);
}
