using System.Text.RegularExpressions;

namespace VelreVan.NumberCard;

/// <summary>
/// The edit state of a number-book card: the saved record and the text being typed into it, judged against
/// the platform's limits. Owns no working copy — a form holds one of these and replaces it on every input;
/// what the platform knows is only ever changed by passing the card the platform returns
/// (<see cref="Saved(VelreVan.Api.PhoneNumberBook)"/>), so nothing drifts.
/// </summary>
public sealed record NumberCardDraft(
    string Name = "", string Description = "", string SavedName = "", string SavedDescription = "")
{
    /// <summary>The platform's limits: a name of exactly 80 characters is accepted, one of 81 is refused.</summary>
    public const int NameMax = 80, DescriptionMax = 2000;

    /// <summary>
    /// Matches any run of whitespace, including tabs and line breaks. TrimmedName uses it to fold
    /// each run into one space after trimming, so "  Ann \t Lee " becomes "Ann Lee" (7 characters)
    /// for both the limit check and the NameChanged comparison.
    /// </summary>
    private static readonly Regex Ws = new(@"\s+");

    /// <summary>
    /// The constructor parameters are redeclared as init properties with the same values, which
    /// keeps `with` and positional construction working as for a plain record.
    /// </summary>
    public string Name { get; init; } = Name;
    public string Description { get; init; } = Description;
    /// <summary>
    /// SavedName is compared with TrimmedName without normalizing it. This relies on Of seeding it
    /// from the platform's returned name, which NameChanged treats as already being in normal form.
    /// </summary>
    public string SavedName { get; init; } = SavedName;
    /// <summary>
    /// SavedDescription is trimmed at compare time in DescriptionChanged, so a stored description
    /// with padding is not reported as changed when it is retyped without the padding.
    /// </summary>
    public string SavedDescription { get; init; } = SavedDescription;

    /// <summary>The name in normal form — ends trimmed, runs of whitespace one space — which is what the
    /// platform receives and what counts toward its limit.</summary>
    public string TrimmedName => string.Join(' ', Ws.Split(Name.Trim()).Where(p => p.Length > 0));

    /// <summary>The description as it goes: trimmed at its ends, inner whitespace left alone.</summary>
    public string TrimmedDescription => Description.Trim();

    /// <summary>Whether the name differs from what the platform holds, judged normalized — retyping the same
    /// name with extra spaces is no change.</summary>
    public bool NameChanged => TrimmedName != SavedName;

    /// <summary>Whether the description differs, compared trimmed at both ends.</summary>
    public bool DescriptionChanged => TrimmedDescription != SavedDescription.Trim();

    /// <summary>Whether the card holds anything the platform doesn't — the whole of what decides whether
    /// there is anything to save.</summary>
    public bool Dirty => NameChanged || DescriptionChanged;

    /// <summary>Whether this save removes the name: the typed name is empty while a saved one exists.</summary>
    public bool Removes => TrimmedName.Length == 0 && SavedName.Length > 0;

    /// <summary>What has to be made right before saving goes through, or <c>null</c> when it can.</summary>
    public NumberDraftProblem? Problem =>
        TrimmedName.Length > NameMax ? NumberDraftProblem.NameTooLong
        : TrimmedDescription.Length > DescriptionMax ? NumberDraftProblem.DescriptionTooLong
        : TrimmedName.Length == 0 && TrimmedDescription.Length > 0 ? NumberDraftProblem.NameRequired
        : null;

    /// <summary>Whether Save can be pressed: something to change, and nothing to fix first.</summary>
    public bool CanSave => Dirty && Problem is null;

    /// <summary>What to send: the trimmed name and the description only when it has changed; with no name,
    /// an empty name and no description.</summary>
    public (string Name, string? Description) Request =>
        TrimmedName.Length > 0 ? (TrimmedName, DescriptionChanged ? TrimmedDescription : null) : ("", null);

    /// <summary>The draft once the platform has saved: settled on what came back, so nothing stays Dirty the
    /// platform didn't also hold. The boxes show what the platform returned.</summary>
    public NumberCardDraft Saved(Api.PhoneNumberBook book) => Of(book);

    /// <summary>The draft back to the saved record — the cancel that loses nothing the platform didn't hold.</summary>
    public NumberCardDraft Revert() => this with { Name = SavedName, Description = SavedDescription };

    /// <summary>The draft a card opens on, with nothing typed: each box holds what the platform has, and
    /// nothing is Dirty.</summary>
    public static NumberCardDraft Of(Api.PhoneNumberBook? book) =>
        new(book?.Name ?? "", book?.Description ?? "", book?.Name ?? "", book?.Description ?? "");
}

/// <summary>
/// Words for a saved number card — the error the platform returned, and the limits a draft has to meet
/// before it is sent. One place, so a save can't fail with a reason nobody wrote down.
/// </summary>
public static class NumberCardWords
{
    /// <summary>The keys the confirmation note reads: saving, and taking the name off.</summary>
    public const string Saved = "BrdNumSaved", Removed = "BrdNumRemoved";

    /// <summary>The error the platform returned for a save, read by its code and failing toward
    /// <c>Failed</c> rather than guessing a reason.</summary>
    public static NumberSaveFailure Failure(Exception error) => error is Api.PhoneApiException api
        ? api.Offline ? NumberSaveFailure.Offline
            : api.Code switch
            {
                "section_readonly" => NumberSaveFailure.ReadOnly,
                "forbidden" or "location_forbidden" => NumberSaveFailure.Forbidden,
                "description_too_long" => NumberSaveFailure.DescriptionTooLong,
                "name_required" => NumberSaveFailure.NameRequired,
                "phonebook_full" => NumberSaveFailure.BookFull,
                "phone_required" or "phone_not_normalizable" or "phone_too_short" => NumberSaveFailure.PhoneInvalid,
                _ => api.Status is 401 or 403 ? NumberSaveFailure.Forbidden : NumberSaveFailure.Failed,
            }
        : NumberSaveFailure.Failed;

    /// <summary>The failure a bare error code means on its own, decided by the same mapping as
    /// <see cref="Failure(Exception)"/>.</summary>
    public static NumberSaveFailure FailureOfCode(string? code) =>
        Failure(new Api.PhoneApiException(code is "http_401" or "http_403" ? 403 : 400,
            code is null || code.StartsWith("http_", StringComparison.Ordinal) ? "" : code, code ?? "", null));

    /// <summary>The key of the plain sentence for a failure.</summary>
    public static string Key(NumberSaveFailure f) => f switch
    {
        NumberSaveFailure.Forbidden => "BrdNumErrForbidden",
        NumberSaveFailure.ReadOnly => "BrdNumErrReadOnly",
        NumberSaveFailure.DescriptionTooLong => "BrdNumErrTooLong",
        NumberSaveFailure.NameRequired => "BrdNumErrNameRequired",
        NumberSaveFailure.BookFull => "BrdNumErrFull",
        NumberSaveFailure.PhoneInvalid => "BrdNumErrPhone",
        NumberSaveFailure.Offline => "BrdNumErrOffline",
        _ => "BrdNumErrFailed",
    };

    /// <summary>The key of the sentence for a draft the platform would refuse, worded to the screen next to it.</summary>
    public static string Key(NumberDraftProblem p) =>
        p == NumberDraftProblem.NameTooLong ? "BrdNumErrNameTooLong"
        : p == NumberDraftProblem.DescriptionTooLong ? "BrdNumErrTooLong" : "BrdNumErrNameRequired";
}

/// <summary>
/// What a number card's call history is — the recent list, paged, nothing else.
/// </summary>
public static class NumberCardHistory
{
    /// <summary>
    /// This is the number of trailing digits SameNumber compares. With eight, "+1 555 0123 4567"
    /// and "0123 4567" share the tail "01234567".
    /// </summary>
    private const int Tail = 8;

    /// <summary>The list with a page of the platform's log appended — every id already present kept once
    /// where it was, so a page that overlaps pages already fetched (the list changes between fetches) never
    /// doubles an entry.</summary>
    public static IReadOnlyList<Api.PhonePbxLogEntry> Append(
        IReadOnlyList<Api.PhonePbxLogEntry> items, IReadOnlyList<Api.PhonePbxLogEntry> page)
    {
        // Ids are compared ordinally, so ids that differ only in case count as different calls.
        var have = new HashSet<string>(items.Select(i => i.CallId), StringComparer.Ordinal);
        // The list is copied before appending, so the caller's list stays as it was and earlier
        // entries keep their positions and their first-seen copy.
        var all = new List<Api.PhonePbxLogEntry>(items);
        // HashSet.Add returns false for an id it already holds, so this one call both filters and
        // records. A page entry is dropped when its id is already in the list, and a repeat inside
        // the page itself is kept only the first time.
        all.AddRange(page.Where(p => have.Add(p.CallId)));
        return all.AsReadOnly();
    }

    /// <summary>Whether the platform reports the history of this number as switched off.</summary>
    public static bool NoLog(Api.PhoneNumberCard? card) => card?.History.Scope == "none";

    /// <summary>The name the platform shows for this number when it is not the entry's literal name, or
    /// null when it is (or when the answer said nothing).</summary>
    public static string? ShownDiffers(Api.PhoneNumberCard card)
    {
        // The shown name is trimmed but the book name is compared as it stands, so padding on the
        // book name alone reports the shown name as differing. A blank or absent shown name yields
        // null.
        var shown = card.ShownName?.Name.Trim();
        return shown is { Length: > 0 } && shown != card.Book?.Name ? shown : null;
    }

    /// <summary>Whether two numbers are one callable target — the keys the call log uses
    /// (<see cref="Calllog.LogPeer.Key"/>), compared on their last eight digits when both have at least six.</summary>
    public static bool SameNumber(string? a, string? b)
    {
        // LogPeer.Key may return null, and either number being null or unkeyable means no match.
        // Two nulls never count as the same number.
        var ka = Calllog.LogPeer.Key(a);
        var kb = Calllog.LogPeer.Key(b);
        // Both keys need at least six characters, and each is cut to its last eight (fewer when
        // shorter). So "0123456789" and "+44 23456789" match on "23456789", while a five-character
        // key never matches anything. Since the two tails are compared for equality, keys of six
        // or seven characters match only keys of exactly that length.
        return ka is not null && kb is not null && Math.Min(ka.Length, kb.Length) >= 6
            && ka[Math.Max(0, ka.Length - Tail)..] == kb[Math.Max(0, kb.Length - Tail)..];
    }
}
