/*
 * Exposes localized UI texts as static members of the partial PhoneStrings class, each a thin
 * wrapper that looks up one fixed string key in Table. Texts without slots are read-only
 * properties that call Table.Get; texts with slots are methods that call Table.Format, passing
 * each value paired with its placeholder name. Nothing is stored here, so every read goes straight
 * to Table and returns whatever Table gives at that moment. In this file each key string repeats
 * its member's name exactly. The last member registers Table with GarvoraStrings through a module
 * initializer.
 */
using Garvora.UI.Localization;

namespace VelreVan.Strings
{
	public static partial class PhoneStrings
	{
				/// <summary>
				/// Fills the "name" slot of the CtrIsEntryTalk template through Table.Format. The
				/// parameter is object, so a string or any other value can be passed, and turning
				/// it into text is left to Table. The first item of the tuple is what names the
				/// placeholder, not the C# parameter name. Renaming the parameter changes nothing,
				/// but editing the string literal changes which slot is filled.
				/// </summary>
				public static string CtrIsEntryTalk(object name)
		{
			return Table.Format("CtrIsEntryTalk", ("name", name));
		}

				/// <summary>
				/// Sibling of CtrIsEntryTalk that takes a count in the "n" slot instead of a name.
				/// An int argument is boxed to object on the way in. Whether the wording changes
				/// with the count is decided by the template and Table.Format, not by this wrapper.
				/// </summary>
				public static string CtrIsEntryTalks(object n)
		{
			return Table.Format("CtrIsEntryTalks", ("n", n));
		}

				/// <summary>
				/// Fixed texts like this one are getters with no backing field, and each read calls
				/// Table.Get again. A caller that keeps the returned string keeps the text from
				/// that read, while reading the property again asks Table afresh.
				/// </summary>
				public static string CtrIsEntryOff { get { return Table.Get("CtrIsEntryOff"); } }

				/// <summary>
				/// The CtrIsHub members pair labels with matching ...Hint keys (GuestPhone, Stand,
				/// Colleague, Solo). Label and hint are two separate lookups, so a new option needs
				/// two properties here, and each needs its own key.
				/// </summary>
				public static string CtrIsHubTitle { get { return Table.Get("CtrIsHubTitle"); } }

				public static string CtrIsHubGuestPhone { get { return Table.Get("CtrIsHubGuestPhone"); } }

				public static string CtrIsHubGuestPhoneHint { get { return Table.Get("CtrIsHubGuestPhoneHint"); } }

				public static string CtrIsHubStand { get { return Table.Get("CtrIsHubStand"); } }

				public static string CtrIsHubStandHint { get { return Table.Get("CtrIsHubStandHint"); } }

				public static string CtrIsHubColleague { get { return Table.Get("CtrIsHubColleague"); } }

				public static string CtrIsHubColleagueHint { get { return Table.Get("CtrIsHubColleagueHint"); } }

				public static string CtrIsHubNoStands { get { return Table.Get("CtrIsHubNoStands"); } }

				public static string CtrIsHubNoColleagues { get { return Table.Get("CtrIsHubNoColleagues"); } }

				public static string CtrIsHubSolo { get { return Table.Get("CtrIsHubSolo"); } }

				public static string CtrIsHubSoloHint { get { return Table.Get("CtrIsHubSoloHint"); } }

				public static string CtrIsStands { get { return Table.Get("CtrIsStands"); } }

				public static string CtrIsStandFree { get { return Table.Get("CtrIsStandFree"); } }

				public static string CtrIsStandMine { get { return Table.Get("CtrIsStandMine"); } }

				/// <summary>
				/// Filled variant of the busy text. CtrIsStandBusyAnon is a separate fixed key, not
				/// this method called with an empty name, so the caller chooses between the two.
				/// This method does no check on name.
				/// </summary>
				public static string CtrIsStandBusy(object name)
		{
			return Table.Format("CtrIsStandBusy", ("name", name));
		}

				public static string CtrIsStandBusyAnon { get { return Table.Get("CtrIsStandBusyAnon"); } }

				public static string CtrIsStandOffline { get { return Table.Get("CtrIsStandOffline"); } }

				public static string CtrIsStandThis { get { return Table.Get("CtrIsStandThis"); } }

				public static string CtrIsConnect { get { return Table.Get("CtrIsConnect"); } }

				public static string CtrIsPlaceStand { get { return Table.Get("CtrIsPlaceStand"); } }

				public static string CtrIsPlaceStandHint { get { return Table.Get("CtrIsPlaceStandHint"); } }

				public static string CtrIsConnectByCode { get { return Table.Get("CtrIsConnectByCode"); } }

				/// <summary>
				/// Plain lookup. No stand name is built or numbered here; any default naming beyond
				/// the stored text happens in the caller.
				/// </summary>
				public static string CtrIsStandDefaultName { get { return Table.Get("CtrIsStandDefaultName"); } }

				public static string CtrIsMore { get { return Table.Get("CtrIsMore"); } }

				public static string CtrIsOtherStand { get { return Table.Get("CtrIsOtherStand"); } }

				public static string CtrIsDisconnectStand { get { return Table.Get("CtrIsDisconnectStand"); } }

				public static string CtrIsSettings { get { return Table.Get("CtrIsSettings"); } }

				/// <summary>
				/// Inserts the caller's value into the "lang" slot with no check.
				/// CtrIsGuestLangAuto and CtrIsGuestLangPick are separate fixed keys, so no
				/// fallback text is chosen here when lang is null or empty.
				/// </summary>
				public static string CtrIsGuestLang(object lang)
		{
			return Table.Format("CtrIsGuestLang", ("lang", lang));
		}

				public static string CtrIsGuestLangAuto { get { return Table.Get("CtrIsGuestLangAuto"); } }

				public static string CtrIsGuestLangPick { get { return Table.Get("CtrIsGuestLangPick"); } }

				/// <summary>
				/// CtrIsStatusOnline and CtrIsStandNotOnline both use the slot name "device" but
				/// read different keys. Each of their templates needs its own device placeholder
				/// for the value to appear.
				/// </summary>
				public static string CtrIsStatusOnline(object device)
		{
			return Table.Format("CtrIsStatusOnline", ("device", device));
		}

				public static string CtrIsStandNotOnline(object device)
		{
			return Table.Format("CtrIsStandNotOnline", ("device", device));
		}

				public static string CtrIsMicNeedsTap { get { return Table.Get("CtrIsMicNeedsTap"); } }

				public static string CtrIsMicDenied { get { return Table.Get("CtrIsMicDenied"); } }

				public static string CtrIsMicMuted { get { return Table.Get("CtrIsMicMuted"); } }

				/// <summary>
				/// The ...Staff and ...Owner keys in this stretch are distinct lookups with no role
				/// parameter. Picking the wording for a role is left to the calling code.
				/// </summary>
				public static string CtrIsNoBalanceStaff { get { return Table.Get("CtrIsNoBalanceStaff"); } }

				public static string CtrIsCapStaff { get { return Table.Get("CtrIsCapStaff"); } }

				public static string CtrIsOffAskOwner { get { return Table.Get("CtrIsOffAskOwner"); } }

				public static string CtrIsNoAddressOwner { get { return Table.Get("CtrIsNoAddressOwner"); } }

				public static string CtrIsFixSetAddress { get { return Table.Get("CtrIsFixSetAddress"); } }

				public static string CtrIsNoAddressStaff { get { return Table.Get("CtrIsNoAddressStaff"); } }

				public static string CtrIsMicBrowserHint { get { return Table.Get("CtrIsMicBrowserHint"); } }

				public static string CtrIsCheckAgain { get { return Table.Get("CtrIsCheckAgain"); } }

				public static string CtrIsSignIn { get { return Table.Get("CtrIsSignIn"); } }

				public static string CtrIsSignInExpired { get { return Table.Get("CtrIsSignInExpired"); } }

				public static string CtrIsEnable { get { return Table.Get("CtrIsEnable"); } }

				public static string CtrIsEnableHint { get { return Table.Get("CtrIsEnableHint"); } }

				/// <summary>
				/// Passes one value under the placeholder "cap". As with every method here, the
				/// value goes to Table.Format unconverted, so its text form depends on Table.Format
				/// or on the caller converting it first.
				/// </summary>
				public static string CtrIsEnableCap(object cap)
		{
			return Table.Format("CtrIsEnableCap", ("cap", cap));
		}

				public static string CtrIsEnableFailed { get { return Table.Get("CtrIsEnableFailed"); } }

				public static string CtrIsEnableRuWarn { get { return Table.Get("CtrIsEnableRuWarn"); } }

				public static string CtrIsEnableRuConsent { get { return Table.Get("CtrIsEnableRuConsent"); } }

				public static string CtrIsKnockTitle { get { return Table.Get("CtrIsKnockTitle"); } }

				/// <summary>
				/// CtrIsKnockCode, CtrIsKnockPushBody and CtrIsRevokeConfirm all use the slot name
				/// "label". One value can therefore be passed to each of them, and each of their
				/// three templates must name that placeholder label.
				/// </summary>
				public static string CtrIsKnockCode(object label)
		{
			return Table.Format("CtrIsKnockCode", ("label", label));
		}

				public static string CtrIsKnockAccept { get { return Table.Get("CtrIsKnockAccept"); } }

				public static string CtrIsKnockLater { get { return Table.Get("CtrIsKnockLater"); } }

				public static string CtrIsKnockNotOurs { get { return Table.Get("CtrIsKnockNotOurs"); } }

				public static string CtrIsKnockRevoke { get { return Table.Get("CtrIsKnockRevoke"); } }

				public static string CtrIsKnockRevoked { get { return Table.Get("CtrIsKnockRevoked"); } }

				public static string CtrIsKnockTaken { get { return Table.Get("CtrIsKnockTaken"); } }

				public static string CtrIsKnockGone { get { return Table.Get("CtrIsKnockGone"); } }

				public static string CtrIsKnockPushBody(object label)
		{
			return Table.Format("CtrIsKnockPushBody", ("label", label));
		}

				public static string CtrIsRevokeConfirm(object label)
		{
			return Table.Format("CtrIsRevokeConfirm", ("label", label));
		}

				public static string CtrIsCodes { get { return Table.Get("CtrIsCodes"); } }

				public static string CtrIsCodesHint { get { return Table.Get("CtrIsCodesHint"); } }

				public static string CtrIsCodesPrint { get { return Table.Get("CtrIsCodesPrint"); } }

				public static string CtrIsCodeActive { get { return Table.Get("CtrIsCodeActive"); } }

				public static string CtrIsCodeRevoked { get { return Table.Get("CtrIsCodeRevoked"); } }

				/// <summary>
				/// Count goes into the "n" slot unchecked. Zero, negative or very large values
				/// reach the template exactly as passed.
				/// </summary>
				public static string CtrIsCodeUses(object n)
		{
			return Table.Format("CtrIsCodeUses", ("n", n));
		}

				/// <summary>
				/// Passes two named pairs. For CtrIsCodesLimit(3, 10), Table.Format receives the
				/// key plus ("n", 3) and ("max", 10). Both parameters are object, so swapping the
				/// arguments at a call site still compiles but puts 10 in the n slot and 3 in the
				/// max slot.
				/// </summary>
				public static string CtrIsCodesLimit(object n, object max)
		{
			return Table.Format("CtrIsCodesLimit", ("n", n), ("max", max));
		}

				/// <summary>
				/// Fixed text kept apart from CtrIsCodesLimit. This class never compares n with
				/// max, so deciding when to show this text instead of the limit text rests with the
				/// caller.
				/// </summary>
				public static string CtrIsCodesFull { get { return Table.Get("CtrIsCodesFull"); } }

				public static string CtrIsSheetCaption { get { return Table.Get("CtrIsSheetCaption"); } }

				public static string CtrIcGwCalling { get { return Table.Get("CtrIcGwCalling"); } }

				public static string CtrIcGwNoAnswer { get { return Table.Get("CtrIcGwNoAnswer"); } }

				public static string CtrIcGwCallAgain { get { return Table.Get("CtrIcGwCallAgain"); } }

				public static string CtrIcGwCodeGone { get { return Table.Get("CtrIcGwCodeGone"); } }

				public static string CtrIcGwBusyLater { get { return Table.Get("CtrIcGwBusyLater"); } }

				public static string CtrIsPeerStaff { get { return Table.Get("CtrIsPeerStaff"); } }

				public static string CtrIsPeerVisitor { get { return Table.Get("CtrIsPeerVisitor"); } }

				public static string CtrIsStaffTalking { get { return Table.Get("CtrIsStaffTalking"); } }

				public static string CtrIsVisitorTalking { get { return Table.Get("CtrIsVisitorTalking"); } }

				public static string CtrIsStaffJoining { get { return Table.Get("CtrIsStaffJoining"); } }

				public static string CtrIsLinkJoining { get { return Table.Get("CtrIsLinkJoining"); } }

				public static string CtrIsSoundTap { get { return Table.Get("CtrIsSoundTap"); } }

				/// <summary>
				/// Uses the same "lang" slot name as CtrIsGuestLang, CtrSoHeadMe and
				/// CtrSoHeadGuest. One language value can fill any of these four templates.
				/// </summary>
				public static string CtrIsMyLang(object lang)
		{
			return Table.Format("CtrIsMyLang", ("lang", lang));
		}

				public static string CtrIsStandReplaceHint { get { return Table.Get("CtrIsStandReplaceHint"); } }

				public static string CtrIsSheetFormat { get { return Table.Get("CtrIsSheetFormat"); } }

				public static string CtrIsCodeOnceWarn { get { return Table.Get("CtrIsCodeOnceWarn"); } }

				public static string CtrIsRevoke { get { return Table.Get("CtrIsRevoke"); } }

				public static string CtrIsKnockChannel { get { return Table.Get("CtrIsKnockChannel"); } }

				public static string CtrIcEndedRepaired { get { return Table.Get("CtrIcEndedRepaired"); } }

				public static string CtrIcEndedReplaced { get { return Table.Get("CtrIcEndedReplaced"); } }

				public static string CtrIcReconnectHere { get { return Table.Get("CtrIcReconnectHere"); } }

				public static string CtrIcPairCodeWrong { get { return Table.Get("CtrIcPairCodeWrong"); } }

				public static string CtrIcPairStandBusy { get { return Table.Get("CtrIcPairStandBusy"); } }

				public static string CtrIcPairTooMany { get { return Table.Get("CtrIcPairTooMany"); } }

				public static string CtrIcPairScan { get { return Table.Get("CtrIcPairScan"); } }

				public static string CtrIcUnpairFailed { get { return Table.Get("CtrIcUnpairFailed"); } }

				public static string CtrIcNoServer { get { return Table.Get("CtrIcNoServer"); } }

				public static string CtrIcPointNoAccess { get { return Table.Get("CtrIcPointNoAccess"); } }

				public static string CtrIcPointStatus { get { return Table.Get("CtrIcPointStatus"); } }

				public static string CtrIcPointAllOk { get { return Table.Get("CtrIcPointAllOk"); } }

				/// <summary>
				/// The "time" value is taken as object and handed over as is. If a DateTime is
				/// passed, its culture and pattern are decided by Table.Format, unless the caller
				/// formats it to a string before the call.
				/// </summary>
				public static string CtrIcPointLastSync(object time)
		{
			return Table.Format("CtrIcPointLastSync", ("time", time));
		}

				public static string CtrIcBootManual { get { return Table.Get("CtrIcBootManual"); } }

				public static string CtrIcBootAllow { get { return Table.Get("CtrIcBootAllow"); } }

				public static string CtrIcBootOn { get { return Table.Get("CtrIcBootOn"); } }

				public static string CtrIcPointPausedHere { get { return Table.Get("CtrIcPointPausedHere"); } }

				public static string CtrIcPointResume { get { return Table.Get("CtrIcPointResume"); } }

				/// <summary>
				/// The CtrSo members start here. Like every other member in this file they are
				/// independent lookups that share no state, so their order in the file carries no
				/// meaning and members can be moved freely.
				/// </summary>
				public static string CtrSoTitle { get { return Table.Get("CtrSoTitle"); } }

				public static string CtrSoStart { get { return Table.Get("CtrSoStart"); } }

				public static string CtrSoNoHeadset { get { return Table.Get("CtrSoNoHeadset"); } }

				public static string CtrSoNoHeadsetHint { get { return Table.Get("CtrSoNoHeadsetHint"); } }

				public static string CtrSoHeadsetLost { get { return Table.Get("CtrSoHeadsetLost"); } }

				public static string CtrSoPlace { get { return Table.Get("CtrSoPlace"); } }

				public static string CtrSoListening { get { return Table.Get("CtrSoListening"); } }

				public static string CtrSoBoth { get { return Table.Get("CtrSoBoth"); } }

				public static string CtrSoMeTalking { get { return Table.Get("CtrSoMeTalking"); } }

				public static string CtrSoSpeaker { get { return Table.Get("CtrSoSpeaker"); } }

				public static string CtrSoTalk { get { return Table.Get("CtrSoTalk"); } }

				public static string CtrSoTalkDone { get { return Table.Get("CtrSoTalkDone"); } }

				public static string CtrSoTalkHint { get { return Table.Get("CtrSoTalkHint"); } }

				public static string CtrSoTalkRelease { get { return Table.Get("CtrSoTalkRelease"); } }

				/// <summary>
				/// CtrSoModeAuto and CtrSoModePtt, like the Sync, Intercom and Free modes further
				/// down, each read their own key. Their ...Hint counterparts are again separate
				/// properties rather than derived from the mode text.
				/// </summary>
				public static string CtrSoModeAuto { get { return Table.Get("CtrSoModeAuto"); } }

				public static string CtrSoModePtt { get { return Table.Get("CtrSoModePtt"); } }

				public static string CtrSoModeHint { get { return Table.Get("CtrSoModeHint"); } }

				public static string CtrSoMicPhone { get { return Table.Get("CtrSoMicPhone"); } }

				public static string CtrSoTurns { get { return Table.Get("CtrSoTurns"); } }

				public static string CtrSoEchoHint { get { return Table.Get("CtrSoEchoHint"); } }

				public static string CtrSoForGuest { get { return Table.Get("CtrSoForGuest"); } }

				public static string CtrSoForMe { get { return Table.Get("CtrSoForMe"); } }

				public static string CtrSoHeardYou { get { return Table.Get("CtrSoHeardYou"); } }

				public static string CtrSoGuestFacing { get { return Table.Get("CtrSoGuestFacing"); } }

				public static string CtrSoGuestFacingHint { get { return Table.Get("CtrSoGuestFacingHint"); } }

				public static string CtrSoGuestWait { get { return Table.Get("CtrSoGuestWait"); } }

				public static string CtrSoGuestLangUnknown { get { return Table.Get("CtrSoGuestLangUnknown"); } }

				/// <summary>
				/// CtrSoHeadMe and CtrSoHeadGuest read different keys but share the "lang" slot.
				/// Passing the same value to both gives two texts with the same language inserted.
				/// </summary>
				public static string CtrSoHeadMe(object lang)
		{
			return Table.Format("CtrSoHeadMe", ("lang", lang));
		}

				public static string CtrSoHeadGuest(object lang)
		{
			return Table.Format("CtrSoHeadGuest", ("lang", lang));
		}

				public static string CtrSoPause { get { return Table.Get("CtrSoPause"); } }

				public static string CtrSoResume { get { return Table.Get("CtrSoResume"); } }

				public static string CtrSoPaused { get { return Table.Get("CtrSoPaused"); } }

				public static string CtrSoFont { get { return Table.Get("CtrSoFont"); } }

				public static string CtrSoFlip { get { return Table.Get("CtrSoFlip"); } }

				public static string CtrSoMore { get { return Table.Get("CtrSoMore"); } }

				public static string CtrSoModeSync { get { return Table.Get("CtrSoModeSync"); } }

				public static string CtrSoModeIntercom { get { return Table.Get("CtrSoModeIntercom"); } }

				public static string CtrSoModeSyncHint { get { return Table.Get("CtrSoModeSyncHint"); } }

				public static string CtrSoModeIntercomHint { get { return Table.Get("CtrSoModeIntercomHint"); } }

				public static string CtrSoModeFree { get { return Table.Get("CtrSoModeFree"); } }

				public static string CtrSoModeFreeHint { get { return Table.Get("CtrSoModeFreeHint"); } }

				public static string CtrSoFreeOffer { get { return Table.Get("CtrSoFreeOffer"); } }

				public static string CtrSoFreeOfferOn { get { return Table.Get("CtrSoFreeOfferOn"); } }

				public static string CtrSoGuestLangTempEn { get { return Table.Get("CtrSoGuestLangTempEn"); } }

				public static string CtrSoHoldToTalk { get { return Table.Get("CtrSoHoldToTalk"); } }

				public static string CtrSoSpectrumMe { get { return Table.Get("CtrSoSpectrumMe"); } }

				public static string CtrSoSpectrumGuest { get { return Table.Get("CtrSoSpectrumGuest"); } }

				/// <summary>
				/// The Lsr members begin here. The LsrWhy... keys are separate fixed texts with no
				/// reason parameter, so mapping a cause to one of them happens in the calling code.
				/// </summary>
				public static string LsrAction { get { return Table.Get("LsrAction"); } }

				public static string LsrHint { get { return Table.Get("LsrHint"); } }

				public static string LsrClose { get { return Table.Get("LsrClose"); } }

				public static string LsrTypeMore { get { return Table.Get("LsrTypeMore"); } }

				public static string LsrFiltersOff { get { return Table.Get("LsrFiltersOff"); } }

				public static string LsrInLog { get { return Table.Get("LsrInLog"); } }

				public static string LsrInTalks { get { return Table.Get("LsrInTalks"); } }

				public static string LsrSearching { get { return Table.Get("LsrSearching"); } }

				/// <summary>
				/// Passes the count under "n" without checking it. Any wording for zero or one is
				/// up to the stored template.
				/// </summary>
				public static string LsrChecked(object n)
		{
			return Table.Format("LsrChecked", ("n", n));
		}

				public static string LsrSearchMore { get { return Table.Get("LsrSearchMore"); } }

				public static string LsrMoreInLog { get { return Table.Get("LsrMoreInLog"); } }

				public static string LsrNoMore { get { return Table.Get("LsrNoMore"); } }

				public static string LsrNothing { get { return Table.Get("LsrNothing"); } }

				public static string LsrOwnOnly { get { return Table.Get("LsrOwnOnly"); } }

				public static string LsrWhyGeneric { get { return Table.Get("LsrWhyGeneric"); } }

				public static string LsrWhyOwnOff { get { return Table.Get("LsrWhyOwnOff"); } }

				public static string LsrWhyNoExtension { get { return Table.Get("LsrWhyNoExtension"); } }

				public static string LsrWhyNoLocationLog { get { return Table.Get("LsrWhyNoLocationLog"); } }

				public static string LsrWhyOutOfScope { get { return Table.Get("LsrWhyOutOfScope"); } }

				public static string LsrWhyNotEmployed { get { return Table.Get("LsrWhyNotEmployed"); } }

				public static string LsrWhySignedOut { get { return Table.Get("LsrWhySignedOut"); } }

				public static string LsrOnlyNumber { get { return Table.Get("LsrOnlyNumber"); } }

				/// <summary>
				/// For LsrBrowsePosition(2, 7), Table.Format receives ("n", 2) and ("m", 7). The
				/// wrapper does no range check, so an n above m, or zero for either, is passed to
				/// the template unchanged.
				/// </summary>
				public static string LsrBrowsePosition(object n, object m)
		{
			return Table.Format("LsrBrowsePosition", ("n", n), ("m", m));
		}

				public static string LsrBrowsePrev { get { return Table.Get("LsrBrowsePrev"); } }

				public static string LsrBrowseNext { get { return Table.Get("LsrBrowseNext"); } }

				public static string LsrBrowseEnd { get { return Table.Get("LsrBrowseEnd"); } }

				public static string LsrEarlierFromCloud { get { return Table.Get("LsrEarlierFromCloud"); } }

				/// <summary>
				/// Like LsrRecOnPbxUntil, this takes a "date" object that is passed through
				/// unformatted. How a DateTime appears therefore depends on Table.Format or on the
				/// caller formatting it first.
				/// </summary>
				public static string LsrEarlierOffline(object date)
		{
			return Table.Format("LsrEarlierOffline", ("date", date));
		}

				public static string LsrRecOnPbx { get { return Table.Get("LsrRecOnPbx"); } }

				public static string LsrRecOnPbxUntil(object date)
		{
			return Table.Format("LsrRecOnPbxUntil", ("date", date));
		}

				public static string LsrRecInArchive { get { return Table.Get("LsrRecInArchive"); } }

				public static string LsrRecArchiveOffline { get { return Table.Get("LsrRecArchiveOffline"); } }

				/// <summary>
				/// The Pwr members start here. The PwrErr keys are fixed messages with no detail
				/// slot, so the caller maps each failure to one of them.
				/// </summary>
				public static string PwrForgot { get { return Table.Get("PwrForgot"); } }

				public static string PwrTitle { get { return Table.Get("PwrTitle"); } }

				public static string PwrEmailHint { get { return Table.Get("PwrEmailHint"); } }

				public static string PwrSendCode { get { return Table.Get("PwrSendCode"); } }

				/// <summary>
				/// Inserts the "email" value as given. This wrapper neither validates nor shortens
				/// it before the template receives it.
				/// </summary>
				public static string PwrCodeSent(object email)
		{
			return Table.Format("PwrCodeSent", ("email", email));
		}

				public static string PwrCode { get { return Table.Get("PwrCode"); } }

				public static string PwrNewPassword { get { return Table.Get("PwrNewPassword"); } }

				public static string PwrRepeatPassword { get { return Table.Get("PwrRepeatPassword"); } }

				public static string PwrSubmit { get { return Table.Get("PwrSubmit"); } }

				public static string PwrResend { get { return Table.Get("PwrResend"); } }

				public static string PwrResent { get { return Table.Get("PwrResent"); } }

				public static string PwrResetRequired { get { return Table.Get("PwrResetRequired"); } }

				public static string PwrErrEmail { get { return Table.Get("PwrErrEmail"); } }

				public static string PwrErrCode { get { return Table.Get("PwrErrCode"); } }

				public static string PwrErrExpired { get { return Table.Get("PwrErrExpired"); } }

				public static string PwrErrWeak { get { return Table.Get("PwrErrWeak"); } }

				public static string PwrErrMismatch { get { return Table.Get("PwrErrMismatch"); } }

				/// <summary>
				/// The MbStatus... keys are separate fixed texts except MbStatusLinkRequired, which
				/// needs a brand. Choosing which status to show is done by the caller.
				/// </summary>
				public static string MbStatusSearching { get { return Table.Get("MbStatusSearching"); } }

				public static string MbStatusNoPlaces { get { return Table.Get("MbStatusNoPlaces"); } }

				public static string MbStatusNoAccount { get { return Table.Get("MbStatusNoAccount"); } }

				public static string MbStatusNeedsSignin { get { return Table.Get("MbStatusNeedsSignin"); } }

				public static string MbStatusLinkRequired(object brand)
		{
			return Table.Format("MbStatusLinkRequired", ("brand", brand));
		}

				public static string MbStatusError { get { return Table.Get("MbStatusError"); } }

				/// <summary>
				/// For MbPlacesLimit(4, 5), the pairs ("on", 4) and ("total", 5) go to
				/// Table.Format. Nothing here checks that on is at most total, and swapping the
				/// arguments compiles without complaint.
				/// </summary>
				public static string MbPlacesLimit(object on, object total)
		{
			return Table.Format("MbPlacesLimit", ("on", on), ("total", total));
		}

				/// <summary>
				/// The single "brands" slot receives one object. Joining several brand names into
				/// one value, if needed, must happen before the call, because this method passes
				/// the object through unchanged.
				/// </summary>
				public static string MbConsentQuestion(object brands)
		{
			return Table.Format("MbConsentQuestion", ("brands", brands));
		}

				public static string MbConsentHint { get { return Table.Get("MbConsentHint"); } }

				public static string MbConsentYes { get { return Table.Get("MbConsentYes"); } }

				public static string MbConsentNo { get { return Table.Get("MbConsentNo"); } }

				/// <summary>
				/// Two different slots, "brand" and "place", are filled by position at the call
				/// site and then travel by name. Keep the argument order matching the parameter
				/// names.
				/// </summary>
				public static string MbBrandPlace(object brand, object place)
		{
			return Table.Format("MbBrandPlace", ("brand", brand), ("place", place));
		}

				public static string MbAccountBrands { get { return Table.Get("MbAccountBrands"); } }

				public static string MbAccountBrandPlaces(object n)
		{
			return Table.Format("MbAccountBrandPlaces", ("n", n));
		}

				/// <summary>
				/// MbBrandDisconnect and MbBrandDisconnected share the "brand" slot but read
				/// different keys. The caller picks the key, so the same brand value works with
				/// both.
				/// </summary>
				public static string MbBrandDisconnect(object brand)
		{
			return Table.Format("MbBrandDisconnect", ("brand", brand));
		}

				public static string MbBrandDisconnected(object brand)
		{
			return Table.Format("MbBrandDisconnected", ("brand", brand));
		}

				public static string MbBrandReconnect { get { return Table.Get("MbBrandReconnect"); } }

				public static string MbSignOutAll { get { return Table.Get("MbSignOutAll"); } }

				public static string MbSignOutAllConfirm { get { return Table.Get("MbSignOutAllConfirm"); } }

				/// <summary>
				/// The Win members start here. They follow the same pattern as the rest of the
				/// file, a fixed key read through Table.Get, with no platform check inside the
				/// wrappers.
				/// </summary>
				public static string WinTrayExit { get { return Table.Get("WinTrayExit"); } }

				public static string WinTrayHint { get { return Table.Get("WinTrayHint"); } }

				public static string WinAutostart { get { return Table.Get("WinAutostart"); } }

				public static string WinAutostartHint { get { return Table.Get("WinAutostartHint"); } }

				public static string WinAutostartLocked { get { return Table.Get("WinAutostartLocked"); } }

				public static string WinAudioDevices { get { return Table.Get("WinAudioDevices"); } }

				public static string WinSpeaker { get { return Table.Get("WinSpeaker"); } }

				public static string WinSystemDefault { get { return Table.Get("WinSystemDefault"); } }

				public static string WinMicPrivacy { get { return Table.Get("WinMicPrivacy"); } }

				public static string WinWebView2Missing { get { return Table.Get("WinWebView2Missing"); } }

				/// <summary>
				/// Inserts the "app" value unchanged into the template stored under WinCallFrom.
				/// </summary>
				public static string WinCallFrom(object app)
		{
			return Table.Format("WinCallFrom", ("app", app));
		}

				public static string WinEngineStarting { get { return Table.Get("WinEngineStarting"); } }

				public static string WinHeadsetButtons { get { return Table.Get("WinHeadsetButtons"); } }

				public static string WinHeadsetButtonsHint { get { return Table.Get("WinHeadsetButtonsHint"); } }

				public static string WinMediaKeyAnswer { get { return Table.Get("WinMediaKeyAnswer"); } }

				public static string WinMediaKeyAnswerHint { get { return Table.Get("WinMediaKeyAnswerHint"); } }

				public static string WinRingVolume { get { return Table.Get("WinRingVolume"); } }

				public static string WinRingVolumeHint { get { return Table.Get("WinRingVolumeHint"); } }

				public static string WinRsPbxSignalsHint { get { return Table.Get("WinRsPbxSignalsHint"); } }

				public static string WinRsSignalsOff { get { return Table.Get("WinRsSignalsOff"); } }

				public static string WinReportCopied { get { return Table.Get("WinReportCopied"); } }

				public static string WinTabWindowsContacts { get { return Table.Get("WinTabWindowsContacts"); } }

				public static string AttnTitle { get { return Table.Get("AttnTitle"); } }

				/// <summary>
				/// AttnContact, AttnNote, AttnLink and AttnAddNoteTo all fill a "name" slot from
				/// their own keys. AttnBook takes "phone" instead, so passing a name to it fills a
				/// slot its template does not call name.
				/// </summary>
				public static string AttnContact(object name)
		{
			return Table.Format("AttnContact", ("name", name));
		}

				public static string AttnNote(object name)
		{
			return Table.Format("AttnNote", ("name", name));
		}

				public static string AttnLink(object name)
		{
			return Table.Format("AttnLink", ("name", name));
		}

				public static string AttnBook(object phone)
		{
			return Table.Format("AttnBook", ("phone", phone));
		}

				public static string AttnAddNoteTo(object name)
		{
			return Table.Format("AttnAddNoteTo", ("name", name));
		}

				public static string AttnFix { get { return Table.Get("AttnFix"); } }

				public static string AttnSaveAsNew { get { return Table.Get("AttnSaveAsNew"); } }

				public static string AttnSendNow { get { return Table.Get("AttnSendNow"); } }

				public static string AttnWaiting { get { return Table.Get("AttnWaiting"); } }

				/// <summary>
				/// After this member comes the module initializer. It registers Table with
				/// GarvoraStrings when this assembly loads, before any other code in the assembly
				/// runs.
				/// </summary>
				public static string WinSaSecretMemoryOnly { get { return Table.Get("WinSaSecretMemoryOnly"); } }

		/// <summary>
		/// The attribute requires a static, parameterless, void method that is reachable within the
		/// module, which is why this method is internal static. The runtime runs it once per module
		/// load, so Register receives Table a single time from here.
		/// </summary>
		[System.Runtime.CompilerServices.ModuleInitializer]
		internal static void RegisterTable() => Garvora.UI.Localization.GarvoraStrings.Register(Table);
	}
}
