namespace VelreVan.Handoff;

/// <summary>
/// What a tel:/sip: press will do.
/// </summary>
public enum TelLinkState
{
    /// <summary>This app answers the press.</summary>
    Handled,
    /// <summary>Nothing has been chosen; the system asks.</summary>
    Ask,
    /// <summary>Another app answers the press.</summary>
    Other,
}

/// <summary>The link state, with the other app's name when it goes elsewhere.</summary>
public sealed record TelLinkStatus(TelLinkState State, string? App = null);

public static class TelLinks
{
    public const string ProgId = "VelreVan.Url";
    public const string RegisteredName = "Garvora Phone";
    public const string PhoneLinkFamily = "Microsoft.YourPhone_8wekyb3d8bbwe";
    public const string UndecidedProgId = "Undecided";

    /// <summary>Classifies the current default handler of a link type.</summary>
    public static TelLinkStatus Classify(string? appId, string? progId, string? friendlyName, string? ourAumid)
    {
        // An empty own id must not match an empty app id, so it is checked first.
        if (!string.IsNullOrEmpty(ourAumid) && string.Equals(appId, ourAumid, StringComparison.OrdinalIgnoreCase))
            return new TelLinkStatus(TelLinkState.Handled);
        if (string.Equals(progId, ProgId, StringComparison.OrdinalIgnoreCase))
            return new TelLinkStatus(TelLinkState.Handled);
        if (string.Equals(progId, UndecidedProgId, StringComparison.OrdinalIgnoreCase))
            return new TelLinkStatus(TelLinkState.Ask);

        // No ProgId, or only the scheme's own name: nothing has been chosen.
        var bareProgId = string.IsNullOrWhiteSpace(progId)
            || CallRequestParser.LinkSchemes.Contains(progId.Trim().ToLowerInvariant());
        // Only when all three are blank or bare does the system still ask; any app id or name
        // means another app was chosen.
        if (string.IsNullOrWhiteSpace(appId) && string.IsNullOrWhiteSpace(friendlyName) && bareProgId)
            return new TelLinkStatus(TelLinkState.Ask);

        var name = friendlyName?.Trim();
        // A blank friendly name gives Other with no app name.
        return new TelLinkStatus(TelLinkState.Other, string.IsNullOrEmpty(name) ? null : name);
    }

    /// <summary>The system's default-apps page, opened on this app where the OS supports it.</summary>
    public static string SettingsUri(string? aumid, int osBuild)
    {
        // Builds below 22000 open the plain page, without the app parameter.
        if (osBuild < 22000) return "ms-settings:defaultapps";
        if (!string.IsNullOrEmpty(aumid))
            return "ms-settings:defaultapps?registeredAUMID=" + Uri.EscapeDataString(aumid);
        // Without an app id the registered display name identifies the app.
        return "ms-settings:defaultapps?registeredAppUser=" + Uri.EscapeDataString(RegisteredName);
    }

    /// <summary>
    /// The hint is shown only when the user has not dismissed it, the app does not handle links and
    /// no call is in progress.
    /// </summary>
    public static bool ShowHint(bool dismissed, TelLinkState state, bool inCall) =>
        !dismissed && state != TelLinkState.Handled && !inCall;
}
