/*
 * Exposes user-facing text as static members of the partial PhoneStrings class, each one resolving
 * a fixed key through Table at the moment it is read. Plain entries are expression-bodied
 * properties that call Table.Get with a key equal to the member's own name. Entries that need
 * runtime values are methods that hand Table.Format the key plus one (name, value) pair per
 * parameter, in parameter order. The class holds no fields, so every read repeats the lookup and
 * nothing is remembered between calls.
 */
using Garvora.UI.Localization;

namespace VelreVan.Strings;

/// <summary>
/// The phone's user-visible text, one translatable entry per string.
/// </summary>
public static partial class PhoneStrings
{
    /// <summary>
    /// Expression-bodied, so Table.Get runs on every read rather than once. Storing the result in a
    /// static field instead would freeze whatever text Table returned at that moment and stop later
    /// reads from seeing a different answer. The key is a string literal, not nameof, so renaming
    /// the property leaves the lookup key unchanged. A typo in the literal compiles fine and only
    /// shows up at lookup time.
    /// </summary>
    public static string TabHome => Table.Get("TabHome");
    public static string TabDial => Table.Get("TabDial");
    public static string TabCalls => Table.Get("TabCalls");
    public static string TabContacts => Table.Get("TabContacts");
    /// <summary>
    /// GroupCall and ViewButton sit between the tab keys but are separate entries. Their position
    /// in the class has no effect on lookup, because every member names its key explicitly.
    /// </summary>
    public static string GroupCall => Table.Get("GroupCall");
    public static string ViewButton => Table.Get("ViewButton");
    public static string CustomizeInterface => Table.Get("CustomizeInterface");
    public static string SettingsInterface => Table.Get("SettingsInterface");
    /// <summary>
    /// The three presets each come as a label key and a matching key with Hint appended
    /// (Simple/SimpleHint, Normal/NormalHint, All/AllHint). Adding a preset means adding both keys
    /// to the table, since the two are fetched by separate lookups.
    /// </summary>
    public static string PresetSection => Table.Get("PresetSection");
    public static string PresetSimple => Table.Get("PresetSimple");
    public static string PresetSimpleHint => Table.Get("PresetSimpleHint");
    public static string PresetNormal => Table.Get("PresetNormal");
    public static string PresetNormalHint => Table.Get("PresetNormalHint");
    public static string PresetAll => Table.Get("PresetAll");
    public static string PresetAllHint => Table.Get("PresetAllHint");
    public static string PreviewTitle => Table.Get("PreviewTitle");
    public static string WhatToShow => Table.Get("WhatToShow");
    public static string ComfortTitle => Table.Get("ComfortTitle");
    /// <summary>
    /// The size choices (Normal, Larger) and theme choices (System, Light, Dark) are independent
    /// keys under their own title keys. Nothing here ties an option to a setting value; the mapping
    /// belongs to the callers.
    /// </summary>
    public static string SizeTitle => Table.Get("SizeTitle");
    public static string SizeNormal => Table.Get("SizeNormal");
    public static string SizeLarger => Table.Get("SizeLarger");
    public static string ThemeTitle => Table.Get("ThemeTitle");
    public static string ThemeSystem => Table.Get("ThemeSystem");
    public static string ThemeLight => Table.Get("ThemeLight");
    public static string ThemeDark => Table.Get("ThemeDark");
    public static string StartTabTitle => Table.Get("StartTabTitle");
    /// <summary>
    /// ResetPreset, Done, ViewChanged and Undo are standalone keys with no parameters. Undo is
    /// generic text, not bound to any particular action by this code.
    /// </summary>
    public static string ResetPreset => Table.Get("ResetPreset");
    public static string Done => Table.Get("Done");
    public static string ViewChanged => Table.Get("ViewChanged");
    public static string Undo => Table.Get("Undo");
    /// <summary>
    /// First formatted entry: the argument is passed to Table.Format paired with the literal name
    /// "preset". Renaming the C# parameter therefore changes nothing at runtime, while changing the
    /// quoted name changes what Format receives. Because the parameter type is object, a value-type
    /// argument is boxed before the call.
    /// </summary>
    public static string CustomizedByYou(object preset) => Table.Format("CustomizedByYou", ("preset", preset));
    public static string MyCustomView => Table.Get("MyCustomView");
    /// <summary>
    /// Three first-run keys named after the same three presets (Simple, Normal, All) as the preset
    /// keys above. They are still separate lookups, so both sets must exist in the table.
    /// </summary>
    public static string FirstRunSimple => Table.Get("FirstRunSimple");
    public static string FirstRunNormal => Table.Get("FirstRunNormal");
    public static string FirstRunAll => Table.Get("FirstRunAll");
    public static string CallChangesNextCall => Table.Get("CallChangesNextCall");
    /// <summary>
    /// The toggle keys are grouped by prefix: TogHome, TogDial, TogCalls, TogContacts and TogCall.
    /// TogCalls and TogCall differ by a single letter but are distinct keys, so it is easy to pick
    /// the wrong one when adding entries.
    /// </summary>
    public static string TogHomeFavorites => Table.Get("TogHomeFavorites");
    public static string TogHomeGroups => Table.Get("TogHomeGroups");
    public static string TogHomeQueueLoad => Table.Get("TogHomeQueueLoad");
    public static string TogHomeHours => Table.Get("TogHomeHours");
    public static string TogHomeDevices => Table.Get("TogHomeDevices");
    /// <summary>
    /// TogDialFavorites and TogHomeFavorites are different keys, even though both end in Favorites.
    /// Each can carry its own translation.
    /// </summary>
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
    /// The TogCall group holds Number, Avatar, CallerCard, Coach and Quality. Further TogCall and
    /// TogHome keys appear near the end of the class; they are grouped by name, not by position.
    /// </summary>
    public static string TogCallNumber => Table.Get("TogCallNumber");
    public static string TogCallAvatar => Table.Get("TogCallAvatar");
    public static string TogCallCallerCard => Table.Get("TogCallCallerCard");
    public static string TogCallCoach => Table.Get("TogCallCoach");
    public static string TogCallQuality => Table.Get("TogCallQuality");
    /// <summary>
    /// The Mode keys are plain labels with no arguments. Any link between a label and a display
    /// mode lies in the callers, since these members only return text.
    /// </summary>
    public static string ModeMenu => Table.Get("ModeMenu");
    public static string ModeButton => Table.Get("ModeButton");
    public static string ModeBrief => Table.Get("ModeBrief");
    public static string ModeBriefExpandable => Table.Get("ModeBriefExpandable");
    public static string ModeOneExpanded => Table.Get("ModeOneExpanded");
    public static string ModeProblemOnly => Table.Get("ModeProblemOnly");
    public static string ModeBriefScore => Table.Get("ModeBriefScore");
    /// <summary>
    /// The Kept keys are independent entries. KeptFavorites and KeptFavoritesElsewhere are
    /// different keys, so one can change without affecting the other.
    /// </summary>
    public static string KeptFavorites => Table.Get("KeptFavorites");
    public static string KeptMyGroups => Table.Get("KeptMyGroups");
    public static string KeptMyNumber => Table.Get("KeptMyNumber");
    public static string KeptCallLog => Table.Get("KeptCallLog");
    public static string KeptFavoritesElsewhere => Table.Get("KeptFavoritesElsewhere");
    public static string KeptOnHome => Table.Get("KeptOnHome");
    public static string KeptInDetails => Table.Get("KeptInDetails");
    public static string KeptColleagueAnswered => Table.Get("KeptColleagueAnswered");
    public static string KeptInCard => Table.Get("KeptInCard");
    public static string KeptSearch => Table.Get("KeptSearch");
    public static string KeptUnknownNumber => Table.Get("KeptUnknownNumber");
    public static string KeptMoreCallerCard => Table.Get("KeptMoreCallerCard");
    public static string KeptMoreTips => Table.Get("KeptMoreTips");
    public static string KeptQualityProblem => Table.Get("KeptQualityProblem");
    /// <summary>
    /// The ten presence labels are fixed strings. The two presence texts with a time value follow
    /// as formatted methods.
    /// </summary>
    public static string PresenceAvailable => Table.Get("PresenceAvailable");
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
    /// Both time-bearing presence texts pass their argument under the name "time". Any formatting
    /// of that value happens inside Table.Format, not here.
    /// </summary>
    public static string PresenceLastConfirmed(object time) => Table.Format("PresenceLastConfirmed", ("time", time));
    public static string PresenceInCallSince(object time) => Table.Format("PresenceInCallSince", ("time", time));
    public static string UpdatingStatuses => Table.Get("UpdatingStatuses");
    public static string AddColleaguesHint => Table.Get("AddColleaguesHint");
    public static string ChooseColleagues => Table.Get("ChooseColleagues");
    public static string Favorites => Table.Get("Favorites");
    /// <summary>
    /// FavAdd and FavRemove are separate keys, so a caller switching between them does two
    /// different lookups rather than one key with a flag.
    /// </summary>
    public static string FavAdd => Table.Get("FavAdd");
    public static string FavRemove => Table.Get("FavRemove");
    public static string FilterPeople => Table.Get("FilterPeople");
    public static string FilterService => Table.Get("FilterService");
    public static string ThisPhone => Table.Get("ThisPhone");
    public static string PhoneNotConnected => Table.Get("PhoneNotConnected");
    public static string AwayHint => Table.Get("AwayHint");
    public static string AwayUnsupported => Table.Get("AwayUnsupported");
    /// <summary>
    /// The Dnd texts form a family (Hint, ViaCall, ViaCallWarning, Unavailable). A separate Dnd key
    /// appears further down the class and is yet another lookup.
    /// </summary>
    public static string DndHint => Table.Get("DndHint");
    public static string DndViaCall => Table.Get("DndViaCall");
    public static string DndViaCallWarning => Table.Get("DndViaCallWarning");
    public static string DndUnavailable => Table.Get("DndUnavailable");
    public static string NotDuringCall => Table.Get("NotDuringCall");
    public static string EndCallFirst => Table.Get("EndCallFirst");
    public static string TransferWho => Table.Get("TransferWho");
    public static string TransferDialNumber => Table.Get("TransferDialNumber");
    public static string DialEmptyHint => Table.Get("DialEmptyHint");
    public static string RecentNumbers => Table.Get("RecentNumbers");
    public static string CodeFromManager => Table.Get("CodeFromManager");
    public static string WhereYouTakeCalls => Table.Get("WhereYouTakeCalls");
    /// <summary>
    /// Passes the extension under the name "ext". InternalNumber and ColleaguesCanCall further down
    /// use the same name with different keys.
    /// </summary>
    public static string ConnectHint(object ext) => Table.Format("ConnectHint", ("ext", ext));
    public static string AskManager => Table.Get("AskManager");
    public static string NoWorkplace => Table.Get("NoWorkplace");
    /// <summary>
    /// Takes the device as an argument, whereas DisconnectThisPhoneConfirm near the end takes none.
    /// These are two keys, not one key with an optional value.
    /// </summary>
    public static string DisconnectDeviceConfirm(object device) => Table.Format("DisconnectDeviceConfirm", ("device", device));
    /// <summary>
    /// PresenceUnknownSetting is a formatted key, separate from the plain PresenceUnknown label
    /// above.
    /// </summary>
    public static string PresenceUnknownSetting(object setting) => Table.Format("PresenceUnknownSetting", ("setting", setting));
    public static string MoveUp => Table.Get("MoveUp");
    public static string MoveDown => Table.Get("MoveDown");
    public static string YouMark => Table.Get("YouMark");
    /// <summary>
    /// Passes the score under the name "score". The value arrives already computed; QualityScore
    /// does no rounding or range checking of its own.
    /// </summary>
    public static string QualityScore(object score) => Table.Format("QualityScore", ("score", score));
    /// <summary>
    /// ConsultCalling, ConsultTalking, ConsultNoAnswer, Transferring and OtherCallExists all pass
    /// their value as "name", each under its own key. Because of that, the same caller-supplied
    /// name can appear in any of these texts.
    /// </summary>
    public static string ConsultCalling(object name) => Table.Format("ConsultCalling", ("name", name));
    public static string ConsultTalking(object name) => Table.Format("ConsultTalking", ("name", name));
    public static string ReturnToCaller => Table.Get("ReturnToCaller");
    public static string PickAnother => Table.Get("PickAnother");
    public static string ConsultNoAnswer(object name) => Table.Format("ConsultNoAnswer", ("name", name));
    public static string Transferring(object name) => Table.Format("Transferring", ("name", name));
    public static string TransferFailedOnLine => Table.Get("TransferFailedOnLine");
    public static string CallTransferred => Table.Get("CallTransferred");
    public static string OtherCallExists(object name) => Table.Format("OtherCallExists", ("name", name));
    public static string SoundCheck => Table.Get("SoundCheck");
    public static string SoundCheckSpeak => Table.Get("SoundCheckSpeak");
    /// <summary>
    /// Passes the count under the name "n". Zero or negative values are handed on unchanged,
    /// because no range check happens here.
    /// </summary>
    public static string SecondsLeft(object n) => Table.Format("SecondsLeft", ("n", n));
    public static string CountdownAfterConnect => Table.Get("CountdownAfterConnect");
    public static string HeardYourself => Table.Get("HeardYourself");
    /// <summary>
    /// Yes and No are generic keys, shared by any prompt that uses them, so changing one
    /// translation affects every such prompt.
    /// </summary>
    public static string Yes => Table.Get("Yes");
    public static string No => Table.Get("No");
    /// <summary>
    /// Four status keys (Works, NotVerified, NeedsFix, NotRunYet) are followed by four check-name
    /// keys (Internet, Telephony, SoundHeadset, BackgroundIncoming). Pairing a status with a check
    /// is left to the caller.
    /// </summary>
    public static string CheckWorks => Table.Get("CheckWorks");
    public static string CheckNotVerified => Table.Get("CheckNotVerified");
    public static string CheckNeedsFix => Table.Get("CheckNeedsFix");
    public static string CheckNotRunYet => Table.Get("CheckNotRunYet");
    public static string CheckInternet => Table.Get("CheckInternet");
    public static string CheckTelephony => Table.Get("CheckTelephony");
    public static string CheckSoundHeadset => Table.Get("CheckSoundHeadset");
    public static string CheckBackgroundIncoming => Table.Get("CheckBackgroundIncoming");
    /// <summary>
    /// The IncomingCheck keys are plain outcome texts; none takes an argument.
    /// </summary>
    public static string IncomingCheckSoon => Table.Get("IncomingCheckSoon");
    public static string IncomingCheckLock => Table.Get("IncomingCheckLock");
    public static string IncomingCheckNoCall => Table.Get("IncomingCheckNoCall");
    public static string IncomingCheckOffline => Table.Get("IncomingCheckOffline");
    public static string IncomingCheckNotConnected => Table.Get("IncomingCheckNotConnected");
    public static string IncomingCheckUnavailable => Table.Get("IncomingCheckUnavailable");
    public static string MicWhy => Table.Get("MicWhy");
    public static string MicDenied => Table.Get("MicDenied");
    public static string Allow => Table.Get("Allow");
    public static string OpenSettings => Table.Get("OpenSettings");
    public static string CallFailed => Table.Get("CallFailed");
    public static string CannotCallNow => Table.Get("CannotCallNow");
    public static string NoCallsYet => Table.Get("NoCallsYet");
    public static string NoMissed => Table.Get("NoMissed");
    public static string AllCallbacksDone => Table.Get("AllCallbacksDone");
    /// <summary>
    /// Passes its argument as "what". StaleChangeAsk below also uses "what", together with a time.
    /// </summary>
    public static string MarkedAs(object what) => Table.Format("MarkedAs", ("what", what));
    public static string RecordingUnavailable => Table.Get("RecordingUnavailable");
    public static string RecordingLoadFailed => Table.Get("RecordingLoadFailed");
    public static string RecordingNeedsInternet => Table.Get("RecordingNeedsInternet");
    public static string PlaybackPosition => Table.Get("PlaybackPosition");
    public static string RoomCodeHint => Table.Get("RoomCodeHint");
    public static string CodeSent => Table.Get("CodeSent");
    public static string Headset => Table.Get("Headset");
    public static string DialByName => Table.Get("DialByName");
    public static string DialByDigits => Table.Get("DialByDigits");
    public static string DialHideKeypad => Table.Get("DialHideKeypad");
    public static string DialShowKeypad => Table.Get("DialShowKeypad");
    /// <summary>
    /// Passes the number under the name "number", the same name CallsWithNumber uses. The value
    /// goes to Table.Format as it arrives, with no normalisation here.
    /// </summary>
    public static string WillDial(object number) => Table.Format("WillDial", ("number", number));
    public static string ContactSourceMine => Table.Get("ContactSourceMine");
    public static string ContactSourcePhone => Table.Get("ContactSourcePhone");
    public static string AboutApp => Table.Get("AboutApp");
    public static string AppVersion(object version) => Table.Format("AppVersion", ("version", version));
    public static string NotificationSettings => Table.Get("NotificationSettings");
    public static string NoGroups => Table.Get("NoGroups");
    /// <summary>
    /// Passes two pairs, "account" then "places", in parameter order. SignOutEffectNoPlaces at the
    /// end is a separate key taking only the account, so callers must choose between the two keys.
    /// </summary>
    public static string SignOutEffect(object account, object places) => Table.Format("SignOutEffect", ("account", account), ("places", places));
    public static string ReportContents => Table.Get("ReportContents");
    public static string SentAt(object time) => Table.Format("SentAt", ("time", time));
    public static string NotSent => Table.Get("NotSent");
    public static string SaveReport => Table.Get("SaveReport");
    public static string ReportSaved => Table.Get("ReportSaved");
    public static string WhenPhoneRings => Table.Get("WhenPhoneRings");
    /// <summary>
    /// Passes the time-zone value as "tz". NextOpen and NextClose each pass a single "time".
    /// </summary>
    public static string WorkplaceTime(object tz) => Table.Format("WorkplaceTime", ("tz", tz));
    public static string NextOpen(object time) => Table.Format("NextOpen", ("time", time));
    public static string NextClose(object time) => Table.Format("NextClose", ("time", time));
    public static string ScheduleOverlap => Table.Get("ScheduleOverlap");
    /// <summary>
    /// Takes two values, passed as "from" and "to" in that order. Swapping the arguments at a call
    /// site would swap them in the result too, since nothing here checks their order.
    /// </summary>
    public static string ScheduleOvernight(object from, object to) => Table.Format("ScheduleOvernight", ("from", from), ("to", to));
    public static string ScheduleNoDays => Table.Get("ScheduleNoDays");
    public static string ScheduleSameTime => Table.Get("ScheduleSameTime");
    public static string ManagerCanChange => Table.Get("ManagerCanChange");
    public static string NoTimezone => Table.Get("NoTimezone");
    /// <summary>
    /// ChangeWaiting passes "state"; StaleChangeAsk passes "what" then "time". Both are formatted
    /// keys distinct from the plain Apply and NotNeeded keys that follow.
    /// </summary>
    public static string ChangeWaiting(object state) => Table.Format("ChangeWaiting", ("state", state));
    public static string StaleChangeAsk(object what, object time) => Table.Format("StaleChangeAsk", ("what", what), ("time", time));
    public static string Apply => Table.Get("Apply");
    public static string NotNeeded => Table.Get("NotNeeded");
    public static string ContactDeleted => Table.Get("ContactDeleted");
    public static string WhichNumber => Table.Get("WhichNumber");
    public static string MainNumber => Table.Get("MainNumber");
    public static string MyContactsHint => Table.Get("MyContactsHint");
    public static string CopyNumber => Table.Get("CopyNumber");
    public static string NumberCopied => Table.Get("NumberCopied");
    /// <summary>
    /// Passes the place as "place"; no lookup of the place name happens here.
    /// </summary>
    public static string CallStaysAt(object place) => Table.Format("CallStaysAt", ("place", place));
    public static string RoomsByManager => Table.Get("RoomsByManager");
    public static string SendCodeAfterConnect => Table.Get("SendCodeAfterConnect");
    public static string AllCallsWithNumber => Table.Get("AllCallsWithNumber");
    /// <summary>
    /// CallsWithNumber formats a specific number, while AllCallsWithNumber and ShowAllCalls are
    /// fixed keys.
    /// </summary>
    public static string CallsWithNumber(object number) => Table.Format("CallsWithNumber", ("number", number));
    public static string ShowAllCalls => Table.Get("ShowAllCalls");
    public static string FindTip => Table.Get("FindTip");
    public static string TipQuery => Table.Get("TipQuery");
    public static string TipBase => Table.Get("TipBase");
    public static string MainBase => Table.Get("MainBase");
    public static string ChangeBase => Table.Get("ChangeBase");
    /// <summary>
    /// The parameter needs the @ prefix because base is a C# keyword. The name given to
    /// Table.Format is still the plain "base", so the two spellings must not be confused when
    /// editing.
    /// </summary>
    public static string BaseSwitched(object @base) => Table.Format("BaseSwitched", ("base", @base));
    public static string Helpful => Table.Get("Helpful");
    public static string NotHelpful => Table.Get("NotHelpful");
    public static string ThanksFeedback => Table.Get("ThanksFeedback");
    public static string NoTipFound => Table.Get("NoTipFound");
    public static string TakenOn => Table.Get("TakenOn");
    /// <summary>
    /// AlreadyTaken passes "name"; GiveBack, ForgetExplain, Forgotten and NotRemembered after it
    /// take no arguments.
    /// </summary>
    public static string AlreadyTaken(object name) => Table.Format("AlreadyTaken", ("name", name));
    public static string GiveBack => Table.Get("GiveBack");
    public static string ForgetExplain => Table.Get("ForgetExplain");
    public static string Forgotten => Table.Get("Forgotten");
    public static string NotRemembered => Table.Get("NotRemembered");
    public static string ReportNotSaved => Table.Get("ReportNotSaved");
    /// <summary>
    /// ReportContentsIos is a separate key from ReportContents above, so the two texts are
    /// translated independently and the caller picks which one to show.
    /// </summary>
    public static string ReportContentsIos => Table.Get("ReportContentsIos");
    public static string SoundByIos => Table.Get("SoundByIos");
    public static string OnePlaceAtATime => Table.Get("OnePlaceAtATime");
    public static string SwitchAfterCall => Table.Get("SwitchAfterCall");
    public static string DisconnectDevice => Table.Get("DisconnectDevice");
    public static string TimeFrom => Table.Get("TimeFrom");
    public static string TimeTo => Table.Get("TimeTo");
    public static string AddPeriod => Table.Get("AddPeriod");
    public static string Save => Table.Get("Save");
    public static string Delete => Table.Get("Delete");
    public static string ContactName => Table.Get("ContactName");
    public static string RoomDisabled => Table.Get("RoomDisabled");
    public static string NoCallCard => Table.Get("NoCallCard");
    /// <summary>
    /// TogHomeRingingNow and TogCallAlsoRinging belong to the toggle families above by name, and
    /// ModeRingMine and ModeRingAll to the Mode family. Their later position changes nothing about
    /// lookup.
    /// </summary>
    public static string TogHomeRingingNow => Table.Get("TogHomeRingingNow");
    public static string ModeRingMine => Table.Get("ModeRingMine");
    public static string ModeRingAll => Table.Get("ModeRingAll");
    public static string TogCallAlsoRinging => Table.Get("TogCallAlsoRinging");
    public static string MyWorkNumber => Table.Get("MyWorkNumber");
    /// <summary>
    /// InternalNumber and ColleaguesCanCall both pass the same "ext" name under different keys.
    /// </summary>
    public static string InternalNumber(object ext) => Table.Format("InternalNumber", ("ext", ext));
    public static string ColleaguesCanCall(object ext) => Table.Format("ColleaguesCanCall", ("ext", ext));
    public static string Workplace => Table.Get("Workplace");
    public static string ChooseWorkplace => Table.Get("ChooseWorkplace");
    public static string ConnectAnotherPlace => Table.Get("ConnectAnotherPlace");
    public static string Email => Table.Get("Email");
    public static string SignInEmailPassword => Table.Get("SignInEmailPassword");
    /// <summary>
    /// The sign-in and code-source keys are fixed labels. CodeFromApp, CodeFromSms and
    /// CodeFromEmail are separate entries, so the caller chooses one per code source.
    /// </summary>
    public static string SignInCodeQr => Table.Get("SignInCodeQr");
    public static string Back => Table.Get("Back");
    public static string VerificationCode => Table.Get("VerificationCode");
    public static string CodeFromApp => Table.Get("CodeFromApp");
    public static string CodeFromSms => Table.Get("CodeFromSms");
    public static string CodeFromEmail => Table.Get("CodeFromEmail");
    public static string ConnectThisPhone => Table.Get("ConnectThisPhone");
    public static string ConnectionUpdateNeeded => Table.Get("ConnectionUpdateNeeded");
    public static string SignIn => Table.Get("SignIn");
    public static string NoWorkNumber => Table.Get("NoWorkNumber");
    public static string ReadyForCalls => Table.Get("ReadyForCalls");
    public static string Connected => Table.Get("Connected");
    public static string ConnectingPhone => Table.Get("ConnectingPhone");
    public static string UpdatingAccess => Table.Get("UpdatingAccess");
    public static string NoTelephony => Table.Get("NoTelephony");
    public static string AccessDisabled => Table.Get("AccessDisabled");
    public static string SecurityCheckFailed => Table.Get("SecurityCheckFailed");
    public static string PhoneConnected => Table.Get("PhoneConnected");
    public static string OtherDevices => Table.Get("OtherDevices");
    /// <summary>
    /// StepAway/ComeBack and YouAreAvailable/YouSteppedAway are two pairs of independent keys; none
    /// of them reads any state.
    /// </summary>
    public static string StepAway => Table.Get("StepAway");
    public static string ComeBack => Table.Get("ComeBack");
    public static string YouAreAvailable => Table.Get("YouAreAvailable");
    public static string YouSteppedAway => Table.Get("YouSteppedAway");
    public static string WaitingConfirmation => Table.Get("WaitingConfirmation");
    public static string Dnd => Table.Get("Dnd");
    public static string TurnOn => Table.Get("TurnOn");
    public static string TurnOff => Table.Get("TurnOff");
    public static string StatusNotKnownYet => Table.Get("StatusNotKnownYet");
    public static string WhereMyCallsGo => Table.Get("WhereMyCallsGo");
    public static string Edit => Table.Get("Edit");
    public static string DeviceName => Table.Get("DeviceName");
    /// <summary>
    /// Always and BySchedule are bare labels, and ScheduleNoCallsNow is another fixed key.
    /// </summary>
    public static string Always => Table.Get("Always");
    public static string BySchedule => Table.Get("BySchedule");
    public static string ScheduleNoCallsNow => Table.Get("ScheduleNoCallsNow");
    public static string MyNumberDevices => Table.Get("MyNumberDevices");
    public static string DisconnectThisPhone => Table.Get("DisconnectThisPhone");
    public static string DisconnectThisPhoneConfirm => Table.Get("DisconnectThisPhoneConfirm");
    public static string MyGroups => Table.Get("MyGroups");
    public static string CallGroup => Table.Get("CallGroup");
    /// <summary>
    /// Passes three pairs in parameter order: "waiting", "ready", "total". Nothing here checks how
    /// the counts relate to each other, so for example waiting 3, ready 1, total 2 is passed
    /// through as given.
    /// </summary>
    public static string QueueStats(object waiting, object ready, object total) => Table.Format("QueueStats", ("waiting", waiting), ("ready", ready), ("total", total));
    public static string NeedCallBack => Table.Get("NeedCallBack");
    public static string CheckConnection => Table.Get("CheckConnection");
    public static string Settings => Table.Get("Settings");
    public static string SignOut => Table.Get("SignOut");
    public static string SignOutConfirm => Table.Get("SignOutConfirm");
    /// <summary>
    /// The account-only variant of SignOutEffect, with its own key and a single "account" pair.
    /// </summary>
    public static string SignOutEffectNoPlaces(object account) => Table.Format("SignOutEffectNoPlaces", ("account", account));
}
