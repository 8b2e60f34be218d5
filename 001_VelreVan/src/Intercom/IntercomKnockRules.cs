namespace VelreVan.Intercom;

/// <summary>The knock protocol's catalogue: the extension name, the note and
/// error keys the card shows, the state names, and the card's reducer.
/// </summary>
public static class IntercomKnockRules
{
    public const string Ext = "icomk1";

    // Note and error keys the card shows.
    public const string NoteTaken = "ctrIsKnockTaken";
    public const string NoteGone = "ctrIsKnockGone";
    public const string NoteRevoked = "ctrIsKnockRevoked";
    /// <summary>
    /// Used raw as a card's error key, and passed through IcText.Pascal as the text key when a
    /// failed accept has no usable server reason.
    /// </summary>
    public const string ErrorNoServer = "ctrIcNoServer";

    /// <summary>A state's wire name.
    /// </summary>
    public static string Name(IntercomKnockState s) => s switch
    {
        IntercomKnockState.Ringing => "ringing",
        IntercomKnockState.Accepting => "accepting",
        IntercomKnockState.Accepted => "accepted",
        IntercomKnockState.Taken => "taken",
        IntercomKnockState.Gone => "gone",
        IntercomKnockState.Revoked => "revoked",
        _ => "none",
    };

    /// <summary>Inverse of <see cref="Name"/> over all seven states,
    /// <c>none</c> included. <see langword="null"/> only for a name that
    /// <see cref="Name"/> never produces.
    /// </summary>
    public static IntercomKnockState? StateOf(string name) => name switch
    {
        "none" => IntercomKnockState.None,
        "ringing" => IntercomKnockState.Ringing,
        "accepting" => IntercomKnockState.Accepting,
        "accepted" => IntercomKnockState.Accepted,
        "taken" => IntercomKnockState.Taken,
        "gone" => IntercomKnockState.Gone,
        "revoked" => IntercomKnockState.Revoked,
        _ => null,
    };

    // Every move but the first ring: the id, lang and device ride over from
    // the card unless this move names a device; the rest is this move's say-so.
    private static IntercomKnockCard Move(
        IntercomKnockCard c, IntercomKnockState state,
        string? deviceId = null, string? noteKey = null, string? errorKey = null) =>
        new(state, c.Id, c.CodeId, c.Label,
            c.Lang is { Length: > 0 } ? c.Lang : null, c.ExpiresAt,
            (deviceId ?? c.DeviceId) is { Length: > 0 } d ? d : null,
            noteKey, errorKey);

    /// <summary>The card's whole decision, as a pure and total function: the
    /// phone's actor and every test drive this, so none of them re-reads the
    /// rules.
    /// </summary>
    public static IntercomKnockCard Reduce(IntercomKnockCard card, IntercomKnockEvent e)
    {
        // A null card counts as no card, which keeps the function total.
        var c = card ?? IntercomKnockCard.None;

        // From no card, only a knock can start anything; every other event, and a knock already
        // past its expiry, leaves no card. Equal times count as expired, matching the tick's
        // lapse.
        if (c.State == IntercomKnockState.None)
        {
            // The first ring starts with no device, note or error, and stores an empty language as
            // null.
            return e.T is "knock" && e.Knock is { } k && e.Now < k.ExpiresAt
                ? new(
                    IntercomKnockState.Ringing, k.Id, k.CodeId, k.Label,
                    k.Lang is { Length: > 0 } ? k.Lang : null, k.ExpiresAt,
                    null, null, null)
                : IntercomKnockCard.None;
        }

        // Every Move clears the note and error keys unless it passes new ones, so tapping again
        // after the no-server error drops that error. A close reported as accepted by this phone
        // leaves the card for accept_ok to settle. A dismissal removes only a ringing card, so an
        // accepting one waits for its answer. Any other close reason ends as gone. Unlisted event
        // types leave the card unchanged.
        return e.T switch
        {
            "tick" =>
                // The only move with no message: a ringing knock lapses at its
                // expiry. Accepting outlives the lifetime - the answer is
                // still on its way.
                c.State == IntercomKnockState.Ringing && e.Now >= c.ExpiresAt
                    ? Move(c, IntercomKnockState.Gone, null, NoteGone, null)
                    : c,
            "accept" =>
                // The first tap only: a double tap, and a tap left over from
                // the previous knock (the card moved meanwhile), fire nothing.
                c.State == IntercomKnockState.Ringing
                    ? Move(c, IntercomKnockState.Accepting)
                    : c,
            // The server's word settles it.
            "accept_ok" =>
                c.State == IntercomKnockState.Accepting
                    ? Move(c, IntercomKnockState.Accepted, e.DeviceId)
                    : c,
            "accept_failed" =>
                // Out of order with the answer: it settled or lapsed already.
                c.State != IntercomKnockState.Accepting
                    ? c
                    : e.Error switch
                    {
                        "knock_taken" => Move(c, IntercomKnockState.Taken, null, NoteTaken, null),
                        "knock_gone" => Move(c, IntercomKnockState.Gone, null, NoteGone, null),
                        // A session ending, a dead phone, a slow link: the
                        // knock is still ringing, tap again.
                        _ => Move(c, IntercomKnockState.Ringing, null, null, ErrorNoServer),
                    },
            // The guest said later: the card goes while it still rings.
            "later" =>
                c.State == IntercomKnockState.Ringing
                    ? IntercomKnockCard.None
                    : c,
            "closed" =>
                // A close for another knock, or for a card already settled,
                // changes nothing.
                e.KnockId != c.Id || !c.Live ? c : e.Reason switch
                {
                    "accepted" => e.Mine ? c : Move(c, IntercomKnockState.Taken, null, NoteTaken, null),
                    "revoked" => Move(c, IntercomKnockState.Revoked, null, NoteRevoked, null),
                    "dismissed" => c.State == IntercomKnockState.Ringing ? IntercomKnockCard.None : c,
                    _ => Move(c, IntercomKnockState.Gone, null, NoteGone, null),
                },
            // Only this phone's actor sends it: a live card shows the note.
            "revoked_by_me" =>
                c.Live ? Move(c, IntercomKnockState.Revoked, null, NoteRevoked, null) : c,
            // The note's time is over: a settled card goes, a live one stays.
            "close_note" => c.Live ? c : IntercomKnockCard.None,
            _ => c,
        };
    }

    /// <summary>Why an <c>icom.question.accept</c> got no <c>pair.ok</c>, in
    /// one vocabulary: <c>"network"</c> (no answer at all), a known session
    /// reason (<c>knock_taken</c>, <c>knock_gone</c>), a moved-away 410, or
    /// the raw server error.
    /// </summary>
    public static string AcceptError(int status, string? error) => error switch
    {
        "knock_taken" => "knock_taken",
        "knock_gone" => "knock_gone",
        _ => status is 0 ? "network"
            : status is 410 ? "knock_gone"
            : error is { Length: > 0 } ? error
            : "error",
    };

    /// <summary>The text key for a failed accept: the server's reason when it
    /// answered below 500 with one, otherwise the no-server message.
    /// </summary>
    public static string AcceptErrorKey(int status, string? reason) =>
        status != 0 && status < 500 && reason is { Length: > 0 }
            ? IntercomGuest.ReasonKeys(reason, false).Item1
            : IcText.Pascal(ErrorNoServer);
}
