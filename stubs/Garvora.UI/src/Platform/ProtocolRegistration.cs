// Stand-in for the maker's Windows platform kit (Garvora.Platform.Notifications): registers URL
// schemes for an install without a package, in the current user's registry: a ProgID that opens
// this executable, a capabilities key with the URL associations, and the RegisteredApplications
// entry that lists the app under Default apps.
using Microsoft.Win32;

namespace Garvora.Platform.Notifications;

public static class ProtocolRegistration
{
    private const string Classes = @"Software\Classes\";
    private const string RegisteredApplications = @"Software\RegisteredApplications";

    public static void EnsureUrlAssociations(string progId, string appDisplayName, string appDescription,
        string capabilitiesKey, IEnumerable<string> urlSchemes)
    {
        var exe = Environment.ProcessPath ?? throw new InvalidOperationException("the path of the running program is unknown");
        using (var prog = Registry.CurrentUser.CreateSubKey(Classes + progId))
        {
            prog.SetValue("", "URL:" + appDisplayName);
            prog.SetValue("URL Protocol", "");
            using var icon = prog.CreateSubKey("DefaultIcon");
            icon.SetValue("", $"\"{exe}\",0");
            using var command = prog.CreateSubKey(@"shell\open\command");
            command.SetValue("", $"\"{exe}\" \"%1\"");
        }
        using (var caps = Registry.CurrentUser.CreateSubKey(capabilitiesKey))
        {
            caps.SetValue("ApplicationName", appDisplayName);
            caps.SetValue("ApplicationDescription", appDescription);
            using var urls = caps.CreateSubKey("URLAssociations");
            foreach (var scheme in urlSchemes) urls.SetValue(scheme, progId);
        }
        using var apps = Registry.CurrentUser.CreateSubKey(RegisteredApplications);
        apps.SetValue(appDisplayName, capabilitiesKey);
    }

    public static void RemoveUrlAssociations(string progId, string appDisplayName, string capabilitiesKey)
    {
        try
        {
            Registry.CurrentUser.DeleteSubKeyTree(Classes + progId, false);
            Registry.CurrentUser.DeleteSubKeyTree(capabilitiesKey, false);
            using var apps = Registry.CurrentUser.OpenSubKey(RegisteredApplications, true);
            apps?.DeleteValue(appDisplayName, false);
        }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or System.IO.IOException) { }
    }
}
