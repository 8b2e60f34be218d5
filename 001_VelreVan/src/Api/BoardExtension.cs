namespace VelreVan.Api;

/// <summary>
/// One row of the <c>GET /board</c> extension list —
/// an extension's live state:
/// <c>{ extension, name?, operatorId?, kind?, registered, state, callId?,
///   selfPaused?, dnd?, dndUntilSec?, pauseReason?, pauseSinceSec?,
///   queuesOut?, queuesOutAll?, wrapupUntilSec?, wrapupCallId? }</c> — the
/// WP screen counterpart lists exactly extension, name, operatorId, kind,
/// registered; the rest are the spec's permitted supersets ("may add fields).
/// For a queue member: <c>selfPaused</c> is the member's own Paused flag (per
/// queue); <c>dnd</c> the global extension-level DND flag; <c>dndUntilSec</c>/
/// <c>pauseReason</c>/<c>pauseSinceSec</c> the shared-pause note;
/// <c>queuesOut</c> lists the queues the member is eligible for, <c>queuesOutAll</c>
/// marks a member that can receive calls of ANY provider queue (queue names
/// absent — the server doesn't know, e.g. an External member's custom
/// <c>number</c> dialplan). The pause fields are absent while not
/// Ready/RingingWrapup; <c>registered</c> false only when an External member's
/// <c>number</c> could not be resolved to a PBX extension. This is a read-only
/// feed of the same data as <c>/queue/state</c>, for
/// monitoring dashboards (Admin Call Center screen).
/// </summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage(
    "ReSharper",
    "ConvertToPrimaryConstructor",
    Justification = "Immutable record via explicit constructor — the DTO seam's construction convention."
)]
public sealed record BoardExtension
{
    /// <summary>Create a BoardExtension row.</summary>
    public BoardExtension(
        string Extension,
        string? Name = null,
        string? OperatorId = null,
        string? Kind = null,
        bool Registered = false,
        string State = "offline",
        string? CallId = null,
        bool? SelfPaused = null,
        bool? Dnd = null,
        long? DndUntilSec = null,
        string? PauseReason = null,
        long? PauseSinceSec = null,
        IReadOnlyList<string>? QueuesOut = null,
        bool? QueuesOutAll = null,
        long? WrapupUntilSec = null,
        string? WrapupCallId = null)
    {
        // No argument is checked here. A null Extension or State passes through despite the
        // non-nullable annotations, and no rule between fields is enforced, such as State "wrapup"
        // with a null WrapupUntilSec. Any invariant described in the property docs is the
        // producer's job, not this constructor's.
        extension = Extension;
        name = Name;
        operatorId = OperatorId;
        kind = Kind;
        registered = Registered;
        // The default State is "offline" and the default Registered is false. A row built with
        // only an extension therefore reads as an unregistered, offline line, never as ready.
        state = State;
        callId = CallId;
        selfPaused = SelfPaused;
        dnd = Dnd;
        dndUntilSec = DndUntilSec;
        pauseReason = PauseReason;
        pauseSinceSec = PauseSinceSec;
        // The list is stored as given, with no copy taken. If a caller keeps a mutable list behind
        // this interface and changes it later, the row changes with it.
        queuesOut = QueuesOut;
        queuesOutAll = QueuesOutAll;
        wrapupUntilSec = WrapupUntilSec;
        wrapupCallId = WrapupCallId;
    }

    /// <summary>The extension key "N" (a name#owner label joined only for a provider queue).</summary>
    public string Extension
    {
        get => extension;
        // Init accessors let `with` expressions override single values. Such a copy starts from
        // these backing fields and bypasses the constructor's defaults, so `row with { State =
        // "ready" }` keeps every other value of `row`.
        init => extension = value;
    }

    /// <summary>Candidate name, with PBX-cache fallback.</summary>
    public string? Name
    {
        get => name;
        init => name = value;
    }

    /// <summary>
    /// The extension's operator account id when the PBX cache
    /// resolved it; absent when unknown — rendered as "unknown" on the board.
    /// </summary>
    public string? OperatorId
    {
        get => operatorId;
        init => operatorId = value;
    }

    /// <summary>
    /// The candidate's kind — "office" (our own extension) or "external" (any
    /// phone number, `number` dialplan). The client renders this as
    /// "{Extension} - {Name}" when kind is "office" and "{Extension} -
    /// {operatorId} - {Name}" otherwise (name omitted if absent).
    /// </summary>
    public string? Kind
    {
        get => kind;
        init => kind = value;
    }

    /// <summary>False only when an External member's <c>number</c>-dialplan extension could not be resolved to a PBX extension.</summary>
    public bool Registered
    {
        get => registered;
        init => registered = value;
    }

    /// <summary>
    /// The candidate's live state: "ready" | "inCall" | "ringing" | "paused" |
    /// "ringingWrapup" | "wrapup" | "calling" | "incoming" | "callingWithQueue" | "offline".
    /// "paused" covers both a member's own toggle and the shared-pause gates
    /// (dial-capability lost / hangup recovery grace). "calling"
    /// is an office candidate that dialed out of the office (outside
    /// Q<n>/PT-) and whose provider call is still in progress;
    /// it reverts to "ready" the instant that call ends,
    /// with no wrap-up hold of its own (unlike a queue call). "incoming" is
    /// an outside call to an OFFICE extension that is ringing, in a
    /// conversation, or in wrap-up AND NOT in any queue (its call identity
    /// isn't the member's conversation call) — the plain-extension analogue
    /// of "ringing"/"inCall"/"wrapup", with no queue dispatch/sip state, no
    /// queue pause-toggle on hangup, and no operator Route-and-hangup (the
    /// call is already routed). "callingWithQueue" is the mid-queue-transfer
    /// state: the member's own in-conversation call dialled another instance
    /// of a task it's already on while per-task pause semantics hold —
    /// the WP client keeps the engaged busy treatment in that cell.
    /// </summary>
    public string State
    {
        get => state;
        init => state = value;
    }

    /// <summary>The live call id (null when no call is in progress / ringing).</summary>
    public string? CallId
    {
        get => callId;
        init => callId = value;
    }

    /// <summary>Own-pause flag of a queue MEMBER (the per-queue Paused you toggle with *13) — null for kind External (no member paused state).</summary>
    public bool? SelfPaused
    {
        get => selfPaused;
        init => selfPaused = value;
    }

    /// <summary>
    /// Whether the PBX reports this extension's EXTEN_DND set (dontDisturb:
    /// *17 or a hard remembered pause re-applied at login) — the single truth
    /// of the feature code's set/clear, not overridable by either pause path.
    /// Orthogonal to SelfPaused: paused rows still show dnd
    /// false while nothing has set the switch.
    /// </summary>
    public bool? Dnd
    {
        get => dnd;
        init => dnd = value;
    }

    /// <summary>The expected end (unix seconds) of a synced timed pause, null when none (indefinite *13 toggle, or an older /dnd row).</summary>
    public long? DndUntilSec
    {
        get => dndUntilSec;
        init => dndUntilSec = value;
    }

    /// <summary>Why the line is paused right now: "BusyLight", "State", or a recovery gate ("ucpwindows_missing" | "hangup_recovery"); null when the pause was shared for another client.</summary>
    public string? PauseReason
    {
        get => pauseReason;
        init => pauseReason = value;
    }

    /// <summary>When the current pause began (unix seconds), null when no pause is recorded.</summary>
    public long? PauseSinceSec
    {
        get => pauseSinceSec;
        init => pauseSinceSec = value;
    }

    /// <summary>The queues the member is eligible for (null for kind External).</summary>
    public IReadOnlyList<string>? QueuesOut
    {
        get => queuesOut;
        init => queuesOut = value;
    }

    /// <summary>
    /// True when the member is eligible for ANY provider queue — queue names
    /// are intentionally absent: the server reports the
    /// flag but NOT the list (an External member's custom <c>number</c>
    /// dialplan means the server doesn't know which queues it can receive).
    /// </summary>
    public bool? QueuesOutAll
    {
        get => queuesOutAll;
        init => queuesOutAll = value;
    }

    /// <summary>
    /// The expected end (unix seconds) of the member's current wrap-up hold —
    /// present while its last call ended and the configured wrap-up is still
    /// running — so the board can show the remainder instead of
    /// a bare "ringingWrapup" during the Ready ↔ RingingWrapup flap. Null when
    /// not in wrap-up.
    /// </summary>
    public long? WrapupUntilSec
    {
        get => wrapupUntilSec;
        init => wrapupUntilSec = value;
    }

    /// <summary>The ended call that opened the current wrap-up hold (null when not in wrap-up) — the rows of one call share it.</summary>
    public string? WrapupCallId
    {
        get => wrapupCallId;
        init => wrapupCallId = value;
    }

    /// <summary>Split the row into its values.</summary>
    public void Deconstruct(
        out string Extension,
        out string? Name,
        out string? OperatorId,
        out string? Kind,
        out bool Registered,
        out string State,
        out string? CallId,
        out bool? SelfPaused,
        out bool? Dnd,
        out long? DndUntilSec,
        out string? PauseReason,
        out long? PauseSinceSec,
        out IReadOnlyList<string>? QueuesOut,
        out bool? QueuesOutAll,
        out long? WrapupUntilSec,
        out string? WrapupCallId)
    {
        // The out order must match the constructor's parameter order. Positional deconstruction
        // such as `var (ext, name, …) = row` binds by position. Reordering either side silently
        // swaps values of the same type, such as the three long? timestamps or the string? ids.
        Extension = this.Extension;
        Name = this.Name;
        OperatorId = this.OperatorId;
        Kind = this.Kind;
        Registered = this.Registered;
        State = this.State;
        CallId = this.CallId;
        SelfPaused = this.SelfPaused;
        Dnd = this.Dnd;
        DndUntilSec = this.DndUntilSec;
        PauseReason = this.PauseReason;
        PauseSinceSec = this.PauseSinceSec;
        QueuesOut = this.QueuesOut;
        QueuesOutAll = this.QueuesOutAll;
        WrapupUntilSec = this.WrapupUntilSec;
        WrapupCallId = this.WrapupCallId;
    }

    /// <summary>
    /// The compiler-generated record equality and GetHashCode compare these fields, not the
    /// properties. Adding a field here changes what counts as an equal row.
    /// </summary>
    private readonly string extension;
    private readonly string? name;
    private readonly string? operatorId;
    private readonly string? kind;
    private readonly bool registered;
    private readonly string state;
    private readonly string? callId;
    private readonly bool? selfPaused;
    private readonly bool? dnd;
    private readonly long? dndUntilSec;
    /// <summary>
    /// A null reason with a non-null PauseSinceSec is a valid combination. It means a pause shared
    /// for another client, not a missing value.
    /// </summary>
    private readonly string? pauseReason;
    private readonly long? pauseSinceSec;
    /// <summary>
    /// Equality on this field is reference equality on the list. Two rows with identical queue
    /// names in different list instances are not equal, so change detection based on `==` would
    /// report a difference.
    /// </summary>
    private readonly IReadOnlyList<string>? queuesOut;
    private readonly bool? queuesOutAll;
    private readonly long? wrapupUntilSec;
    private readonly string? wrapupCallId;
}
