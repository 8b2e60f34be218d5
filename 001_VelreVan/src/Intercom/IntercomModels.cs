using System.Text.Json;

namespace VelreVan.Intercom;

/// <summary>
/// Строка ленты живого звонка: оригинал и перевод одного сегмента (их пишут
/// независимо). Mine — реплика своей стороны; Original — сегмент помечен
/// оригиналом. Порядок добавления = порядок отображения.
/// </summary>
public sealed record IntercomLine(bool Mine, int Seg,
    string Source, string Translated, string? Lang)
{
    public bool Original { get; init; }
}

/// <summary>
/// Клиентская лента реплик: оригинал и перевод пишутся независимо, перевод
/// может прийти позже — строки сводятся по стороне и сегменту.
/// </summary>
public sealed class IntercomFeed
{
    public const int Max = 60;

    private readonly List<IntercomLine> _lines = new();
    public IReadOnlyList<IntercomLine> Lines => _lines;

    /// translated — text является переводом, иначе оригиналом.
    public void Add(bool mine, bool translated, int seg, string text, string? lang)
    {
        // Empty text never creates or changes a line.
        if (text.Length == 0) return;
        // Matches the newest line of the same side and segment, so a reused Seg merges into the
        // latest one.
        int idx = _lines.FindLastIndex(l => l.Mine == mine && l.Seg == seg);
        if (idx < 0)
        {
            _lines.Add(new IntercomLine(mine, seg,
                Source: translated ? "" : text,
                Translated: translated ? text : "", lang));
            // Capped at Max 60; the oldest line is dropped, including one whose translation may
            // still arrive.
            if (_lines.Count > Max) _lines.RemoveAt(0);
            return;
        }
        IntercomLine cur = _lines[idx];
        // Lang changes only when a translation brings one.
        _lines[idx] = translated
            ? cur with { Translated = Join(cur.Translated, text), Lang = lang ?? cur.Lang }
            : cur with { Source = Join(cur.Source, text) };
    }

    public void Clear() => _lines.Clear();

    /// Метит сегмент оригинальным; если строки ещё нет — добавляет пустую
    /// строку с меткой.
    public void MarkOriginal(bool mine, int seg)
    {
        int idx = _lines.FindLastIndex(l => l.Mine == mine && l.Seg == seg);
        if (idx >= 0) _lines[idx] = _lines[idx] with { Original = true };
        else
        {
            // A placeholder, so text arriving later merges into a line that is already marked.
            _lines.Add(new IntercomLine(mine, seg, "", "", null) { Original = true });
            if (_lines.Count > Max) _lines.RemoveAt(0);
        }
    }

    /// <summary>
    /// The first piece loses leading spaces and later pieces append as is: "" + " Hi" → "Hi", then
    /// + " there" → "Hi there".
    /// </summary>
    private static string Join(string a, string b) => a.Length == 0 ? b.TrimStart() : a + b;
}
