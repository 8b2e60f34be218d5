
namespace VelreVan.LocalSip;

/// <summary>
/// Pure swipe/gesture logic. The view only renders this model.
/// </summary>
public static class SwipeRules
{
    public const double TouchSlopDip = 8;

    /// <param name="startXDip">x at gesture start. Edge exclusion: the Android
    /// back gesture owns <c>startX &lt; 24 dip || startX &gt; width-24 dip</c>.</param>
    /// <param name="dxDip">FINAL displacement sign is the identity of the action.</param>
    public static (SwipeZone zone, SwipeDir? dir) Zone(
        double widthDip, double startXDip, double dxDip, double dyDip = 0,
        bool rtl = false, bool fullEnabled = true,
        bool allowStart = true, bool allowEnd = true,
        double touchSlopDip = TouchSlopDip)
    {
        // The edge test runs first, so a touch that starts in the edge band is Edge even if it
        // never moves. With width 360 only starts from 24 to 336 dip reach the later checks.
        if (startXDip < 24 || startXDip > widthDip - 24)
            return (SwipeZone.Edge, null);

        var ax = Math.Abs(dxDip);
        var ay = Math.Abs(dyDip);
        // Under slop on both axes counts as no gesture yet. Checking this before the angle keeps
        // small jitter from being classed as Scroll.
        if (ax < touchSlopDip && ay < touchSlopDip) return (SwipeZone.None, null);

        // The angle is measured from horizontal, and exactly 30° still counts as a swipe. dx 60
        // and dy 40 give about 33.7°, which is Scroll. Any dx of 0 that passes slop gives 90° and
        // stops here, so dx is never 0 below.
        if (Math.Atan2(ay, ax) * 180 / Math.PI > 30)
            return (SwipeZone.Scroll, null);                                    // list scrolls, never a partial Reveal

        // RTL flips the mapping, so in RTL a rightward drag is End.
        var dir = dxDip > 0 != rtl ? SwipeDir.Start : SwipeDir.End;             // LTR: right=Start, left=End
        var allowed = dir == SwipeDir.Start ? allowStart : allowEnd;            // not every row has both sides
        if (!allowed) return (SwipeZone.Settled, dir);                          // nothing behind → the row stays shut in every zone
        // The 56 dip lock is fixed and does not scale with touchSlopDip.
        if (ax < 56) return (SwipeZone.Settled, dir);                           // past slop but under the 56 dip lock: committing now would be a micro-gesture

        // Full needs 60% of the width, so width 360 needs 216 dip. When fullEnabled is false, any
        // distance stays Reveal.
        if (fullEnabled && ax >= 0.6 * widthDip) return (SwipeZone.Full, dir);
        return (SwipeZone.Reveal, dir);
    }

    /// <param name="ownCall">List Lamps + own extension → Transfer.</param>
    public static string? Action(ListKind list, SwipeDir dir, Item item, GestureSettings s, bool ownCall = false)
    {
        // The kill-switch wins over everything, including the Start-side call.
        if (!s.SwipeEnabled) return null;                                        // kill-switch
        // The Start side ignores the list and the Left* knobs, which govern only End.
        if (dir == SwipeDir.Start) return item.Callable ? "call" : null;         // Call, every list

        switch (list)
        {
            case ListKind.Calls:
                {
                    if (s.LeftCalls == "none") return null;
                    // A null or unknown Source also yields callbackLater.
                    return item.Source == "local" ? "delete" : "callbackLater";  // locals → delete, everything else → call back later
                }
            case ListKind.Contacts:
                {
                    if (s.LeftContacts == "none") return null;
                    return item.Kind switch
                    {
                        "my" => "edit",
                        "phonebook" => item.SmsCapable ? "sms" : null,           // only with an SMS-capable number
                        _ => null,
                    };
                }
            case ListKind.Lamps:
                {
                    if (s.LeftLamps == "none") return null;
                    // ownCall is checked before the ringing test, so your own ringing line with
                    // pickup available still gives transfer.
                    if (ownCall) return "transfer";                              // your own line → transfer
                    if (item.LampState == "RINGING" && item.PickupAvailable) return "pickup";
                    return item.Editable ? "edit" : null;
                }
            default:
                return null;
        }
    }

    /// <summary>
    /// A null action closes the row from every zone. Settled, Edge, None and Scroll always close.
    /// </summary>
    public static SwipeRelease OnRelease(SwipeZone zone, string? action) => action == null
        ? SwipeRelease.Close                                                    // no action → Close
        : zone switch
        {
            SwipeZone.Reveal => SwipeRelease.Reveal,
            SwipeZone.Full => SwipeRelease.Perform,
            _ => SwipeRelease.Close,
        };

    // ------------------------------------------------------------------
    // Incoming swipe-mode pill.
    // ------------------------------------------------------------------

    /// <summary>The pill commits once the fling covers 70% of the width:
    /// towards Start answers, towards End declines.</summary>
    public static string Pill(double widthDip, double dxDip, bool rtl = false)
    {
        // Only the horizontal distance counts here, with no slop, edge or angle test. Width 360
        // needs 252 dip.
        if (Math.Abs(dxDip) < 0.7 * widthDip) return "none";
        var dir = dxDip > 0 != rtl ? SwipeDir.Start : SwipeDir.End;             // LTR: right=Start, left=End
        return dir == SwipeDir.Start ? "answer" : "decline";
    }

    /// <summary>
    /// Any value other than pill or buttons acts as Auto.
    /// </summary>
    public static string IncomingStyle(string setting, bool locked) => setting switch
    {
        "pill" => "pill",
        "buttons" => "buttons",
        _ => locked ? "pill" : "buttons",                                       // Auto: pill only when locked
    };

    public sealed record Item(
        bool Callable = true,
        string? Source = null,
        string? Kind = null,
        bool SmsCapable = false,
        string? LampState = null,
        bool PickupAvailable = false,
        bool Editable = false);

    public enum ListKind
    {
        Calls,
        Contacts,
        Lamps
    }

    // ------------------------------------------------------------------
    // Action → label resource key.
    // ------------------------------------------------------------------
    public static string LabelKey(string action) => action switch // the platform layer resolves the text for the key
    {
        "call" => "SaActCall",
        "delete" => "SaActDelete",
        "callbackLater" => "SaActCallbackLater",
        "edit" => "SaActEdit",
        "sms" => "SaActSms",
        "transfer" => "SaActTransfer",
        "pickup" => "SaActPickup",
        "remove" => "SaActRemove",
        _ => "SaActCall",
    };
}
