/*
 * Wraps every piece of phone-screen wording as a static member that fetches its text from Table by
 * a string key. Each key is spelled exactly like the member that uses it. Plain properties are
 * expression-bodied, so they call Table.Get on every read and nothing here keeps the result.
 * Members that take values call Table.Format with the key and one or more name–value pairs, and
 * those names must match the placeholders in the stored text. There are no fields and no shared
 * state, so members can be read in any order.
 */
using Garvora.UI.Localization;

namespace VelreVan.Strings;

/// <summary>
/// The phone screens' single place of text.
/// </summary>
public static partial class PhoneStrings
{
    /// <summary>
    /// The key is an ordinary string literal, so renaming the property in C# leaves the key
    /// unchanged. The lookup follows a rename only if the literal is edited as well and the table
    /// has an entry under the new spelling.
    /// </summary>
    public static string WinTrayOpen => Table.Get("WinTrayOpen");

    // The main tabs, the toggles' title, the customize link's two names,
    // and the preset names and hints.
    public static string TabHome => Table.Get("TabHome");
    /// <summary>
    /// Nothing here caches the result, so each read goes back to Table.Get. A screen that stores
    /// the returned string keeps that wording until it reads the property again.
    /// </summary>
    public static string TabDial => Table.Get("TabDial");
    public static string TabCalls => Table.Get("TabCalls");
    public static string TabContacts => Table.Get("TabContacts");
    /// <summary>
    /// GroupCall is a plain lookup with no placeholder, even though a group call has a group behind
    /// it. Any group name shown with it has to be added by the caller.
    /// </summary>
    public static string GroupCall => Table.Get("GroupCall");
    public static string ViewButton => Table.Get("ViewButton");
    public static string CustomizeInterface => Table.Get("CustomizeInterface");
    public static string SettingsInterface => Table.Get("SettingsInterface");
    public static string PresetSection => Table.Get("PresetSection");
    /// <summary>
    /// The presets come as name and hint pairs: PresetSimple with PresetSimpleHint, PresetNormal
    /// with PresetNormalHint, and PresetAll with PresetAllHint. A new preset needs both keys in the
    /// table.
    /// </summary>
    public static string PresetSimple => Table.Get("PresetSimple");
    public static string PresetSimpleHint => Table.Get("PresetSimpleHint");
    public static string PresetNormal => Table.Get("PresetNormal");
    public static string PresetNormalHint => Table.Get("PresetNormalHint");
    public static string PresetAll => Table.Get("PresetAll");
    public static string PresetAllHint => Table.Get("PresetAllHint");

    // The dialog's captions, the comfort controls, and the toasts.
    public static string PreviewTitle => Table.Get("PreviewTitle");
    public static string WhatToShow => Table.Get("WhatToShow");
    public static string ComfortTitle => Table.Get("ComfortTitle");
    public static string SizeTitle => Table.Get("SizeTitle");
    /// <summary>
    /// SizeNormal and SizeLarger are the only two size labels in this class. ThemeSystem,
    /// ThemeLight and ThemeDark are the three theme labels that follow.
    /// </summary>
    public static string SizeNormal => Table.Get("SizeNormal");
    public static string SizeLarger => Table.Get("SizeLarger");
    public static string ThemeTitle => Table.Get("ThemeTitle");
    public static string ThemeSystem => Table.Get("ThemeSystem");
    public static string ThemeLight => Table.Get("ThemeLight");
    public static string ThemeDark => Table.Get("ThemeDark");
    public static string StartTabTitle => Table.Get("StartTabTitle");
    public static string ResetPreset => Table.Get("ResetPreset");
    public static string Done => Table.Get("Done");
    public static string ViewChanged => Table.Get("ViewChanged");
    public static string Undo => Table.Get("Undo");
    /// <summary>
    /// Table.Format gets the key and the single pair ("preset", value). The argument is typed
    /// object, so any value is accepted, and how it becomes text is left to Table.Format. For
    /// example, CustomizedByYou("Simple") hands over ("preset", "Simple").
    /// </summary>
    public static string CustomizedByYou(object preset)
        => Table.Format("CustomizedByYou", ("preset", preset));
    public static string MyCustomView => Table.Get("MyCustomView");
    /// <summary>
    /// FirstRunSimple, FirstRunNormal and FirstRunAll use the same three preset names as
    /// PresetSimple, PresetNormal and PresetAll, but each has its own key. Changing a preset's name
    /// does not change its first-run text.
    /// </summary>
    public static string FirstRunSimple => Table.Get("FirstRunSimple");
    public static string FirstRunNormal => Table.Get("FirstRunNormal");
    public static string FirstRunAll => Table.Get("FirstRunAll");
    public static string CallChangesNextCall => Table.Get("CallChangesNextCall");

    // Home's, Dial's, Calls', Contacts' and the call screen's toggles.
    public static string TogHomeFavorites => Table.Get("TogHomeFavorites");
    /// <summary>
    /// Toggle keys start with a prefix for their screen: TogHome, TogDial, TogCalls and TogContacts
    /// for the tabs, and TogCall for the call screen. TogCall and TogCalls differ by only one
    /// letter, so check the prefix when adding a toggle.
    /// </summary>
    public static string TogHomeGroups => Table.Get("TogHomeGroups");
    public static string TogHomeQueueLoad => Table.Get("TogHomeQueueLoad");
    public static string TogHomeHours => Table.Get("TogHomeHours");
    public static string TogHomeDevices => Table.Get("TogHomeDevices");
    public static string TogDialRecent => Table.Get("TogDialRecent");
    public static string TogDialFavorites => Table.Get("TogDialFavorites");
    public static string TogDialLineReadiness => Table.Get("TogDialLineReadiness");
    public static string TogCallsDuration => Table.Get("TogCallsDuration");
    public static string TogCallsRecordingMark => Table.Get("TogCallsRecordingMark");
    public static string TogCallsWhoAnswered => Table.Get("TogCallsWhoAnswered");
    public static string TogContactsSince => Table.Get("TogContactsSince");
    public static string TogContactsKindFilters => Table.Get("TogContactsKindFilters");
    public static string TogContactsInCallFilter => Table.Get("TogContactsInCallFilter");
    /// <summary>
    /// TogCallNumber, TogCallAvatar, TogCallCallerCard, TogCallCoach and TogCallQuality belong to
    /// the call screen, not to the Calls tab above them.
    /// </summary>
    public static string TogCallNumber => Table.Get("TogCallNumber");
    public static string TogCallAvatar => Table.Get("TogCallAvatar");
    public static string TogCallCallerCard => Table.Get("TogCallCallerCard");
    public static string TogCallCoach => Table.Get("TogCallCoach");
    public static string TogCallQuality => Table.Get("TogCallQuality");

    // The Mode controls' full names, and the three in-screen modes.
    public static string ModeMenu => Table.Get("ModeMenu");
    public static string ModeButton => Table.Get("ModeButton");
    /// <summary>
    /// ModeBrief, ModeBriefExpandable, ModeOneExpanded, ModeProblemOnly and ModeBriefScore are
    /// separate keys. Each mode label is looked up on its own and none is built from another.
    /// </summary>
    public static string ModeBrief => Table.Get("ModeBrief");
    public static string ModeBriefExpandable => Table.Get("ModeBriefExpandable");
    public static string ModeOneExpanded => Table.Get("ModeOneExpanded");
    public static string ModeProblemOnly => Table.Get("ModeProblemOnly");
    public static string ModeBriefScore => Table.Get("ModeBriefScore");

    // The toggles' descriptions. Hidden items keep their data and their
    // settings; each description says where what is kept is reachable.
    public static string KeptFavorites => Table.Get("KeptFavorites");
    /// <summary>
    /// The Kept keys are fixed texts with no placeholders. Where a description names a place, that
    /// place is part of the stored wording.
    /// </summary>
    public static string KeptMyGroups => Table.Get("KeptMyGroups");
    public static string KeptMyNumber => Table.Get("KeptMyNumber");
    public static string KeptCallLog => Table.Get("KeptCallLog");
    public static string KeptFavoritesElsewhere => Table.Get("KeptFavoritesElsewhere");
    public static string KeptOnHome => Table.Get("KeptOnHome");
    public static string KeptInDetails => Table.Get("KeptInDetails");
    public static string KeptColleagueAnswered => Table.Get("KeptColleagueAnswered");
    public static string KeptInCard => Table.Get("KeptInCard");
    public static string KeptSearch => Table.Get("KeptSearch");
    /// <summary>
    /// KeptUnknownNumber, KeptMoreCallerCard, KeptMoreTips and KeptQualityProblem are the
    /// call-screen toggles' descriptions, following the order of TogCall entries above.
    /// </summary>
    public static string KeptUnknownNumber => Table.Get("KeptUnknownNumber");
    public static string KeptMoreCallerCard => Table.Get("KeptMoreCallerCard");
    public static string KeptMoreTips => Table.Get("KeptMoreTips");
    public static string KeptQualityProblem => Table.Get("KeptQualityProblem");

    // The presence labels.
    public static string PresenceAvailable => Table.Get("PresenceAvailable");
    /// <summary>
    /// Each presence state has its own key, so PresenceUnknown, PresenceUnavailable and
    /// PresenceOffline can be worded differently even when a screen treats them alike.
    /// </summary>
    public static string PresenceRinging => Table.Get("PresenceRinging");
    public static string PresenceDialing => Table.Get("PresenceDialing");
    public static string PresenceInCall => Table.Get("PresenceInCall");
    public static string PresenceAway => Table.Get("PresenceAway");
    public static string PresenceOffline => Table.Get("PresenceOffline");
    public static string PresenceUnknown => Table.Get("PresenceUnknown");
    public static string PresenceGroup => Table.Get("PresenceGroup");
    public static string PresenceAssistant => Table.Get("PresenceAssistant");
    public static string PresenceUnavailable => Table.Get("PresenceUnavailable");
    /// <summary>
    /// The time is passed on as an object with no formatting here, as the pair ("time", value). Any
    /// date or clock formatting comes from Table.Format, unless the caller passes an already
    /// formatted string.
    /// </summary>
    public static string PresenceLastConfirmed(object time)
        => Table.Format("PresenceLastConfirmed", ("time", time));
    /// <summary>
    /// This uses the same placeholder name "time" as PresenceLastConfirmed, but a different key.
    /// The two texts can place the time differently in their wording.
    /// </summary>
    public static string PresenceInCallSince(object time)
        => Table.Format("PresenceInCallSince", ("time", time));
    /// <summary>
    /// UpdatingStatuses is a plain lookup with no count or time.
    /// </summary>
    public static string UpdatingStatuses => Table.Get("UpdatingStatuses");

    // The people screen.
    public static string AddColleaguesHint => Table.Get("AddColleaguesHint");
    /// <summary>
    /// ChooseColleagues and AddColleaguesHint are separate keys, so the button text and the hint
    /// can change independently.
    /// </summary>
    public static string ChooseColleagues => Table.Get("ChooseColleagues");
    public static string Favorites => Table.Get("Favorites");
    public static string FavAdd => Table.Get("FavAdd");
    public static string FavRemove => Table.Get("FavRemove");
    /// <summary>
    /// FilterPeople and FilterService are the two filter labels on the people screen. They are
    /// distinct from the Contacts toggles TogContactsKindFilters and TogContactsInCallFilter.
    /// </summary>
    public static string FilterPeople => Table.Get("FilterPeople");
    public static string FilterService => Table.Get("FilterService");

    // This phone's status: away and do not disturb.
    public static string ThisPhone => Table.Get("ThisPhone");
    /// <summary>
    /// PhoneNotConnected is a fixed text. Unlike ConnectHint, it takes no number to show.
    /// </summary>
    public static string PhoneNotConnected => Table.Get("PhoneNotConnected");
    public static string AwayHint => Table.Get("AwayHint");
    public static string AwayUnsupported => Table.Get("AwayUnsupported");
    public static string DndHint => Table.Get("DndHint");
    /// <summary>
    /// DndViaCall and DndViaCallWarning are separate keys, so the option and its warning are looked
    /// up one at a time.
    /// </summary>
    public static string DndViaCall => Table.Get("DndViaCall");
    public static string DndViaCallWarning => Table.Get("DndViaCallWarning");
    public static string DndUnavailable => Table.Get("DndUnavailable");

    // Transfer: the choice is of a colleague or a number.
    public static string NotDuringCall => Table.Get("NotDuringCall");
    /// <summary>
    /// NotDuringCall and EndCallFirst are both plain lookups. Neither carries the name of the call
    /// in progress.
    /// </summary>
    public static string EndCallFirst => Table.Get("EndCallFirst");
    public static string TransferWho => Table.Get("TransferWho");
    public static string TransferDialNumber => Table.Get("TransferDialNumber");
    public static string DialEmptyHint => Table.Get("DialEmptyHint");
    public static string RecentNumbers => Table.Get("RecentNumbers");

    // Getting signed in
    public static string CodeFromManager => Table.Get("CodeFromManager");
    public static string WhereYouTakeCalls => Table.Get("WhereYouTakeCalls");
    /// <summary>
    /// ConnectHint passes the single pair ("ext", value) to Table.Format. The value is forwarded
    /// unchanged, so ConnectHint(104) hands over the number 104 as an object.
    /// </summary>
    public static string ConnectHint(object ext) => Table.Format("ConnectHint", ("ext", ext));

    // Workplace, devices and ordering.
    public static string AskManager => Table.Get("AskManager");
    public static string NoWorkplace => Table.Get("NoWorkplace");
    /// <summary>
    /// The device is forwarded as ("device", value). DisconnectThisPhoneConfirm further down is the
    /// fixed-text form with no device named.
    /// </summary>
    public static string DisconnectDeviceConfirm(object device)
        => Table.Format("DisconnectDeviceConfirm", ("device", device));
    /// <summary>
    /// PresenceUnknownSetting uses the placeholder "setting" and sits with the workplace texts,
    /// apart from the presence labels.
    /// </summary>
    public static string PresenceUnknownSetting(object setting)
        => Table.Format("PresenceUnknownSetting", ("setting", setting));
    public static string MoveUp => Table.Get("MoveUp");
    public static string MoveDown => Table.Get("MoveDown");
    public static string YouMark => Table.Get("YouMark");
    /// <summary>
    /// A numeric score is boxed into object. QualityScore(4) sends ("score", 4), and any rounding
    /// or scale comes from Table.Format or the stored text.
    /// </summary>
    public static string QualityScore(object score) => Table.Format("QualityScore", ("score", score));

    // Asking the colleague first.
    public static string ConsultCalling(object name)
        => Table.Format("ConsultCalling", ("name", name));
    /// <summary>
    /// ConsultCalling, ConsultTalking, ConsultNoAnswer, Transferring and OtherCallExists all use
    /// the placeholder "name". The same value can be passed to each step of one transfer.
    /// </summary>
    public static string ConsultTalking(object name)
        => Table.Format("ConsultTalking", ("name", name));
    public static string ReturnToCaller => Table.Get("ReturnToCaller");
    public static string PickAnother => Table.Get("PickAnother");
    public static string ConsultNoAnswer(object name)
        => Table.Format("ConsultNoAnswer", ("name", name));
    public static string Transferring(object name)
        => Table.Format("Transferring", ("name", name));
    /// <summary>
    /// TransferFailedOnLine and CallTransferred are fixed outcome texts. They take no name, unlike
    /// the step texts around them.
    /// </summary>
    public static string TransferFailedOnLine => Table.Get("TransferFailedOnLine");
    public static string CallTransferred => Table.Get("CallTransferred");
    public static string OtherCallExists(object name)
        => Table.Format("OtherCallExists", ("name", name));

    // Sound check: each step explains itself.
    public static string SoundCheck => Table.Get("SoundCheck");
    public static string SoundCheckSpeak => Table.Get("SoundCheckSpeak");
    /// <summary>
    /// SecondsLeft(5) sends ("n", 5). The returned string is fixed once built, so each new count
    /// needs a fresh call.
    /// </summary>
    public static string SecondsLeft(object n) => Table.Format("SecondsLeft", ("n", n));
    public static string CountdownAfterConnect => Table.Get("CountdownAfterConnect");
    public static string HeardYourself => Table.Get("HeardYourself");
    public static string Yes => Table.Get("Yes");
    public static string No => Table.Get("No");
    public static string CheckWorks => Table.Get("CheckWorks");
    /// <summary>
    /// CheckWorks, CheckNotVerified, CheckNeedsFix and CheckNotRunYet are four separate result
    /// labels. Each one is chosen by its caller, not here.
    /// </summary>
    public static string CheckNotVerified => Table.Get("CheckNotVerified");
    public static string CheckNeedsFix => Table.Get("CheckNeedsFix");
    public static string CheckNotRunYet => Table.Get("CheckNotRunYet");
    public static string CheckInternet => Table.Get("CheckInternet");
    /// <summary>
    /// CheckInternet, CheckTelephony, CheckSoundHeadset and CheckBackgroundIncoming name the checks
    /// themselves. The result labels above are separate keys.
    /// </summary>
    public static string CheckTelephony => Table.Get("CheckTelephony");
    public static string CheckSoundHeadset => Table.Get("CheckSoundHeadset");
    public static string CheckBackgroundIncoming => Table.Get("CheckBackgroundIncoming");

    // Proving incoming calls from the background, and the microphone
    // permission.
    public static string IncomingCheckSoon => Table.Get("IncomingCheckSoon");
    /// <summary>
    /// The IncomingCheck keys are all plain lookups. Which one is shown depends entirely on the
    /// caller.
    /// </summary>
    public static string IncomingCheckLock => Table.Get("IncomingCheckLock");
    public static string IncomingCheckNoCall => Table.Get("IncomingCheckNoCall");
    public static string IncomingCheckOffline => Table.Get("IncomingCheckOffline");
    public static string IncomingCheckNotConnected => Table.Get("IncomingCheckNotConnected");
    public static string IncomingCheckUnavailable => Table.Get("IncomingCheckUnavailable");
    public static string MicWhy => Table.Get("MicWhy");
    /// <summary>
    /// MicWhy and MicDenied are separate keys. Allow and OpenSettings are the button texts that go
    /// with them.
    /// </summary>
    public static string MicDenied => Table.Get("MicDenied");
    public static string Allow => Table.Get("Allow");
    public static string OpenSettings => Table.Get("OpenSettings");

    // Calls
    public static string CallFailed => Table.Get("CallFailed");
    public static string CannotCallNow => Table.Get("CannotCallNow");
    public static string NoCallsYet => Table.Get("NoCallsYet");
    public static string NoMissed => Table.Get("NoMissed");
    public static string AllCallbacksDone => Table.Get("AllCallbacksDone");
    /// <summary>
    /// MarkedAs forwards ("what", value). The word for the mark itself comes from the caller.
    /// </summary>
    public static string MarkedAs(object what) => Table.Format("MarkedAs", ("what", what));
    public static string RecordingUnavailable => Table.Get("RecordingUnavailable");
    /// <summary>
    /// RecordingUnavailable, RecordingLoadFailed and RecordingNeedsInternet are three distinct
    /// keys, so each failure keeps its own wording.
    /// </summary>
    public static string RecordingLoadFailed => Table.Get("RecordingLoadFailed");
    public static string RecordingNeedsInternet => Table.Get("RecordingNeedsInternet");
    /// <summary>
    /// PlaybackPosition is a plain Get with no placeholder. Any position value is not inserted
    /// here.
    /// </summary>
    public static string PlaybackPosition => Table.Get("PlaybackPosition");

    // Paired room device.
    public static string RoomCodeHint => Table.Get("RoomCodeHint");
    /// <summary>
    /// CodeSent and RoomCodeHint are fixed texts. The room code itself is not part of either.
    /// </summary>
    public static string CodeSent => Table.Get("CodeSent");
    public static string Headset => Table.Get("Headset");

    // Dial
    public static string DialByName => Table.Get("DialByName");
    public static string DialByDigits => Table.Get("DialByDigits");
    /// <summary>
    /// DialHideKeypad and DialShowKeypad are two keys for the two states of one control.
    /// </summary>
    public static string DialHideKeypad => Table.Get("DialHideKeypad");
    public static string DialShowKeypad => Table.Get("DialShowKeypad");
    /// <summary>
    /// WillDial forwards ("number", value) exactly as given, so any number formatting has to happen
    /// before the call.
    /// </summary>
    public static string WillDial(object number) => Table.Format("WillDial", ("number", number));

    // Contacts picker: where each entry comes from.
    public static string ContactSourceMine => Table.Get("ContactSourceMine");
    public static string ContactSourcePhone => Table.Get("ContactSourcePhone");

    // Settings
    public static string AboutApp => Table.Get("AboutApp");
    /// <summary>
    /// AppVersion sends ("version", value).
    /// </summary>
    public static string AppVersion(object version) => Table.Format("AppVersion", ("version", version));
    public static string NotificationSettings => Table.Get("NotificationSettings");
    public static string NoGroups => Table.Get("NoGroups");
    /// <summary>
    /// Both pairs are passed in this order: ("account", …) then ("places", …).
    /// SignOutEffectNoPlaces further down is the one-argument variant with its own key.
    /// </summary>
    public static string SignOutEffect(object account, object places)
        => Table.Format("SignOutEffect", ("account", account), ("places", places));

    // System report: what it holds, whether it was sent, and saving it
    // to a file.
    public static string ReportContents => Table.Get("ReportContents");
    /// <summary>
    /// SentAt forwards ("time", value). NotSent is the fixed text for the other case.
    /// </summary>
    public static string SentAt(object time) => Table.Format("SentAt", ("time", time));
    public static string NotSent => Table.Get("NotSent");
    public static string SaveReport => Table.Get("SaveReport");
    /// <summary>
    /// SaveReport and ReportSaved are separate keys. ReportNotSaved in the iPhone group is a third
    /// one.
    /// </summary>
    public static string ReportSaved => Table.Get("ReportSaved");

    // When the phone rings: the schedule and changes waiting to apply.
    public static string WhenPhoneRings => Table.Get("WhenPhoneRings");
    /// <summary>
    /// WorkplaceTime sends ("tz", value). The value is passed on unchanged.
    /// </summary>
    public static string WorkplaceTime(object tz)
        => Table.Format("WorkplaceTime", ("tz", tz));
    /// <summary>
    /// NextOpen and NextClose both use the placeholder "time" under different keys.
    /// </summary>
    public static string NextOpen(object time) => Table.Format("NextOpen", ("time", time));
    public static string NextClose(object time) => Table.Format("NextClose", ("time", time));
    public static string ScheduleOverlap => Table.Get("ScheduleOverlap");
    /// <summary>
    /// from is a contextual keyword in C# and is only reserved inside query expressions, so it
    /// works here as a parameter name without an @. The pairs go in the order ("from", …) then
    /// ("to", …).
    /// </summary>
    public static string ScheduleOvernight(object from, object to)
        => Table.Format("ScheduleOvernight", ("from", from), ("to", to));
    public static string ScheduleNoDays => Table.Get("ScheduleNoDays");
    /// <summary>
    /// ScheduleOverlap, ScheduleNoDays and ScheduleSameTime are plain messages. Nothing here
    /// decides when each one applies.
    /// </summary>
    public static string ScheduleSameTime => Table.Get("ScheduleSameTime");
    public static string ManagerCanChange => Table.Get("ManagerCanChange");
    public static string NoTimezone => Table.Get("NoTimezone");
    /// <summary>
    /// ChangeWaiting forwards ("state", value).
    /// </summary>
    public static string ChangeWaiting(object state)
        => Table.Format("ChangeWaiting", ("state", state));
    /// <summary>
    /// StaleChangeAsk passes ("what", …) then ("time", …) to Table.Format.
    /// </summary>
    public static string StaleChangeAsk(object what, object time)
        => Table.Format("StaleChangeAsk", ("what", what), ("time", time));
    public static string Apply => Table.Get("Apply");
    public static string NotNeeded => Table.Get("NotNeeded");

    // My contacts and My rooms.
    public static string ContactDeleted => Table.Get("ContactDeleted");
    /// <summary>
    /// ContactName, WhichNumber and MainNumber are plain labels for the contact form.
    /// </summary>
    public static string ContactName => Table.Get("ContactName");
    public static string WhichNumber => Table.Get("WhichNumber");
    public static string MainNumber => Table.Get("MainNumber");
    public static string MyContactsHint => Table.Get("MyContactsHint");
    public static string CopyNumber => Table.Get("CopyNumber");
    public static string NumberCopied => Table.Get("NumberCopied");
    /// <summary>
    /// CallStaysAt forwards ("place", value).
    /// </summary>
    public static string CallStaysAt(object place) => Table.Format("CallStaysAt", ("place", place));
    public static string RoomDisabled => Table.Get("RoomDisabled");
    public static string RoomsByManager => Table.Get("RoomsByManager");
    public static string SendCodeAfterConnect => Table.Get("SendCodeAfterConnect");

    // Call history: one number's calls in one list.
    public static string AllCallsWithNumber => Table.Get("AllCallsWithNumber");
    /// <summary>
    /// CallsWithNumber takes a number and forwards it as ("number", value). AllCallsWithNumber
    /// above is the plain heading, and ShowAllCalls is the action back to the full list.
    /// </summary>
    public static string CallsWithNumber(object number)
        => Table.Format("CallsWithNumber", ("number", number));
    public static string ShowAllCalls => Table.Get("ShowAllCalls");

    // How-to lookup.
    public static string FindTip => Table.Get("FindTip");
    /// <summary>
    /// TipQuery, TipBase, MainBase and ChangeBase are plain labels. Only BaseSwitched below takes a
    /// value.
    /// </summary>
    public static string TipQuery => Table.Get("TipQuery");
    public static string TipBase => Table.Get("TipBase");
    public static string MainBase => Table.Get("MainBase");
    public static string ChangeBase => Table.Get("ChangeBase");
    /// <summary>
    /// The @ lets the keyword base be used as a parameter name. The @ is not part of the name, and
    /// the placeholder handed on is the plain "base".
    /// </summary>
    public static string BaseSwitched(object @base)
        => Table.Format("BaseSwitched", ("base", @base));
    public static string Helpful => Table.Get("Helpful");
    /// <summary>
    /// Helpful and NotHelpful are the two feedback choices, and ThanksFeedback is shown afterwards.
    /// All three are plain lookups.
    /// </summary>
    public static string NotHelpful => Table.Get("NotHelpful");
    public static string ThanksFeedback => Table.Get("ThanksFeedback");
    public static string NoTipFound => Table.Get("NoTipFound");
    public static string TakenOn => Table.Get("TakenOn");

    // Company directory.
    public static string AlreadyTaken(object name)
        => Table.Format("AlreadyTaken", ("name", name));
    public static string GiveBack => Table.Get("GiveBack");
    /// <summary>
    /// ForgetExplain, Forgotten and NotRemembered are plain lookups with no placeholders.
    /// </summary>
    public static string ForgetExplain => Table.Get("ForgetExplain");
    public static string Forgotten => Table.Get("Forgotten");
    public static string NotRemembered => Table.Get("NotRemembered");

    // The iPhone port's own words.
    public static string ReportNotSaved => Table.Get("ReportNotSaved");
    /// <summary>
    /// ReportContentsIos is a separate key from ReportContents, so the two report descriptions can
    /// differ.
    /// </summary>
    public static string ReportContentsIos => Table.Get("ReportContentsIos");
    public static string SoundByIos => Table.Get("SoundByIos");
    public static string OnePlaceAtATime => Table.Get("OnePlaceAtATime");

    // My number's editing controls.
    public static string SwitchAfterCall => Table.Get("SwitchAfterCall");
    /// <summary>
    /// DisconnectDevice is the action label. DisconnectDeviceConfirm(device) is its confirmation,
    /// which names the device.
    /// </summary>
    public static string DisconnectDevice => Table.Get("DisconnectDevice");
    public static string TimeFrom => Table.Get("TimeFrom");
    public static string TimeTo => Table.Get("TimeTo");
    public static string AddPeriod => Table.Get("AddPeriod");
    public static string Save => Table.Get("Save");
    public static string Delete => Table.Get("Delete");

    // The ringing toggles and My number's lines.
    public static string NoCallCard => Table.Get("NoCallCard");
    /// <summary>
    /// ModeRingMine and ModeRingAll are the two ringing modes.
    /// </summary>
    public static string ModeRingMine => Table.Get("ModeRingMine");
    public static string ModeRingAll => Table.Get("ModeRingAll");
    /// <summary>
    /// TogCallAlsoRinging and TogHomeRingingNow follow the TogCall and TogHome prefixes, so they
    /// belong with the call-screen and Home toggles.
    /// </summary>
    public static string TogCallAlsoRinging => Table.Get("TogCallAlsoRinging");
    public static string TogHomeRingingNow => Table.Get("TogHomeRingingNow");
    public static string MyWorkNumber => Table.Get("MyWorkNumber");
    /// <summary>
    /// InternalNumber and ColleaguesCanCall both send ("ext", value) under different keys.
    /// </summary>
    public static string InternalNumber(object ext)
        => Table.Format("InternalNumber", ("ext", ext));
    public static string ColleaguesCanCall(object ext)
        => Table.Format("ColleaguesCanCall", ("ext", ext));

    // Where the calls go.
    public static string Workplace => Table.Get("Workplace");
    /// <summary>
    /// ChooseWorkplace and ConnectAnotherPlace are plain lookups. Workplace is the heading above
    /// them.
    /// </summary>
    public static string ChooseWorkplace => Table.Get("ChooseWorkplace");
    public static string ConnectAnotherPlace => Table.Get("ConnectAnotherPlace");

    // Signing in.
    public static string Email => Table.Get("Email");
    public static string SignInEmailPassword => Table.Get("SignInEmailPassword");
    /// <summary>
    /// SignInEmailPassword and SignInCodeQr label the two ways to sign in. Back returns from
    /// either.
    /// </summary>
    public static string SignInCodeQr => Table.Get("SignInCodeQr");
    public static string Back => Table.Get("Back");
    public static string VerificationCode => Table.Get("VerificationCode");
    /// <summary>
    /// CodeFromApp, CodeFromSms and CodeFromEmail are separate keys, one for each place a
    /// verification code can come from.
    /// </summary>
    public static string CodeFromApp => Table.Get("CodeFromApp");
    public static string CodeFromSms => Table.Get("CodeFromSms");
    public static string CodeFromEmail => Table.Get("CodeFromEmail");
    public static string ConnectThisPhone => Table.Get("ConnectThisPhone");
    /// <summary>
    /// ConnectionUpdateNeeded is a plain lookup, separate from ConnectThisPhone.
    /// </summary>
    public static string ConnectionUpdateNeeded => Table.Get("ConnectionUpdateNeeded");
    public static string SignIn => Table.Get("SignIn");

    // Home: whether the phone is ready for calls.
    public static string NoWorkNumber => Table.Get("NoWorkNumber");
    /// <summary>
    /// ReadyForCalls, Connected, ConnectingPhone and UpdatingAccess are readiness labels.
    /// NoTelephony, AccessDisabled and SecurityCheckFailed below them are the blocked states.
    /// </summary>
    public static string ReadyForCalls => Table.Get("ReadyForCalls");
    public static string Connected => Table.Get("Connected");
    public static string ConnectingPhone => Table.Get("ConnectingPhone");
    public static string UpdatingAccess => Table.Get("UpdatingAccess");
    public static string NoTelephony => Table.Get("NoTelephony");
    public static string AccessDisabled => Table.Get("AccessDisabled");
    public static string SecurityCheckFailed => Table.Get("SecurityCheckFailed");

    // My number.
    public static string PhoneConnected => Table.Get("PhoneConnected");
    public static string OtherDevices => Table.Get("OtherDevices");
    public static string StepAway => Table.Get("StepAway");
    /// <summary>
    /// StepAway and ComeBack are the action labels. YouAreAvailable and YouSteppedAway are the
    /// matching status texts.
    /// </summary>
    public static string ComeBack => Table.Get("ComeBack");
    public static string YouAreAvailable => Table.Get("YouAreAvailable");
    public static string YouSteppedAway => Table.Get("YouSteppedAway");
    /// <summary>
    /// WaitingConfirmation, like the other texts, carries no detail about what is awaited.
    /// </summary>
    public static string WaitingConfirmation => Table.Get("WaitingConfirmation");
    public static string Dnd => Table.Get("Dnd");
    /// <summary>
    /// TurnOn and TurnOff are generic action labels and are not tied to Dnd by key.
    /// </summary>
    public static string TurnOn => Table.Get("TurnOn");
    public static string TurnOff => Table.Get("TurnOff");
    public static string StatusNotKnownYet => Table.Get("StatusNotKnownYet");
    public static string WhereMyCallsGo => Table.Get("WhereMyCallsGo");
    public static string Edit => Table.Get("Edit");
    public static string DeviceName => Table.Get("DeviceName");
    public static string Always => Table.Get("Always");
    /// <summary>
    /// Always and BySchedule name the two choices. ScheduleNoCallsNow is a plain message with no
    /// time.
    /// </summary>
    public static string BySchedule => Table.Get("BySchedule");
    public static string ScheduleNoCallsNow => Table.Get("ScheduleNoCallsNow");
    public static string MyNumberDevices => Table.Get("MyNumberDevices");
    public static string DisconnectThisPhone => Table.Get("DisconnectThisPhone");
    /// <summary>
    /// DisconnectThisPhoneConfirm takes no argument, unlike DisconnectDeviceConfirm(device).
    /// </summary>
    public static string DisconnectThisPhoneConfirm => Table.Get("DisconnectThisPhoneConfirm");

    // Groups.
    public static string MyGroups => Table.Get("MyGroups");
    public static string CallGroup => Table.Get("CallGroup");
    /// <summary>
    /// QueueStats passes the three values in the order waiting, ready, total. For example,
    /// QueueStats(2, 3, 5) sends ("waiting", 2), ("ready", 3) and ("total", 5). The values go on as
    /// given, with nothing computed between them.
    /// </summary>
    public static string QueueStats(object waiting, object ready, object total)
        => Table.Format("QueueStats", ("waiting", waiting), ("ready", ready), ("total", total));
    public static string NeedCallBack => Table.Get("NeedCallBack");
    /// <summary>
    /// NeedCallBack and CheckConnection are plain lookups.
    /// </summary>
    public static string CheckConnection => Table.Get("CheckConnection");

    // Settings
    public static string Settings => Table.Get("Settings");
    public static string SignOut => Table.Get("SignOut");
    /// <summary>
    /// SignOutConfirm is fixed text. The effect of signing out is spelled out by SignOutEffect or
    /// SignOutEffectNoPlaces.
    /// </summary>
    public static string SignOutConfirm => Table.Get("SignOutConfirm");
    /// <summary>
    /// This is the form of SignOutEffect without the ("places", …) pair. It sends only ("account",
    /// value), under its own key.
    /// </summary>
    public static string SignOutEffectNoPlaces(object account)
        => Table.Format("SignOutEffectNoPlaces", ("account", account));
}
