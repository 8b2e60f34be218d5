/*
 * Exposes the phone's user-visible texts as static members that each forward to Table. Members
 * without values are properties that call Table.Get with a key. Members that take values are
 * methods that call Table.Format with the key and named pairs. The key is always the member's own
 * name, produced by nameof, so a member name and its table entry stay tied together and renaming a
 * member moves its lookup to a different key. The class keeps no fields and caches nothing, so
 * every read or call goes to Table again, and no order of calls is needed.
 */
using Garvora.UI.Localization;

namespace VelreVan.Strings;

/// <summary>
/// User-visible strings of the phone. Call the built-in
/// properties (<c>PhoneStrings.Keypad</c>) or the static ones with
/// arguments (<c>PhoneStrings.InCallTimer(time)</c>).
/// </summary>
public static partial class PhoneStrings
{
    /// <summary>
    /// Passes Table.Format the key "DisconnectFromPlace" and one pair named with the literal
    /// "location". The C# parameter name plays no part, so renaming the parameter keeps the pair
    /// name, while renaming the method changes the key. The value goes through typed as object with
    /// no conversion here; an int or other value type is boxed, and its text form is left to
    /// Format.
    /// </summary>
    public static string DisconnectFromPlace(object location) =>
        Table.Format(nameof(DisconnectFromPlace), ("location", location));

    /// <summary>
    /// Uses its own key even though it sends the same single "location" pair as
    /// DisconnectFromPlace, so the two texts are separate entries. For example,
    /// DisconnectFromPlaceEffect(x) calls Table.Format("DisconnectFromPlaceEffect", ("location",
    /// x)).
    /// </summary>
    public static string DisconnectFromPlaceEffect(object location) =>
        Table.Format(nameof(DisconnectFromPlaceEffect), ("location", location));

    /// <summary>
    /// This is an expression-bodied property, so the getter runs on every access. Code that stores
    /// the result keeps the text returned at that moment. Code that reads
    /// PhoneStrings.ConnectTelephony again calls Table.Get("ConnectTelephony") again.
    /// </summary>
    public static string ConnectTelephony => Table.Get(nameof(ConnectTelephony));

    public static string LoadFailed => Table.Get(nameof(LoadFailed));

    public static string Retry => Table.Get(nameof(Retry));

    public static string NameOrNumber => Table.Get(nameof(NameOrNumber));

    public static string NameOrExtension => Table.Get(nameof(NameOrExtension));

    public static string Number => Table.Get(nameof(Number));

    public static string WorkPhoneConnection => Table.Get(nameof(WorkPhoneConnection));

    /// <summary>
    /// Uses the pair name "place", not the "location" of DisconnectFromPlace. Pair names are fixed
    /// per method as string literals, so a caller cannot choose them and two methods that look
    /// alike may send different names.
    /// </summary>
    public static string CallFrom(object place) =>
        Table.Format(nameof(CallFrom), ("place", place));

    public static string CallViaVelreVan => Table.Get(nameof(CallViaVelreVan));

    public static string Call => Table.Get(nameof(Call));

    public static string CallAgain => Table.Get(nameof(CallAgain));

    public static string LineSearch => Table.Get(nameof(LineSearch));

    public static string IncomingWorkCall => Table.Get(nameof(IncomingWorkCall));

    /// <summary>
    /// Sends the same "place" pair name as CallFrom but under the key "WorkCallAt". Passing one
    /// value to both methods gives two lookups under two keys.
    /// </summary>
    public static string WorkCallAt(object place) =>
        Table.Format(nameof(WorkCallAt), ("place", place));

    public static string Connecting => Table.Get(nameof(Connecting));

    public static string CallingName(object name) =>
        Table.Format(nameof(CallingName), ("name", name));

    /// <summary>
    /// Does no formatting of the elapsed time itself. InCallTimer("02:15") sends ("time", "02:15")
    /// as is, while passing a TimeSpan sends the TimeSpan object and leaves its text form to
    /// Table.Format. A caller that needs a fixed layout has to build the string before calling.
    /// </summary>
    public static string InCallTimer(object time) =>
        Table.Format(nameof(InCallTimer), ("time", time));

    public static string YouPutOnHold => Table.Get(nameof(YouPutOnHold));

    public static string TheyPutOnHold => Table.Get(nameof(TheyPutOnHold));

    public static string CallEnded => Table.Get(nameof(CallEnded));

    public static string Answer => Table.Get(nameof(Answer));

    public static string Decline => Table.Get(nameof(Decline));

    public static string End => Table.Get(nameof(End));

    public static string Mic => Table.Get(nameof(Mic));

    /// <summary>
    /// MicOn, MicOff, MicTurnOff, MicTurnOn and MicMuted are separate keys, and none is derived
    /// from another. Editing one entry leaves the others untouched, and since no member here takes
    /// a state, picking the right form for the current microphone state is up to the caller.
    /// </summary>
    public static string MicOn => Table.Get(nameof(MicOn));

    public static string MicOff => Table.Get(nameof(MicOff));

    public static string MicTurnOff => Table.Get(nameof(MicTurnOff));

    public static string MicTurnOn => Table.Get(nameof(MicTurnOn));

    public static string MicMuted => Table.Get(nameof(MicMuted));

    public static string Audio => Table.Get(nameof(Audio));

    public static string AudioPhone => Table.Get(nameof(AudioPhone));

    public static string AudioSpeaker => Table.Get(nameof(AudioSpeaker));

    /// <summary>
    /// Hold and Resume are two fixed keys with no toggle member. A caller showing one or the other
    /// decides which property to read.
    /// </summary>
    public static string Hold => Table.Get(nameof(Hold));

    public static string Resume => Table.Get(nameof(Resume));

    public static string Keypad => Table.Get(nameof(Keypad));

    public static string KeypadInCall => Table.Get(nameof(KeypadInCall));

    public static string CloseKeypad => Table.Get(nameof(CloseKeypad));

    public static string Transfer => Table.Get(nameof(Transfer));

    public static string More => Table.Get(nameof(More));

    public static string Minimize => Table.Get(nameof(Minimize));

    public static string Reconnecting => Table.Get(nameof(Reconnecting));

    public static string TalkFirst => Table.Get(nameof(TalkFirst));

    public static string TransferNow => Table.Get(nameof(TransferNow));

    /// <summary>
    /// Sends ("name", x) under "ConnectWith". ColleagueBusyTransfer, TransferCaller and the other
    /// one-name methods also use the literal "name", but each under its own key.
    /// </summary>
    public static string ConnectWith(object name) =>
        Table.Format(nameof(ConnectWith), ("name", name));

    public static string ColleagueBusyTransfer(object name) =>
        Table.Format(nameof(ColleagueBusyTransfer), ("name", name));

    public static string ConnectionUnstable => Table.Get(nameof(ConnectionUnstable));

    public static string TechDetails => Table.Get(nameof(TechDetails));

    public static string BackToCall => Table.Get(nameof(BackToCall));

    public static string Recording => Table.Get(nameof(Recording));

    public static string CallerCard => Table.Get(nameof(CallerCard));

    public static string Tips => Table.Get(nameof(Tips));

    public static string AllTips => Table.Get(nameof(AllTips));

    public static string Recognizing => Table.Get(nameof(Recognizing));

    public static string TipsUnavailable => Table.Get(nameof(TipsUnavailable));

    public static string TakeOn => Table.Get(nameof(TakeOn));

    public static string Rooms => Table.Get(nameof(Rooms));

    public static string Room => Table.Get(nameof(Room));

    public static string JoinRoom => Table.Get(nameof(JoinRoom));

    public static string RoomCode => Table.Get(nameof(RoomCode));

    public static string SendCode => Table.Get(nameof(SendCode));

    public static string FilterAll => Table.Get(nameof(FilterAll));

    public static string FilterMissed => Table.Get(nameof(FilterMissed));

    public static string FilterCallBack => Table.Get(nameof(FilterCallBack));

    public static string ScopeMine => Table.Get(nameof(ScopeMine));

    public static string ScopeWholePlace => Table.Get(nameof(ScopeWholePlace));

    public static string OutcomeAnswered => Table.Get(nameof(OutcomeAnswered));

    public static string AnsweredBy(object name) =>
        Table.Format(nameof(AnsweredBy), ("name", name));

    public static string AnsweredByColleague => Table.Get(nameof(AnsweredByColleague));

    public static string CallerHungUpBeforeAnswer => Table.Get(nameof(CallerHungUpBeforeAnswer));

    public static string WhoEnded => Table.Get(nameof(WhoEnded));

    public static string ViaNumber => Table.Get(nameof(ViaNumber));

    public static string TransferredTo => Table.Get(nameof(TransferredTo));

    public static string TransferredBy => Table.Get(nameof(TransferredBy));

    public static string DidntWaitForAnswer => Table.Get(nameof(DidntWaitForAnswer));

    public static string NobodyToAnswer => Table.Get(nameof(NobodyToAnswer));

    public static string ServiceCall => Table.Get(nameof(ServiceCall));

    public static string MessagePlayed => Table.Get(nameof(MessagePlayed));

    public static string AiAnswered => Table.Get(nameof(AiAnswered));

    public static string SecretaryAnswered => Table.Get(nameof(SecretaryAnswered));

    public static string Reached => Table.Get(nameof(Reached));

    public static string NotReached => Table.Get(nameof(NotReached));

    public static string HowCallWent => Table.Get(nameof(HowCallWent));

    public static string Summary => Table.Get(nameof(Summary));

    public static string Transcript => Table.Get(nameof(Transcript));

    public static string Listen => Table.Get(nameof(Listen));

    public static string Pause => Table.Get(nameof(Pause));

    public static string ContactsColleagues => Table.Get(nameof(ContactsColleagues));

    public static string ContactsPhone => Table.Get(nameof(ContactsPhone));

    public static string AddContact => Table.Get(nameof(AddContact));

    public static string ExtraNumber => Table.Get(nameof(ExtraNumber));

    public static string ContactRingtone => Table.Get(nameof(ContactRingtone));

    public static string CallHelp => Table.Get(nameof(CallHelp));

    public static string CheckPhone => Table.Get(nameof(CheckPhone));

    public static string CheckSound => Table.Get(nameof(CheckSound));

    public static string CheckIncoming => Table.Get(nameof(CheckIncoming));

    public static string SendToSupport => Table.Get(nameof(SendToSupport));

    public static string PhoneState => Table.Get(nameof(PhoneState));

    public static string PhoneWorking => Table.Get(nameof(PhoneWorking));

    public static string WifiBackground => Table.Get(nameof(WifiBackground));

    public static string NetworkCheck => Table.Get(nameof(NetworkCheck));

    public static string AudioPathCheck => Table.Get(nameof(AudioPathCheck));

    public static string TelephonyReachCheck => Table.Get(nameof(TelephonyReachCheck));

    public static string ErrorCode => Table.Get(nameof(ErrorCode));

    public static string SecureConnection => Table.Get(nameof(SecureConnection));

    public static string ServerLookup => Table.Get(nameof(ServerLookup));

    public static string Uptime => Table.Get(nameof(Uptime));

    public static string PhoneReport => Table.Get(nameof(PhoneReport));

    public static string Telephony => Table.Get(nameof(Telephony));

    public static string WorkPhone => Table.Get(nameof(WorkPhone));

    /// <summary>
    /// The count goes to Format unchanged as the pair "n". No plural form is chosen here, so
    /// PendingChanges(1) and PendingChanges(5) use the same key "PendingChanges" and differ only in
    /// the value sent.
    /// </summary>
    public static string PendingChanges(object n) =>
        Table.Format(nameof(PendingChanges), ("n", n));

    public static string OpenInBusiness => Table.Get(nameof(OpenInBusiness));

    public static string OpenInWeb => Table.Get(nameof(OpenInWeb));

    public static string DontRememberStaff => Table.Get(nameof(DontRememberStaff));

    public static string SoundAndNotifications => Table.Get(nameof(SoundAndNotifications));

    public static string IncomingSound => Table.Get(nameof(IncomingSound));

    public static string Vibration => Table.Get(nameof(Vibration));

    public static string EchoCancellation => Table.Get(nameof(EchoCancellation));

    public static string DndIsOn => Table.Get(nameof(DndIsOn));

    public static string DndIsOff => Table.Get(nameof(DndIsOff));

    public static string TransferCaller(object name) =>
        Table.Format(nameof(TransferCaller), ("name", name));

    public static string SignInToPhone => Table.Get(nameof(SignInToPhone));

    /// <summary>
    /// The pair is named "ext", and the value passes through without padding or validation. An
    /// empty string or null reaches Format exactly as given.
    /// </summary>
    public static string YourExtension(object ext) =>
        Table.Format(nameof(YourExtension), ("ext", ext));

    public static string ConnectWorkPhone => Table.Get(nameof(ConnectWorkPhone));

    public static string ConnectAction => Table.Get(nameof(ConnectAction));

    public static string NeedInternetToConnect => Table.Get(nameof(NeedInternetToConnect));

    /// <summary>
    /// Sends ("time", value) under "DataFromTime" with no conversion. A DateTime is boxed and its
    /// text form is left to Format rather than chosen here.
    /// </summary>
    public static string DataFromTime(object time) =>
        Table.Format(nameof(DataFromTime), ("time", time));

    public static string NoInternet => Table.Get(nameof(NoInternet));

    public static string Paste => Table.Get(nameof(Paste));

    public static string NoColleagues => Table.Get(nameof(NoColleagues));

    public static string NobodyFound => Table.Get(nameof(NobodyFound));

    public static string ClearSearch => Table.Get(nameof(ClearSearch));

    public static string ColleaguesAfterConnect => Table.Get(nameof(ColleaguesAfterConnect));

    public static string ConsultWaiting(object name) =>
        Table.Format(nameof(ConsultWaiting), ("name", name));

    public static string ConsultEnded(object name) =>
        Table.Format(nameof(ConsultEnded), ("name", name));

    public static string OtherCallFirst => Table.Get(nameof(OtherCallFirst));

    /// <summary>
    /// Uses the pair name "route", which appears in no other member here. This is the only link
    /// between this method and the matching placeholder text.
    /// </summary>
    public static string RouteNow(object route) =>
        Table.Format(nameof(RouteNow), ("route", route));

    public static string SoundCheckFixHint => Table.Get(nameof(SoundCheckFixHint));

    public static string SoundCheckNoConnect => Table.Get(nameof(SoundCheckNoConnect));

    public static string MicAllow => Table.Get(nameof(MicAllow));

    public static string IncomingBackgroundOff => Table.Get(nameof(IncomingBackgroundOff));

    public static string NotificationsWhy => Table.Get(nameof(NotificationsWhy));

    public static string FullScreenOff => Table.Get(nameof(FullScreenOff));

    public static string FullScreenAllow => Table.Get(nameof(FullScreenAllow));

    public static string BluetoothWhy => Table.Get(nameof(BluetoothWhy));

    public static string OpenRegularPhone => Table.Get(nameof(OpenRegularPhone));

    public static string SimWarning => Table.Get(nameof(SimWarning));

    public static string InternalOnlyHere => Table.Get(nameof(InternalOnlyHere));

    /// <summary>
    /// Sends two pairs in the order pos, then total. PositionOf(3, 10) calls
    /// Table.Format("PositionOf", ("pos", 3), ("total", 10)). Nothing here checks that pos is above
    /// zero or at most total, so values such as PositionOf(0, 0) reach Format as given.
    /// </summary>
    public static string PositionOf(object pos, object total) =>
        Table.Format(nameof(PositionOf), ("pos", pos), ("total", total));

    public static string SaveContact => Table.Get(nameof(SaveContact));

    public static string AddNote => Table.Get(nameof(AddNote));

    public static string SaveWhere => Table.Get(nameof(SaveWhere));

    public static string SaveToBusiness => Table.Get(nameof(SaveToBusiness));

    public static string SaveToBusinessHint => Table.Get(nameof(SaveToBusinessHint));

    public static string SaveToMine => Table.Get(nameof(SaveToMine));

    public static string SaveToMineHint => Table.Get(nameof(SaveToMineHint));

    public static string ContactDescription => Table.Get(nameof(ContactDescription));

    public static string ContactDescriptionHint => Table.Get(nameof(ContactDescriptionHint));

    public static string NoteText => Table.Get(nameof(NoteText));

    public static string NoteHint => Table.Get(nameof(NoteHint));

    /// <summary>
    /// Sends ("name", x) under "NoteFor". NoteAdded and SeveralCardsNote use the same pair name but
    /// different keys, so each note message is its own entry.
    /// </summary>
    public static string NoteFor(object name) =>
        Table.Format(nameof(NoteFor), ("name", name));

    public static string NoteColleaguesSee => Table.Get(nameof(NoteColleaguesSee));

    public static string SeveralCardsNote(object name) =>
        Table.Format(nameof(SeveralCardsNote), ("name", name));

    /// <summary>
    /// SavedForBusiness and SavedForMe take the same "name" pair under two keys. Which confirmation
    /// appears depends only on which method the caller picks.
    /// </summary>
    public static string SavedForBusiness(object name) =>
        Table.Format(nameof(SavedForBusiness), ("name", name));

    public static string SavedForMe(object name) =>
        Table.Format(nameof(SavedForMe), ("name", name));

    public static string NoteAdded(object name) =>
        Table.Format(nameof(NoteAdded), ("name", name));

    /// <summary>
    /// Passes the value as "name" under "AlreadyInBase". No lookup in any contact store happens
    /// here; the caller supplies the name it already found.
    /// </summary>
    public static string AlreadyInBase(object name) =>
        Table.Format(nameof(AlreadyInBase), ("name", name));

    public static string NumberNotInBase => Table.Get(nameof(NumberNotInBase));

    public static string QuickClientsOff => Table.Get(nameof(QuickClientsOff));

    public static string NoBaseAccess => Table.Get(nameof(NoBaseAccess));

    public static string SaveOnlyForMe => Table.Get(nameof(SaveOnlyForMe));

    public static string NameRequired => Table.Get(nameof(NameRequired));

    public static string NoteRequired => Table.Get(nameof(NoteRequired));

    public static string NotSavedRetry => Table.Get(nameof(NotSavedRetry));

    public static string SavingNow => Table.Get(nameof(SavingNow));

    /// <summary>
    /// Cancel, RemindCancel and CbCancel are three separate keys. Changing the table text for this
    /// one does not change the other two.
    /// </summary>
    public static string Cancel => Table.Get(nameof(Cancel));

    /// <summary>
    /// Takes the brand as the value "brand", while each Vp property that follows has its own fixed
    /// key. The title can carry any brand value, but the body text is chosen by reading one of
    /// those properties, and nothing here maps a brand value to one of them.
    /// </summary>
    public static string VpTitle(object brand) =>
        Table.Format(nameof(VpTitle), ("brand", brand));

    public static string VpIntro => Table.Get(nameof(VpIntro));

    public static string VpVivo => Table.Get(nameof(VpVivo));

    public static string VpXiaomi => Table.Get(nameof(VpXiaomi));

    public static string VpHuawei => Table.Get(nameof(VpHuawei));

    public static string VpOppo => Table.Get(nameof(VpOppo));

    public static string VpSamsung => Table.Get(nameof(VpSamsung));

    public static string VpGeneric => Table.Get(nameof(VpGeneric));

    public static string VpOpenBattery => Table.Get(nameof(VpOpenBattery));

    public static string VpOpenAutostart => Table.Get(nameof(VpOpenAutostart));

    public static string CheckUpdates => Table.Get(nameof(CheckUpdates));

    public static string UpdatesChecking => Table.Get(nameof(UpdatesChecking));

    /// <summary>
    /// Sends ("store", value) unchanged. The store name is whatever the caller passes, and no
    /// member here picks one.
    /// </summary>
    public static string UpdatesViaStore(object store) =>
        Table.Format(nameof(UpdatesViaStore), ("store", store));

    public static string CallVia => Table.Get(nameof(CallVia));

    public static string ChooseLine => Table.Get(nameof(ChooseLine));

    public static string LineDefaultMark => Table.Get(nameof(LineDefaultMark));

    public static string LineAfterPbxUpdate => Table.Get(nameof(LineAfterPbxUpdate));

    public static string LineNumberByProvider => Table.Get(nameof(LineNumberByProvider));

    public static string LineAuto => Table.Get(nameof(LineAuto));

    public static string DefaultLine => Table.Get(nameof(DefaultLine));

    public static string DefaultLineHint => Table.Get(nameof(DefaultLineHint));

    /// <summary>
    /// Sends the chosen line's label as the pair "name". The same literal is used by the one-name
    /// methods, but the key "DefaultLineChanged" keeps the text separate.
    /// </summary>
    public static string DefaultLineChanged(object name) =>
        Table.Format(nameof(DefaultLineChanged), ("name", name));

    public static string LineSelfServiceOff => Table.Get(nameof(LineSelfServiceOff));

    public static string LineNotAllowed => Table.Get(nameof(LineNotAllowed));

    public static string LineChangeFailed => Table.Get(nameof(LineChangeFailed));

    public static string AddParticipant => Table.Get(nameof(AddParticipant));

    public static string WhomToAdd => Table.Get(nameof(WhomToAdd));

    public static string Merge => Table.Get(nameof(Merge));

    public static string Conference => Table.Get(nameof(Conference));

    /// <summary>
    /// ConferenceMembers(3) sends ("count", 3) with no adjustment here. The caller decides which
    /// participants the number includes.
    /// </summary>
    public static string ConferenceMembers(object count) =>
        Table.Format(nameof(ConferenceMembers), ("count", count));

    public static string ConferenceStarting => Table.Get(nameof(ConferenceStarting));

    public static string ConferenceHostHint => Table.Get(nameof(ConferenceHostHint));

    public static string MergeFailed => Table.Get(nameof(MergeFailed));

    public static string AddParticipantFailed(object name) =>
        Table.Format(nameof(AddParticipantFailed), ("name", name));

    public static string Park => Table.Get(nameof(Park));

    public static string ParkListen => Table.Get(nameof(ParkListen));

    public static string Parked => Table.Get(nameof(Parked));

    /// <summary>
    /// ParkedSlot and ParkSpot both send the slot under the pair name "slot". The value is not
    /// parsed or range-checked here, and the two methods differ only in key.
    /// </summary>
    public static string ParkedSlot(object slot) =>
        Table.Format(nameof(ParkedSlot), ("slot", slot));

    public static string ParkSpot(object slot) =>
        Table.Format(nameof(ParkSpot), ("slot", slot));

    public static string ParkFailed => Table.Get(nameof(ParkFailed));

    public static string Record => Table.Get(nameof(Record));

    public static string RecordTitle => Table.Get(nameof(RecordTitle));

    /// <summary>
    /// Sends ("country", value) under "RecordLawCountry". No list of countries is consulted here,
    /// and the value passes through as given.
    /// </summary>
    public static string RecordLawCountry(object country) =>
        Table.Format(nameof(RecordLawCountry), ("country", country));

    public static string RecordNoticeScreen => Table.Get(nameof(RecordNoticeScreen));

    public static string RecordNoticeVoice => Table.Get(nameof(RecordNoticeVoice));

    /// <summary>
    /// The value is passed as given, so RecordNoticeBeep(15) sends ("sec", 15). No conversion from
    /// milliseconds or a TimeSpan happens in this method.
    /// </summary>
    public static string RecordNoticeBeep(object sec) =>
        Table.Format(nameof(RecordNoticeBeep), ("sec", sec));

    public static string RecordNoticeConsent => Table.Get(nameof(RecordNoticeConsent));

    /// <summary>
    /// A DateTime passed here reaches Format boxed, with no culture or layout applied by this
    /// method. How the date reads depends on Format and the value's own text form.
    /// </summary>
    public static string RecordLawAsOf(object date) =>
        Table.Format(nameof(RecordLawAsOf), ("date", date));

    public static string RecordLawUnknown => Table.Get(nameof(RecordLawUnknown));

    public static string RecordBegin => Table.Get(nameof(RecordBegin));

    public static string RecordStop => Table.Get(nameof(RecordStop));

    /// <summary>
    /// Sends ("time", value) under "RecordOn". This is the same pair name as InCallTimer,
    /// DataFromTime and RemindSet, but each goes to a different key.
    /// </summary>
    public static string RecordOn(object time) =>
        Table.Format(nameof(RecordOn), ("time", time));

    public static string RecordStarting => Table.Get(nameof(RecordStarting));

    public static string RecordConsentWait => Table.Get(nameof(RecordConsentWait));

    public static string RecordDeclined => Table.Get(nameof(RecordDeclined));

    public static string RecordFailed => Table.Get(nameof(RecordFailed));

    public static string RecordStopped => Table.Get(nameof(RecordStopped));

    public static string RecordStopFailed => Table.Get(nameof(RecordStopFailed));

    public static string RecordNoticeAudioMissing => Table.Get(nameof(RecordNoticeAudioMissing));

    public static string RecordNotAllowed => Table.Get(nameof(RecordNotAllowed));

    public static string RecordAlreadyAuto => Table.Get(nameof(RecordAlreadyAuto));

    /// <summary>
    /// The AiConsent keys look up each heading and its body independently, so they can be read in
    /// any order. The two AiConsentWho body keys are separate entries, and choosing between them is
    /// left to the caller, since nothing here branches.
    /// </summary>
    public static string AiConsentTitle => Table.Get(nameof(AiConsentTitle));

    public static string AiConsentLead => Table.Get(nameof(AiConsentLead));

    public static string AiConsentWhatTitle => Table.Get(nameof(AiConsentWhatTitle));

    public static string AiConsentWhat => Table.Get(nameof(AiConsentWhat));

    public static string AiConsentWhoTitle => Table.Get(nameof(AiConsentWhoTitle));

    public static string AiConsentWhoAws => Table.Get(nameof(AiConsentWhoAws));

    public static string AiConsentWhoYc => Table.Get(nameof(AiConsentWhoYc));

    public static string AiConsentWhyTitle => Table.Get(nameof(AiConsentWhyTitle));

    public static string AiConsentWhy => Table.Get(nameof(AiConsentWhy));

    public static string AiConsentBusiness => Table.Get(nameof(AiConsentBusiness));

    public static string AiConsentRefuse => Table.Get(nameof(AiConsentRefuse));

    public static string AiConsentPolicy => Table.Get(nameof(AiConsentPolicy));

    public static string AiConsentAllow => Table.Get(nameof(AiConsentAllow));

    public static string AiConsentNotNow => Table.Get(nameof(AiConsentNotNow));

    public static string AiConsentDecline => Table.Get(nameof(AiConsentDecline));

    public static string AiConsentOn => Table.Get(nameof(AiConsentOn));

    public static string AiConsentOff => Table.Get(nameof(AiConsentOff));

    public static string AiConsentMore => Table.Get(nameof(AiConsentMore));

    /// <summary>
    /// Sends the group as "group". RingStripGroup uses the same pair name under its own key, so the
    /// same value can be shown in two places with different wording.
    /// </summary>
    public static string RingGroupCall(object group) =>
        Table.Format(nameof(RingGroupCall), ("group", group));

    /// <summary>
    /// Takes one object for all names. Nothing here joins a list, so a caller with several
    /// colleagues passes a single already-built value, and a collection passed directly reaches
    /// Format as the collection object.
    /// </summary>
    public static string RingAlsoRinging(object names) =>
        Table.Format(nameof(RingAlsoRinging), ("names", names));

    public static string RingOnlyYou => Table.Get(nameof(RingOnlyYou));

    public static string RingAnsweredBy(object name) =>
        Table.Format(nameof(RingAnsweredBy), ("name", name));

    public static string RingStripTitle => Table.Get(nameof(RingStripTitle));

    public static string RingStripGroup(object group) =>
        Table.Format(nameof(RingStripGroup), ("group", group));

    /// <summary>
    /// Uses the same single "names" pair as RingAlsoRinging under a separate key. The same rule
    /// applies: any joining of several names happens before the call.
    /// </summary>
    public static string RingStripRingingAt(object names) =>
        Table.Format(nameof(RingStripRingingAt), ("names", names));

    public static string RingStripInQueue => Table.Get(nameof(RingStripInQueue));

    public static string RingSheetTitle => Table.Get(nameof(RingSheetTitle));

    public static string RingSheetNote => Table.Get(nameof(RingSheetNote));

    public static string RingYou => Table.Get(nameof(RingYou));

    public static string RingNobody => Table.Get(nameof(RingNobody));

    /// <summary>
    /// Sends ("name", x) under "RingAnsweredColleague". RingAnsweredBy sends the same pair under
    /// its own key, so the two stay independent entries.
    /// </summary>
    public static string RingAnsweredColleague(object name) =>
        Table.Format(nameof(RingAnsweredColleague), ("name", name));

    public static string RecChip => Table.Get(nameof(RecChip));

    public static string RecChipHint => Table.Get(nameof(RecChipHint));

    public static string RemindLater => Table.Get(nameof(RemindLater));

    /// <summary>
    /// Sends the reminder time unchanged as "time". The value is not checked to lie in the future,
    /// since this method only forwards it.
    /// </summary>
    public static string RemindSet(object time) =>
        Table.Format(nameof(RemindSet), ("time", time));

    /// <summary>
    /// Sends two pairs in the order name, then time, so RemindPending(n, t) calls
    /// Table.Format("RemindPending", ("name", n), ("time", t)). Swapping the arguments sends the
    /// time under "name" and the name under "time", because the pairs are built from the argument
    /// positions.
    /// </summary>
    public static string RemindPending(object name, object time) =>
        Table.Format(nameof(RemindPending), ("name", name), ("time", time));

    public static string RemindCancel => Table.Get(nameof(RemindCancel));

    public static string RemindCancelled => Table.Get(nameof(RemindCancelled));

    public static string RemindReplaced => Table.Get(nameof(RemindReplaced));

    /// <summary>
    /// RemindNotifTitle and RemindNotifBody both take only "name" under two keys. The title and
    /// body are each fetched with their own call.
    /// </summary>
    public static string RemindNotifTitle(object name) =>
        Table.Format(nameof(RemindNotifTitle), ("name", name));

    public static string RemindNotifBody(object name) =>
        Table.Format(nameof(RemindNotifBody), ("name", name));

    public static string RemindCall => Table.Get(nameof(RemindCall));

    public static string RemindInAppOnly => Table.Get(nameof(RemindInAppOnly));

    public static string RemindChannel => Table.Get(nameof(RemindChannel));

    /// <summary>
    /// Nothing here shortens or checks the value. Whatever is passed as last4 goes through whole as
    /// the pair "last4", so the caller supplies it already in the form to be shown.
    /// </summary>
    public static string CbConnectVia(object last4) =>
        Table.Format(nameof(CbConnectVia), ("last4", last4));

    public static string CbChooseNumber => Table.Get(nameof(CbChooseNumber));

    public static string CbHowItWorks => Table.Get(nameof(CbHowItWorks));

    public static string CbPreparing => Table.Get(nameof(CbPreparing));

    public static string CbSlowStart => Table.Get(nameof(CbSlowStart));

    /// <summary>
    /// Sends two pairs, "last4" then "number". CbCallingYou(a, b) calls
    /// Table.Format("CbCallingYou", ("last4", a), ("number", b)), and neither value is validated
    /// here.
    /// </summary>
    public static string CbCallingYou(object last4, object number) =>
        Table.Format(nameof(CbCallingYou), ("last4", last4), ("number", number));

    /// <summary>
    /// Sends ("number", value) unchanged. CbConnected uses the same pair name under its own key, so
    /// one number value can feed both messages.
    /// </summary>
    public static string CbDialing(object number) =>
        Table.Format(nameof(CbDialing), ("number", number));

    public static string CbHangUpToStop => Table.Get(nameof(CbHangUpToStop));

    public static string CbConnected(object number) =>
        Table.Format(nameof(CbConnected), ("number", number));

    public static string CbEnded => Table.Get(nameof(CbEnded));

    /// <summary>
    /// The last member is an ordinary Table.Get pass-through like the rest. Every key in this class
    /// is a distinct member name with no overloads, so each key is requested by exactly one member,
    /// and adding an overload with an existing name would share that key.
    /// </summary>
    public static string CbCancel => Table.Get(nameof(CbCancel));
}
