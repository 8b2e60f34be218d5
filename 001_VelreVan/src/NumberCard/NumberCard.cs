using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using VelreVan.Api;
using VelreVan.Calllog;

namespace VelreVan.NumberCard;

/// <summary>
/// The edit buffer for a number's shared name + description.
///
/// The description is sent only when it changed, so a name edit never
/// carries an untouched description back to the server. A remove is its
/// own gesture — an empty name with a saved one. A description without a
/// name is nothing to save, and the draft says so rather than sending a
/// request the server would answer with name_required.
/// </summary>
public sealed partial record NumberCardDraft(
    string Name = "",
    string Description = "",
    string SavedName = "",
    string SavedDescription = "")
{
    /// The server's limit on a name.
    public const int NameMax = 80;

    /// The server's limit on a description.
    public const int DescriptionMax = 2000;

    /// Collapsed the way the server stores it: internal whitespace to one
    /// space, ends cut.
    public string TrimmedName => string.Join(' ', Ws().Split(Name.Trim()).Where(p => p.Length > 0));
    public string TrimmedDescription => Description.Trim();

    public bool NameChanged => TrimmedName != SavedName;
    /// <summary>
    /// Both sides are trimmed, so end whitespace alone never makes the description dirty. Internal
    /// whitespace still counts.
    /// </summary>
    public bool DescriptionChanged => TrimmedDescription != SavedDescription.Trim();

    /// The description's emptiness is NOT changed-ness.
    public bool Dirty => NameChanged || DescriptionChanged;

    /// The gesture that means remove, not add — an empty name renames
    /// nothing, it clears.
    public bool Removes => TrimmedName.Length == 0 && SavedName.Length > 0;

    /// What save would be refused for, before any request is made.
    public NumberDraftProblem? Problem
    {
        get
        {
            // Limits apply after collapsing, so a name typed with runs of spaces can be longer
            // than 80 characters and still pass.
            if (TrimmedName.Length > NameMax) return NumberDraftProblem.NameTooLong;
            if (TrimmedDescription.Length > DescriptionMax) return NumberDraftProblem.DescriptionTooLong;
            // Length limits win over name_required. An empty name with an empty description is no
            // problem: that is either a remove or nothing at all.
            return TrimmedName.Length == 0 && TrimmedDescription.Length > 0 ? NumberDraftProblem.NameRequired : null;
        }
    }

    /// <summary>
    /// A remove passes, because an empty name with a saved one counts as changed.
    /// </summary>
    public bool CanSave => Dirty && Problem is null;

    /// The request body. Name "" when the change is a remove; Description
    /// null when untouched.
    public (string? Name, string? Description) Request =>
        TrimmedName.Length == 0
            ? ("", null)
            : (TrimmedName, DescriptionChanged ? TrimmedDescription : null);

    /// <summary>
    /// Both the edit and saved sides come from the server's book. A null book, as after a remove,
    /// gives an empty, clean draft.
    /// </summary>
    public NumberCardDraft Saved(PhoneNumberBook? book) => Of(book);
    public NumberCardDraft Revert() => this with { Name = SavedName, Description = SavedDescription };

    public static NumberCardDraft Of(PhoneNumberBook? book) =>
        new(Name: book?.Name ?? "", Description: book?.Description ?? "",
            SavedName: book?.Name ?? "", SavedDescription: book?.Description ?? "");

    [GeneratedRegex(@"\s+")]
    private static partial Regex Ws();
}

public static class NumberCardWords
{
    public const string Saved = "BrdNumSaved";
    public const string Removed = "BrdNumRemoved";

    /// Chooses the one word to speak for a save failure — never a
    /// server-built sentence. The phone validation codes land in the
    /// bad-input word rather than collapsing to failed; 401/403 →
    /// forbidden. Offline is checked first because no code is the right
    /// word for it.
    public static NumberSaveFailure Failure(Exception error)
    {
        if (error is not PhoneApiException api) return NumberSaveFailure.Failed;
        if (api.Offline) return NumberSaveFailure.Offline;
        return api.Code switch
        {
            "section_readonly" => NumberSaveFailure.ReadOnly,
            "forbidden" or "location_forbidden" => NumberSaveFailure.Forbidden,
            "description_too_long" => NumberSaveFailure.DescriptionTooLong,
            "name_required" => NumberSaveFailure.NameRequired,
            "phonebook_full" => NumberSaveFailure.BookFull,
            "phone_required" or "phone_not_normalizable" or "phone_too_short" => NumberSaveFailure.PhoneInvalid,
            _ => api.Status is 401 or 403 ? NumberSaveFailure.Forbidden : NumberSaveFailure.Failed,
        };
    }

    /// The same mapping for a bare code; `http_401` and `http_403` count as
    /// forbidden, any other `http_*` code as a plain failure.
    public static NumberSaveFailure FailureOfCode(string? code) =>
        Failure(new PhoneApiException(code is "http_401" or "http_403" ? 403 : 400,
            code is null || code.StartsWith("http_", StringComparison.Ordinal) ? "" : code, code ?? ""));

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

    /// <summary>
    /// The draft's description limit shares its key with the server's description_too_long, so the
    /// operator sees the same word either way.
    /// </summary>
    public static string Key(NumberDraftProblem p) => p switch
    {
        NumberDraftProblem.NameTooLong => "BrdNumErrNameTooLong",
        NumberDraftProblem.DescriptionTooLong => "BrdNumErrTooLong",
        _ => "BrdNumErrNameRequired",
    };
}

/// The card's recent-activity tail.
public static class NumberCardHistory
{
    private const int Tail = 8;

    /// APPENDED to the earlier calls already loaded; a call whose id is
    /// already there is not added a second time.
    public static IReadOnlyList<PhonePbxLogEntry> Append(
        IReadOnlyList<PhonePbxLogEntry> items, IReadOnlyList<PhonePbxLogEntry> page)
    {
        var have = new HashSet<string>(items.Select(i => i.CallId), StringComparer.Ordinal);
        // HashSet.Add returns false for an id already seen, so duplicates inside the page itself
        // are dropped too. The first copy wins and the order stays as given.
        return [.. items, .. page.Where(p => have.Add(p.CallId))];
    }

    /// True when the card's history scope says no log is kept.
    public static bool NoLog(PhoneNumberCard? card) => card?.History.Scope == "none";

    /// The name the card is shown under, when it differs from the book's
    /// own name. Null when there is nothing to say, which includes the card
    /// holding the very same name.
    public static string? ShownDiffers(PhoneNumberCard? card)
    {
        var shown = card?.ShownName?.Name.Trim();
        // The check is ordinal, against the book name as stored. A null card yields null.
        return shown is { Length: > 0 } s && s != card?.Book?.Name ? s : null;
    }

    /// Last `Tail` digits of LogPeer.Key — the same subscriber number under
    /// another prefix is one call for this purpose. Keys shorter than six
    /// digits never match.
    public static bool SameNumber(string? a, string? b)
    {
        var k1 = LogPeer.Key(a);
        var k2 = LogPeer.Key(b);
        if (k1 is null || k2 is null || Math.Min(k1.Length, k2.Length) < 6) return false;
        // Compares the last eight characters of each key, or the whole key when it is shorter.
        // Keys "49301234567" and "0301234567" both end in "01234567" and match. A key of six or
        // seven digits only matches a key of exactly the same length.
        return k1[Math.Max(0, k1.Length - Tail)..] == k2[Math.Max(0, k2.Length - Tail)..];
    }
}
