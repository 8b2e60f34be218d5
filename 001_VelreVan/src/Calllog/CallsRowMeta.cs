namespace VelreVan.Calllog;

/// <summary>Строка ИСТОРИЯ: первая строчка, затем длительность через неразрывный разделитель «·».</summary>
public static class CallsRowMeta
{
    public const char Nbsp = '\u00A0'; // чтобы при переносе строки «· 16:14» не отрывалось от текста перед ним

    /// <param name="meta">Первая строчка.</param>
    /// <param name="duration">Длительность, добавляемая суффиксом.</param>
    public static string Join(string meta, string duration) {
        if (string.IsNullOrWhiteSpace(duration)) return meta; // нечего добавлять
        var d = duration.Trim().Replace(' ', Nbsp); // пробелы внутри длительности — неразрывные
        // An empty meta yields the duration alone, with no leading separator.
        return string.IsNullOrWhiteSpace(meta) ? d : meta.TrimEnd() + Nbsp + "·" + Nbsp + d;
    }
}
