// Stand-in for the maker's Garvora.Core library (not in the tree): reading JWT claims.
using System.Text;
using System.Text.Json;

namespace Garvora.Core.Net;

/// <summary>Reads claims from a JWT's payload. The signature is not checked: the token is only read, never trusted.</summary>
public static class Jwt
{
    /// <summary>The claim's value as text (a string claim as is, other JSON values as their raw text), or null.</summary>
    public static string? Claim(string? jwt, string claimName)
    {
        var payload = Payload(jwt);
        if (payload is not { } root || !root.TryGetProperty(claimName, out var v)) return null;
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString(),
            JsonValueKind.Null or JsonValueKind.Undefined => null,
            _ => v.GetRawText(),
        };
    }

    /// <summary>The "exp" claim as a time, or null.</summary>
    internal static DateTimeOffset? Expires(string? jwt) =>
        long.TryParse(Claim(jwt, "exp"), out var s) ? DateTimeOffset.FromUnixTimeSeconds(s) : null;

    private static JsonElement? Payload(string? jwt)
    {
        if (string.IsNullOrEmpty(jwt)) return null;
        var parts = jwt.Split('.');
        if (parts.Length < 2) return null;
        try
        {
            var b64 = parts[1].Replace('-', '+').Replace('_', '/');
            b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
            using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(b64)));
            return doc.RootElement.ValueKind == JsonValueKind.Object ? doc.RootElement.Clone() : null;
        }
        catch (Exception e) when (e is FormatException or JsonException) { return null; }
    }
}
