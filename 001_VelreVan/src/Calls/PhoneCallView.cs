using Garvora.Voip;
using Garvora.Voip.Cloud;

namespace VelreVan.Calls;

/// <summary>
/// Positional record, so two views with equal values compare equal, and changes are made with
/// `with` copies rather than by mutating. Only the first six values are required; every later one
/// defaults to null, false or None.
/// </summary>
public sealed record PhoneCallView(
    string Id,
    bool Outgoing,
    string Number,
    string? Name,
    VoipCallState State,
    DateTimeOffset StartedAt,
    DateTimeOffset? ConnectedAt = null,
    bool Muted = false,
    bool HeldLocal = false,
    int? EndCode = null,
    string? EndReason = null,
    string? PbxCallId = null,
    string? Source = null,
    string? RingKey = null,
    PbxRing? Ring = null,
    bool MediaReconnecting = false,
    string? MediaIssue = null,
    string? Line = null,
    string? Place = null,
    PbxAutoAnswer? AutoAnswer = null,
    bool Monitor = false,
    string? AutoAnswered = null,
    bool Answering = false,
    string? LineNumber = null,
    string? LineId = null,
    string? TranslateAuto = null,
    string? FreePhone = null,
    string? CloudCallId = null,
    CloudOrigin? CloudOrigin = null,
    CloudPathBadge CloudPath = CloudPathBadge.Hidden,
    // Id of the local line this call runs on; null while idle.
    string? LocalLineId = null,
    // The other party's key tag and its verification grade; null when nobody was verified.
    string? PeerHex = null,
    string? PeerPath = null,
    // True when the peer tag is a placeholder rather than a verified identity.
    bool PeerStranger = false,
    // Null when the line tag was not vouched for; otherwise whether it is tagged.
    bool? LineTagged = null,
    bool NameResolved = false,
    string? XferBy = null,
    bool DeclineAll = false)
{
    /// <summary>
    /// Every state except Ended counts as active, so ringing and held calls are active too.
    /// </summary>
    public bool IsActive => State != VoipCallState.Ended;

    // The single label builder every renderer uses: a tagged or spelled line
    // yields `name·line`; otherwise the bare name.
    public string OneLineName => CallLine.OneLine(Name ?? Number, Line, LineNumber);

    /// <summary>True while the call is ringing and not yet being answered.</summary>
    public bool IsRinging => State == VoipCallState.Ringing && !Answering;

    /// <summary>
    /// Hold on either side still counts as talking. Ringing never does, even while it is being
    /// answered.
    /// </summary>
    public bool IsTalking => State is VoipCallState.Connected or VoipCallState.HeldLocal or VoipCallState.HeldRemote;

    /// <summary>True when the call ended because it was answered on another device.</summary>
    public bool AnsweredElsewhere => EndReason == "CANCEL answered elsewhere";
}
