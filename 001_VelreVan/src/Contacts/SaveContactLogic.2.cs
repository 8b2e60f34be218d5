using System.Linq;
using VelreVan.Api;

namespace VelreVan.Contacts;

/// The caller saved by card and the note on the client saved over it — one save per call,
/// both towards the same endpoint those cards already fire (Client.SaveCall). Strings come
/// already trimmed or null, and Mode picks the basket: "note" leaves the create fields out,
/// "create" leaves Id out — the server refuses to mix them.
public sealed record CallerSaveCall(string Mode, string? Name, string? Note, string? CounterpartyId);

public static class SaveContactLogic
{
    /// The trusted server limits, mirrored so a long value never leaves the client and comes
    /// back as a quiet refusal (ProfileEditLogic does the same with the digit count).
    public const int NameMax = 200;
    public const int NoteMax = 2000;

    /// The fewest digits a number needs before it counts as a caller's.
    public const int MinCardDigits = 6;

    /// How far back a number matches for the "a client has already been found" hint — eight
    /// digits; a short number stays short rather than matching blindly.
    private const int PhoneTail = 8;

    /// The one rule both "New contact" and "+ Note" open from: a
    /// good-enough name is the caller's spoken name — so a bare number a search returns is no
    /// signal, and the field stays empty rather than repeating the number as its own name.
    /// A target handed in opens the note on that client when business saves are allowed.
    public static SaveContactState Initial(SaveContactRequest req, MyContact? mine = null)
    {
        // The name comes from the request only when it is not just a number; otherwise it comes
        // from the caller's own contact, and otherwise it stays empty.
        var s = new SaveContactState(
            req, false, null,
            SignalName(req.Name) ?? mine?.Name ?? "",
            req.Phone.Trim(),
            mine?.Description ?? "",
            "", SavePlace.Business,
            false, false, false, null, null, null, false);
        // Note mode needs both a target and business saves being allowed; without them the target
        // is dropped and the place falls back to Limited.
        var note = req.Target is not null && s.BusinessAllowed;
        return s with
        {
            NoteMode = note,
            Target = note ? req.Target : null,
            Place = s.BusinessAllowed ? SavePlace.Business : SavePlace.Limited,
        };
    }

    private static string? SignalName(string raw)
    {
        var trimmed = raw.Trim();
        // Empty text, or text made only of digits and phone separators, gives null, so the caller
        // falls back to the next source of a name.
        return trimmed.Length > 0 && !LooksLikeNumber(trimmed) ? trimmed : null;
    }

    /// A number dressed up as a name — digits with the separators a formatted phone carries.
    public static bool LooksLikeNumber(string s)
    {
        var trimmed = s.Trim();
        // Whitespace alone is not a number; "+7 (912) 345-67-89" counts as one, while "Anna 2"
        // does not.
        return trimmed.Length > 0
            && trimmed.All(c => char.IsAsciiDigit(c) || "+-() .*#".Contains(c));
    }

    /// What press "Save" holds the state to: the lines a real save needs. A note without
    /// text is no save — the field gets the line instead.
    public static SaveContactState? Validate(SaveContactState s)
    {
        // Only the field the current mode sends is checked, and the other field's error is
        // cleared, so switching modes leaves no stale line.
        if (s.NoteMode && string.IsNullOrWhiteSpace(s.Note))
            return s with { NoteError = true, NameError = false };
        if (!s.NoteMode && string.IsNullOrWhiteSpace(s.Name))
            return s with { NameError = true, NoteError = false };
        // Null means the state passed and the save may go ahead.
        return null;
    }

    /// What a save looks like — the ⓘ and daisy live on the save, so a same-payload retry keeps
    /// its first id and a changed one gets a new one. Several hits changes the payload: the
    /// head and the sentence follow the chosen card, which is as different as another client.
    public static string PayloadKey(SaveContactState s) =>
        string.Join('\u0001', s.NoteMode ? "note" : "create", s.Phone.Trim(),
            s.Name.Trim(), s.Description.Trim(), s.Note.Trim(), SeveralId(s) ?? "");

    /// Names a save ready to be sent: stamps the attempt's id — kept on a plain retry, a fresh
    /// one off a changed payload — and clears the banner and the field lines.
    public static SaveContactState Attempt(SaveContactState s, System.Func<string> newId)
    {
        var key = PayloadKey(s);
        // A retry keeps its first request id only when the same payload is sent again after a
        // NotSaved issue; any other issue, or a changed payload, draws a fresh id from newId.
        var retrying = s.RequestId is not null && s.SentKey == key && s.Issue is SaveIssue.NotSaved;
        return s with
        {
            RequestId = retrying ? s.RequestId : newId(),
            SentKey = key,
            Retrying = retrying,
            Saving = true,
            Issue = null,
            NameError = false,
            NoteError = false,
        };
    }

    /// The named client's id — sent only when it is sure (a search hit), so the server may then
    /// attach by the number as well, never onto a bare typed name that someone else holds.
    private static string? SeveralId(SaveContactState s) =>
        s.Target is { Several: true, Id.Length: > 0 } t ? t.Id : null;

    /// What goes to the shell's caller save — the basket follows NoteMode: a note leaves
    /// the create fields out and carries the Id when known — a client the server named for
    /// sure must be the one the number goes to, or a save to another database after a shell
    /// crash would be a silent misfire.
    public static CallerSaveCall Call(SaveContactState s)
    {
        if (!s.NoteMode)
        {
            var name = s.Name.Trim();
            var note = s.Description.Trim();
            // An empty description is sent as null rather than as an empty string.
            return new CallerSaveCall("create", name, note.Length > 0 ? note : null, null);
        }
        // A note sends only its text and the target id, and that id only for a search hit with a
        // non-empty id.
        return new CallerSaveCall("note", null, s.Note.Trim(), SeveralId(s));
    }

    /// One save's result, seen through the flow's rules (7.5): saved stands in the title for
    /// what came back, a number honestly already in the base becomes the hint — a note added on
    /// that client instead — a clash at the phone maps to the same hint, an id the shell no
    /// longer knows turns back into a picking of the clients, switched off is said so, a
    /// forbidden those who may never do it. One result, one surface; a save is never refused
    /// with a quiet return.
    public static SaveStep Apply(SaveContactState s, CallerSaveResult r)
    {
        var stay = s with { Saving = false, Retrying = false };
        switch (r)
        {
            case CallerSaveResult.Created c:
                // The server's name wins when it is non-empty; otherwise the trimmed name that was
                // typed is used.
                return new SaveStep.Done(new SaveDone.ForBusiness(c.Name.Length > 0 ? c.Name : s.Name.Trim()));
            case CallerSaveResult.Noted n:
                return new SaveStep.Done(new SaveDone.NoteAdded(
                    n.Name.Length > 0 ? n.Name : s.Target?.Name ?? ""));
            case CallerSaveResult.AlreadyExists e:
                // Honestly already in the base: a retry whose first attempt got through is not
                // that — the client holds a note that may be this one, said as saved (7.5);
                // a different name over the number is still the hint, never a silent note
                // under another name (0i: the server says already_exists for that too).
                if (s.NoteMode is false && s.Retrying
                    && string.Equals(e.Name.Trim(), s.Name.Trim(),
                        System.StringComparison.CurrentCultureIgnoreCase))
                    return new SaveStep.Done(new SaveDone.ForBusiness(e.Name));
                return new SaveStep.Stay(stay with
                {
                    Issue = new SaveIssue.AlreadyInBase(new SaveTarget(e.Id, e.Name, e.Matches)),
                });
            case CallerSaveResult.NotFound:
                // A note's Id stopped pointing at anything — back to the search, the number
                // kept; every other target vanished on its own (0i table).
                return new SaveStep.Stay(stay with { Issue = new SaveIssue.NotInBase() });
            case CallerSaveResult.Mismatch:
                return new SaveStep.Stay(stay with
                {
                    Issue = new SaveIssue.NotSaved(),
                    Target = s.Target is { } t ? t with { Matches = null } : null,
                    SentKey = null, // the hint changed the picture — one fresh ⓘ for the retry,
                    // never the daisy over a payload that said something else
                });
            case CallerSaveResult.Disabled:
                return new SaveStep.Stay(stay with { Issue = new SaveIssue.QuickClientsOff() });
            case CallerSaveResult.Forbidden:
                return new SaveStep.Stay(stay with { Issue = new SaveIssue.NoAccess() });
            case CallerSaveResult.Invalid { Code: "name_required" }:
                // Covered by the line before sending, but any shell path can say it — the very
                // line, rather than the omission's catch, which names the field (7.5).
                return new SaveStep.Stay(stay with { NameError = true, Issue = null });
            case CallerSaveResult.Invalid { Code: "note_required" }:
                return new SaveStep.Stay(stay with { NoteError = true, Issue = null });
            default:
                // Any result not handled above, including an Invalid with another code, shows
                // NotSaved and clears SentKey, so the next Attempt always gets a new id.
                return new SaveStep.Stay(stay with { Issue = new SaveIssue.NotSaved(), SentKey = null });
        }
    }

    /// "+ Note" opened on a client the search picked: the caller's own field — left empty when
    /// there was none — leaves the state for that client, and the note starts out as what the
    /// caller typed into that field.
    public static SaveContactState ToNote(SaveContactState s, SaveTarget target) => s with
    {
        NoteMode = true,
        Target = target,
        Note = string.IsNullOrWhiteSpace(s.Note) ? s.Description : s.Note,
        Issue = null, NameError = false, NoteError = false,
    };

    /// "New contact" instead of a picked client: the note's text carries over — never typed
    /// twice — and its target's name is filled in only where the field is empty.
    public static SaveContactState ToCreate(SaveContactState s) => s with
    {
        NoteMode = false,
        Target = null,
        Name = string.IsNullOrWhiteSpace(s.Name) ? s.Target?.Name ?? "" : s.Name,
        Description = string.IsNullOrWhiteSpace(s.Description) ? s.Note : s.Description,
        Issue = null, NameError = false, NoteError = false,
    };

    /// The shell mirror after a save: the caller's own client fixed to what has just been said
    /// about this number, or one made for it — so a later save of the same call goes to the
    /// client itself and never creates a twin the server would refuse. The fields are the ones
    /// the independent saves wrote the same try — the note travels into the client's
    /// description, as "+ Note" does too.
    public static MyContact? MineContact(SaveContactState s, MyContact? existing)
    {
        // The typed name is preferred, then the target's name; when both are empty no contact is
        // returned.
        var name = s.Name.Trim() is { Length: > 0 } n ? n : s.Target?.Name.Trim() ?? "";
        if (name.Length == 0) return null; // a note only — the client's own head is given, not forged
        var description = (s.NoteMode ? s.Note : s.Description).Trim();
        return existing is null
            ? new MyContact("", name, s.Phone.Trim(), "", description)
            : existing with { Name = name, Description = description.Length > 0 ? description : existing.Description };
    }

    /// The tail comparison the journal's number reading uses — digit strings either side; a bare
    /// short number must not match blindly.
    public static bool SamePhone(string? a, string? b)
    {
        var x = new string((a ?? "").Where(char.IsAsciiDigit).ToArray());
        var y = new string((b ?? "").Where(char.IsAsciiDigit).ToArray());
        // Both sides need at least six digits, then only the last eight are compared; for example
        // "+7 (912) 345-67-89" and "8 912 345 67 89" share the tail 12345678 and match, while
        // "12345" matches nothing, not even itself.
        return x.Length >= 6 && y.Length >= 6
            && x[^System.Math.Min(PhoneTail, x.Length)..] == y[^System.Math.Min(PhoneTail, y.Length)..];
    }

    /// The client a search hit says a number belongs to already — none when the card names
    /// no one, so no name is invented.
    public static SaveTarget? EntryTarget(PhoneCallerCard? card)
    {
        var c = card?.Counterparty;
        // A counterparty whose name and id are both blank gives no target.
        return c is not null && (c.Name.Trim().Length > 0 || c.Id.Trim().Length > 0)
            ? new SaveTarget(c.Id, c.Name, card!.Matches)
            : null;
    }

    /// The name a call line carries as telephony: a bare number — with any separators a display
    /// adds between digits, and a host on the address — and nothing else; a sentence marking the
    /// line as a missed or accepted call is not a number and gets no "+ Contact" button.
    /// Returns the number itself, or null for every other kind of remote name.
    public static string? ExternalNumber(string? number)
    {
        var t = number?.Trim() ?? "";
        // The "sip:" check runs first, so "sips:" cannot match it; "sips:" fails at its fifth
        // character, ':' against 's', and so falls through to its own branch.
        if (t.StartsWith("sip:", System.StringComparison.OrdinalIgnoreCase)) t = t[4..];
        else if (t.StartsWith("sips:", System.StringComparison.OrdinalIgnoreCase)) t = t[5..];
        // Everything from the first '@' or ';' on is the host or parameters, and is cut off.
        var host = t.IndexOfAny(['@', ';']);
        if (host >= 0) t = t[..host];
        t = t.Trim();
        // A lone "+" and text that starts with a separator are both refused.
        if (t.Length == 0 || (!char.IsAsciiDigit(t[0]) && !(t[0] == '+' && t.Length > 1 && char.IsAsciiDigit(t[1]))))
            return null; // a digit must lead — the '+' of an international number counts
        if (!t[(t[0] == '+' ? 1 : 0)..].All(c => char.IsAsciiDigit(c) || " -().".Contains(c)))
            return null; // letters carry the kind of line, not a number
        // Only digits are counted, so "12-34-5" gives five and returns null, while a valid number
        // comes back with its separators kept.
        return t.Count(char.IsAsciiDigit) >= 6 ? t : null; // a short extension number is no caller
    }
}
