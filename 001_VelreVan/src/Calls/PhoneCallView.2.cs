using System;
using Garvora.Voip;
using Garvora.Voip.Cloud;

namespace VelreVan.Calls;

/// <summary>
/// Immutable, renderer-neutral view of one phone call. Carries no signalling/media objects and no native handles, so a UI layer can
/// diff and bind it freely. The presence flags (<see cref="MediaReconnecting"/>, <see cref="MediaIssue"/>, <see cref="AutoAnswer"/>,
/// <see cref="Monitor"/>, <see cref="AutoAnswered"/>, <see cref="TranslateAuto"/>, <see cref="CloudPath"/>, …) ride along so a UI
/// change of the call surfaces here. <see cref="CloudCallId"/>/<see cref="CloudOrigin"/>/<see cref="CloudPath"/> are the
/// cloud-softphone identity of the call.
/// </summary>
public sealed record PhoneCallView(
    string Id,
    bool Outgoing,
    string Number,
    string Name,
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
    CloudPathBadge CloudPath = default)
{
    /// <summary>
    /// True while the call has not yet disconnected.
    /// </summary>
    public bool IsActive => State is not VoipCallState.Disconnected;

    /// <summary>True while the call is still ringing in (the local user hasn't answered).</summary>
    /// <remarks>
    /// A pick-up in flight (<see cref="Answering"/>) counts as not ringing to a renderer that gates an "incoming" UI on this flag.
    /// </remarks>
    public bool IsRinging => State is VoipCallState.Ringing && !Answering;

    /// <summary>True once audio is flowing — connected or on hold.</summary>
    public bool IsTalking => State is VoipCallState.Confirmed or VoipCallState.LocalHold or VoipCallState.RemoteHold;

    /// <summary>
    /// True when the call ended because this line was answered elsewhere (the <c>CANCEL answered elsewhere</c> hangup). A renderer
    /// can show that terminal state specially instead of a generic "ended" one.
    /// </summary>
    public bool AnsweredElsewhere => EndReason == "CANCEL answered elsewhere";
}
