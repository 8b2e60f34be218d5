using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using VelreVan.Api;
using VelreVan.UiModel;

namespace VelreVan.CallTranslate
{
    /// <summary>Pure logic behind the expanding translate button, kept free of
    /// any window so every branch can be tested on its own.
    ///
    /// The host's status values (<c>state</c>, <c>reason</c>, the frames) travel
    /// as the raw strings the call-translate RPCs speak; they are vocabulary, not
    /// prose, and are localized through <see cref="UiModel.PhoneTranslateReasons"/>
    /// and the text keys returned here.
    /// </summary>
    public static class CallTranslateLogic
    {
        /// <summary>
        /// Reason id used only for the card about a failed side of a live lane. It is not a key in
        /// StopReasons.
        /// </summary>
        public const string StopSideFailed = "side_failed";
        /// <summary>
        /// Minutes also returns this when the start time is absent or not before now.
        /// </summary>
        public const int MaxDurationMin = 60;

        /// <summary>How the button reads right now, read from what the sheet
        /// knows – the card's copy of the state, whether you may turn the guest
        /// lane on, and whether a change is in flight. <paramref name="sending"/>
        /// is the requested direction while busy, null while an open is still
        /// being read off the host.</summary>
        public static TranslateButtonUi Button(
            PhoneTranslateState state, bool canTurnOn, bool busy, bool? sending, bool? failed, bool stuck)
        {
            // Without the right to turn on, every "on" kind becomes a disabled TurnOn, whatever
            // kind was asked for. It still draws attention.
            TranslateButtonUi On(PhoneTranslateButton kind) =>
                canTurnOn
                    ? new TranslateButtonUi(kind, Enabled: true, TurnOn: true)
                    : new TranslateButtonUi(PhoneTranslateButton.TurnOn, Enabled: false, TurnOn: true);

            // This check runs before stuck and failed, so no retry is ever offered while a request
            // is in flight.
            if (busy)
            {
                if (sending is true)
                {
                    return new TranslateButtonUi(PhoneTranslateButton.TurningOn, Enabled: false, TurnOn: true);
                }

                // A null sending means an open is still being read, so the label follows the
                // card's state. The button is disabled either way.
                return sending is false
                    ? new TranslateButtonUi(PhoneTranslateButton.TurningOff, Enabled: false, TurnOn: false)
                    : PhoneTranslateStates.IsActive(state)
                        ? new TranslateButtonUi(PhoneTranslateButton.TurnOff, Enabled: false, TurnOn: false)
                        : new TranslateButtonUi(PhoneTranslateButton.TurnOn, Enabled: false, TurnOn: true);
            }

            // This retry goes through On, so it still needs canTurnOn. The stuck-stop retry below
            // is always enabled.
            if (stuck && state == PhoneTranslateState.Starting)  // never answered: offer a retry
            {
                return On(PhoneTranslateButton.Retry);
            }

            if (stuck && state == PhoneTranslateState.Stopping)  // offer the same retry
            {
                return new TranslateButtonUi(PhoneTranslateButton.Retry, Enabled: true, TurnOn: false);
            }

            // The last change failed while the card still shows the old state.
            if (failed is { } f && f != PhoneTranslateStates.IsActive(state))
            {
                // f is the direction that failed. A failed turn-on retries through On, which is
                // gated by canTurnOn. A failed turn-off retries without attention.
                return f
                    ? On(PhoneTranslateButton.Retry)
                    : new TranslateButtonUi(PhoneTranslateButton.Retry, Enabled: true, TurnOn: false);
            }

            // Off, Stopped and every state not listed here fall to the default and read as TurnOn.
            return state switch
            {
                PhoneTranslateState.Error => On(PhoneTranslateButton.Retry),
                PhoneTranslateState.Starting => new TranslateButtonUi(PhoneTranslateButton.TurningOn, false, true),
                PhoneTranslateState.Stopping => new TranslateButtonUi(PhoneTranslateButton.TurningOff, false, false),
                PhoneTranslateState.Live => new TranslateButtonUi(PhoneTranslateButton.TurnOff, true, false),
                _ => On(PhoneTranslateButton.TurnOn),
            };
        }

        /// <summary>The sheet closes itself only when one gesture armed it and
        /// the lane is now live.</summary>
        public static bool CloseSheet(bool armed, PhoneTranslateState state) =>
            armed && state == PhoneTranslateState.Live;

        // ---- which cloud an API address resolves to ---------------------

        /// <summary>A <c>.ru</c> host is Yandex (<c>yc</c>), everything else AWS.
        /// The host part of a URL is lowercased, so no case matters.</summary>
        public static string CloudOf(string apiRoot)
        {
            var h = apiRoot.Trim();
            // The scheme is optional. Without "://" the whole string is taken as host, port and
            // path.
            var i = h.IndexOf("://", StringComparison.Ordinal);
            if (i >= 0)
            {
                h = h[(i + 3)..];
            }

            h = h.Split('/')[0].Split(':')[0].ToLowerInvariant();
            // An ordinal comparison is enough because the host was lowercased invariantly above.
            return h.EndsWith(".ru", StringComparison.Ordinal) ? "yc" : "aws";
        }

        /// <summary>
        /// The resolved cloud id must appear in the model's Clouds list.
        /// </summary>
        public static bool CloudAllowed(string apiRoot) =>
            PhoneTranslateModel.Clouds.Contains(CloudOf(apiRoot));

        // ---- whether to show the guest-lane card at all -----------------

        /// <summary>Nothing is shown when the status is absent or the host gave
        /// no explainable reason; a turned-on lane is <i>never</i> hidden, so a
        /// live lane always has a switch to turn it off.</summary>
        public static TranslateEntry Entry(TranslateStatus status)
        {
            if (status is null)
            {
                return TranslateEntry.Hidden;
            }

            // Active is checked before Available, so a lane that is on stays reachable even when
            // the host now reports it unavailable.
            if (PhoneTranslateStates.IsActive(status.State) || status.Available)
            {
                return TranslateEntry.Enabled;
            }

            // The card is explained only when there is a reason, the reason is marked Explain, and
            // it has a label key. If any one is missing, the card is hidden.
            if (status.Reason is not { } reason ||
                PhoneTranslateReasons.Show(reason) != PhoneTranslateShow.Explain ||
                PhoneTranslateReasons.LabelKey(reason) is not { } key)
            {
                return TranslateEntry.Hidden;
            }

            return new TranslateEntry.Explained(key);
        }

        // ---- the picker --------------------------------------------------

        /// <summary>Walks the model's priority levels, first supported hit wins:
        /// the language picked here last, the display language, or what the host
        /// thinks you speak. Unsupported values are ignored; with no hit the first
        /// language of the list is used.</summary>
        public static string DefaultMyLang(string lastPicked, string uiTag, string server)
        {
            // The order of levels comes from the model. An unknown level name gives null and is
            // skipped.
            foreach (var level in PhoneTranslateModel.DefaultMyLang)
            {
                var code = level switch
                {
                    "lastPicked" => CallTranslateLanguages.ByCode(lastPicked)?.Code,
                    "uiLocale" => CallTranslateLanguages.ForUiLocale(uiTag)?.Code,
                    "server" => CallTranslateLanguages.ByCode(server)?.Code,
                    _ => null
                };

                if (code is not null)
                {
                    return code;
                }
            }

            // Needs All to be non-empty. This is used only when no level produced a supported
            // code.
            return CallTranslateLanguages.All[0].Code;
        }

        /// <summary>What the picker shows: while the lane is live it is the
        /// host's staff language, before that the local guess.</summary>
        public static string ShownMyLang(TranslateStatus status, string localDefault) =>
            status is { State: var s } && PhoneTranslateStates.IsActive(s)
                ? CallTranslateLanguages.ByCode(status.StaffLang)?.Code ?? localDefault
                : localDefault;

        /// <summary>The list is most recent first, capped at five.</summary>
        public static IReadOnlyList<string> PushRecent(IReadOnlyList<string> recent, string code)
        {
            // An unsupported code returns the same list instance, unchanged.
            if (CallTranslateLanguages.ByCode(code)?.Code is not { } canon)
            {
                return recent;
            }

            // An earlier copy is removed before the cap. For example, [fr, de, es] plus de gives
            // [de, fr, es].
            return new[] { canon }.Concat(recent.Where(r => r != canon)).Take(5).ToList();
        }

        /// <summary>Empty → recent plus all languages. A query → the matches
        /// alone, matched against every name form with case and diacritics
        /// ignored.</summary>
        public static LanguagePick Pick(
            IReadOnlyList<string> recent, string query, Func<CallTranslateLanguages.Language, string> nameOf)
        {
            // A blank or whitespace-only query folds to empty and shows the full list.
            var q = Fold(query.Trim());
            // Matches the localized name, endonym, English name and code, so typing a code also
            // finds its language.
            var shown = CallTranslateLanguages.All
                .Where(l => q.Length == 0 ||
                    new[] { nameOf(l), l.SelfName, l.NameEn, l.Code }.Any(s => Fold(s).Contains(q, StringComparison.Ordinal)))
                .ToList();
            if (q.Length > 0)
            {
                // A search shows no recent rows, so a language cannot appear twice.
                return new LanguagePick([], shown);
            }

            // Stored codes that are no longer supported drop out because ByCode returns null.
            // Distinct removes repeats in the history.
            var top = recent.Select(CallTranslateLanguages.ByCode).OfType<CallTranslateLanguages.Language>()
                .Distinct().Take(5).ToList();
            return new LanguagePick(top, shown);
        }

        /// <summary>The OS locale's own name for a language, falling back to the
        /// endonym when the OS has none.</summary>
        public static string DisplayName(CallTranslateLanguages.Language lang, string ui)
        {
            // One culture for the lookup, so the name comes in the UI language.
            var culture = Culture(ui) ?? CultureInfo.InvariantCulture;
            string os;
            // The thread's UI culture is restored in finally, even when the lookup throws.
            var saved = CultureInfo.CurrentUICulture;
            try
            {
                CultureInfo.CurrentUICulture = culture;  // DisplayName reads the UI culture
                // An unknown tag gives an empty name, which falls back to the endonym below.
                os = Culture(lang.Code)?.DisplayName ?? "";
            }
            finally
            {
                CultureInfo.CurrentUICulture = saved;
            }

            var primary = lang.Code.Split('-')[0];
            // A name that only echoes the tag or its primary subtag, like "pt-BR" or "pt", counts
            // as no name.
            if (string.IsNullOrWhiteSpace(os) ||
                os.Equals(lang.Code, StringComparison.OrdinalIgnoreCase) ||
                os.Equals(primary, StringComparison.OrdinalIgnoreCase))
            {
                return lang.SelfName;
            }

            // Only the first character is uppercased, using the UI culture's casing rules, and the
            // rest is kept. For example "allemand" becomes "Allemand".
            return char.IsLower(os[0]) ? culture.TextInfo.ToUpper(os[0]) + os[1..] : os;
        }

        /// <summary>Picker rows and pills: the OS name, with the endonym after a
        /// <b>different</b> name — never twice.</summary>
        public static string Label(CallTranslateLanguages.Language lang, string ui)
        {
            var os = DisplayName(lang, ui);
            // The comparison uses folded forms, so an OS name that differs from the endonym only
            // by case or accents is shown once.
            return Fold(os) == Fold(lang.SelfName) ? os : $"{os} · {lang.SelfName}";
        }

        /// <summary>Lowercase, decompose and drop every combining mark, so a
        /// query matches regardless of case and diacritics.</summary>
        internal static string Fold(string s)
        {
            // Lowercases before FormD. Decomposition splits "é" into "e" plus a mark, and the loop
            // drops the mark, so "É" folds to "e".
            var items = s.ToLowerInvariant().Normalize(NormalizationForm.FormD);
            var b = new StringBuilder(items.Length);
            foreach (var ch in items)
            {
                var cat = CharUnicodeInfo.GetUnicodeCategory(ch);
                if (cat is not (UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark))
                {
                    b.Append(ch);
                }
            }

            return b.ToString();
        }

        private static CultureInfo? Culture(string tag)
        {
            // GetCultureInfo throws for an unknown tag. That becomes null so callers can fall
            // back.
            try { return CultureInfo.GetCultureInfo(tag); }
            catch (CultureNotFoundException) { return null; }
        }

        /// <summary>
        /// Only letters, digits and hyphens, 1 to 16 characters. For example "en_US" fails and
        /// reads as auto.
        /// </summary>
        private static readonly Regex IncomingRe =
            new("^[A-Za-z0-9-]{1,16}$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Several ids share one message key. Only rows that carry an action key also carry a fix.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, TranslateStopUi> StopReasons =
            new Dictionary<string, TranslateStopUi>
            {
                ["same_accepted"] = new("same_accepted", "CtrStopSame", null, "CtrTurnOnAgain", TranslateFix.TurnOn),
                ["not_needed"] = new("not_needed", "CtrStopSame", null, "CtrTurnOnAgain", TranslateFix.TurnOn),
                ["max_duration"] = new("max_duration", "CtrStopDuration", null, "CtrTurnOnAgain", TranslateFix.TurnOn),
                ["no_balance"] = new("no_balance", "CtrStopped", "CtrWhyNoBalance", null, null),
                ["cap_reached"] = new("cap_reached", "CtrStopped", "CtrWhyCapReached", null, null),
                ["right"] = new("right", "CtrStopped", "CtrIcCallWhyNoRight", null, null),
                ["role"] = new("role", "CtrStopped", "CtrIcCallWhyNoRight", null, null),
                ["person"] = new("person", "CtrStopped", "CtrIcCallWhyNoRight", null, null),
                ["policy_off"] = new("policy_off", "CtrStopped", "CtrIcCallWhyNoRight", null, null),
                ["region"] = new("region", "CtrIcWhyRegion", null, null, null),
                ["cloud"] = new("cloud", "CtrIcWhyRegion", null, null, null),
                ["location"] = new("location", "CtrIcWhyRegion", null, null, null),
                ["model_failed"] = new("model_failed", "CtrStopModel", null, "CtrRetry", TranslateFix.Retry),
                ["transfer"] = new("transfer", "CtrWasOn", null, "CtrWasOnTurnOn", TranslateFix.TurnOn),
            };

        /// <summary>The status the sheet paints after one live frame. A frame
        /// naming a <i>different</i> call reference is refused.</summary>
        public static TranslateStatus Reduce(TranslateStatus status, TranslateFrame frame)
        {
            // A call reference, when the status carries one, must be the same.
            if (status.CallRef is not null && status.CallRef != frame.CallRef)
            {
                // Compares ordinally and is case-sensitive. A status with no call ref accepts any
                // frame and takes the frame's ref below.
                return status;
            }

            if (frame is TranslateFrame.Detected det)
            {
                // A detection is stored only while the guest lane is on auto. A pinned guest
                // language ignores it.
                return status.GuestLang == "auto"
                    ? status with { DetectedGuestLang = det.GuestLang }
                    : status;
            }

            if (frame is TranslateFrame.OfferMade offer)
            {
                // Offers and warnings for an inactive lane are dropped, matching the clearing
                // below.
                return PhoneTranslateStates.IsActive(status.State)
                    ? status with { Offer = MergeOffer(status.Offer, offer.Offer) }
                    : status;
            }

            if (frame is TranslateFrame.Warned warned)
            {
                return PhoneTranslateStates.IsActive(status.State)
                    ? status with { Warn = warned.Warn }
                    : status;
            }

            // Transcripts and other frames leave the status untouched.
            if (frame is not TranslateFrame.StateChanged sc)
            {
                return status;
            }

            // An absent lane state is derived from the leg's status word; a
            // stopped leg keeps the lane as it is, a stopped lane turns it off.
            var state = sc.State
                ?? (sc.Status, status.State) switch
                {
                    ("live", _) => PhoneTranslateState.Live,
                    ("connecting", not PhoneTranslateState.Stopping) => PhoneTranslateState.Starting,
                    ("connecting", _) => PhoneTranslateState.Stopping,
                    ("error", PhoneTranslateState.Live) => PhoneTranslateState.Starting,
                    ("error", _) => PhoneTranslateState.Error,
                    ("stopped", _) => sc.Side is null ? PhoneTranslateState.Off : status.State,
                    _ => status.State,
                };

            // A frame that names a source replaces both the source and its trunk.
            var bound = sc.Source is null
                ? status
                : status with { SourceId = sc.Source, TrunkId = sc.TrunkId };

            var live = PhoneTranslateStates.IsActive(state);

            // The lane coming up drops the old per-leg words.
            var started = live && !PhoneTranslateStates.IsActive(status.State);
            // Clears only on the edge from inactive to active. Later frames keep the other side's
            // word.
            var sideA = started ? null : status.SideA;
            var sideB = started ? null : status.SideB;

            // The frame names its own side.
            if (sc.Side == "a")
            {
                // A side other than "a" or "b", or no side, updates neither leg.
                sideA = sc.Status;
            }
            else if (sc.Side == "b")
            {
                sideB = sc.Status;
            }

            // The status's own call ref wins over the frame's. Coming up clears the stop reason,
            // staying active keeps it, and going down takes the frame's reason or keeps the last
            // one.
            return (bound with
            {
                State = state,
                CallRef = status.CallRef ?? sc.CallRef,
                SideA = sideA,
                SideB = sideB,
                // An offer or warning only lives as long as the lane does.
                Offer = live ? status.Offer : null,
                Warn = live ? status.Warn : null,
                // A stop reason belongs to the ending it ended.
                StopReasonId = started ? null : live ? status.StopReasonId : sc.Reason ?? status.StopReasonId,
            }).Settled();
        }

        /// <summary>Fold a status the host answered into what the screen already
        /// shows: absent values keep the current ones, the guest-lane fields are
        /// taken only when the answer carries them, and an offer or warning
        /// survives only while the lane is coming up.</summary>
        public static TranslateStatus AfterPost(TranslateStatus cur, TranslateStatus got)
        {
            // With no current status, the answer is folded into itself.
            var prev = cur ?? got;
            // GuestLangClass marks an answer that carries the guest-lane fields. Without it those
            // fields count as absent, not as cleared.
            var guest = got.GuestLangClass is not null;
            // Only Starting keeps an offer or warning. Any other answered state, Live included,
            // clears both.
            var active = got.State is PhoneTranslateState.Starting;

            // State and SameLang always come from the answer. TrunkId follows SourceId, so a new
            // source brings its trunk even when that trunk is null.
            return (prev with
            {
                State = got.State,
                CallRef = got.CallRef ?? prev.CallRef,
                StaffLang = got.StaffLang ?? prev.StaffLang,
                SourceId = got.SourceId ?? prev.SourceId,
                TrunkId = got.SourceId is not null ? got.TrunkId : prev.TrunkId,
                Hint = got.Hint ?? prev.Hint,
                Preroll = got.Preroll ?? prev.Preroll,
                GuestLang = guest ? got.GuestLang : prev.GuestLang,
                DetectedGuestLang = guest ? got.DetectedGuestLang : prev.DetectedGuestLang,
                GuestLangClass = guest ? got.GuestLangClass : prev.GuestLangClass,
                Offer = !active
                    ? null
                    : !guest
                        ? prev.Offer
                        : got.Offer is { } offer ? MergeOffer(prev.Offer, offer) : null,
                Warn = !active ? null : guest ? got.Warn : prev.Warn,
                StopReasonId = got.StopReasonId ?? (active ? null : prev.StopReasonId),
                SideA = guest ? got.SideA : prev.SideA,
                SideB = guest ? got.SideB : prev.SideB,
                SameLang = got.SameLang,
            }).Settled();
        }

        /// <summary>The lane that was guessed, as "continue" pins it.</summary>
        public static string KeepGuest(TranslateStatus status) => status switch
        {
            { GuestHuman: true, GuestLang: not "auto" } s => s.GuestLang,
            _ => null,
        };

        // ---- the live questions ------------------------------------------

        /// <summary>Same <see cref="TranslateOffer.Id"/> keeps the first
        /// <see cref="TranslateOffer.SeenAtMs"/>, so folding an identical offer in again
        /// cannot restart the countdown.</summary>
        public static TranslateOffer MergeOffer(TranslateOffer prev, TranslateOffer got) =>
            prev is not null && prev.Id == got.Id
                ? got with { Collapsed = prev.Collapsed || got.Collapsed, SeenAtMs = prev.SeenAtMs ?? got.SeenAtMs }
                : got;

        /// <summary>The 30-second line, from the offer's own <see cref="TranslateOffer.SeenAtMs"/>
        /// and the caller's clock. Returns the status unchanged when nothing moved.</summary>
        public static TranslateStatus TickOffer(TranslateStatus status, long nowMs)
        {
            if (status.Offer is not { } offer)
            {
                return status;
            }

            // The first tick stamps the offer with now. Later ticks measure from that stamp.
            var seen = offer.SeenAtMs ?? nowMs;
            // Collapsing is one-way. For example, an offer seen at 1_000 collapses at any now of
            // 31_000 or later.
            var collapsed = offer.Collapsed || nowMs - seen >= TranslateOffer.CollapseMs;
            // The same instance is returned when nothing moved, so a reference check shows whether
            // anything changed.
            return seen != offer.SeenAtMs || collapsed != offer.Collapsed
                ? status with { Offer = offer with { SeenAtMs = seen, Collapsed = collapsed } }
                : status;
        }

        public static TranslateOfferTexts OfferTexts(TranslateOffer offer, string current)
        {
            // A same-language offer names no languages.
            if (offer.Same)
            {
                return new("CtrOfferSame", "CtrOfferSameYes", "CtrOfferSameNo", null, null, null);
            }

            // The language the lane comes from, when one is known.
            var from = offer.From ?? current;
            // "auto" is not a language that can be named, so it counts as unknown.
            if (from == "auto")
            {
                from = null;
            }

            // Without a known source language, the "no" answer reuses the same-offer key and there
            // is no "continues" line.
            return from is not null
                ? new("CtrOfferSwitch", "CtrOfferSwitchYes", "CtrOfferSwitchNo", "CtrOfferContinues", offer.Lang, from)
                : new("CtrOfferSwitch", "CtrOfferSwitchYes", "CtrOfferSameNo", null, offer.Lang, null);
        }

        // ---- the stopped card --------------------------------------------

        /// <summary>What the card says about a stopped (<see cref="PhoneTranslateState.Off"/>)
        /// or failed call, or about a failed side of a live one. Reasons not in the
        /// table, or the one already dismissed, give nothing.</summary>
        public static TranslateStopUi StopReason(TranslateStatus status, string dismissed = null)
        {
            if (status is null)
            {
                return null;
            }

            // Live, a finished side <i>is</i> the card.
            if (status.State == PhoneTranslateState.Live)
            {
                // Side "b" down reads as mine, and any other side reads as the peer's. The
                // dismissed id is not checked on this path.
                return status.SideDown switch
                {
                    null => null,
                    var side => new(
                        StopSideFailed,
                        side == "b" ? "CtrSideMineDown" : "CtrSidePeerDown",
                        null,
                        "CtrRetry",
                        TranslateFix.Retry),
                };
            }

            // The in-between states show no reason.
            if (status.State is not (PhoneTranslateState.Off or PhoneTranslateState.Error))
            {
                return null;
            }

            if (status.StopReasonId is not { } id || id == dismissed)
            {
                return null;
            }

            // An unknown id gives no card, not a generic one.
            return StopReasons.TryGetValue(id, out var reason) ? reason : null;
        }

        /// <summary>
        /// Rounds down but never below 1. For example, 150_000 ms gives 2.
        /// </summary>
        public static int Minutes(long? sinceMs, long nowMs) => sinceMs switch
        {
            { } since when nowMs > since => Math.Max(1, (int)((nowMs - since) / 60_000)),
            _ => MaxDurationMin,
        };

        /// <summary>The newest side-a translated phrase from a transcript frame.
        /// Returns <paramref name="prev"/> for any other frame or an empty
        /// phrase.</summary>
        public static string LastPhrase(string prev, TranslateFrame frame) => frame switch
        {
            TranslateFrame.Transcript { Side: "a" } t when !string.IsNullOrWhiteSpace(t.Dst) => t.Dst.Trim(),
            _ => prev,
        };

        /// <summary>Where the words are said, as a sentence key.</summary>
        public static string SourceLabelKey(TranslateStatus status) =>
            status?.Source is { } source ? PhoneTranslateSources.LabelKey(source) : null;

        /// <summary>The line for a lane that is on – the source's own line when
        /// the status names one, a generic one when it does not.</summary>
        public static string LiveLineKey(TranslateStatus status) =>
            (status?.Source is { } src ? PhoneTranslateSources.LineKey(src) : null) ?? "CtrLine";

        /// <summary>Best-effort guest language: only a strict wire code of a
        /// supported language is accepted, anything else reads as <c>auto</c>.</summary>
        public static string DecodeIncoming(string raw)
        {
            // Null or whitespace means there is no incoming language, which is different from
            // "auto".
            if (string.IsNullOrEmpty(raw = raw?.Trim()))
            {
                return null;
            }

            // Case is ignored on input, but the table's spelling is returned. For example "PT-br"
            // gives "pt-BR" when that code is listed.
            return !IncomingRe.IsMatch(raw) || raw.Equals("auto", StringComparison.OrdinalIgnoreCase)
                ? "auto"
                : CallTranslateLanguages.All.FirstOrDefault(l => l.Code.Equals(raw, StringComparison.OrdinalIgnoreCase))?.Code
                    ?? "auto";
        }

        /// <summary>Which <i>kind</i> of line the incoming language is, with the
        /// language's display name when one is known.</summary>
        public static (string Key, string Name)? IncomingHint(string decoded, string ui) =>
            decoded is null
                ? null
                : CallTranslateLanguages.ByCode(decoded) is { } lang && decoded != "auto"
                    ? ("CtrIncomingLang", DisplayName(lang, ui))
                    : ("CtrIncomingAuto", null);

        // ---- cost ---------------------------------------------------------

        /// <summary>"$1.42", or <c>null</c> for an absent figure. Always a period.</summary>
        public static string Price(double? usd) =>
            usd is { } u ? "$" + u.ToString("0.00", CultureInfo.InvariantCulture) : null;

        // ---- the service message ----------------------------------------

        /// <summary>The text key for a failed request; an unavailable service is
        /// explained by the reason the host gave, when it is a known one.</summary>
        public static string MessageKey(PhoneApiException x)
        {
            // A missing exception or an offline failure gets the generic key, whatever its code.
            if (x is null || x.Offline)
            {
                return "CtrFailed";
            }

            if (x.Code != "translate_unavailable")
            {
                // Every other code is mapped by the model.
                return PhoneTranslateModel.ErrorKey(x.Code);
            }

            // Only an object body is read. Any other body gives no reason.
            var reason = x.Body is { ValueKind: JsonValueKind.Object } body
                ? PhoneJson.Str(body, "reason")
                : null;
            // A known reason without its own label still gets the generic unavailable key.
            return PhoneTranslateReasons.Of(reason) is { } r
                ? PhoneTranslateReasons.LabelKey(r) ?? "CtrUnavailable"
                : "CtrUnavailable";
        }
    }
}
