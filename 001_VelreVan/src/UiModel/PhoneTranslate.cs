/*
 * Enums for call translation: the toggle button and its style, chip states and tap actions, the
 * source of a language hint, preroll state, the reasons translation is unavailable, whether to
 * hide or explain, where translation was started, and the session state.
 */
namespace VelreVan.UiModel;

public enum PhoneTranslateButton { TurnOn, TurnOff, TurningOn, TurningOff, Retry }

public enum PhoneTranslateButtonStyle { Primary, Tonal }

public enum PhoneTranslateChipState { Hidden, Unavailable, Ready, Detecting, Connecting, Live, Stopping, Error }

public enum PhoneTranslateChipTap { None, Sheet, On, Off, Retry }

public enum PhoneTranslateHintSource { Number, Trunk, Country }

public enum PhoneTranslatePrerollState { Pending, Done, None, Failed }

public enum PhoneTranslateReason
{
    Cloud, PolicyOff, NoExtension, Role, Person, SharedEdge, TrunkOff, SameLang,
    Firmware, NoBalance, CapReached, NoCall
}

public enum PhoneTranslateShow { Hide, Explain }

public enum PhoneTranslateSource { App, FeatureCode, Trunk }

public enum PhoneTranslateState { Off, Starting, Live, Stopping, Error }
