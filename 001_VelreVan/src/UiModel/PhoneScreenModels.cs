namespace VelreVan.UiModel;

/// Which kind of lines the phone runs.
public enum PhoneMode { None, Garvora, Sip, Mixed }

/// Every screen of the phone.
public enum PhoneScreen
{
    Home,
    Dial,
    Calls,
    Contacts,
    Settings,
    Language,
    View,
    Sound,
    MyNumber,
    DeviceDetails,
    MyGroups,
    MyDeskPhones,
    TransferFavorites,
    CallHelp,
    Check,
    About,
    Diagnostics,
    Account,
    /// <summary>
    /// The screens after the tab ones open on top of the tabs, as set by the screen kind.
    /// </summary>
    CallDetail,
    NumberCard,
    Call,
    Transfer,
    Incoming,
    SipLines,
    SipAccount,
    Blf,
    Gestures,
}

/// How a screen is presented.
public enum PhoneScreenKind { Tab, Page, Sheet, Call }

/// The tabs of the phone.
public enum PhoneTab { Home, Dial, Calls, Contacts }

/// When a UI element is shown.
public enum PhoneUiCondition
{
    /// <summary>
    /// None means the element is always shown.
    /// </summary>
    None,
    OnProblem,
    WhenApplicable,
    WhenSupported,
    WhenPresent,
    WhenActiveCall,
    WhenContext,
}

/// What kind of control a setting has.
public enum PhoneUiControl { Fixed, Toggle, Mode }
