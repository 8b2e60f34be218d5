using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VelreVan.Manage.Pbx
{
    // Log-path redactor. Any property name matching the secret pattern OR listed in the
    // contract's SecretFields is masked wherever it appears with a string or number value.
    public static class PbxManageRedactor
    {
        public const string Mask = "•••";

        private static readonly Regex SecretName = new Regex(
            "(pass|secret|token|ha1)",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        // True iff a property NAME is masked by the pattern OR an explicit contract field.
        public static bool IsSecretName(string name,
            System.Collections.Generic.IReadOnlyList<string> fields = null)
        {
            // The pattern matches a substring in any case, so "SipPassword" and "authToken" both
            // match.
            if (SecretName.IsMatch(name)) return true;
            // A null list falls back to the default contract's list; an empty list leaves only the
            // pattern.
            var list = fields ?? PbxManageContract.Default.SecretFields;
            foreach (var f in list)
                if (string.Equals(f, name, System.StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        // Write a JSON element with secret-named properties masked.
        public static string Redact(JsonElement e)
        {
            using var ms = new MemoryStream(512);
            // The inner using disposes the writer, flushing it, before ToArray reads the stream.
            using (var w = new Utf8JsonWriter(ms)) Write(w, e);
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        private static void Write(Utf8JsonWriter w, JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    w.WriteStartObject();
                    foreach (var prop in e.EnumerateObject())
                    {
                        w.WritePropertyName(prop.Name);
                        bool secret = IsSecretName(prop.Name)
                            && prop.Value.ValueKind is JsonValueKind.String or JsonValueKind.Number;
                        if (secret) w.WriteStringValue(Mask);
                        else Write(w, prop.Value);
                    }
                    w.WriteEndObject();
                    break;
                case JsonValueKind.Array:
                    w.WriteStartArray();
                    foreach (var item in e.EnumerateArray()) Write(w, item);
                    w.WriteEndArray();
                    break;
                default:
                    e.WriteTo(w);
                    break;
            }
        }
    }
}
