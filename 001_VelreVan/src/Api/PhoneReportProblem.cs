/*
 * Holds one reported problem and picks its evidence in a requested language: exact key, then
 * primary subtag, then "en", then the first entry, and finally the plain Evidence string. Equality
 * compares the language texts entry by entry rather than by reference.
 */
using System.Collections.Generic;
using System.Linq;

namespace VelreVan.Api {

    public sealed record PhoneReportProblem(
        string Code,
        string Severity,
        string? Side = null,
        string? Source = null,
        string? Evidence = null,
        IReadOnlyDictionary<string, string>? EvidenceText = null) {

        public static bool IsLangKey(string key) =>
            System.Text.RegularExpressions.Regex.IsMatch(key, "^[a-z]{2,3}([-_][A-Za-z0-9]{2,8})?$");

        static readonly IReadOnlyDictionary<string, string> Empty = new Dictionary<string, string>();

        /// <summary>
        /// Takes the part before the first hyphen or underscore, lowercased, so "pt_BR" gives "pt".
        /// </summary>
        internal static string PrimaryLang(string l) => l.ToLowerInvariant().Split('-', '_')[0];

        public string? EvidenceFor(string lang) => PickLangText(EvidenceText, lang) ?? Evidence;

        public static string? PickLangText(IReadOnlyDictionary<string, string>? byLang, string lang) {
            if (byLang is null || byLang.Count == 0) return null;
            if (!string.IsNullOrEmpty(lang)) {
                if (byLang.TryGetValue(lang, out var direct)) return direct;
                // The primary-subtag fallback lets "fr-CA" find a "fr" or "fr-FR" entry. When
                // several entries match, the dictionary's enumeration order decides which one is
                // used.
                var n = PrimaryLang(lang);
                foreach (var kv in byLang) {
                    if (PrimaryLang(kv.Key) == n) return kv.Value;
                }
            }
            return byLang.TryGetValue("en", out var en) ? en : byLang.Values.First();
        }

        public bool Equals(PhoneReportProblem? o) =>
            o is not null && Code == o.Code && Severity == o.Severity && Side == o.Side
            && Source == o.Source && Evidence == o.Evidence
            && (EvidenceText ?? Empty).Count == (o.EvidenceText ?? Empty).Count
            && (EvidenceText ?? Empty).All(kv => (o.EvidenceText ?? Empty).TryGetValue(kv.Key, out var b) && b == kv.Value);

        /// <summary>
        /// Hashes only the text count, not the entries, so it stays consistent with the
        /// entry-by-entry Equals.
        /// </summary>
        public override int GetHashCode() => System.HashCode.Combine(
            Code, Severity, Side, Source, Evidence, (EvidenceText ?? Empty).Count);
    }
}
