using Garvora.Voip;

namespace VelreVan.Calls;

// Planen fuer Anruf-Funktionen, GETRENNT vom State-Mutex: der Orchestrator
// (↔ Swift CallFeatures). Beobachtet ICallLegs fuer die REALEN Beine (ein
// aufgelegtes Ziel verschwindet), haelt Rueckrufe bzw. serverseitigen
// Zwischenstand aus Leg-Ereignissen. Die Legs werden bedient (Hold, REFER,
// Dial), der ZustandsAutomat bleibt unberuehrt.
public sealed class CallFeatures
{
    /// <summary>
    /// Leg source; both its Changed and Transfer events are subscribed in the constructor and never
    /// unsubscribed, so this instance lives as long as the legs object.
    /// </summary>
    private readonly ICallLegs _legs;
    private readonly Func<int, int>? _random;
    /// <summary>
    /// Keyed by the consult leg id; the value names the held leg it was started from.
    /// </summary>
    private readonly Dictionary<string, ConsultInfo> _consults =
        new Dictionary<string, ConsultInfo>(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by the held leg id; the slot stays null until the consult leg's number yields a park
    /// code.
    /// </summary>
    private readonly Dictionary<string, (string consult, string? slot)> _parks =
        new Dictionary<string, (string consult, string? slot)>(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by the host leg id of a conference room; entries vanish in OnChanged once that leg is
    /// no longer active.
    /// </summary>
    private readonly Dictionary<string, RoomInfo> _rooms =
        new Dictionary<string, RoomInfo>(StringComparer.Ordinal);
    private readonly List<ConferenceMerge> _merges = new List<ConferenceMerge>();

    public CallFeatures(ICallLegs legs, Func<int, int>? random = null)
    {
        _legs = legs;
        _random = random;
        legs.Changed += OnChanged;
        legs.Transfer += OnTransfer;
    }

    /// <summary>Anzeigename fuer die Konferenz.</summary>
    public string? RoomName { get; set; }

    /// <summary>Uebergangsmeldungen; der VM spricht sie.</summary>
    public event Action<PhoneText>? Notice;
    public event Action? Changed;

    /// <summary>Der Rueckruf zu einer consultId (null bei unbekannter consultId).</summary>
    public ConsultInfo? Consult(string consultId) =>
        _consults.GetValueOrDefault(consultId);

    /// <summary>Der Rueckruf zum gehaltenen Bein — null, wenn kein Rueckruf.</summary>
    public string? ConsultFor(string heldId) =>
        _consults
            .Where(kv => kv.Value.HeldId == heldId
                         && _legs.Calls.Any(c => c.Id == kv.Key))
            .Select(kv => kv.Key)
            .FirstOrDefault();

    /// <summary>Rueckruf starten: Bein halten (falls nicht schon gehalten) und das Ziel
    /// waehlen. null, wenn das Bein fehlt, ein zweites Bein aktiv ist oder das Waehlen scheitert.</summary>
    public string? StartConsult(string heldId, string target, string? name, ConsultPurpose purpose)
    {
        var held = _legs.Calls.FirstOrDefault(c => c.Id == heldId);
        if (held == null || !held.IsActive) return null;
        // Eine Verbindung: Ein neuer Rueckruf bei bestehendem verdraengt sonst das
        // bisherige Bein (Swift CallFeatures).
        if (_legs.Calls.Any(c => c.Id != heldId && c.IsActive)) return null;
        // Remember whether the leg was already on hold so a failed dial only releases a hold this
        // method put on.
        bool wasHeld = held.HeldLocal;
        if (!wasHeld) _legs.Hold(heldId, true);
        // The consult is dialed on the held leg's line.
        var consult = _legs.Dial(target, name, null, sameLineAs: heldId);
        if (consult == null)
        {
            if (!wasHeld) _legs.Hold(heldId, false);
            return null;
        }
        _consults[consult] = new ConsultInfo(heldId, purpose, name);
        // A new consult on this leg clears any earlier park record for it.
        _parks.Remove(heldId);
        Changed?.Invoke();
        return consult;
    }

    /// <summary>Parken = Rueckruf zu `*0` mit dem gehaltenen Bein verknuepfen.</summary>
    public string? StartPark(string heldId) =>
        StartConsult(heldId, "*0", null, ConsultPurpose.Park);

    /// <summary>Ob der Rueckruf ein angekuendigtes Parken ist (↔ Swift isPark).</summary>
    public bool IsPark(string consultId) =>
        _consults.TryGetValue(consultId, out var c) && c.Purpose == ConsultPurpose.Park;

    /// <summary>Banner fuer den Park-Rueckruf; null, wenn es kein Park-Rueckruf ist.</summary>
    public ParkBanner? Park(PhoneCallView consult)
    {
        if (!IsPark(consult.Id)) return null;
        // A slot only exists once the PBX has put a park code into the consult number; before that
        // the banner shows the listen state.
        var slot = PbxIdentity.ParkSlot(consult.Number);
        return slot != null
            ? new ParkBanner(PhoneText.Of("ParkSpot", ("slot", slot)), consult.IsTalking, "call_park_spot")
            : new ParkBanner(PhoneText.Of("ParkListen"), consult.IsTalking, "call_park_listen");
    }

    /// <summary>Merkt das Parkziel und ubergibt das Bein (keine lokale Uebergangsmeldung).</summary>
    public void CompletePark(string heldId, string consultId)
    {
        var consult = _legs.Calls.FirstOrDefault(c => c.Id == consultId);
        var slot = consult != null ? PbxIdentity.ParkSlot(consult.Number) : null;
        // Record the park before the transfer so a synchronous Transfer event from
        // TransferAttended already finds the entry.
        _parks[heldId] = (consultId, slot);
        if (!_legs.TransferAttended(heldId, consultId))
        {
            // A rejected transfer rolls the record back so Parking reports false again.
            _parks.Remove(heldId);
            Notice?.Invoke(PhoneText.Of("ParkFailed"));
        }
        Changed?.Invoke();
    }

    /// <summary>Ob das Bein gerade geparkt wird.</summary>
    public bool Parking(string heldId) => _parks.ContainsKey(heldId);

    /// <summary>Der Konferenz-Steckbrief eines Anrufs; null ausserhalb.</summary>
    public RoomInfo? HostRoom(string callId) => _rooms.GetValueOrDefault(callId);

    /// <summary>
    /// A call counts as a room either through our own record or because its number is an ad-hoc
    /// room number.
    /// </summary>
    public bool IsRoomCall(PhoneCallView c) => _rooms.ContainsKey(c.Id) || PbxIdentity.IsAdhocRoom(c.Number);

    /// <summary>Ein Sprung zaehlt ab dem Beschluss (↔ isPending) bis zum Bestaetigen mit.</summary>
    public bool Merging(string callId) =>
        _merges.Any(m => m.Owns(callId) && m.Phase <= MergePhase.Referring);

    /// <summary>Zusammenfuehren geht nur nach einem hergestellten Rueckruf.</summary>
    public bool CanMerge(string heldId, PhoneCallView consult, bool conferenceSupported) =>
        conferenceSupported && consult.IsTalking && !IsPark(consult.Id)
        && !Merging(heldId) && !Merging(consult.Id)
        && _legs.Calls.Any(c => c.Id == heldId && c.IsActive);

    /// <summary>Zusammenfuehren: liegt das gehaltene Bein schon in einem Raum, geht der
    /// Rueckruf per REFER dorthin; sonst wird ein neuer Raum gewaehlt, der das gehaltene
    /// Bein ersetzt. Der Fortschritt kommt ueber OnChanged bzw. OnTransfer.</summary>
    public bool Merge(string heldId, string consultId)
    {
        var held = _legs.Calls.FirstOrDefault(c => c.Id == heldId);
        var consult = _legs.Calls.FirstOrDefault(c => c.Id == consultId);
        if (held == null || consult == null || !consult.IsTalking) return false;
        // The consult is removed before either branch, so it is gone even when the room dial below
        // fails.
        _consults.Remove(consultId);       // der Rueckruf ist verbraucht

        // Held leg is already a room host: only the consult needs a REFER into the existing room.
        if (_rooms.TryGetValue(heldId, out var room))
        {
            var m = new ConferenceMerge(room.Room, heldId, (consultId, PartyName(consult)));
            _merges.Add(m);
            Apply(m, m.PendingRefers());
            // Take the host leg off hold so the local side rejoins the room.
            _legs.Hold(heldId, false);     // Bein zurueck in den Raum
            Changed?.Invoke();
            return true;
        }
        // Raumgruendung: den Rueckruf halten, bis der Raum steht.
        _legs.Hold(consultId, true);
        var newRoom = PbxIdentity.NewRoom(_random);
        // The room is dialed on the held leg's line; the held party and the consult are referred in
        // later by the merge steps.
        var host = _legs.Dial(newRoom, RoomName, null, sameLineAs: heldId);
        if (host == null)
        {
            _legs.Hold(consultId, false);
            Notice?.Invoke(PhoneText.Of("MergeFailed"));
            Changed?.Invoke();
            return false;
        }
        var fresh = new ConferenceMerge(newRoom, (heldId, PartyName(held)),
                                        (consultId, PartyName(consult)));
        fresh.HostStarted(host);
        _merges.Add(fresh);
        Changed?.Invoke();
        return true;
    }

    /// <summary>Hinweis zu NICHT zugestellten Gruendungsleuten wird weggeklickt.</summary>
    public void DismissNotes(string hostId)
    {
        if (_rooms.TryGetValue(hostId, out var r) && r.NotJoined.Count > 0)
        {
            _rooms[hostId] = r with { NotJoined = Array.Empty<string>() };
            Changed?.Invoke();
        }
    }

    // ------- Beobachten -------

    private void OnChanged()
    {
        var active = _legs.Calls.Where(c => c.IsActive).ToList();
        var ids = active.Select(c => c.Id).ToHashSet(StringComparer.Ordinal);
        // Iterate over copies because Apply and ParkDone mutate these collections during the loop.
        foreach (var m in _merges.ToList())
        {
            var step = m.Update(active.Select(c => new MergeCall(c.Id, c.IsTalking)).ToList());
            if (step != null) Apply(m, step);
        }
        foreach (var (c, info) in _consults.ToList())
        {
            // Only consults whose leg has ended are handled; the rest stay.
            if (ids.Contains(c)) continue;
            _consults.Remove(c);
            // Ein Park-Rueckruf endet, bevor ein Parkziel gemerkt ist, und das
            // gehaltene Bein besteht noch: das Parken ist gescheitert.
            if (info.Purpose == ConsultPurpose.Park && !_parks.ContainsKey(info.HeldId)
                && ids.Contains(info.HeldId))
                Notice?.Invoke(PhoneText.Of("ParkFailed"));
        }
        foreach (var (held, (consult, park)) in _parks.ToList())
        {
            // Ziel erst melden, wenn die Anlage den Code zuteilt.
            var c = active.FirstOrDefault(x => x.Id == consult);
            if (c != null)
            {
                var slot = PbxIdentity.ParkSlot(c.Number);
                if (slot != null)
                    _parks[held] = (consult, slot);
            }
            // The held leg vanishing means the PBX took it over: report it as parked with the last
            // known slot.
            if (!ids.Contains(held)) ParkDone(held, true);
        }
        foreach (var k in _rooms.Keys.Where(k => !ids.Contains(k)).ToList())
            _rooms.Remove(k);
        Changed?.Invoke();
    }

    private void OnTransfer(string callId, int code)
    {
        // Only final results count: 202 Accepted and 1xx provisional codes are ignored. Example:
        // 200 means success, 486 means failure, 180 and 202 are ignored.
        bool ok = code is >= 200 and <= 299 && code != 202;
        bool failed = code >= 300;
        if (!ok && !failed) return;
        // ParkDone removes the entry, so a later Changed event for the same leg does not report
        // twice.
        if (_parks.ContainsKey(callId)) ParkDone(callId, ok);
        foreach (var m in _merges.ToList())
        {
            var step = m.TransferResult(callId, ok);
            if (step != null) Apply(m, step);
        }
        Changed?.Invoke();
    }

    private void ParkDone(string heldId, bool ok)
    {
        if (!_parks.Remove(heldId, out var park)) return;
        Notice?.Invoke(ok
            ? (park.slot != null ? PhoneText.Of("ParkedSlot", ("slot", park.slot)) : PhoneText.Of("Parked"))
            : PhoneText.Of("ParkFailed"));
    }

    private void Apply(ConferenceMerge m, MergeStep step)
    {
        switch (step)
        {
            case MergeStep.Refer { Legs: var legs }:
                foreach (var c in legs) _legs.TransferBlind(c, m.Room);
                break;
            case MergeStep.Failed:
                _merges.Remove(m);
                // Gescheiterte Raumgruendung: Der geparkte Rueckruf kehrt zurueck.
                var held = m.Legs.LastOrDefault();
                // The last leg of a merge is the consult; it is only taken off hold if it still
                // exists.
                if (held.Item1 != null && _legs.Calls.Any(c => c.Id == held.Item1))
                    _legs.Hold(held.Item1, false);
                Notice?.Invoke(PhoneText.Of("MergeFailed"));
                break;
            case MergeStep.Finished { Host: var host, Joined: var joined, NotJoined: var notJoined }:
                _merges.Remove(m);
                if (host != null)
                {
                    // Joining an existing room appends the new members to those already recorded
                    // for that host.
                    var members = _rooms.GetValueOrDefault(host)?.Members ?? Array.Empty<string>();
                    _rooms[host] = new RoomInfo(m.Room, members.Concat(joined).ToList(), notJoined);
                }
                foreach (var n in notJoined)
                    Notice?.Invoke(PhoneText.Of("AddParticipantFailed", ("name", n)));
                break;
        }
    }

    private static string PartyName(PhoneCallView c) =>
        !string.IsNullOrWhiteSpace(c.Name) ? c.Name! : c.Number;
}
