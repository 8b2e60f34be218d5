using System.Text.Json;
using VelreVan.Api;

namespace VelreVan.Offline;

/// <summary>
/// One refused card: its id, its name and, when known, how many matches it had.
/// </summary>
public sealed record RejectedCard(string Id, string Name, int? Matches)
{
    /// <summary>
    /// Reads a rejected action's detail back.  Returns null when the action
    /// carries no detail or the detail is not valid JSON.
    /// </summary>
    public static RejectedCard? Of(PendingAction a)
    {
        var detail = a.Detail;
        // Null or empty detail returns null before parsing, because parsing an empty string would
        // throw.
        if (string.IsNullOrEmpty(detail))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(detail);
            var root = doc.RootElement;
            // A missing id or name becomes an empty string. A missing match count stays null,
            // meaning unknown rather than zero.
            return new RejectedCard(
                PhoneJson.Str(root, "id") ?? "",
                PhoneJson.Str(root, "name") ?? "",
                PhoneJson.Int(root, "matches"));
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
