using VelreVan.Calls;

namespace VelreVan.Home;

/// <summary>The PA buttons' presentation; <see cref="Pressed"/> collects the
/// three pressed flags.</summary>
public sealed record PresenceView(PresenceButtonView OnSite, PresenceButtonView Dnd,
    PresenceButtonView AutoAnswer, bool AutoAnswerActive, string? Fact, bool Waiting, bool Unknown)
{
    /// <summary>
    /// Order matches the constructor: on site, Dnd, auto answer.
    /// </summary>
    public PresencePressed Pressed => new(OnSite.Pressed, Dnd.Pressed, AutoAnswer.Pressed);
}

/// <summary>Outcome of a button tap: whether it was ignored, the armed flag,
/// the requests to send and the optimistic pressed state after them.</summary>
public sealed record PresencePressResult(bool Ignored, bool AaArmed,
    IReadOnlyList<PresenceRequest> Requests, PresencePressed After);

public static class PresenceButtons
{
    /// <summary>The readout tokens (AaFactDnd / AaFactAway / AaFactAuto).</summary>
    public const string FactDnd = "AaFactDnd";
    public const string FactAway = "AaFactAway";
    public const string FactAuto = "AaFactAuto";
    /// <summary>Also legal as JSON-RPC error.data.</summary>
    public const string NotAllowedCode = "presence_not_allowed";

    /// <summary>On site is lit unless the PA reports it off or Dnd is on. One
    /// definition shared by View, Press and the admin probe.</summary>
    private static bool OnSitePressed(PresenceState s)
        => s.OnSite != false && s.Dnd != true;

    private static PresenceRequest DndRequest(PresenceState s, bool on)
        => PresenceRequest.DndTo(on, !s.DndSupported);

    /// <summary>Requests that bring On site back: Dnd:false first when Dnd is
    /// on, then On site:true when it is off.</summary>
    private static List<PresenceRequest> BringOnSite(PresenceState s)
    {
        var r = new List<PresenceRequest>();
        // Dnd:false must come before On site:true. On site counts as lit only while Dnd is not on,
        // and Apply runs requests in order.
        if (s.Dnd == true) r.Add(DndRequest(s, false));
        if (s.OnSite == false) r.Add(PresenceRequest.OnSite(true));
        return r;
    }

    /// <summary>
    /// An empty request list always passes, so disarming AA is never blocked by pending writes.
    /// On-site writes also need pause support.
    /// </summary>
    private static bool CanSend(PresenceState s, IEnumerable<PresenceRequest> reqs)
        => reqs.All(r => r.OnSiteSet ? !s.PausePending && s.PauseSupported : !s.DndPending);

    /// <summary>Admin layer: denied ⇒ the button renders grayed and a tap does
    /// nothing. AA can be denied as a whole; otherwise only turning On site
    /// off or Dnd on can be denied.</summary>
    public static bool DeniedByAdmin(PresenceState s, PresenceButton b)
    {
        // With no admin layer nothing is denied. A null per-button flag counts as allowed, since
        // only an explicit false denies.
        if (s.Allowed is not { } a) return false;
        if (b == PresenceButton.AutoAnswer && a.AutoAnswer == false) return true;
        // Only the requests this tap would actually send are checked. So turning On site back on,
        // or Dnd off, is never denied.
        return RequestsFor(s, b).Reqs.Any(r =>
            r.OnSiteSet && !r.To && a.OnSite == false
            || !r.OnSiteSet && r.To && a.Dnd == false);
    }

    /// <summary>What a button tap will send, per the button's semantics:
    /// On-site toggles the On-site axis, Dnd toggles Dnd, AA = exit-AA else
    /// bring On site back and arm.</summary>
    private static (bool Armed, List<PresenceRequest> Reqs) RequestsFor(
        PresenceState s, PresenceButton b)
    {
        bool onsitePressed = OnSitePressed(s);
        switch (b)
        {
            case PresenceButton.OnSite:
                return (s.AaArmed, onsitePressed
                    ? [PresenceRequest.OnSite(false)]
                    : BringOnSite(s));
            case PresenceButton.Dnd:
                return (s.AaArmed, [DndRequest(s, s.Dnd != true)]);
            // Armed with On site lit gives (false, []), which disarms and sends nothing. Unarmed
            // with Dnd on gives (true, [Dnd:false]), which arms and brings On site back in the
            // same tap.
            default: // AutoAnswer
                // Exit-AA when AA is armed and On site lit.
                return s.AaArmed && onsitePressed
                    ? (false, [])
                    : (true, onsitePressed ? [] : BringOnSite(s));
        }
    }

    /// <summary>Applies the requests to the state, in order.</summary>
    public static PresenceState Apply(PresenceState s, IEnumerable<PresenceRequest> requests)
    {
        foreach (var r in requests)
            s = r.OnSiteSet ? s with { OnSite = r.To } : s with { Dnd = r.To };
        return s;
    }

    public static PresenceView View(PresenceState s)
    {
        // AA is lit only when armed, On site lit and not denied by the admin.
        bool onsitePressed = OnSitePressed(s);
        // A null Allowed, or a null AutoAnswer flag, does not block the lit state.
        bool aaPressed = s.AaArmed && onsitePressed && s.Allowed?.AutoAnswer != false;

        PresenceButtonView Btn(PresenceButton b, bool pressed)
            => DeniedByAdmin(s, b)
                ? new(pressed, Enabled: false, DisabledByAdmin: true)
                : new(pressed, CanSend(s, RequestsFor(s, b).Reqs), false);

        var onSite = Btn(PresenceButton.OnSite, onsitePressed);
        var dnd    = Btn(PresenceButton.Dnd, s.Dnd == true);
        var aa     = Btn(PresenceButton.AutoAnswer, aaPressed);

        // AA Active follows the AA button's pressed state.
        bool active = aaPressed;
        // The readout token: Dnd first, else the On-site axis, else Auto when
        // AA is lit.
        string? fact = s.Dnd == true ? FactDnd
            : s.OnSite == false ? FactAway
            : aaPressed ? FactAuto : null;
        bool waiting = s.PausePending || s.DndPending;
        // An unobserved On site counts as unknown only where pause is supported. An unobserved Dnd
        // always does.
        bool unknown = (s.OnSite == null && s.PauseSupported) || s.Dnd == null;
        return new(onSite, dnd, aa, active, fact, waiting, unknown);
    }

    public static PresencePressResult Press(PresenceState s, PresenceButton b)
    {
        var (armed, reqs) = RequestsFor(s, b);
        // An ignored tap keeps the current armed flag and reports the pressed state as it is now.
        if (DeniedByAdmin(s, b) || !CanSend(s, reqs)) return new(true, s.AaArmed, [], View(s).Pressed);
        // After is optimistic: the new armed flag and the requests are applied before the view is
        // taken, so the buttons flip before the PA confirms.
        return new(false, armed, reqs, View(Apply(s with { AaArmed = armed }, reqs)).Pressed);
    }

    /// <summary>The admin denial arrives either as the code itself or as
    /// "not_authorized" with the code as detail — both resolve to the same
    /// denial.</summary>
    public static bool IsNotAllowed(string? code, string? detail = null)
        => code == NotAllowedCode || (code == "not_authorized" && detail == NotAllowedCode);

    /// <summary>AA reported absent ⇒ disarm; On site and Dnd stay as they are.</summary>
    public static PresenceState OnAaAbsent(PresenceState s) => s with { AaArmed = false };

    /// <summary>The call-answer "presence" object, derived from the state's
    /// view; "armed" carries the raw armed flag.</summary>
    public static System.Text.Json.Nodes.JsonObject AnswerBlock(PresenceState s, long changedAtMs)
    {
        // The timestamp drops milliseconds. For example, 1500 ms renders at the 1-second mark.
        var v = View(s);
        return new()
        {
            ["autoAnswer"] = v.AutoAnswerActive ? "on" : "off",
            ["armed"] = s.AaArmed,
            ["onSite"] = v.OnSite.Pressed,
            ["dnd"] = v.Dnd.Pressed,
            ["at"] = DateTimeOffset
                .FromUnixTimeMilliseconds(changedAtMs).UtcDateTime
                .ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture),
        };
    }

    /// <summary>The applied auto-answer mode follows the presence view: All
    /// only while AA would be lit with the configured mode as the armed flag,
    /// otherwise Off.</summary>
    public static AutoAnswerSettings Effective(AutoAnswerSettings settings, PresenceState? state)
        => state is null ? settings : settings with
        {
            Mode = View(state with { AaArmed = settings.Mode == AutoAnswerMode.All }).AutoAnswerActive
                ? AutoAnswerMode.All : AutoAnswerMode.Off,
        };
}
