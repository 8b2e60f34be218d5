using System.Linq;

namespace VelreVan.Contacts;

/// <summary>
/// The state of the save-caller-as-contact sheet. The UI holds a single immutable state and
/// renders it. No platform calls in here.
/// </summary>
public sealed record SaveContactState(
    SaveContactRequest Request,
    bool NoteMode = false,
    SaveTarget? Target = null,
    string Name = "",
    string Phone = "",
    string Description = "",
    string Note = "",
    SavePlace Place = SavePlace.Business,
    bool Saving = false,
    bool NameError = false,
    bool NoteError = false,
    SaveIssue? Issue = null,
    string? RequestId = null,
    string? SentKey = null,
    bool Retrying = false)
{
    /// <summary>
    /// Whether the Quick Clients Business option can be offered at all — the request names an
    /// owner and a location — and the caller number has enough digits to be a phone number.
    /// </summary>
    public bool BusinessAllowed
        => !string.IsNullOrWhiteSpace(Request.OwnerId)
        && !string.IsNullOrWhiteSpace(Request.LocationId)
        && Phone.Count(char.IsAsciiDigit) >= MinDigitsToOfferBusiness;

    /// <summary>Where a first save will actually send the contact — a note is always business.</summary>
    public SavePlace EffectivePlace => NoteMode ? SavePlace.Business : BusinessAllowed ? Place : SavePlace.Mine;

    /// <summary>Whether Save can be pressed.</summary>
    public bool CanSave => !Saving && !string.IsNullOrWhiteSpace(Phone);

    /// <summary>
    /// Whether a rejected first save should show the "save to My Contacts anyway" offer — to a
    /// designer who has no Quick Clients access, or one who turned the Quick Clients sync off.
    /// </summary>
    public bool OfferMine => Issue is SaveIssue.QuickClientsOff or SaveIssue.NoAccess;

    /// <summary>
    /// Only ASCII digits count, so spaces, dashes, brackets and a leading plus are ignored: "(12)
    /// 34-5" has five digits and is refused, while "+1 234-567" has seven and passes. Below this
    /// count BusinessAllowed is false and EffectivePlace falls back to Mine, whatever Place holds,
    /// unless NoteMode forces Business.
    /// </summary>
    private const int MinDigitsToOfferBusiness = 6;
}
