using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Garvora.Peer;

/// <summary>
/// Узкая защита и канонический JSON. Сбой parse падает вызывающей границей; write
/// лишь сериализует уже валидированную модель. Portable значения возвращаются как
/// <c>Dictionary&lt;string,object?&gt;</c>, без System.Text.Json наружу.
/// </summary>
public static class PJson
{
    private static readonly JsonWriterOptions WriterOptions = new()
    {
        // Совпадает с Node JSON.stringify: «/» и не-ASCII не экранируются.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// Только объект верхнего уровня; сбой → null (вызывающий сам кладёт p2p/parse).
    public static Dictionary<string, object?>? ParseObject(string text)
    {
        try
        {
            // Nesting deeper than 32 levels fails parsing, which is caught below and becomes null.
            using var doc = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 32 });
            return doc.RootElement.ValueKind == JsonValueKind.Object
                ? (Dictionary<string, object?>)Convert(doc.RootElement)!
                : null;
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            return null;
        }
    }

    private static object? Convert(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Object => e.EnumerateObject()
            .Aggregate(new Dictionary<string, object?>(StringComparer.Ordinal), (d, p) =>
            {
                d[p.Name] = Convert(p.Value);
                return d;
            }),
        JsonValueKind.Array => e.EnumerateArray().Select(Convert).ToList(),
        JsonValueKind.String => e.GetString(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        // ECMA/Node numbers are IEEE doubles. Keep that portable model: oversized
        // integer spellings become finite numbers rather than port-specific
        // OverflowException; real JsonDocument still owns syntax failures.
        JsonValueKind.Number => e.TryGetInt64(out var i) ? (object)i : e.GetDouble(),
        _ => null
    };

    /// Каноничный compact JSON. Сбой сериализации – исключение.
    public static string Encode(object? v)
    {
        using var mem = new MemoryStream();
        // The writer must be disposed, and so flushed, before the stream is read; otherwise output
        // can be cut off.
        using (var w = new Utf8JsonWriter(mem, WriterOptions))
            Write(w, v);
        return Encoding.UTF8.GetString(mem.ToArray());
    }

    private static void Write(Utf8JsonWriter w, object? v)
    {
        switch (v)
        {
            case null:
                w.WriteNullValue();
                // A null array element is written as null. Only object fields are skipped.
                break;
            case string s:
                w.WriteStringValue(s);
                break;
            case bool b:
                w.WriteBooleanValue(b);
                break;
            case int i:
                w.WriteNumberValue(i);
                break;
            case long l:
                w.WriteNumberValue(l);
                break;
            case double d:
                // Node JSON.stringify пишет 3.0 как «3». Целые — без разделителя.
                if (double.IsFinite(d) && d == Math.Floor(d) && Math.Abs(d) < 1e15)
                    w.WriteNumberValue((long)d);
                else if (double.IsFinite(d))
                    w.WriteNumberValue(d);
                else
                    w.WriteNullValue();
                break;
            // This case must stay ahead of the IEnumerable case, because dictionaries are
            // enumerable too.
            case IEnumerable<KeyValuePair<string, object?>> o:
                w.WriteStartObject();
                foreach (var (k, val) in o)
                {
                    if (val is null)
                        continue; // null-поле не сериализуется, как undefined у Node
                    w.WritePropertyName(k);
                    Write(w, val);
                }

                w.WriteEndObject();
                break;
            // Strings are enumerable, so the string case above has to come first.
            case System.Collections.IEnumerable seq: // List<object?> из parse, как в Node — массив
                w.WriteStartArray();
                foreach (var item in seq)
                    Write(w, item);
                w.WriteEndArray();
                break;
            default:
                // Any other type is written as an invariant-culture string, so decimal 1.5 becomes
                // "1.5" in quotes.
                w.WriteStringValue(System.Convert.ToString(v, CultureInfo.InvariantCulture));
                break;
        }
    }

    /// <summary>
    /// Словарь из пар; повторный ключ перезаписывает прежнее значение.
    /// null-значения сохраняются и выпадают лишь при Encode.
    /// </summary>
    public static Dictionary<string, object?> Obj(params (string, object?)[] kv)
    {
        var d = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var (k, v) in kv)
            d[k] = v;

        return d;
    }
}
