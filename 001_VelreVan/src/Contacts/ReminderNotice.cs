/*
 * Turns a reminder into Windows toast XML whose tap and single action both open a call URI for the
 * colleague, with a stable per-reminder tag.
 */
namespace VelreVan.Contacts;

public static class ReminderNotice
{
    public static string CallUri(ColleagueReminder r) =>
        "garvora-phone:call?number=" + Uri.EscapeDataString(r.Extension) + "&displayName=" + Uri.EscapeDataString(r.Name) + "&locationId=" + Uri.EscapeDataString(r.LocationId);

    public static string Xml(ColleagueReminder r, string title, string body, string callLabel)
    {
        // The URI's & must become &amp; inside XML attributes.
        var launch = Esc(CallUri(r));
        var texts = $"<text>{Esc(title)}</text>" + (string.IsNullOrWhiteSpace(body) ? "" : $"<text>{Esc(body)}</text>");
        return $"<toast activationType=\"protocol\" launch=\"{launch}\" scenario=\"reminder\">"
             + $"<visual><binding template=\"ToastGeneric\">{texts}</binding></visual>"
             + $"<actions><action activationType=\"protocol\" content=\"{Esc(callLabel)}\" arguments=\"{launch}\"/></actions></toast>";
    }

    /// <summary>
    /// Math.Abs cannot overflow, as the remainder lies strictly within ±1,000,000,000.
    /// </summary>
    public static string Tag(ColleagueReminder r) => "remind-" + (Math.Abs(StableHash(r.Id) % 1_000_000_000)).ToString();

    /// <summary>
    /// A fixed hash rather than string.GetHashCode, which varies between processes, so a reminder
    /// keeps its tag.
    /// </summary>
    private static int StableHash(string s)
    {
        unchecked
        {
            int h = 17; foreach (var c in s) h = h * 31 + c; return h;
        }
    }

    private static string Esc(string s) => System.Security.SecurityElement.Escape(s) ?? "";
}
