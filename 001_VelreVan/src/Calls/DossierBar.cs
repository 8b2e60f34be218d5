namespace VelreVan.Calls;

using Garvora.Voip;

/// <summary>What the call screen needs to know about the call (and the
/// "continue without an app") to pick the bar: the call machine, and the lock — SSP
/// off, PIN not verified. This is the same
/// idle machine as dossier-pwa's dossierBarState: the browser keeps its copy for the
/// call pages it serves (`IncallShell`), and yet there is ONE bar — this one —
/// dossier-fri's PhonePanel.dossierBarInto releases these states into the rail, and
/// the standalone call screen reads it too. No view layer.
///
/// <param name="Call">none · ringing · active · held · callerHungUp · answeredElsewhere · ended.</param>
/// <param name="Locked">SSP and PIN closed.</param>
/// <param name="HasNumber">Whether the caller's number is known — call-back without one would dial "null".</param>
/// <param name="Tasks">Tasks are available at all (Dossier on and not locked).</param>
/// <param name="AnsweredBy">Who took the call — a colleague's name, the range's name, or empty.</param>
/// <param name="Deflect">The caller's user has a deflect target: deflect button on ringing.</param>
/// </summary>
public sealed record DossierBarInput(
    string Call,
    bool Locked = false,
    bool HasNumber = false,
    bool Tasks = true,
    string? AnsweredBy = null,
    bool Deflect = false);

/// <summary>One shown state: the label (ResX key, and for the answered-elsewhere state
/// the answering user's name, <see cref="LabelName"/>), the actions (ResX keys) and the
/// shell behaviour — Dossier lists the bar in the idle menu, KeepOpen keeps it open.</summary>
public sealed record DossierBarState(
    string State,
    string LabelKey,
    string? LabelName,
    IReadOnlyList<string> Actions,
    bool Dossier,
    bool KeepOpen);

/// <summary>The phone's dossier line — the one states and the one bar for the device
/// — and the project's one call machine. dossier-fri's
/// PhonePanel releases the states into the rail bar; the standalone call shell
/// (CallScreen.ShowAsync, tel:/sip:) frames them the same way. The browser's
/// stores/dossierBarState.ts holds an identical copy for the call pages it serves —
/// mirror changes in both places.
///
/// The COMMAND strings are the contract on DOSSIER-ACTION.md; actions are ResX keys
/// because — unlike the browser — the device's keys carry their UI text. Deflect is
/// only an action while a deflect target is set — dossier_bar_call_back and
/// dossier_bar_task only while a number / tasks are there.</summary>
public static class DossierBar
{
    // The 6 shown states, in main.js's order.
    public const string None = "none";
    /// <summary>
    /// The shown-state values overlap the call-machine values ("none", "ringing",
    /// "answeredElsewhere"), so CallOf can return Ringing and Of still accepts it as a known call
    /// value.
    /// </summary>
    public const string Ringing = "ringing";
    public const string Talking = "talking";
    public const string Missed = "missed";
    public const string AnsweredElsewhere = "answeredElsewhere";
    public const string Locked = "locked";

    // The call machine (the SIP dialog's lifecycle, mirrored on the wire).
    public const string CallNone = "none";
    public const string CallRinging = "ringing";
    public const string CallActive = "active";
    public const string CallHeld = "held";
    public const string CallCallerHungUp = "callerHungUp";
    public const string CallAnsweredElsewhere = "answeredElsewhere";
    public const string CallEnded = "ended";

    /// <summary>
    /// Of uses this list only to recognise wire values; anything not listed is treated as CallNone.
    /// Its order carries no meaning.
    /// </summary>
    public static readonly IReadOnlyList<string> CallStates =
        new[] { CallNone, CallRinging, CallActive, CallHeld, CallCallerHungUp, CallAnsweredElsewhere, CallEnded };

    /// All six, in main.js's order — labels, actions and shell leaves alike. The
    /// per-state icons and animations are not here: they belong to
    /// the shell kit (CallBarCss.cs) — a shell-kit leaf must not reference this type.
    public static readonly IReadOnlyList<StateDef> States = new[]
    {
        new StateDef(None, null, null, Array.Empty<string>(), Dossier: true, KeepOpen: false),
        new StateDef(
            Ringing, null, null,
            new[] { "call_decline", "call_deflect", "call_answer" },
            Dossier: true, KeepOpen: false),
        new StateDef(
            Talking, null, null,
            new[] { "dossier_bar_timer", "dossier_bar_mic", "dossier_bar_speaker", "dossier_bar_end", "dossier_bar_back" },
            Dossier: true, KeepOpen: false),
        // The outcome idles keep the bar open: a missed call has numbers to ring
        // and tasks to take, an answered-elsewhere call nothing but Taken.
        new StateDef(
            Missed, "incBarMissed", null,
            new[] { "dossier_bar_missed", "dossier_bar_call_back", "dossier_bar_task" },
            Dossier: true, KeepOpen: true),
        // The answering user's name (name-beats-letters) for the figure.
        new StateDef(
            AnsweredElsewhere, "ringAnsweredBy", "gridOutcomeColleague",
            new[] { "dossier_bar_taken" },
            Dossier: true, KeepOpen: true),
        // Locked has no tabs (DossierBar default) and shows no dossier top.
        new StateDef(
            Locked, "incBarLocked", null,
            new[] { "dossier_bar_locked" },
            Dossier: false, KeepOpen: false),
    };

    /// The shown state of a call and its lock: the lock ranks above every call state;
    /// an unknown call value, none and ended all show as none.
    public static DossierBarState Of(DossierBarInput input)
    {
        // A card from another day's Guardian (an unknown wire value) is just no call.
        var call = CallStates.Contains(input.Call ?? "") ? input.Call! : CallNone;

        string id;
        // The lock is tested first, so a ringing or active call under lock shows only
        // dossier_bar_locked, with no answer or end button.
        if (input.Locked) id = Locked;
        else if (call == CallRinging) id = Ringing;
        else if (call == CallActive || call == CallHeld) id = Talking;
        else if (call == CallCallerHungUp) id = Missed;
        else if (call == CallAnsweredElsewhere) id = AnsweredElsewhere;
        else id = None;

        // Every id assigned above has an entry in States, so First never throws here.
        var def = States.First(s => s.Id == id);
        // Actions are filtered on a copy, so the shared definition keeps its full list for later
        // calls.
        var actions = def.Actions.ToList();
        // Deflect is only removed in the ringing state; no other state lists it.
        if (id == Ringing && !input.Deflect) actions.Remove("call_deflect");
        if (id == Missed)
        {
            // With no number and tasks on, a missed call offers ["dossier_bar_missed",
            // "dossier_bar_task"].
            if (!input.HasNumber) actions.Remove("dossier_bar_call_back");
            if (!input.Tasks) actions.Remove("dossier_bar_task");
        }
        var labelKey = def.LabelKey;
        string? name = null;
        if (id == AnsweredElsewhere)
        {
            // A name that is only whitespace counts as no name.
            var who = input.AnsweredBy?.Trim();
            // With a name, the label is "ringAnsweredBy" and the name is carried. Without one, it
            // switches to FallbackKey "gridOutcomeColleague" and the name stays null.
            if (who is { Length: > 0 }) name = who;
            else labelKey = def.FallbackKey;
        }
        return new DossierBarState(id, labelKey!, name, actions, def.Dossier, def.KeepOpen);
    }

    /// "ringAnsweredBy" → "RingAnsweredBy" — the ToolTag local key of a state label.
    public static string ResxKey(string key) =>
        key.Length == 0 ? key : char.ToUpperInvariant(key[0]) + key[1..];

    /// The call machine reduced from the board's views — the SIP dialog's lifecycle, so
    /// the bar is one vocabulary with the browser's.
    /// `live` is the dossier's call (ringing, talking, held); `ended` its last ended
    /// one, read for the outcome. `answeredHere` wins over any ended stamp: the call
    /// ended without the other side, the outcome was Taken, and whoever later
    /// stamped us (a board delete, a loser's CANCEL) must not downgrade it.
    /// An unconnected end reads by its end reason: a CANCEL that carries who answered
    /// elsewhere leads with that fact; one without is the caller's; SSP's
    /// "board: ended" and ring_timeout read the same way, and any other unconnected
    /// end — declined, confirmation for missing consent — ended, whoever ended up
    /// telling us.
    public static string CallOf(PhoneCallView? live, PhoneCallView? ended, bool answeredHere)
    {
        // A live view that is not active falls through and is read as an ended call.
        if (live is { IsActive: true } l)
        {
            if (l.IsRinging) return Ringing;
            // Local and remote hold both show as held; everything else that is active and not
            // ringing counts as active.
            return l.State is VoipCallState.HeldLocal or VoipCallState.HeldRemote ? CallHeld : CallActive;
        }
        // answeredHere is checked before any end reason, so a later stamp cannot turn a taken call
        // into missed or answered elsewhere.
        if (answeredHere || ended is null) return CallEnded;
        // Any call that connected ends as ended, whatever its end reason says.
        if (ended.ConnectedAt is not null) return CallEnded;
        // Reasons are matched exactly and case-sensitively. A reason outside these five strings,
        // including null, gives CallEnded.
        return ended.EndReason switch
        {
            "CANCEL answered elsewhere" or "board: answered elsewhere" => CallAnsweredElsewhere,
            "CANCEL" or "board: ended" or "ring_timeout" => CallCallerHungUp,
            _ => CallEnded,
        };
    }

    /// One state's definition: its label key, the label key used when no name is
    /// known, its full action list and the shell behaviour.
    public sealed record StateDef(
        string Id,
        string? LabelKey,
        string? FallbackKey,
        IReadOnlyList<string> Actions,
        bool Dossier,
        bool KeepOpen);
}
