/*
 * Flattens push input into a string dictionary for PbxEventPush. FromJson reads the top-level
 * properties of a JSON object. FromLaunch reads the query string of a launch URI built from the
 * prefix and the notify host. Both return null for input they can't read, and a later duplicate
 * key overwrites an earlier one.
 */
using System.Net;
using System.Text.Json;

namespace VelreVan.Push
{
    internal static class PushData
    {
        public const string Prefix = "garvora-phone:";
        public const string Host = "notify";

        public static Dictionary<string, string>? FromJson(string? json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.ValueKind is not JsonValueKind.Object) return null;
                var d = new Dictionary<string, string>(StringComparer.Ordinal);
                // Non-string values keep their raw JSON text, so 17 becomes "17" and null becomes
                // "null".
                foreach (var p in doc.RootElement.EnumerateObject())
                    d[p.Name] = p.Value.ValueKind == JsonValueKind.String
                        ? p.Value.GetString() ?? "" : p.Value.GetRawText();
                return d;
            } catch (JsonException) { return null; }
        }

        public static Dictionary<string, string>? FromLaunch(string? arg)
        {
            if (string.IsNullOrWhiteSpace(arg)) return null;
            // Surrounding whitespace is trimmed first, then quotes.
            var s = arg.Trim().Trim('"');
            if (!s.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return null;
            var rest = s[Prefix.Length..].TrimStart('/');
            if (!rest.StartsWith(Host, StringComparison.OrdinalIgnoreCase)) return null;
            var q = rest.IndexOf('?');
            if (q < 0) return null;
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            // "t=x&flag&=y" yields t="x" and flag="". The empty key is dropped, and UrlDecode
            // turns '+' into a space.
            foreach (var pair in rest[(q + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries)) {
                var eq = pair.IndexOf('=');
                var k = WebUtility.UrlDecode(eq < 0 ? pair : pair[..eq]);
                if (k.Length > 0) d[k] = eq < 0 ? "" : WebUtility.UrlDecode(pair[(eq + 1)..]);
            }
            return d;
        }
    }
}
