/*
 * Immutable snapshot of one call's translation UI state, which the session replaces whole through
 * with-expressions. The derived properties compute entry, button, labels and effective languages
 * from Status and the local flags.
 */
using VelreVan.UiModel;

namespace VelreVan.CallTranslate;

public sealed record TranslateUi(
    string CallId,
    TranslateStatus? Status = null,
    string PickedGuest = "auto",
    string DefaultMy = "en",
    bool Busy = false,
    bool Switching = false,
    string? MessageKey = null,
    string? LastPhrase = null,
    bool Stuck = false,
    long? TransitionSinceMs = null,
    bool? Sending = null,
    bool? Failed = null,
    bool CloseArmed = false)
{
    public TranslateEntry Entry => CallTranslateLogic.Entry(Status);

    /// <summary>
    /// A missing status counts as Off.
    /// </summary>
    public PhoneTranslateState State => Status?.State ?? PhoneTranslateState.Off;

    public string MyLang => CallTranslateLogic.ShownMyLang(Status, DefaultMy);

    /// <summary>
    /// While active and idle, this shows the backend's guest language; while Busy, Switching or
    /// inactive, it shows the user's pick.
    /// </summary>
    public string GuestLang =>
        Status is { } s && PhoneTranslateStates.IsActive(s.State) && !Busy && !Switching
            ? s.GuestLang
            : PickedGuest;

    /// <summary>
    /// The detected language is reported only when the guest is "auto".
    /// </summary>
    public string? Detected =>
        GuestLang == "auto" ? Status?.DetectedGuestLang : null;

    /// <summary>
    /// Both on-toggles require an enabled entry and no send in flight.
    /// </summary>
    public bool CanToggle => Entry == TranslateEntry.Enabled && !Busy;

    public TranslateButtonUi Button => CallTranslateLogic.Button(
        State, Entry == TranslateEntry.Enabled, Busy, Sending, Failed, Stuck);

    public bool CloseSheet => CallTranslateLogic.CloseSheet(CloseArmed, State);

    public string SourceLabelKey => CallTranslateLogic.SourceLabelKey(Status);

    public string LiveLineKey => CallTranslateLogic.LiveLineKey(Status);
}
