namespace VelreVan.Intercom
{

	/// <summary>Guest Speaks-language policy — a
	/// PURE projection over the one catalog (<see cref="IntercomLang"/>, the
	/// <c>{DEVICE:intercom/locales.json}</c> <c>locales[]</c> codes). No I/O, no
	/// view strings, no state.
	///
	/// <para><b>Quick row</b> (<see cref="Quick"/>): point default → up to
	/// <see cref="QuickRecentMax"/> recents → the country table's head →
	/// the UI language → the country table's tail → the catalog in its own
	/// order, skipping base languages already on the row. One ordered list,
	/// cap <see cref="QuickMax"/> (default 8, design cap ≤12, NOT
	/// cross-runtime-twinned).</para>
	/// </summary>
	public static class IntercomGuestLangs
	{
		// ---- Quick-row tuning (NOT cross-runtime-twinned — one catalog,
		// one VM, one activity; the ONLY cross-runtime contract is
		// scripts/locale-map.json) ----
		/// <summary>Quick-row max entries (default; design cap ≤12).</summary>
		public const int QuickMax = 8;
		/// <summary>Quick-row hard cap.</summary>
		public const int QuickLimit = 12;
		/// <summary>Max recents promoted to the front of the quick row.</summary>
		public const int QuickRecentMax = 3;
		/// <summary>Oldest-first trim keeps the newest N recents.</summary>
		public const int RecentKeep = 5;
		/// <summary>Screensaver invite label rotation, ms.</summary>
		public const int InviteRotateMs = 3000;
		/// <summary>Screensaver invite label cap.</summary>
		public const int InviteMax = 4;

		/// <summary>Bare-language aliases → the catalog's regional codes
		/// (device side, PROJECT_CONSTANTS): a legacy stored <c>no</c>/<c>iw</c>/
		/// <c>in</c>/<c>tl</c> resolves to the catalog entry instead of falling
		/// through to English once the picker is catalog-bound.</summary>
		private static readonly (string From, string To)[] Aliases =
		{
			("no", "nb"), ("iw", "he"), ("in", "id"), ("tl", "fil"),
		};

		/// <summary>
		/// Splits on '-' only, so callers replace '_' first. "zh-Hant" gives "zh" and "PT-br" gives
		/// "pt". The code must be non-null.
		/// </summary>
		private static string BaseOf(string code) => code.Split('-')[0].ToLowerInvariant();

		/// <summary>A code → this catalog's CODE (alias-aware, then
		/// <see cref="IntercomLang.Match"/>); <c>null</c> = unresolvable — the
		/// server's invariant is that every on-device lang IS a catalog code.</summary>
		public static string CatalogLang(string code, IReadOnlyList<string> known)
		{
			if (code == null) { return null; }
			// Underscore forms such as "pt_BR" are matched as "pt-BR".
			var norm = code.Trim().Replace('_', '-');
			// The code itself is tried first; an alias is consulted only when it does not resolve,
			// and never for an empty code.
			var matched = IntercomLang.Match(norm, known);
			if (matched != null) { return matched; }
			if (norm.Length == 0) { return null; }
			var baseLang = BaseOf(norm);
			foreach (var (from, to) in Aliases)
			{
				// Only the base language is aliased, so "iw-IL" resolves through "he". The first
				// matching alias decides, and its Match result is returned even when null.
				if (from == baseLang) { return IntercomLang.Match(to, known); }
			}
			return null; // unknown
		}

		/// <summary>Build the guest Speaks quick row (point default → recents →
		/// country head → UI language → country tail → catalog) → one ordered
		/// list without duplicates. At most <paramref name="max"/> (clamped to
		/// [1, <see cref="QuickLimit"/>]) entries; codes that do not resolve
		/// against <paramref name="known"/> are skipped. Pure and deterministic.</summary>
		public static IReadOnlyList<string> Quick(string pointDefault,
			IReadOnlyList<string> recent, string country, string uiLang,
			IReadOnlyList<string> known, int max = QuickMax)
		{
			// Clamp to [1, QuickLimit]: max 0 gives one entry and max 20 gives twelve. Example,
			// with each code matching itself in known: point "de", no recents, country "PL", UI
			// "en" gives de, pl, en, uk, ru, be, cs, lt. The table's own "en" and "de" are dropped
			// as repeats.
			int n = Math.Max(1, Math.Min(QuickLimit, max));
			var outList = new List<string>();
			// pointDefault → recents → country head → UI → country tail → catalog
			bool Add(string code) { if (outList.Count < n && CatalogLang(code, known) is { } l && !outList.Contains(l)) { outList.Add(l); return true; } return false; }
			Add(pointDefault);
			int k = 0;
			// Only recents that actually land count toward QuickRecentMax, so unresolvable or
			// repeated ones do not use up a slot. recent must be non-null.
			foreach (var recentCode in recent) { if (k >= QuickRecentMax) { break; } if (Add(recentCode)) { k++; } }
			// country table head, then the UI language, then the table's tail
			var country4 = IntercomGuestLangs.TableOf(country);
			if (country4 is { Length: > 0 }) { Add(country4[0]); }
			Add(uiLang);
			if (country4 != null) { foreach (var code in country4.Skip(1)) { Add(code); } }
			// The catalog fill skips any base already on the row, so with "pt-BR" present "pt-PT"
			// is skipped. The earlier steps have no base check, so the PT table can still place
			// both.
			foreach (var lang in known) { if (outList.Count >= n) { break; } if (!outList.Any(c => BaseOf(c) == BaseOf(lang))) { Add(lang); } }
			return outList;
		}

		/// <summary>The country's table (<c>null</c> when unknown);
		/// <see cref="Quick"/> splits head/tail around the UI language.</summary>
		private static string[] TableOf(string country) =>
			country is { Length: > 0 } && CountryGuestLangs.TryGetValue(country.Trim().ToUpperInvariant(), out var table)
				? table : null;

		/// <summary>Recents trim: chosen → front, dedupe → keep the
		/// newest <paramref name="keep"/> (default <see cref="RecentKeep"/>,
		/// oldest-first removal). Per-platform Prefs constant — NOT twinned.</summary>
		public static IReadOnlyList<string> PushRecent(IReadOnlyList<string> recent, string lang, int keep = RecentKeep)
			=> [.. new[] { lang }.Concat(recent.Where(r => r != lang)).Take(Math.Max(0, keep))];

		/// <summary>Catalog code → the app's <c>Ic.locales</c> UI-locale
		/// code, else <c>null</c> (caller keeps its current/English invite).
		/// An exact match wins; otherwise the base language is looked up
		/// through its legacy alias.</summary>
		public static string UiLangFor(string lang, IReadOnlyList<string> uiLocales)
		{
			if (lang == null) { return null; }
			var norm = lang.Trim().Replace('_', '-');
			if (norm.Length == 0) { return null; }
			if (IntercomLang.Match(norm, uiLocales) is { } exact) { return exact; }
			var baseLang = BaseOf(norm);
			foreach (var (from, to) in Aliases)
			{
				// Reverse alias: a catalog "nb" looks for the legacy "no" in uiLocales, and that
				// Match result is returned even when null.
				if (to.Equals(baseLang, System.StringComparison.OrdinalIgnoreCase))
				{
					return IntercomLang.Match(from, uiLocales);
				}
			}
			return null;
		}

		/// <summary>The kiosk chip's TEXT contract,
		/// one pure place: which BCP-47 code a kiosk's rendered chat text must
		/// use (same detect/chip/modal source → same target as the guest row).
		/// <c>null</c> for <c>manual</c> — "keep the displayed original as is"
		/// is a RUNTIME behavior (the original is rendered), not a language.</summary>
		public static string KioskTextLang(string chosenLang, string chosenSource,
			string detected, string pointDefault, IReadOnlyList<string> uiLocales)
		{
			// The kiosk is the POINT's face: a target language that has no UI
			// locale falls back to English — never the OS reader's language.
			if (IntercomLang.GuestTarget(chosenLang, chosenSource, detected, pointDefault) is not var (lang, _))
			{
				// When GuestTarget yields no target, there is no language to force on the text.
				return null;
			}
			// English fallback. This is still null when uiLocales has no English match.
			return UiLangFor(lang, uiLocales) ?? IntercomLang.Match("en", uiLocales);
		}

		/// <summary>getRotatingLanguages analogue — the
		/// screensaver's rotating INVITE lang codes (UI-resolvable, at most
		/// <paramref name="max"/>, clamped to at least 1): point default, then
		/// the country table, each resolved to a UI locale; English is always
		/// included, replacing the last entry when the list is full.
		/// Callers rotate over it on <see cref="InviteRotateMs"/> (the
		/// device twin of kiosk languageRotator.js, VMs own the timer).</summary>
		public static IReadOnlyList<string> Invite(string pointDefault, string country,
			IReadOnlyList<string> uiLocales, int max = InviteMax)
		{
			// Only a lower bound here, unlike the [1, QuickLimit] clamp in Quick.
			int n = Math.Max(1, max);
			var outList = new List<string>();
			// The point default comes first, then the country table. A null or unknown country
			// leaves only the point default.
			foreach (var code in new[] { pointDefault }.Concat(TableOf(country) ?? Array.Empty<string>()))
			{
				if (outList.Count >= n) { break; }
				// Codes without a UI locale are skipped, and two codes that map to one UI locale
				// appear once.
				if (UiLangFor(code, uiLocales) is { } ui && !outList.Contains(ui)) { outList.Add(ui); }
			}
			if (IntercomLang.Match("en", uiLocales) is { } en && !outList.Contains(en))
			{
				if (outList.Count < n) { outList.Add(en); }
				else { outList[n - 1] = en; }
			}
			return outList;
		}

		/// <summary>COUNTRY_KIOSK_LANGS (kiosk/kiosk_lang_data.mjs)
		/// carried BCP-47-mapped (locale-map.json:
		/// zh-CN→zh-Hans, zh-TW→zh-Hant, pt-BR/pt-PT distinct; no PUBLIC
		/// country differs). Head = country label's language, tail = the
		/// country's labels minus the already-added head. Entries are NOT
		/// filtered against any language list here; callers resolve them.</summary>
		public static IReadOnlyDictionary<string, string[]> CountryGuestLangs
			{ get; } = new Dictionary<string, string[]>(System.StringComparer.Ordinal)
		{
			["AE"] = new[] { "ar", "en", "hi", "ur", "ru", "zh-Hans", "fil", "fr" },
			["AL"] = new[] { "sq", "en", "it", "de", "pl", "fr", "el", "cs" },
			["AM"] = new[] { "hy", "ru", "en", "fa", "ar", "fr", "ka", "zh-Hans" },
			["AZ"] = new[] { "az", "ru", "en", "tr", "ar", "fa", "ka", "hi" },
			["BR"] = new[] { "pt-BR", "en", "es", "fr", "de", "it", "zh-Hans", "ja" },
			["CN"] = new[] { "zh-Hans", "en", "zh-Hant", "ko", "ja", "ru", "fr", "de" },
			["CY"] = new[] { "el", "en", "ru", "he", "uk", "de", "ar", "tr" },
			["DE"] = new[] { "de", "en", "tr", "ar", "pl", "ru", "uk", "fr" },
			["EG"] = new[] { "ar", "en", "ru", "de", "it", "fr", "zh-Hans", "pl" },
			["ES"] = new[] { "es", "en", "fr", "de", "it", "pt-PT", "nl", "ca" },
			["FR"] = new[] { "fr", "en", "es", "de", "it", "ar", "zh-Hans", "pt-PT" },
			["GB"] = new[] { "en", "pl", "es", "fr", "ar", "hi", "zh-Hans", "ur" },
			["GE"] = new[] { "ka", "en", "ru", "tr", "hy", "az", "he", "ar" },
			["GR"] = new[] { "el", "en", "de", "fr", "it", "bg", "ro", "sq" },
			["ID"] = new[] { "id", "en", "zh-Hans", "ms", "ja", "ko", "ar", "nl" },
			["IL"] = new[] { "he", "en", "ru", "ar", "fr", "es", "uk", "am" },
			["IN"] = new[] { "hi", "en", "bn", "ta", "te", "mr", "gu", "ur" },
			["IT"] = new[] { "it", "en", "de", "fr", "es", "zh-Hans", "pl", "ru" },
			["JP"] = new[] { "ja", "en", "zh-Hans", "ko", "zh-Hant", "th", "vi", "fr" },
			["KR"] = new[] { "ko", "en", "zh-Hans", "ja", "vi", "th", "ru", "zh-Hant" },
			["KZ"] = new[] { "kk", "ru", "en", "zh-Hans", "uz", "tr", "ko", "de" },
			["ME"] = new[] { "sr", "en", "ru", "uk", "de", "tr", "sq", "fr" },
			["MX"] = new[] { "es", "en", "fr", "de", "pt-BR", "zh-Hans", "ko", "ja" },
			["MY"] = new[] { "ms", "en", "zh-Hans", "ta", "ar", "id", "ja", "ko" },
			["PL"] = new[] { "pl", "en", "uk", "de", "ru", "be", "cs", "lt" },
			["PT"] = new[] { "pt-PT", "en", "es", "fr", "de", "pt-BR", "it", "nl" },
			["RU"] = new[] { "ru", "en", "zh-Hans", "uz", "kk", "hy", "az", "ar" },
			["SA"] = new[] { "ar", "en", "ur", "hi", "bn", "fil", "id", "tr" },
			["TH"] = new[] { "th", "en", "zh-Hans", "ru", "ko", "ja", "de", "hi" },
			["TR"] = new[] { "tr", "en", "ru", "de", "ar", "fa", "uk", "pl" },
			["UA"] = new[] { "uk", "ru", "en", "pl", "de", "tr", "ro", "he" },
			["US"] = new[] { "en", "es", "zh-Hans", "fr", "ar", "hi", "ko", "vi" },
			["UZ"] = new[] { "uz", "ru", "en", "tr", "zh-Hans", "kk", "ko", "ar" },
			["VN"] = new[] { "vi", "en", "ko", "zh-Hans", "ru", "ja", "fr", "th" },
		};
	}
}
