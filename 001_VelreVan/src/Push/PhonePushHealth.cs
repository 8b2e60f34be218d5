using System.Text.Json.Nodes;

namespace VelreVan.Push;

/// <summary>
/// One phone's reported standing: notification permission and microphone permission.
/// Each is null when the concrete state is not known — a snapshot field that is null is
/// simply omitted, never guessed.
/// </summary>
public sealed record PhonePushHealth(bool? Notifications, bool? Mic)
{
    /// <summary>The wire health object, or null when neither is known.</summary>
    public JsonObject? ToJson()
    {
        // Both unknown yields no object at all, so the caller can leave the health field out
        // rather than send an empty one.
        if (Notifications is null && Mic is null)
        {
            return null;
        }

        var json = new JsonObject();
        if (Notifications is { } n)
        {
            json["notifications"] = n;
        }

        if (Mic is { } m)
        {
            json["mic"] = m;
        }

        return json;
    }

    /// <summary>The two bits as a 2-character '1'/'0'/'-' key.</summary>
    public string Key() => $"{Bit(Notifications)}{Bit(Mic)}";

    /// <summary>
    /// Example: Notifications true and Mic unknown give the key "1-"; three states per bit keep
    /// unknown distinct from denied.
    /// </summary>
    private static char Bit(bool? b) => b is null ? '-' : b.Value ? '1' : '0';
}
