using System.Linq;
using VelreVan.Api;

namespace VelreVan.Calls;

// Предложение выбора линии для внешнего номера: Choose — список выбираемых
// линий (линия по умолчанию первой), Pending — выбор станет доступен позже,
// None — ничего не показываем.
public static class CallVia
{
    public enum OfferKind { None, Choose, Pending }

    public static (OfferKind Kind, System.Collections.Generic.IReadOnlyList<PhoneLine> Lines) Offer(
        PhoneMyLines? lines, string number)
    {
        // A null line set or a number that is not external yields None with an empty list, so
        // callers never get a null list.
        if (lines == null || !IsExternal(number)) return (OfferKind.None, System.Array.Empty<PhoneLine>());
        if (lines.Choice && lines.LineList.Count > 1)
        {
            // Lines whose Via matches the default line come first and the rest keep their order;
            // the Selectable filter runs after ordering, so a non-selectable default line is
            // dropped rather than moved.
            var listed = lines.LineList
                .Where(l => l.Via == lines.DefaultLine?.Via)
                .Concat(lines.LineList.Where(l => l.Via != lines.DefaultLine?.Via))
                .Where(lines.Selectable).ToList();
            return (OfferKind.Choose, listed);
        }
        // Choice with one line or fewer falls through here, so a pending choice can still be
        // offered.
        if (!lines.ChoicePending) return (OfferKind.None, System.Array.Empty<PhoneLine>());
        return (OfferKind.Pending, System.Array.Empty<PhoneLine>());
    }

    // Заголовок звонка с выбранной линией; без via заголовков нет.
    public const string Header = "X-Garvora-Via";
    public static System.Collections.Generic.IReadOnlyList<(string, string)> Headers(string via)
        => string.IsNullOrWhiteSpace(via) ? System.Array.Empty<(string, string)>() : new[] { (Header, via.Trim()) };

    // Внешний номер: без '*', '#', '@' и "sip:"; с '+' от 5 цифр, иначе от 7.
    public static bool IsExternal(string number)
    {
        var t = (number ?? "").Trim();
        // Star and hash codes, SIP URIs and addresses with '@' are never external; only ASCII
        // digits are counted, so "+1 (555) 01" has 6 digits and passes through the plus rule.
        if (t.Length == 0 || t.Contains('*') || t.Contains('#') || t.StartsWith("sip:", System.StringComparison.OrdinalIgnoreCase) || t.Contains('@')) return false;
        int n = t.Count(char.IsAsciiDigit);
        // With '+' five digits are enough, e.g. "+12345"; without it "1234567" is the shortest
        // accepted.
        return (t.StartsWith('+') && n >= 5) || n >= 7;
    }
}
