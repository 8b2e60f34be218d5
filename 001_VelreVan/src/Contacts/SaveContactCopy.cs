using System.Text.Json;
using System.Text.Json.Nodes;
using VelreVan.Api;
using VelreVan.Cache;
using VelreVan.NumberCard;
using VelreVan.Offline;

namespace VelreVan.Contacts;

/// <summary>
/// Save-to-CRM knowledge beyond the dialog's live reply: which record the
/// entry is already known by, and what an answered add learned. Pure over
/// the cache the office screens use — no live call (callerSave.js
/// knownCardTarget / cards.remember).
/// </summary>
public static class SaveContactCopy
{
    /// <summary>
    /// The dialog's known record for the entry. The offline journal comes
    /// first: the add's own rejection (already_exists) still says which record
    /// it knew (callerSave.js knownCardTarget); otherwise the newest cached
    /// card's counterparty. Null = not determinable → the ordinary path with
    /// its honest outcomes.
    /// </summary>
    public static SaveTarget? KnownTarget(PhoneCache cache, string ownerId, string locationId,
        string phone, IEnumerable<PendingAction> mine)
    {
        var number = NumberCard.NumberNameMemo.Key(phone);
        if (number is null) return null;
        // This string has to equal the Target the journal stores for caller.save. It is built from
        // PhoneActions.Digits, not from the memo key.
        var target = "caller:" + locationId + ":" + PhoneActions.Digits(phone);
        // Newest first, so the latest matching rejection wins.
        foreach (var a in mine.Reverse())
        {
            if (a is null || a.Kind != "caller.save" || !a.Rejected || a.LastError != "already_exists" || a.Target != target)
                continue;
            var remembered = RejectedCard.Of(a);
            // A rejection without an id does not end the search. Older entries, then the cache,
            // are still tried.
            if (remembered?.Id is { Length: > 0 } id)
                return new SaveTarget(remembered.Id, remembered.Name, remembered.Matches);
        }
        var knownCard = cache.Peek(PhoneCache.CallerCardKey(ownerId, locationId, number), PhoneJson.CallerCard);
        var numberCard = cache.Peek(PhoneCache.NumberCardKey(ownerId, locationId, number), PhoneJson.NumberCard);
        // The newer of the two cached cards wins, and a tie goes to the caller card.
        var card = knownCard is not null && (numberCard is null || knownCard.Value.FetchedAtMs >= numberCard.Value.FetchedAtMs)
            ? knownCard.Value.Value
            : numberCard?.Value?.Caller;
        return SaveContactLogic.EntryTarget(card);
    }

    /// <summary>
    /// Writes back what an answered add learned, so the dialog does not come
    /// back empty on a reopen (callerSave.js cards.remember).
    /// </summary>
    public static void Remember(PhoneCache cache, string ownerId, string locationId,
        string phone, CallerSaveResult r)
    {
        // Only successful outcomes carry an id. Everything else yields an empty id and writes
        // nothing.
        var (id, name) = r switch
        {
            CallerSaveResult.Created c => (c.Id, c.Name),
            CallerSaveResult.Linked l => (l.Id, l.Name),
            CallerSaveResult.Noted n => (n.Id, n.Name),
            _ => ("", ""),
        };
        if (id.Length == 0 || NumberCard.NumberNameMemo.Key(phone) is not { } number) return;
        var key = PhoneCache.CallerCardKey(ownerId, locationId, number);
        JsonObject card;
        // A missing, unparsable or non-object entry starts as an empty card.
        try { card = JsonNode.Parse(cache.PeekRaw(key) ?? "{}") as JsonObject ?? new JsonObject(); }
        catch (JsonException) { card = new JsonObject(); }
        var counterparty = card["counterparty"] as JsonObject;
        // A counterparty with a different id is replaced whole, so an old name never sticks to the
        // new id.
        if (counterparty is null || (OverlayOp.Text(counterparty["id"]) is { Length: > 0 } known && known != id))
            counterparty = new JsonObject();
        counterparty["id"] = id;
        // An empty name never erases a known one, but it fills an absent name with "".
        if (name.Length > 0 || counterparty["name"] is null) counterparty["name"] = name;
        // Only a newly created object needs attaching. An existing one is already inside the card.
        if (counterparty.Parent is null) card["counterparty"] = counterparty;
        cache.Put(key, card.ToJsonString());
    }
}
