using System.Text.Json.Nodes;
using VelreVan.Api;
using VelreVan.Cache;
using VelreVan.NumberCard;
using VelreVan.Offline;

namespace VelreVan.Contacts;

/// <summary>The exact save the backend performs (api/routes/caller.js).</summary>
public sealed record CallerSaveCall(string Mode, string Name, string Note, string? CounterpartyId);

/// <summary>
/// The "save to CRM" dialog judgments. "number
/// in base" decides create-vs-note on its own — the client never decides, it
/// asks. Every judgment is here and in tests; the Razor components only draw.
/// </summary>
public static class SaveContactLogic
{
    /// <summary>The backend's own limits (caller.js NAME_MAX / NOTE_MAX).</summary>
    public const int NameMax = 200, NoteMax = 2000;

    /// <summary>caller.js MIN_CARD_DIGITS — digits Number() drops are freed.</summary>
    public const int MinCardDigits = 6;

    /// <summary>callerMatches.js PHONE_TAIL — the backend's match rule.</summary>
    private const int PhoneTail = 8;

    /// <summary>The dialog's opening state for an entry.</summary>
    /// <param name="mine">The signed-in partner's own contact (offline copy) —
    /// name and description fall back to it (Save contact
    /// prefills from "my contact").</param>
    public static SaveContactState Initial(SaveContactRequest req, MyContact mine = null)
    {
        // The state opens in create mode. The prefill name comes from the signal first, then from
        // the partner's own contact, then empty.
        var state = new SaveContactState(
            req,
            false,
            null,
            SignalName(req.Name) ?? mine?.Name ?? "",
            req.Phone.Trim(),
            mine?.Description ?? "",
            "",
            SavePlace.Business,
            false,
            false,
            false,
            null,
            null,
            null,
            false);
        // Note mode needs both a target on the entry and permission to save to the business base.
        // Without that permission, Place also falls back to Mine, even when there is no target.
        var businessAllowed = req.Target is not null && state.BusinessAllowed;
        return state with
        {
            NoteMode = businessAllowed,
            Target = businessAllowed ? req.Target : null,
            Place = state.BusinessAllowed ? SavePlace.Business : SavePlace.Mine,
        };
    }

    /// <summary>
    /// The signal's caller name is prefill — never a truth: a card that knows
    /// the number still wins, a number picked as a name is no name at all.
    /// </summary>
    private static string? SignalName(string raw)
    {
        // An empty name or one that looks like a number returns null, so the caller's `??`
        // fallbacks apply. For example, "+7 (495) 123-45-67" yields null.
        var name = raw.Trim();
        return name.Length == 0 || LooksLikeNumber(name) ? null : name;
    }

    /// <summary>A number, not a name: only digits and phone formatting.</summary>
    public static bool LooksLikeNumber(string s) =>
        s.Trim() is var t && t.Length > 0 && t.All(c => char.IsAsciiDigit(c) || "+-() .*#".Contains(c));

    /// <summary>Which required field is empty — null when the form may go,
    /// mirroring caller.js VALIDATION_REQUIRED for every mode: note mode
    /// needs the record, create mode the name.</summary>
    public static SaveContactState? Validate(SaveContactState s)
    {
        // Note mode checks only the note and create mode only the name. The other flag is cleared
        // so a stale error from the earlier mode does not linger.
        if (s.NoteMode && string.IsNullOrWhiteSpace(s.Note))
            return s with { NoteError = true, NameError = false };
        if (!s.NoteMode && string.IsNullOrWhiteSpace(s.Name))
            return s with { NameError = true, NoteError = false };
        // Null means the form may be sent. A non-null result is the state to show instead.
        return null;
    }

    /// <summary>
    /// Stable fingerprint of the whole payload — name edits count, because
    /// retrying a changed payload under the old requestId would change the
    /// identity, not the request (callerSave.js payloadKey).
    /// </summary>
    public static string PayloadKey(SaveContactState s) =>
        string.Join('\u0001', s.NoteMode ? "note" : "create", s.Phone.Trim(), s.Name.Trim(), s.Description.Trim(), s.Note.Trim(),
            SeveralId(s) ?? "");

    /// <summary>
    /// The next update attempt (callerSave.js): an honest retry — the same
    /// send after a dropped answer — keeps its id and asks for a confirm;
    /// a changed payload or an explicit choice mints a fresh one.
    /// </summary>
    public static SaveContactState Attempt(SaveContactState s, System.Func<string> newId)
    {
        // The key covers mode, every field and the several-match id. Any edit therefore breaks the
        // retry match.
        var key = PayloadKey(s);
        // A reused id needs a sent id, an unchanged key and a last outcome of NotSaved. Any other
        // issue, or a cleared SentKey, mints a fresh id.
        var retry = s.RequestId is not null && s.SentKey == key && s.Issue is SaveIssue.NotSaved;
        return s with
        {
            RequestId = retry ? s.RequestId : newId(),
            SentKey = key,
            Retrying = retry,
            Saving = true,
            Issue = null,
            NameError = false,
            NoteError = false,
        };
    }

    /// <summary>The confirm when a several-match target is picked (caller.js:
    /// the backend answers that too — this is the courteous half).</summary>
    private static string? SeveralId(SaveContactState s) =>
        s.Target is { Several: true, Id: { Length: > 0 } id } ? s.Target.Id : null;

    /// <summary>The exact call — a create sends the name and its description,
    /// an add to the found record sends the name as blank.</summary>
    public static CallerSaveCall Call(SaveContactState s)
    {
        // A blank description is sent as null, not as an empty string.
        if (!s.NoteMode) return new("create", s.Name.Trim(), string.IsNullOrWhiteSpace(s.Description) ? null : s.Description.Trim(), null);
        // The counterparty id goes out only for a several-match target. Otherwise the backend
        // picks the record by number.
        return new("note", null, s.Note.Trim(), SeveralId(s));
    }

    /// <summary>
    /// What an answer means (callerSave.js
    /// saveAnswer): created → with the contact, "already in base" → link it
    /// or open it, no match → honest failure, a different card's match → say
    /// so (never silently link), off when the backend is off.
    /// </summary>
    public static SaveStep Apply(SaveContactState s, CallerSaveResult r)
    {
        // Every Stay starts from this state, so Saving and Retrying never survive an answer.
        var cleared = s with { Saving = false, Retrying = false };
        switch (r)
        {
            case CallerSaveResult.Created created:
                // An empty name in the answer falls back to the name the partner typed.
                return new SaveStep.Done(new SaveDone.ForBusiness(created.Name.Length > 0 ? created.Name : s.Name.Trim()));
            case CallerSaveResult.Noted noted:
                return new SaveStep.Done(new SaveDone.NoteAdded(noted.Name.Length > 0 ? noted.Name : s.Target?.Name ?? ""));
            case CallerSaveResult.AlreadyExists exists:
                // A retried create answered with the same name is our own
                // earlier save arriving late — done. Otherwise the match is
                // someone else's record and the dialog offers it.
                if (s.NoteMode || !s.Retrying ||
                    !string.Equals(exists.Name.Trim(), s.Name.Trim(), StringComparison.CurrentCultureIgnoreCase))
                    return new SaveStep.Stay(cleared with { Issue = new SaveIssue.AlreadyInBase(new SaveTarget(exists.Id, exists.Name, exists.Matches)) });
                // This is reached only by a retried create whose name matches, ignoring case.
                return new SaveStep.Done(new SaveDone.ForBusiness(exists.Name));
            case CallerSaveResult.NotFound:
                return new SaveStep.Stay(cleared with { Issue = new SaveIssue.NotInBase() });
            case CallerSaveResult.Mismatch:
                // A different card's match saved nothing — and the id that
                // answered is not trusted for any retry (callerSave.js).
                return new SaveStep.Stay(cleared with
                {
                    Issue = new SaveIssue.NotSaved(),
                    Target = s.Target is null ? null : s.Target with { Matches = null },
                    SentKey = null,
                });
            case CallerSaveResult.Disabled:
                return new SaveStep.Stay(cleared with { Issue = new SaveIssue.QuickClientsOff() });
            case CallerSaveResult.Forbidden:
                return new SaveStep.Stay(cleared with { Issue = new SaveIssue.NoAccess() });
            case CallerSaveResult.Invalid inv when inv.Code == "name_required":
                // Issue is null here, so the next Attempt mints a fresh id even if the payload is
                // unchanged.
                return new SaveStep.Stay(cleared with { NameError = true, Issue = null });
            case CallerSaveResult.Invalid inv when inv.Code == "note_required":
                return new SaveStep.Stay(cleared with { NoteError = true, Issue = null });
            case CallerSaveResult.Invalid:
                // Clearing SentKey means no later attempt can reuse this request id.
                return new SaveStep.Stay(cleared with { Issue = new SaveIssue.NotSaved(), SentKey = null });
            // the rest: nothing saved — the honest line, the same payload retries under its id
            default:
                // SentKey and RequestId stay, so an unchanged payload retries under the same id.
                return new SaveStep.Stay(cleared with { Issue = new SaveIssue.NotSaved() });
        }
    }

    /// <summary>A also-match chosen in the picker — an add-to-found-record
    /// prefill, switched from the dialog without closing (callerSave.js
    /// chooseMatch).</summary>
    public static SaveContactState ToNote(SaveContactState s, SaveTarget target) =>
        s with
        {
            NoteMode = true,
            Target = target,
            Note = string.IsNullOrWhiteSpace(s.Note) ? s.Description : s.Note,
            Issue = null,
            NameError = false,
            NoteError = false,
        };

    /// <summary>Back to the main card from "another card" (callerSave.js):
    /// create mode again, the entry's own prefill — our still-unknown number
    /// is exactly what a create is for.</summary>
    public static SaveContactState ToCreate(SaveContactState s) =>
        s with
        {
            NoteMode = false,
            Target = null,
            Name = string.IsNullOrWhiteSpace(s.Name) ? s.Target?.Name ?? "" : s.Name,
            Description = string.IsNullOrWhiteSpace(s.Description) ? s.Note : s.Description,
            Issue = null,
            NameError = false,
            NoteError = false,
        };

    /// <summary>The partner's own contact after a saved base record —
    /// name and description refresh (the +card-save rule);
    /// the number and id stay, so a found number reads as mine too.</summary>
    public static MyContact? MineContact(SaveContactState s, MyContact existing)
    {
        // The typed name comes first, then the target's name. With neither, there is nothing to
        // refresh and the result is null.
        var name = s.Name.Trim() is { Length: > 0 } n ? n : s.Target?.Name.Trim() ?? "";
        if (name.Length == 0) return null;
        // In note mode, the note is what becomes the description.
        var description = (s.NoteMode ? s.Note : s.Description).Trim();
        // An existing contact keeps its id and number, and a blank description keeps the old one.
        // A new contact starts with an empty id.
        return existing is null
            ? new MyContact("", name, s.Phone.Trim(), "", description)
            : existing with { Name = name, Description = description.Length > 0 ? description : existing.Description };
    }

    /// <summary>
    /// Backend-equivalent phone match (contact-cards.js samePhone): equal tails
    /// on both, too few digits on either → not the same — a match by accident
    /// must never pick the also-match.
    /// </summary>
    public static bool SamePhone(string a, string b)
    {
        var da = new string((a ?? "").Where(char.IsAsciiDigit).ToArray());
        var db = new string((b ?? "").Where(char.IsAsciiDigit).ToArray());
        // If either side has fewer than six digits, the answer is false, even for identical
        // strings.
        if (da.Length < MinCardDigits || db.Length < MinCardDigits) return false;
        // Only the last eight digits count. "+7 495 123-45-67" and "8 (495) 123-45-67" both end in
        // "51234567" and match. Six or seven digits compare whole.
        var ta = da[Math.Max(0, da.Length - PhoneTail)..];
        var tb = db[Math.Max(0, db.Length - PhoneTail)..];
        return ta == tb;
    }

    /// <summary>The entry's counterparty as a target.</summary>
    public static SaveTarget? EntryTarget(PhoneCallerCard? card)
    {
        // Either a name or an id is enough for a target. When c is non-null, card is non-null too.
        var c = card?.Counterparty;
        return c is null || (c.Name.Trim().Length == 0 && c.Id.Trim().Length == 0)
            ? null
            : new SaveTarget(c.Id, c.Name, card!.Matches);
    }

    /// <summary>
    /// Only a real phone number can be entered — a SIP address (sip:100) or
    /// any other non-number is not one. The SIP scheme is cut first; digits, formatting and one
    /// leading + are the number alphabet, nothing else, at least six digits;
    /// null means the number is not enterable.
    /// </summary>
    public static string? ExternalNumber(string number)
    {
        var n = number?.Trim() ?? "";
        // Only the scheme is cut. The check for "sip:" runs first, so "sips:" is tested
        // separately.
        if (n.StartsWith("sip:", StringComparison.OrdinalIgnoreCase)) n = n[4..];
        else if (n.StartsWith("sips:", StringComparison.OrdinalIgnoreCase)) n = n[5..];
        // The host and parameters are dropped. "sip:100@pbx" leaves "100", which fails the
        // six-digit rule.
        var host = n.IndexOfAny(['@', ';']);
        if (host >= 0) n = n[..host];
        n = n.Trim();
        // The number must start with a digit, or with '+' followed directly by a digit.
        if (n.Length == 0 || (!char.IsAsciiDigit(n[0]) && (n[0] != '+' || n.Length <= 1 || !char.IsAsciiDigit(n[1]))))
            return null;
        // After one optional leading '+', only digits, spaces, '-', '(', ')' and '.' may follow. A
        // second '+' or a '*' rejects the number.
        if (!n.Skip(n[0] == '+' ? 1 : 0).All(c => char.IsAsciiDigit(c) || " -().".Contains(c))) return null;
        // The trimmed text is returned with its formatting intact, not reduced to digits.
        return n.Count(char.IsAsciiDigit) >= SaveContactLogic.MinCardDigits ? n : null;
    }
}
