namespace VelreVan.Calls;

public enum AutoAnswerMode { Off, All }

public static class AutoAnswerModes
{
    /// <summary>
    /// Any wire value other than exactly "all", including null or different case, reads as Off.
    /// </summary>
    public static AutoAnswerMode Of(string wire) => wire == "all" ? AutoAnswerMode.All : AutoAnswerMode.Off;
    public static string Wire(this AutoAnswerMode m) => m == AutoAnswerMode.All ? "all" : "off";
}

/// <summary>Per-extension auto-answer policy.</summary>
public sealed record AutoAnswerSettings(
    AutoAnswerMode Mode = AutoAnswerMode.Off,
    int DelaySec = 0,
    bool Intercom = true)
{
    /// <summary>UI hint for an auto-answer glyph in a call row.</summary>
    public bool Badge => Mode == AutoAnswerMode.All;
}
