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
    bool CloseArmed = false,
    string? StopDismissed = null,
    long? LiveSinceMs = null,
    long? LastLiveMs = null,
    bool Answering = false)
{
    public TranslateEntry Entry => CallTranslateLogic.Entry(Status);

    /// <summary>Off until the pipeline reports state.</summary>
    public VelreVan.UiModel.PhoneTranslateState State =>
        Status?.State ?? VelreVan.UiModel.PhoneTranslateState.Off;

    public string MyLang =>
        CallTranslateLogic.ShownMyLang(Status, DefaultMy);

    /// <summary>Current = the accepted guest lang, or the picked one until then.</summary>
    public string GuestLang
    {
        get
        {
            var status = Status;
            // While translation isn't active, or a change is in flight (Busy or Switching), the
            // status may still hold the old guest language, so the pick is shown instead.
            if (status is null
                || !VelreVan.UiModel.PhoneTranslateStates.IsActive(status.State)
                || Busy || Switching)
                return PickedGuest;
            return status.GuestLang;
        }
    }

    /// <summary>
    /// Only an "auto" pick uses detection; a fixed pick gives null even if the status reports one.
    /// So CurrentGuest stays null on "auto" until a language is detected.
    /// </summary>
    public string? Detected => GuestLang == "auto"
        ? Status?.DetectedGuestLang
        : null;

    /// <summary>
    /// Busy blocks toggling even when the entry is Enabled.
    /// </summary>
    public bool CanToggle => Entry == TranslateEntry.Enabled && !Busy;

    public TranslateButtonUi Button => CallTranslateLogic.Button(
        State, Entry == TranslateEntry.Enabled, Busy, Sending, Failed, Stuck);

    public bool CloseSheet => CallTranslateLogic.CloseSheet(CloseArmed, State);

    public string? SourceLabelKey => CallTranslateLogic.SourceLabelKey(Status);

    public string? LiveLineKey => CallTranslateLogic.LiveLineKey(Status);

    /// <summary>
    /// Offers from a session that is not active are dropped rather than left on screen.
    /// </summary>
    public TranslateOffer? Offer =>
        VelreVan.UiModel.PhoneTranslateStates.IsActive(State) ? Status?.Offer : null;

    /// <summary>The offer while it is shown in full.</summary>
    public TranslateOffer? OfferCard => Offer is { Collapsed: false } o ? o : null;

    /// <summary>The offer once it has collapsed to a chip.</summary>
    public TranslateOffer? OfferChip => Offer is { Collapsed: true } o ? o : null;

    public TranslateStopUi? StopReason => CallTranslateLogic.StopReason(Status, StopDismissed);

    /// <summary>
    /// Same rule as Offer: warnings show only while active.
    /// </summary>
    public TranslateWarn? Warn =>
        VelreVan.UiModel.PhoneTranslateStates.IsActive(State) ? Status?.Warn : null;

    /// <summary>
    /// Only the Live state can report the same language; every other state gives false.
    /// </summary>
    public bool SameLang =>
        State == VelreVan.UiModel.PhoneTranslateState.Live && (Status?.SameLang ?? false);

    /// <summary>
    /// The guest language as it is now: the detected one when the pick is `auto`,
    /// else <see cref="GuestLang"/>.
    /// </summary>
    public string? CurrentGuest => GuestLang != "auto"
        ? GuestLang
        : Detected;

    /// <summary>Every string the offer card needs, for the current guest language.
    /// Null without a pending offer.</summary>
    public TranslateOfferTexts? OfferTexts => Offer is { } o
        ? CallTranslateLogic.OfferTexts(o, CurrentGuest)
        : null;
}
