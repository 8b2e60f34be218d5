// Stand-in for the maker's Windows platform kit (Garvora.Platform.Notifications): the content of an
// app notification, its toast XML, its tag, and the launch arguments a click on it brings back.
// A launch string is "garvora-{scheme}://notify?{query}" (the form the program's own push parser
// reads), the query holding the notification's data and, for a button, "action".
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace Garvora.Platform.Notifications;

public sealed record NotificationButton(string Arg, string Label);

public sealed class AppNotification
{
    public Dictionary<string, string> Data { get; init; } = new();
    public string Title { get; init; } = "";
    public string Body { get; init; } = "";

    /// <summary>No sound.</summary>
    public bool Silent { get; init; }

    /// <summary>Shown as urgent (an incoming request rather than news).</summary>
    public bool High { get; init; }

    public IReadOnlyList<NotificationButton> Buttons { get; init; } = [];
}

public static class NotificationTag
{
    /// <summary>The longest tag Windows keeps.</summary>
    public const int MaxLength = 64;

    /// <summary>The tag for a key: the key itself when it fits, else a digest of it.</summary>
    public static string For(string key)
    {
        if (key.Length <= MaxLength) return key;
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)));
        return hash[..MaxLength];
    }
}

public static class ToastXml
{
    /// <summary>The toast XML of a notification. A click opens its launch address through the
    /// app's protocol, so the program gets the data back among its arguments.</summary>
    public static string Build(string scheme, AppNotification n)
    {
        var launch = NotificationLaunch.Encode(scheme, n.Data, null);
        var sb = new StringBuilder();
        sb.Append("<toast activationType=\"protocol\" launch=\"").Append(Esc(launch)).Append('"');
        if (n.High) sb.Append(" scenario=\"urgent\"");
        sb.Append("><visual><binding template=\"ToastGeneric\">");
        sb.Append("<text>").Append(Esc(n.Title)).Append("</text>");
        if (n.Body.Length > 0) sb.Append("<text>").Append(Esc(n.Body)).Append("</text>");
        sb.Append("</binding></visual>");
        if (n.Buttons.Count > 0)
        {
            sb.Append("<actions>");
            foreach (var b in n.Buttons)
                sb.Append("<action content=\"").Append(Esc(b.Label)).Append("\" activationType=\"protocol\" arguments=\"")
                  .Append(Esc(NotificationLaunch.Encode(scheme, n.Data, b.Arg))).Append("\"/>");
            sb.Append("</actions>");
        }
        if (n.Silent) sb.Append("<audio silent=\"true\"/>");
        sb.Append("</toast>");
        return sb.ToString();
    }

    private static string Esc(string s) => SecurityElement.Escape(s) ?? "";
}

/// <summary>A click on one of the app's notifications: its type, its data and the button pressed
/// ("" for the notification itself).</summary>
public sealed record NotificationLaunch(string Type, IReadOnlyDictionary<string, string> Data, string Action)
{
    private const string Host = "notify";

    private static string Prefix(string scheme) => "garvora-" + scheme + ":";

    /// <summary>The launch from the program's arguments, or null when none is one of ours.</summary>
    public static NotificationLaunch? FromArgs(IEnumerable<string?>? args, string scheme)
    {
        foreach (var raw in args ?? [])
        {
            var s = (raw ?? "").Trim().Trim('"');
            if (!s.StartsWith(Prefix(scheme), StringComparison.OrdinalIgnoreCase)) continue;
            var rest = s[Prefix(scheme).Length..].TrimStart('/');
            var q = rest.IndexOf('?');
            if (!rest.StartsWith(Host, StringComparison.OrdinalIgnoreCase) || q < 0) continue;
            var data = new Dictionary<string, string>(StringComparer.Ordinal);
            var action = "";
            foreach (var part in rest[(q + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = part.IndexOf('=');
                var k = WebUtility.UrlDecode(eq < 0 ? part : part[..eq]);
                var v = eq < 0 ? "" : WebUtility.UrlDecode(part[(eq + 1)..]);
                if (k.Length == 0) continue;
                if (k == "action") action = v;
                else data[k] = v;
            }
            return new NotificationLaunch(data.TryGetValue("type", out var type) ? type : "", data, action);
        }
        return null;
    }

    internal static string Encode(string scheme, IReadOnlyDictionary<string, string> data, string? action)
    {
        var parts = data.Where(kv => kv.Key != "action").Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)).ToList();
        if (!string.IsNullOrEmpty(action)) parts.Add("action=" + Uri.EscapeDataString(action));
        return Prefix(scheme) + "//" + Host + "?" + string.Join("&", parts);
    }
}
