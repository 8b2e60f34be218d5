using Garvora.Voip.Blf;
using Garvora.Voip.Local;

namespace VelreVan.LocalSip;

public static class LampBoard
{
    /// View steht roh bis hier: LINE_TALKING nach einer Probe ohne Probeanruf ist noch
    /// nicht Fakt.
    public static IReadOnlyList<LampRow> Filter(IEnumerable<LampRow> rows, LampFilter f) => f switch
    {
        LampFilter.People => [.. rows.Where(r => !r.IsService)],
        LampFilter.Devices => [.. rows.Where(r => r.Source == LampSource.Peer)],
        LampFilter.Services => [.. rows.Where(r => r.IsService)],
        LampFilter.InCall => [.. rows.Where(r => r.InCall)],
        LampFilter.Free => [.. rows.Where(r => r.Free)],
        _ => [.. rows]
    };

    /// Nachrüsten ist Pflicht: ein zweites Wächter-Keyword je Meldung brächte die
    /// Texttafel aus dem Takt.
    public static string LabelKey(BlfLamp.State s) => s switch
    {
        BlfLamp.State.IDLE => "SaLampIdle",
        BlfLamp.State.RINGING => "SaLampRinging",
        BlfLamp.State.BUSY => "SaLampBusy",
        BlfLamp.State.HOLD => "SaLampHold",
        BlfLamp.State.DND => "SaLampDnd",
        BlfLamp.State.OFFLINE => "SaLampOffline",
        BlfLamp.State.STALE => "SaLampStale",
        BlfLamp.State.UNSUPPORTED => "SaLampUnsupported",
        BlfLamp.State.FORBIDDEN => "SaLampForbidden",
        _ => "SaLampUnknown",
    };

    /// <summary>
    /// Me has no key of its own and is labelled like the unfiltered view.
    /// </summary>
    public static string FilterKey(LampFilter f) => f switch
    {
        LampFilter.People => "SaBlfFilterPeople",
        LampFilter.Services => "SaBlfFilterServices",
        LampFilter.InCall => "SaBlfFilterInCall",
        LampFilter.Free => "SaBlfFilterFree",
        LampFilter.Devices => "PpLampsFilter",
        _ => "SaBlfFilterAll",
    };

    /// Pickup über Interception ist die einzige Pickup-Art, die die Lampen-Menge an sich trägt.
    public static BlfActions.Result Actions(LampRow row, BlfActions.OwnCall ownCall, BlfActions.Pickup pickup)
    {
        // Peer rows never reach BlfActions.Of; they always get call, edit and remove, dialling the
        // target.
        if (row.Source == LampSource.Peer) return PeerActions(row);
        // Local rows dial with the sip scheme and all others with garvora; a row without a line
        // falls back to "garvora" as line base.
        return BlfActions.Of(row.View,
            source: row.Source == LampSource.Local ? "sip" : "garvora",
            target: row.Target, domain: row.Domain,
            lampLineId: row.LineId ?? "garvora", call: ownCall, pickup: pickup);
    }

    /// Die eigene Registrierung rutscht raus: angerufen, umbenannt, entfernt wird von
    /// außen nie. Checkboxen kann es nicht geben, dass die Stellflächen
    /// nicht ruhen werden ist Fakt.
    public static IReadOnlyList<LampRow> FromDirectory(IEnumerable<Api.PhoneDirectoryEntry> items,
                                                       string domain = "", bool includeMe = false) =>
        [.. items.Where(e => includeMe || !e.Me).Select(e =>
        {
            // InCall true wins over presence. "busy" and "talking" both mean Talking, and a null
            // or unlisted presence gives Unknown. Entries marked Me are already dropped above
            // unless includeMe is set.
            var st = (e.InCall == true ? "talking" : e.Presence) switch
            {
                "free" => BlfLamp.State.IDLE,
                "ringing" => BlfLamp.State.RINGING,
                "busy" or "talking" => BlfLamp.State.BUSY,
                "hold" => BlfLamp.State.HOLD,
                "dnd" => BlfLamp.State.DND,
                "offline" => BlfLamp.State.OFFLINE,
                _ => BlfLamp.State.UNKNOWN,
            };
            // The key is "garvora:" plus the extension, so two entries with one extension share a
            // key. An empty name shows the extension. Any kind other than "person", null included,
            // counts as a service. A ringing row without a direction is given "recipient".
            return new LampRow(
                Key: "garvora:" + e.Extension, Source: LampSource.Peer,
                Target: e.Extension, Name: e.Name.Length > 0 ? e.Name : e.Extension, LineId: null,
                Domain: domain,
                // Bedienwerte rechnet die BLF-Maschine, nicht das Verzeichnis.
                View: new BlfLamp.View(st, st == BlfLamp.State.RINGING ? e.Direction ?? "recipient" : null),
                IsService: e.Kind != "person",
                Me: e.Me);
        })];

    /// Kein Überwachen-Eintrag je Ziel: die Lampen sind
    /// dasselbe Verzeichnis-Abo, und zwei Häkchen am selben Eintrag breiten sich
    /// nur aus, wenn sie nie voneinander hören; hören sie, wird abonniert was eh kommt.
    /// Umbenennen nur für die eigenen Einträge des Kontos, HTTP 403 für alle
    /// anderen. Bei einem Pseudonym bleibt die Pflicht zum Markieren.
    /// Leer heißt die Pflicht liegt allein bei der Haltung. Mehr wäre eine
    /// zweite Buchhaltung: Aufzeichnung des Pseudonyms ist Aufgabe der Haltung, auch wo
    /// das Namensamt aushilft.
    public static BlfActions.Result PeerActions(LampRow row) => new(
        Actions: ["call", "edit", "remove"],
        Disabled: new Dictionary<string, string>(),
        SwipeRight: "call",
        SwipeLeft: null,
        // Die Haltung beschriftet das „Anrufen", die Lampen
        // sind ihr Testfeld, und hier ruft man immer den Hörer zurück.
        Dial: new BlfActions.Dial(row.Target, null, null, null));

    /// <summary>
    /// Only exact upper-case names match; anything else, null included, is Unknown.
    /// </summary>
    public static BlfLamp.State PeerState(string? lamp) => lamp switch
    {
        "IDLE" => BlfLamp.State.IDLE,
        "RINGING" => BlfLamp.State.RINGING,
        "BUSY" => BlfLamp.State.BUSY,
        "HOLD" => BlfLamp.State.HOLD,
        "DND" => BlfLamp.State.DND,
        "OFFLINE" => BlfLamp.State.OFFLINE,
        "STALE" => BlfLamp.State.STALE,
        _ => BlfLamp.State.UNKNOWN,
    };

    public static BlfActions.Pickup PickupOf(LocalLine l) =>
        new(l.PickupMode, l.PickupPrefix, l.PickupGroupCode);
}
