namespace VelreVan.Calllog;

/// <summary>Парсинг ОДНОГО поля ввода: номер (3+ цифры, только цифры и разделители) уходит
/// `phone`, текст (2+ символов после trim) — `q`. Более короткий ввод не уходит вовсе.</summary>
public static class CallSearch
{
    public const int MinDigits = 3, MinText = 2, MaxText = 200;

    /// <summary>Короткий ввод (меньше MinDigits цифр или MinText символов) — не поиск.
    /// Ввод длиннее MaxText обрезается.</summary>
    public static Parsed Parse(string input)
    {
        var q = (input ?? "").Trim();
        if (q.Length == 0) return new Parsed.None(Short: false);
        // The input is cut before it is classified, so digits and separators are checked only in
        // the first 200 characters.
        if (q.Length > MaxText) q = q[..MaxText];
        var digits = new string(q.Where(char.IsAsciiDigit).ToArray());
        // Цифры ⇒ номер, только если кроме цифр есть лишь разделители; иначе — текст.
        if (q.All(c => char.IsAsciiDigit(c) || c is ' ' or '(' or ')' or '+' or '-' or '.')) return digits.Length < MinDigits ? new Parsed.None(Short: true) : new Parsed.Number(digits);
        // ListQ is null above CloudMaxQ (100), while Value keeps the whole term of up to 200
        // characters.
        return q.Length < MinText ? new Parsed.None(Short: true) : new Parsed.Text(q, q.Length <= PaCallsQuery.CloudMaxQ ? q : null);
    }

    /// <summary>Телефоны контактов, чьё имя содержит терм (без учёта регистра); дубли по цифрам
    /// отбрасываются, номера без цифр пропускаются.</summary>
    public static IReadOnlyList<string> NamePhones(string q, IEnumerable<(string Name, IEnumerable<string> Phones)> book)
    {
        var acc = new List<string>(); var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (name, phones) in book)
        {
            // An empty q matches every name.
            if (!name.Contains(q, StringComparison.CurrentCultureIgnoreCase)) continue;
            foreach (var p in phones)
            {
                var digits = new string((p ?? "").Where(char.IsAsciiDigit).ToArray());
                // The first spelling wins: "8 (1) 2" and "812" share the digits 812, so only the
                // first is returned, as written.
                if (digits.Length != 0 && seen.Add(digits)) acc.Add(p!);
            }
        }
        return acc;
    }

    public abstract record Parsed
    {
        private Parsed() { }

        public sealed record None(bool Short) : Parsed;
        public sealed record Number(string Digits) : Parsed;
        /// <param name="ListQ">Полный терм как `q` для журнала — null при переполнении.</param>
        public sealed record Text(string Value, string? ListQ) : Parsed;
    }
}
