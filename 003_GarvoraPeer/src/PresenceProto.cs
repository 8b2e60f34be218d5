/*
 * Checks incoming presence JSON messages, keeps the newest state for each sequence number, and
 * turns a stored view plus the current time into a lamp label. Parse only admits a presence object
 * with a known state, integer seq and since fields, and no other keys. Apply then keeps the view
 * with the highest seq. LampOf judges that view's age against StaleSec and uses the link and reach
 * hints to pick what to show once the view is missing or old.
 */
namespace Garvora.Peer;

/// <summary>Presence: разбор сообщений состояния, применение по seq и надпись лампы с порогом свежести.</summary>
public static class PresenceProto
{
    public const long LanRefreshSec = 60;
    public const long StaleSec = 150;
    public const long WatchTtlSec = 120;

    public static readonly IReadOnlyList<string> St = ["idle", "ringing", "busy", "hold", "dnd"];

    private static readonly string[] Keys = ["t", "st", "seq", "since"];

    public sealed record View(string St, long Seq, long At);

    public sealed record Lamp(string State, string? Reach = null);

    public static readonly IReadOnlyDictionary<string, string> LampByState = new Dictionary<string, string>
    {
        ["idle"] = "IDLE",
        ["ringing"] = "RINGING",
        ["busy"] = "BUSY",
        ["hold"] = "HOLD",
        ["dnd"] = "DND",
    };

    public static Dictionary<string, object?>? Parse(string json)
    {
        var msg = PJson.ParseObject(json);
        if (msg is null ||
            msg.GetValueOrDefault("t") is not string t || t != "presence" ||
            msg.GetValueOrDefault("st") is not string st || !St.Contains(st)) return null;
        if (SchemaKit.Int(msg.GetValueOrDefault("seq")) is not { } seq ||
            SchemaKit.Int(msg.GetValueOrDefault("since")) is not { } since) return null;
        // Only seq is range-checked here; since must be an integer but may hold any value.
        if (seq < 0) return null;
        // A single extra key rejects the whole message. Missing keys were already rejected by the
        // checks above.
        if (msg.Keys.Any(k => !Keys.Contains(k))) return null;
        return msg;
    }

    /// <summary>
    /// The incoming state wins only when its seq is strictly higher. For example, a view at seq 7
    /// that receives seq 7 again is returned unchanged, so its At does not move forward and its
    /// freshness is not extended.
    /// </summary>
    public static View Apply(View? view, string st, long seq, long at) =>
        view is null || seq > view.Seq ? new View(st, seq, at) : view;

    /// <summary>Надпись лампы: <paramref name="view"/> == null — нет знания; протухло — старое состояние не выдаётся за текущее. <paramref name="showStatus"/> == false — статус закрыт: всегда «неизвестно».</summary>
    public static Lamp LampOf(View? view, long at, string link, string? reach = null, bool showStatus = true)
    {
        if (!showStatus) return new("UNKNOWN");
        // Age is measured from the view's At. With At=1000, at=1150 is still fresh (150 is not >
        // 150), while at=1151 is stale.
        if (view is null || at - view.At > StaleSec)
        {
            // When there is no link and no reach hint, the peer shows as offline, whether or not
            // an old view exists.
            if (link != "none" || reach is not null)
            {
                if (reach == "push") return new("UNKNOWN", "push");
                if (reach == "none") return new("OFFLINE");
                // An outdated view shows as STALE. A peer that was never seen shows as UNKNOWN.
                return new(view is null ? "UNKNOWN" : "STALE");
            }
            return new("OFFLINE");
        }
        // The view's state must be one of the five map keys. States that come from Parse always
        // satisfy this.
        return new(LampByState[view.St]);
    }
}
