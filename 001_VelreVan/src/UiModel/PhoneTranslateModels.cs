/*
 * Enumerations for call translation: overall state, chip states and tap results, button labels and
 * styles, preroll, language hint source, where translation started and why it is unavailable.
 */
namespace VelreVan.UiModel;

public enum PhoneTranslateButton { TurnOn, TurnOff, TurningOn, TurningOff, Retry }

public enum PhoneTranslateButtonStyle { Primary, Tonal }

public enum PhoneTranslateChipState
{
    Hidden,
    Unavailable,
    Ready,
    Detecting,
    Connecting,
    Live,
    Stopping,
    Error,
}

public enum PhoneTranslateChipTap { None, Sheet, On, Off, Retry }

/// Where the language hint came from.
public enum PhoneTranslateHintSource { Number, Trunk, Country }

public enum PhoneTranslatePrerollState { Pending, Done, None, Failed }

/// Why translation is not available.
public enum PhoneTranslateReason
{
    Cloud,
    PolicyOff,
    NoExtension,
    Role,
    Person,
    SharedEdge,
    TrunkOff,
    SameLang,
    Firmware,
    NoBalance,
    CapReached,
    NoCall,
}

public enum PhoneTranslateShow { Hide, Explain }

/// Where translation was started from.
public enum PhoneTranslateSource { App, FeatureCode, Trunk }

/// <summary>
/// The chip states reuse Live, Stopping and Error, and add Hidden, Unavailable, Ready, Detecting
/// and Connecting.
/// </summary>
public enum PhoneTranslateState { Off, Starting, Live, Stopping, Error }
