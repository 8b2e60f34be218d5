using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Garvora.Voip.Blf;

/// <summary>
/// One watched extension: a <c>dialog</c> subscription (call activity, via
/// <see cref="DialogInfo.Watch"/>) plus, when presence is wanted, a <c>presence</c>
/// subscription (DND / OFFLINE). Each has its own status. The call state wins over
/// presence and Do-Not-Disturb.
/// </summary>
public sealed class BlfLamp
{
    public enum State
    {
        UNKNOWN,
        STALE,
        UNSUPPORTED,
        FORBIDDEN,
        OFFLINE,
        IDLE,
        RINGING,
        BUSY,
        HOLD,
        DND,
    }

    public const string EventDialog = "dialog";
    public const string EventPresence = "presence";

    private readonly Sub _dialog;
    private readonly Sub _pres;

    public BlfLamp(bool presence)
    {
        _dialog = new Sub();
        // Without presence, presence events find no subscription and only return the current view.
        _pres = presence ? new Sub() : null;
        Presence = presence;
    }

    /// <summary>True when the lamp has no usable dialog data: unknown, stale,
    /// unsupported or forbidden.</summary>
    public static bool NotFree(State s) => s is State.UNKNOWN or State.STALE or State.UNSUPPORTED or State.FORBIDDEN;
    public bool Presence { get; }
    public DialogInfo.Merge LastMerge { get; private set; }
    public DialogInfo.Pidf Pidf => _pres?.Pidf;

    /// <summary>Per-event status machine. A lost subscription after data is STALE;
    /// before data it goes back to Pending (UNKNOWN). 403/rejected → FORBIDDEN;
    /// 404/405/488/489/501/noresource/invariant → UNSUPPORTED.</summary>
    private enum Status { None, Pending, Fresh, Stale, Forbidden, Unsupported }

    private sealed class Sub
    {
        public Status Status;
        public bool HadData;
        public DialogInfo.Pidf Pidf;
        public void Lost() => Status = HadData ? Status.Stale : Status.Pending;
        public DialogInfo.Watch Watch = new();
    }

    /// <summary>
    /// Any event name other than presence maps to the dialog subscription.
    /// </summary>
    private Sub SubOf(string ev) => ev == EventPresence ? _pres : _dialog;

    /// <summary>A SUBSCRIBE was sent (initial or refresh).</summary>
    public View Subscribe(string ev)
    {
        var s = SubOf(ev);
        // HadData is never cleared, so a resubscribe after data shows STALE, not UNKNOWN, until a
        // complete NOTIFY.
        if (s != null) { s.Watch = new DialogInfo.Watch(); s.Lost(); }
        return CurrentView();
    }

    /// <summary>A final or provisional response to a SUBSCRIBE arrived.</summary>
    public View Response(string ev, int code)
    {
        var s = SubOf(ev);
        if (s == null) return CurrentView();
        if (code is >= 200 and < 300)
        {
            // A 2xx only moves None to Pending; Forbidden, Unsupported and Stale stay until a
            // fresh NOTIFY.
            if (s.Status == Status.None) s.Status = Status.Pending;
        }
        else if (code == 403) s.Status = Status.Forbidden;
        else if (code is 404 or 405 or 488 or 489 or 501) s.Status = Status.Unsupported;
        else if (code == 481) { s.Watch = new DialogInfo.Watch(); s.Lost(); }
        else if (code is not (401 or 407)) s.Lost();
        return CurrentView();
    }

    /// <summary>Apply an in-dialog NOTIFY (dialog-info or PIDF body).</summary>
    public (View View, DialogInfo.MergeAction? Action) Notify(string ev, string subState, string body)
    {
        var s = SubOf(ev);
        if (s == null) return (CurrentView(), null);
        var ss = DialogInfo.ParseSubscriptionState(subState);
        if (ss.Terminated)
        {
            switch (ss.Reason)
            {
                case "rejected": s.Status = Status.Forbidden; break;
                case "noresource" or "invariant": s.Status = Status.Unsupported; break;
                default: s.Lost(); break;
            }
            return (CurrentView(), null);
        }
        // An active NOTIFY without a body leaves state unchanged.
        if (string.IsNullOrEmpty(body)) return (CurrentView(), null);
        if (ev == EventPresence)
        {
            var p = DialogInfo.ParsePidf(body).Pidf;
            if (p == null) return (CurrentView(), null);
            s.Pidf = p; s.HadData = true; s.Status = Status.Fresh;
            return (CurrentView(), DialogInfo.MergeAction.Apply);
        }
        var parsed = DialogInfo.Parse(body);
        if (parsed.Doc == null) return (CurrentView(), null);
        var m = s.Watch.Apply(parsed.Doc);
        // Ignored documents change neither status nor LastMerge.
        if (m.Action != DialogInfo.MergeAction.Ignore)
        {
            LastMerge = m;
            // An incomplete merge cannot be trusted, so the lamp drops back instead of showing
            // partial data.
            if (m.Complete) { s.HadData = true; s.Status = Status.Fresh; }
            else s.Lost();
        }
        return (CurrentView(), m.Action);
    }

    /// <summary>The subscription expired (Expires:0, or the server said so).</summary>
    public View Expire(string ev)
    {
        var s = SubOf(ev);
        // Expiry only downgrades live states; Forbidden and Unsupported stay.
        if (s != null && s.Status is Status.Pending or Status.Fresh) s.Lost();
        return CurrentView();
    }

    /// <summary>The pooled connection or the target's registration died: every live watch lost.</summary>
    public View TransportLost()
    {
        foreach (var s in new[] { _dialog, _pres })
            if (s != null && s.Status is Status.Pending or Status.Fresh) s.Lost();
        return CurrentView();
    }

    public View CurrentView()
    {
        // Only the dialog status selects the lamp; presence matters only once dialog is Fresh and
        // no call is active.
        switch (_dialog.Status)
        {
            case Status.Forbidden: return new View(State.FORBIDDEN);
            case Status.Unsupported: return new View(State.UNSUPPORTED);
            case Status.Stale: return new View(State.STALE);
        }
        if (_dialog.Status != Status.Fresh) return new View(State.UNKNOWN);
        // dialog is Fresh here (None/Pending → UNKNOWN above)
        var confirmed = _dialog.Watch.Active();
        var confirmedIds = confirmed.Where(d => d.State == "confirmed").ToList();
        // A ringing incoming dialog wins even over confirmed calls; AlsoBusy reports those.
        var ringing = confirmed.FirstOrDefault(d => d.Early && d.Direction == "recipient");
        if (ringing != null)
            return new View(
                State.RINGING, "recipient", confirmedIds.Count > 0,
                new RingingDialog(ringing.CallId, ringing.LocalTag, ringing.RemoteTag,
                    ringing.RemoteIdentity),
                ringing.RemoteIdentity, ringing.RemoteDisplay,
                confirmed.Count);
        if (confirmedIds.Count > 0)
        {
            var d = confirmedIds[0];
            // HOLD only when every confirmed dialog is held locally.
            bool allhold = confirmedIds.All(x => x.LocalRendering == "no");
            return new View(allhold ? State.HOLD : State.BUSY,
                Peer: d.RemoteIdentity, PeerDisplay: d.RemoteDisplay,
                Dialogs: confirmed.Count);
        }
        // Remaining early dialogs are outgoing or without a direction.
        var inflight = confirmed.FirstOrDefault(d => d.Early);
        if (inflight != null)
            return new View(State.RINGING, inflight.Direction,
                Peer: inflight.RemoteIdentity, PeerDisplay: inflight.RemoteDisplay,
                Dialogs: confirmed.Count);
        // dialog Fresh and empty: presence decides IDLE / OFFLINE / DND
        var p = _pres is { Status: Status.Fresh } ? _pres.Pidf : null;
        // Closed presence outranks DND.
        if (p?.Basic == "closed") return new View(State.OFFLINE);
        if (p?.Dnd == true) return new View(State.DND);
        return new View(State.IDLE);
    }

    /// <summary>The ringing recipient dialog's identifiers. Replaceable only when
    /// call-id, local-tag, remote-tag are all present.</summary>
    public sealed record RingingDialog(string CallId, string LocalTag, string RemoteTag,
        string RemoteIdentity)
    {
        public bool Replaceable => !string.IsNullOrEmpty(CallId) && !string.IsNullOrEmpty(LocalTag) && !string.IsNullOrEmpty(RemoteTag);
        public override string ToString() => $"RingingDialog(replaceable={Replaceable})";
    }

    /// <summary>Immutable rendering snapshot. Precedence: ringing recipient > hold/busy >
    /// other early dialog > offline > dnd > idle. Hold is all-confirmed-held; dnd never
    /// overrides a call.</summary>
    public sealed record View(State State, string Direction = null, bool AlsoBusy = false,
        RingingDialog Ringing = null, string Peer = null, string PeerDisplay = null,
        int Dialogs = 0)
    {
        public override string ToString() =>
            $"View({State}, direction={Direction}, alsoBusy={AlsoBusy}, dialogs={Dialogs}, {Ringing})";
    }
}

/// <summary>Configured targets. Garvora accepts 1..16 ASCII DTMF chars; other targets
/// are a plain user or a sip:/sips: user@host URI with an optional port.</summary>
public static class BlfTargets
{
    public static readonly Regex Garvora = new(@"^[0-9*#]{1,16}$", RegexOptions.CultureInvariant);
    private static readonly Regex User = new(@"^[A-Za-z0-9*#._+!~'()%-]{1,64}$", RegexOptions.CultureInvariant);
    private static readonly Regex Uri = new(
        @"^(sips?):([A-Za-z0-9*#._+!~'()%-]{1,64})@([A-Za-z0-9.-]{1,253}|\[[0-9A-Fa-f:.]{2,45}\])(?::(\d{1,5}))?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Canonical form, or null if unsafe. Rejects LWS/CR/LF/@@ and anything
    /// that could forge a Request-URI or To/From by concatenation.</summary>
    public static string Normalize(string raw, bool garvoraPbx)
    {
        // raw must not be null; surrounding whitespace is dropped before matching.
        var t = raw.Trim();
        // In Garvora mode only the DTMF form is accepted, never a URI.
        if (garvoraPbx) return Garvora.IsMatch(t) ? t : null;
        if (User.IsMatch(t)) return t;
        var m = Uri.Match(t);
        if (!m.Success) return null;
        var port = m.Groups[4].Value;
        // The pattern allows 0 and 99999, so range is checked here; five digits cannot overflow
        // int.Parse.
        if (port.Length > 0 && (int.Parse(port) is < 1 or > 65535)) return null;
        // Scheme and host are lowercased, but the user part keeps its case.
        return m.Groups[1].Value.ToLowerInvariant() + ":" + m.Groups[2].Value + "@" +
               m.Groups[3].Value.ToLowerInvariant() + (port.Length > 0 ? ":" + port : "");
    }
}

/// <summary>GCRA pacer for new subscriptions: allows a burst of <c>Burst</c>, then one
/// per interval.</summary>
public sealed class SubscribePacer
{
    public int Burst { get; }
    private readonly double _intervalMs;
    private double _tat;
    public SubscribePacer(int burst, double perSec)
    { Burst = burst; _intervalMs = 1000.0 / perSec; }
    /// <summary>Reserves the next slot and returns the delay in milliseconds before
    /// it may be sent.</summary>
    public long Reserve(long nowMs)
    {
        double now = nowMs;
        // GCRA: a request may go out once the theoretical arrival time is no more than Burst-1
        // intervals ahead. Example: Burst 3 at 2/s gives 500 ms intervals; four calls at now=0
        // return 0, 0, 0 and then 500.
        double earliest = Math.Max(now, _tat - (Burst - 1) * _intervalMs);
        // Starting from max(_tat, now) means idle time never banks more than Burst slots, and
        // every call reserves a slot even when it must wait.
        _tat = Math.Max(_tat, now) + _intervalMs;
        // Fractional milliseconds are truncated toward zero.
        return Math.Max(0, (long)(earliest - now));
    }
}
