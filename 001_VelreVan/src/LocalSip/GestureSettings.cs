namespace VelreVan.LocalSip;

/// <summary>
/// The swipe/gesture mode configuration, encoded to and decoded from a
/// string dictionary.
/// </summary>
public sealed record GestureSettings(
    bool SwipeEnabled = true,                                                   // master kill-switch
    bool SwipeFull = true,                                                      // full-depth >60% commit on/off
    string LeftCalls = "auto",                                                  // auto | none
    string LeftContacts = "auto",                                               // auto | none — one knob for both contact lists
    string LeftLamps = "auto",                                                  // auto | none — covers transfer-on-swipe + pickup
    string IncomingGesture = "auto")                                            // auto | pill | buttons
{
    // Parse leniently: anything but "none" reads as the default "auto".
    internal static string Knob(string? v) => v == "none" ? "none" : "auto";

    /// <summary>Everything enabled — the first-run defaults.</summary>
    public static readonly GestureSettings Default = new();

    /// <summary>
    /// Values are written as they are, so a knob holding something other than none or auto is
    /// stored and later decoded as auto.
    /// </summary>
    public IReadOnlyDictionary<string, string> Encode() => new Dictionary<string, string>
    {
        ["swipeEnabled"] = SwipeEnabled ? "1" : "0",
        ["swipeFull"] = SwipeFull ? "1" : "0",
        ["leftCalls"] = LeftCalls,
        ["leftContacts"] = LeftContacts,
        ["leftLamps"] = LeftLamps,
        ["incomingGesture"] = IncomingGesture,
    };

    public static GestureSettings Decode(IReadOnlyDictionary<string, string>? m)       // back to Default — never a crash on a damaged file
    {
        // A null map gives Default.
        if (m == null) return Default;
        // Only the exact string "0" disables these. A missing key or any other value leaves them
        // on.
        var enabled = m.GetValueOrDefault("swipeEnabled") != "0";
        var full = m.GetValueOrDefault("swipeFull") != "0";
        var calls = Knob(m.GetValueOrDefault("leftCalls"));
        var contacts = Knob(m.GetValueOrDefault("leftContacts"));
        var lamps = Knob(m.GetValueOrDefault("leftLamps"));
        // The indexer cannot throw here because the pattern only matches a present key. Matching
        // is case-sensitive, so "Pill" becomes auto.
        var incoming = m.GetValueOrDefault("incomingGesture") is "pill" or "buttons" ? m["incomingGesture"] : "auto";
        return new GestureSettings(enabled, full, calls, contacts, lamps, incoming);
    }
}
