using System.Globalization;
using VelreVan.Api;

namespace VelreVan.Calls
{
    /// <summary>Текст для показа: ключ строки и аргументы подстановки.</summary>
    public sealed record PhoneText(string Key, IReadOnlyList<KeyValuePair<string, string>> Args)
    {
        public static PhoneText Of(string key, params (string, string)[] args) =>
            new(key, args.Select(a => new KeyValuePair<string, string>(a.Item1, a.Item2)).ToList());

        /// <summary>
        /// A missing name gives the default pair, so the result is null.
        /// </summary>
        public string? Arg(string name) => Args.FirstOrDefault(a => a.Key == name).Value;

        public bool Equals(PhoneText? other) =>
            other is not null && Key == other.Key && Args.SequenceEqual(other.Args);

        /// <summary>
        /// Kept consistent with Equals: the key plus the arguments in their order. Ordinal hashing,
        /// matching the == comparison.
        /// </summary>
        public override int GetHashCode() =>
            Args.Aggregate(Key.GetHashCode(StringComparison.Ordinal),
                (h, a) => HashCode.Combine(h, a.Key, a.Value));

        public override string ToString() =>
            Args.Count != 0
                ? $"{Key}({string.Join(", ", Args.Select(a => $"{a.Key}={a.Value}"))})"
                : Key;
    }

    /// <summary>Лист о записи разговора: что показать пользователю.</summary>
    public static class RecordSheet
    {
        public const int DefaultBeepSec = 15;

        /// <summary>
        /// Unknown or absent values fall back to the voice notice, and "none" shows the on-screen
        /// notice.
        /// </summary>
        public static RecordNotice NoticeOf(string raw) => raw switch
        {
            "none" or "screen" => RecordNotice.Screen,
            "voice" => RecordNotice.Voice,
            "beep" => RecordNotice.Beep,
            "consent" => RecordNotice.Consent,
            _ => RecordNotice.Voice,
        };

        /// <summary>
        /// Юрисдикция по коду страны или региона (например, RU или RU-MOW; несколько — через «+»):
        /// название страны и регион в скобках. null — кода нет.
        /// </summary>
        public static string? Jurisdiction(string? code, Func<string, string?> regionName)
        {
            var c = code?.Trim().ToUpperInvariant();
            // A code shorter than two characters counts as no jurisdiction.
            if (c is null or { Length: < 2 }) { return null; }
            // Parts shorter than two characters are dropped, and duplicates appear once after
            // uppercasing.
            var parts = c.Split('+').Select(p => p.Trim()).Where(p => p.Length >= 2)
                .Distinct().Select(one =>
                {
                    var dash = one.IndexOf('-');
                    var prefix = dash > 0 ? one[..dash] : one;
                    var name = regionName(prefix) ?? prefix;
                    // "RU-MOW" becomes the region name followed by "(MOW)". A trailing dash such
                    // as "RU-" gives only the name. An unknown prefix is shown as is.
                    return dash > 0 && dash < one.Length - 1
                        ? $"{name} ({one[(dash + 1)..]})" : name;
                }).ToList();
            return parts.Count > 0 ? string.Join(", ", parts) : null;
        }

        /// <summary>Строки листа о записи. date — форматирование даты «по состоянию на»; без него дата как есть.</summary>
        public static IReadOnlyList<PhoneText> Lines(
            PhoneRecordPolicy policy, Func<string, string?> regionName, Func<string, string>? date = null)
        {
            var lines = new List<PhoneText>();
            var jurisdiction = Jurisdiction(policy.Law?.Country, regionName);
            if (jurisdiction is not null)
            {
                // сначала юрисдикция, затем способ уведомления
                lines.Add(PhoneText.Of("RecordLawCountry", ("country", jurisdiction)));
            }
            lines.Add(NoticeOf(policy.Notice) switch
            {
                RecordNotice.Screen => PhoneText.Of("RecordNoticeScreen"),
                RecordNotice.Voice => PhoneText.Of("RecordNoticeVoice"),
                RecordNotice.Beep => PhoneText.Of("RecordNoticeBeep",
                    ("sec", (policy.BeepSec > 0 ? policy.BeepSec : DefaultBeepSec)
                        .ToString(CultureInfo.InvariantCulture))),
                _ => PhoneText.Of("RecordNoticeConsent"),
            });
            // An unknown law replaces the as-of date, and the two are never shown together.
            if (policy.Law is { Known: false })
            {
                lines.Add(PhoneText.Of("RecordLawUnknown"));
            }
            else if (policy.Law?.AsOf is { Length: > 0 } asOf)
            {
                lines.Add(PhoneText.Of("RecordLawAsOf", ("date", date is null ? asOf : date(asOf))));
            }
            return lines;
        }
    }

    /// <summary>
    /// Какой звонок записывать: на телефоне может идти несколько разговоров,
    /// свой ищем по номеру собеседника. Неоднозначно — null.
    /// </summary>
    public static class RecordMatch
    {
        public static PhoneRecordCall? Call(string number, int localTalking,
            IReadOnlyList<PhoneRecordCall> calls)
        {
            // единственный звонок и не больше одного локального разговора — он и есть
            if (calls.Count == 1 && localTalking <= 1) { return calls[0]; }
            var mine = Digits(number);
            if (mine.Length == 0) { return null; }
            // Exactly one match is required; two calls ending in the same seven digits give null.
            var match = calls.Where(c => Same(mine, Digits(c.PeerNumber ?? ""))).ToList();
            return match.Count == 1 ? match[0] : null;
        }

        internal static string Digits(string s) => new(s.Where(char.IsAsciiDigit).ToArray());

        // Номера сравниваются по последним семи цифрам (префиксы вроде +7 и 8 различаются);
        // короткие номера — только целиком.
        internal static bool Same(string a, string b)
        {
            if (a.Length == 0 || b.Length == 0) { return false; }
            // "+7 912 345 67 89" and "8 912 345 67 89" both end with 3456789 and so match. A
            // number of six digits or fewer must match exactly.
            return Math.Min(a.Length, b.Length) < 7 ? a == b : a[^7..] == b[^7..];
        }
    }
}
