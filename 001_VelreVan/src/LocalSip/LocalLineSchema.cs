/*
 * Validates line records, which are JSON objects, against a JSON schema embedded in the assembly,
 * and turns raw records into canonical form. Validate walks the value and the schema together
 * through the recursive ValidateNode and formats each (path, rule) pair as "rule:path". Normalize
 * layers explicit values over schema defaults, at the top level and one nested level down. Check
 * runs Validate and then adds errors and warnings that the schema cannot express. CheckRaw
 * normalizes first, so defaults take part in those checks.
 */
namespace VelreVan.LocalSip;

using System.Globalization;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

/// <summary>
/// Схема легко подходящей линии и её канонизация.
///
/// <para>Обязательные поля задают настоящую нужду исходящей линии;
/// директива дополнительных свойств отсутствует, чтобы
/// будущее расширение прошло старую схему, а не ломало её. Значения
/// по умолчанию подставляются <b>здесь</b>, а не потребителем —
/// поэтому любой продукт видит одну и ту же линию. Нормализация
/// одна для всех версий схемы: естественное обобщение появления поля
/// в новой версии.</para>
///
/// <para>Двигатель — внутреннее обобщение: подмножество стандарта
/// 2020-12 ровно настолько, сколько писала схема (type/enum/const,
/// границы и кратность по строкам, items, required, properties,
/// условное if/then), ошибки — с телом пути и правила для перевода.</para>
/// </summary>
public static class LocalLineSchema
{
    /// <summary>
    /// The resource is read and parsed once, on first access to Schema. With this Lazy constructor,
    /// an exception thrown while reading or parsing is cached and rethrown on every later access.
    /// </summary>
    private static readonly Lazy<JsonObject> SchemaLazy = new(() =>
    {
        using Stream s = Assembly.GetExecutingAssembly()!
            .GetManifestResourceStream("VelreVan.local-line.schema.json")
            ?? throw new InvalidOperationException("ресурс local-line.schema.json не встроен");
        // The cast throws if the schema's root is not a JSON object.
        return (JsonObject)JsonNode.Parse(s)!;
    });

    public static JsonObject Schema => SchemaLazy.Value;

    /// <summary>
    /// Each pair is rendered rule first, so a root value of the wrong type gives "type:$".
    /// </summary>
    public static List<string> Validate(JsonNode? value) =>
        [.. ValidateNode(value, Schema, "$").Select(e => $"{e.Item2}:{e.Item1}")];

    /// <summary>Рекурсивная проверка узла по подсхеме; ошибки — пары (путь, правило).</summary>
    private static List<(string, string)> ValidateNode(JsonNode? value, JsonObject schema, string path)
    {
        List<(string, string)> errs = [];
        void Fail(string rule) => errs.Add((path, rule));

        // const and enum are checked before type and do not stop evaluation, so a wrong-typed
        // value can report const or enum as well as type.
        if (schema["const"] is { } c && !JsonNode.DeepEquals(value, c)) { Fail("const"); }
        if (schema["enum"] is JsonArray es && !es.Any(e => JsonNode.DeepEquals(e, value)))
        { Fail("enum"); }

        // On a type mismatch, the keywords for the actual kind are skipped, because they would
        // only add noise.
        if (schema["type"] is { } t && !TypeOk(value, t))
        {
            Fail("type");
            return errs;
        }

        // Booleans and null match no case, so only const, enum and type apply to them.
        switch (value)
        {
            case JsonValue v when v.GetValueKind() == System.Text.Json.JsonValueKind.String:
                string s = v.GetValue<string>();
                // Counts text elements, so "e" followed by a combining accent has length 1,
                // although the string holds 2 chars.
                int n = new StringInfo(s).LengthInTextElements;    // набранные символы, не байты
                if (Int(schema, "minLength") is { } mn && n < mn) { Fail("minLength"); }
                if (Int(schema, "maxLength") is { } mx && n > mx) { Fail("maxLength"); }
                // Regex.IsMatch is unanchored, so the pattern may match anywhere unless it carries
                // ^ and $ itself.
                if (schema["pattern"]?.GetValue<string>() is { } pat
                    && !Regex.IsMatch(s, pat, RegexOptions.CultureInvariant)) { Fail("pattern"); }
                // Only the date-time format is enforced, and only its shape: seconds are required,
                // fractions are optional, and the offset must be Z or ±hh:mm.
                if (schema["format"]?.GetValue<string>() == "date-time" && !DateTime.IsMatch(s))
                { Fail("format"); }
                break;
            case JsonValue v when v.GetValueKind() == System.Text.Json.JsonValueKind.Number:
                double d = Dbl(v);
                if (Num(schema, "minimum") is { } lo && d < lo) { Fail("minimum"); }
                if (Num(schema, "maximum") is { } hi && d > hi) { Fail("maximum"); }
                break;
            case JsonArray arr:
                if (Int(schema, "minItems") is { } mic && arr.Count < mic) { Fail("minItems"); }
                // Items are compared by their serialized text, so [1,1] fails and [1,2] passes.
                if (schema["uniqueItems"]?.GetValue<bool>() == true
                    && arr.Select(x => x?.ToJsonString() ?? "null").Distinct().Count() != arr.Count)
                { Fail("uniqueItems"); }
                if (schema["items"] is JsonObject items)
                {
                    for (int i = 0; i < arr.Count; i++)
                    {
                        // Element errors carry the index in their path, so the third item of a
                        // root array reports "$[2]".
                        errs.AddRange(ValidateNode(arr[i], items, $"{path}[{i}]"));
                    }
                }

                break;
            case JsonObject o:
                if (schema["required"] is JsonArray req)
                {
                    foreach (string r in req.Select(x => x!.GetValue<string>()))
                    {
                        // A missing key is reported at the child path, such as "$.x", not at the
                        // object itself.
                        if (!o.ContainsKey(r)) { errs.Add(($"{path}.{r}", "required")); }
                    }
                }

                JsonObject? props = schema["properties"] as JsonObject;
                // Only a literal false closes the object. A schema-valued additionalProperties is
                // ignored, and keys outside properties then go unchecked.
                bool closed = schema["additionalProperties"] is JsonValue ap
                              && ap.GetValueKind() == System.Text.Json.JsonValueKind.False;
                foreach (var kv in o)
                {
                    if (props?[kv.Key] is JsonObject ps)
                    {
                        errs.AddRange(ValidateNode(kv.Value, ps, $"{path}.{kv.Key}"));
                    }
                    else if (closed)
                    {
                        errs.Add(($"{path}.{kv.Key}", "additionalProperties"));
                    }
                }

                // The if branch is evaluated on the same object, and its errors are discarded.
                // then applies only when if yields none. else is not supported.
                if (schema["if"] is JsonObject ifs && ValidateNode(o, ifs, path).Count == 0
                    && schema["then"] is JsonObject then)
                {
                    errs.AddRange(ValidateNode(o, then, path));
                }

                break;
        }

        return errs;
    }

    private static bool TypeOk(JsonNode? v, JsonNode t)
    {
        // The number kind is decided by value, so 2.0 counts as "integer". Unrecognised kinds fall
        // back to "null".
        string actual = v is null ? "null"
            : v is JsonArray ? "array"
            : v is JsonObject ? "object"
            : v is JsonValue jv ? jv.GetValueKind() switch
            {
                System.Text.Json.JsonValueKind.String => "string",
                System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False => "boolean",
                System.Text.Json.JsonValueKind.Number =>
                    Dbl(jv) == Math.Floor(Dbl(jv)) ? "integer" : "number",
                _ => "null",
            }
            : "null";
        IEnumerable<string> allowed = t is JsonArray ta ? ta.Select(x => x!.GetValue<string>())
            : [t.GetValue<string>()];
        // "number" also admits integers, as JSON Schema requires.
        return allowed.Any(x => x == actual || (x == "number" && actual == "integer"));
    }

    /// <summary>
    /// The cast truncates, so a bound written as 2.9 acts as 2.
    /// </summary>
    private static int? Int(JsonObject o, string k) =>
        o[k] is JsonValue v ? (int)Dbl(v) : null;

    private static double? Num(JsonObject o, string k) => o[k] is JsonValue v ? Dbl(v) : null;

    /// <summary>
    /// Numbers are reparsed from their JSON text with the invariant culture, whatever their stored
    /// CLR type.
    /// </summary>
    private static double Dbl(JsonValue v) =>
        double.Parse(v.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture);

    /// <summary>
    /// Каноническая форма, записанная в файл: обязательное поле без
    /// явного значения получает значение по умолчанию, вложенный блок
    /// без обязательных полей — тоже. Явные значения
    /// перекрывают значения по умолчанию.
    /// </summary>
    public static JsonObject Normalize(JsonObject line)
    {
        // Assumes the schema root has a properties object. Otherwise the cast or the
        // null-forgiving access throws.
        JsonObject props = (JsonObject)Schema["properties"]!;
        JsonObject o = new();
        foreach (var kv in props)
        {
            // Top-level defaults go in first, so the loop below can overwrite them.
            if (kv.Value is JsonObject p && p.ContainsKey("default"))
            {
                o[kv.Key] = p["default"]?.DeepClone();
            }
        }

        foreach (var kv in line)
        {
            // Explicit values win, including an explicit JSON null, which replaces the default
            // with null.
            o[kv.Key] = kv.Value?.DeepClone();
        }

        foreach (var kv in props)
        {
            // Nested defaults are filled only when the line's value is an object. A null or scalar
            // value is left as given, and deeper levels are not filled.
            if (kv.Value is JsonObject p && p["properties"] is JsonObject sub
                && o[kv.Key] is JsonObject inner)
            {
                JsonObject filled = new();
                foreach (var s in sub)
                {
                    if (s.Value is JsonObject sp && sp.ContainsKey("default"))
                    {
                        filled[s.Key] = sp["default"]?.DeepClone();
                    }
                }

                foreach (var ik in inner)
                {
                    filled[ik.Key] = ik.Value?.DeepClone();
                }

                o[kv.Key] = filled;
            }
        }

        return o;
    }

    private static readonly Regex SecretKeys = new(
        "^(password|passwd|pass|secret|ha1|pwd)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex DateTime = new(
        @"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(\.\d+)?(Z|[+-]\d{2}:\d{2})$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Класс схемы, проверка канонической записи и предупреждения о
    /// вреде данной связки: схема пишет лишь то, что
    /// выразимо в ней, действие разбирает и этот класс.
    /// </summary>
    public static LineCheck Check(JsonObject line)
    {
        // Check validates the record exactly as passed. Only CheckRaw normalizes it first.
        List<string> errors = Validate(line);

        // секрет обязан быть в секретном поставщике
        void Walk(JsonObject o, string p)
        {
            // Recurses into nested objects but not into arrays. Key names must match exactly,
            // ignoring case, so "Password" is flagged and "password2" is not.
            foreach (var kv in o)
            {
                if (SecretKeys.IsMatch(kv.Key))
                {
                    // Flagged whatever the value, so a path such as "$.auth.pwd" is an error even
                    // when it holds null.
                    errors.Add($"secretInJson:{p}.{kv.Key}");
                }

                if (kv.Value is JsonObject ch)
                {
                    Walk(ch, $"{p}.{kv.Key}");
                }
            }
        }

        List<string> warnings = [];
        Walk(line, "$");

        // предупреждения о вреде связки (настройки удержания)
        string? transport = S(line, "transport");
        // The transport value is compared case-sensitively.
        if (transport == "udp")
        {
            warnings.Add("udpDoze");
        }

        // полная защита требует TLS: возможность без транспорта не
        // шифрует ничего
        if (transport != "tls" && S(line, "srtp") is { } srtp && srtp != "off")
        {
            // Also fires when transport is absent, because only an exact "tls" suppresses it.
            warnings.Add("sdesKeyInClear");
        }

        // An absent key also reads as null, so ContainsKey limits this to an explicit JSON null.
        // registerEnabled must be boolean true.
        if (line["secretRef"] == null && line.ContainsKey("secretRef")
                                       && B(line, "registerEnabled") == true)
        {
            warnings.Add("needPassword");
        }

        // для пресета sipnet отображаемое имя должно быть из печатных
        // символов ASCII
        if (S(line, "displayName") is { } dn
            && dn.Any(ch => ch < 32 || ch > 126)
            && S(line, "presetId") == "sipnet")
        {
            // Tests UTF-16 code units, so any control or non-ASCII character such as "Ä" triggers
            // the warning.
            warnings.Add("displayNameLatinOnly");
        }

        if (line["pickup"] is JsonObject pk && S(pk, "mode") == "prefix"
            && string.IsNullOrEmpty(S(pk, "prefix")) && string.IsNullOrEmpty(S(pk, "groupCode")))
        {
            // This is an error, and only when both prefix and groupCode are empty, absent or not
            // strings.
            errors.Add("pickupPrefixEmpty");
        }

        if (line["keepAliveSec"] is JsonValue ka && ka.GetValueKind() == System.Text.Json.JsonValueKind.Number)
        {
            double kas = Dbl(ka);
            // Zero is allowed. Any other value below 10, including negatives, is rejected, so 5
            // and -1 fail while 0 and 10 pass.
            if (kas != 0 && kas < 10)
            {
                errors.Add("keepAliveTooShort");
            }
        }

        if (S(line, "keepAliveMode") == "stun" && string.IsNullOrEmpty(S(line, "stunServer")))
        {
            // STUN keep-alive cannot work without a server, so this is an error, not a warning.
            errors.Add("stunServerRequired");
        }

        if (B(line, "mwiEnabled") == true && string.IsNullOrEmpty(S(line, "mwiUri"))
            && string.IsNullOrEmpty(S(line, "voicemailNumber")))
        {
            // Raised when message waiting is on but neither a target URI nor a voicemail number is
            // given.
            warnings.Add("mwiDefaultsToAor");
        }

        return new(errors, warnings);
    }

    /// <summary>Проверка сырой записи после её канонизации.</summary>
    public static LineCheck CheckRaw(JsonObject raw) => Check(Normalize(raw));

    /// <summary>
    /// Returns null for an absent key, a JSON null or a non-string, so a numeric "transport" counts
    /// as unset.
    /// </summary>
    private static string? S(JsonObject o, string k) =>
        o[k] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String
            ? v.GetValue<string>() : null;

    /// <summary>
    /// Returns null unless the value is a JSON boolean, so "true" as a string is not treated as
    /// enabled.
    /// </summary>
    private static bool? B(JsonObject o, string k) =>
        o[k] is JsonValue v
        && v.GetValueKind() is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False
            ? v.GetValue<bool>() : null;
}
