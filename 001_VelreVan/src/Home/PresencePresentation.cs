/*
 * Turns presence facts, capabilities, auto-answer settings and an optional in-progress operation
 * into a three-row view (on-site, DND, auto-answer) with a heading, a footer and accessibility
 * text, and decides what a press on a row means. Project builds the view. PlanPress re-runs
 * Project and reads the pressed cell's interaction before it consults the PresenceButtons reducer,
 * so a press is judged against exactly what is shown. BeginOperation creates an operation,
 * StepUpdate, LocalUpdate and SendQueued advance it, and CancelQueued takes it back; each returns
 * new records through with-expressions. OperationPhase classifies an operation from its steps,
 * local write and start time, and ReconnectDecision, RetryRequests and AaAbsentApplies answer
 * narrower questions about queued, failed and absent-event cases.
 */
namespace VelreVan.Home;

/// <summary>
/// The presence model in one place: one presentation and one place that
/// decides what a press means.
/// </summary>
public static class PresencePresentation
{
    /// <summary>
    /// When elapsed time reaches this, an in-flight Sending or Accepted phase is marked slow and
    /// the footer switches to the slow message. For example, 12000 ms elapsed with a step still
    /// sending gives Sending with slow set.
    /// </summary>
    public const long SlowMs = 10000;
    /// <summary>
    /// When elapsed time reaches this, an operation with any in-flight step reports Unconfirmed
    /// instead of Sending or Accepted, and the slow flag is no longer set.
    /// </summary>
    public const long UnconfirmedMs = 60000;
    /// <summary>
    /// ReconnectDecision sends a queued operation only while at most this much time has passed
    /// since StartedAtMs. Beyond that it asks the user.
    /// </summary>
    public const long QueueFreshMs = 120000;

    /// <summary>
    /// These are the stable ids that IdOf returns and that each PresentationButton carries.
    /// </summary>
    public const string OnSiteId = "home.onSite";
    public const string DndId = "home.dnd";
    public const string AutoAnswerId = "home.autoAnswer";

    /// <summary>
    /// When admin policy denies a command, these keys replace the row's ActionKey and ExplainKey.
    /// Cell then recognises the hint key and picks the unavailable accessibility text.
    /// </summary>
    public const string DisabledByAdminKey = "aaDisabledByAdmin";
    public const string DisabledByAdminHintKey = "aaDisabledByAdminHint";

    /// <summary>
    /// This array holds the same three states as IsInFlight. The array feeds the params-based Any
    /// helper in OperationPhase, and IsInFlight tests a single step in Project.
    /// </summary>
    static readonly PresenceStepState[] InFlight =
        [PresenceStepState.Waiting, PresenceStepState.Sending, PresenceStepState.Accepted];

    static bool IsInFlight(PresenceStepState s) => s is PresenceStepState.Waiting
        or PresenceStepState.Sending or PresenceStepState.Accepted;

    /// <summary>
    /// The phase of an operation. A restored operation whose steps are still
    /// in flight can only be unconfirmed.
    /// </summary>
    public static PresencePhaseInfo OperationPhase(PresenceOperation op, long nowMs)
    {
        // The value is clamped, so a start time later than now gives zero rather than a negative
        // elapsed value.
        var elapsed = Math.Max(0, nowMs - op.StartedAtMs);
        PresencePhaseInfo P(PresencePhase p, bool slow = false) => new(p, slow, elapsed);
        // Applied and Skipped steps are finished. Only the remaining steps decide whether the
        // operation is purely waiting for connectivity.
        var live = op.Steps.Where(s => s.State is not (PresenceStepState.Applied or PresenceStepState.Skipped)).ToList();
        // If every remaining step is Queued, nothing has gone out yet, and StaleAsk turns that
        // into a request for confirmation. Applied steps may sit beside the queued ones. An empty
        // live list skips this check.
        if (live.Count > 0 && live.All(s => s.State == PresenceStepState.Queued))
            return P(op.StaleAsk ? PresencePhase.NeedsConfirm : PresencePhase.QueuedOffline);
        bool Any(params PresenceStepState[] xs) => op.Steps.Any(s => xs.Contains(s.State));
        // An in-flight step takes precedence over any Unknown, Failed or Conflict step elsewhere
        // in the list.
        if (Any(InFlight))
        {
            // For example, 65000 ms elapsed gives Unconfirmed even while a step is still marked
            // Sending.
            if (op.Restored || elapsed >= UnconfirmedMs) return P(PresencePhase.Unconfirmed);
            // The phase is Sending only when some step is Sending and none is Accepted. Any
            // Accepted step, or only Waiting steps, gives Accepted.
            return P(Any(PresenceStepState.Sending) && !Any(PresenceStepState.Accepted)
                ? PresencePhase.Sending : PresencePhase.Accepted, elapsed >= SlowMs);
        }
        // The order of these checks sets the precedence among finished states: Unknown, then
        // Failed, then Conflict, then the outcome of the local write.
        if (Any(PresenceStepState.Unknown)) return P(PresencePhase.Unconfirmed);
        if (Any(PresenceStepState.Failed)) return P(PresencePhase.Failed);
        if (Any(PresenceStepState.Conflict)) return P(PresencePhase.Conflict);
        // The local write is its own step: no operation closes while its
        // Saving outcome is unwritten.
        if (op.Local?.Outcome == PresenceLocalOutcome.Failed) return P(PresencePhase.Failed);
        // With no local write, or an outcome other than Failed or Saving, the operation counts as
        // Done, which Project then treats as Idle.
        if (op.Local?.Outcome == PresenceLocalOutcome.Saving) return P(PresencePhase.SavingLocal);
        return P(PresencePhase.Done);
    }

    /// <summary>
    /// Missing capabilities become three true flags with the service call Ready, so no row is
    /// hidden or gated for lack of them.
    /// </summary>
    static PresenceCapabilities CapsOf(PresentationInput inp)
        => inp.Caps ?? new PresenceCapabilities(true, true, true, PresenceServiceCall.Ready);

    /// <summary>
    /// Builds the state for the PresenceButtons reducer. DND reads false when the feature is
    /// unavailable, which matches the d value that Project and PlanPress compute.
    /// </summary>
    static PresenceState ReducerState(PresentationInput inp, PresenceCapabilities caps) => new(
        inp.Facts.OnSite,
        caps.DndAvailable ? inp.Facts.Dnd : false,
        inp.Auto.Armed, caps.Pause, caps.DndRpc, false, false, inp.Allowed);

    /// <summary>
    /// An admin denial (Allowed.AutoAnswer false) forces the result to inactive. Otherwise an
    /// explicit Active value wins, and the reducer's view decides only when Active is null. A null
    /// Allowed counts as not denied.
    /// </summary>
    static bool AutoActive(PresentationInput inp, PresenceCapabilities caps) =>
        inp.Allowed?.AutoAnswer == false ? false
        : inp.Auto.Active ?? PresenceButtons.View(ReducerState(inp, caps)).AutoAnswerActive;

    /// <summary>An operation for another phone shows nothing here.</summary>
    static PresenceOperation? LiveOperation(PresentationInput inp) =>
        inp.Operation is { } op && op.Scope == inp.Scope ? op : null;

    /// <summary>
    /// Returns the accessibility name key used in the a11y variables. The discard arm covers
    /// AutoAnswer and any other value.
    /// </summary>
    static string NameOf(PresenceButton b) => b switch
    {
        PresenceButton.OnSite => "aaStatusPresence",
        PresenceButton.Dnd => "aaBtnDnd",
        _ => "aaBtnAuto"
    };

    /// <summary>
    /// The discard arm maps AutoAnswer, and any value not listed, to the auto-answer id.
    /// </summary>
    public static string IdOf(PresenceButton b) => b switch
    {
        PresenceButton.OnSite => OnSiteId,
        PresenceButton.Dnd => DndId,
        _ => AutoAnswerId
    };

    /// <summary>
    /// Returns the key describing what a press would do from the row's current state. For
    /// auto-answer when it is not On, a different key is chosen when the user is not here, meaning
    /// away or DND on. Unknown presence counts as here.
    /// </summary>
    static string ActionFor(PresenceButton button, PresenceCurrent cur, bool here) => button switch
    {
        PresenceButton.OnSite => cur == PresenceCurrent.Here ? "aaStatusSetAway" : "aaStatusSetHere",
        PresenceButton.Dnd => cur == PresenceCurrent.On ? "aaStatusDndOff" : "aaStatusDndOn",
        _ => cur != PresenceCurrent.On ? (here ? "aaStatusAutoOn" : "aaStatusAutoAndCalls") : "aaStatusAutoOff"
    };

    /// <summary>
    /// Builds the extra accessibility sentences for the Ready case, with empty strings standing in
    /// for absent facts before they are filtered out. Example: an on-site row not Here, with DND
    /// true and auto-answer armed, gives ReturnClearsDnd then AutoReturns. With DND on and presence
    /// unknown, the DND row gets no consequence.
    /// </summary>
    static List<string> Consequences(PresenceButton button, PresenceCurrent cur, bool? p, bool? d, bool armed) => button switch
    {
        PresenceButton.OnSite => cur == PresenceCurrent.Here
            ? ["aaStatusAwayFact"]
            : new List<string> { d == true ? "aaStatusReturnClearsDnd" : "", armed ? "aaStatusAutoReturns" : "" }
                .Where(s => s.Length > 0).ToList(),
        PresenceButton.Dnd => cur != PresenceCurrent.On
            ? ["aaStatusDndFact"]
            : (p == false ? ["aaStatusDndOffAway"] : p == true && armed ? ["aaStatusDndOffAuto"] : []),
        _ => cur == PresenceCurrent.On ? ["aaStatusManualFact"]
             : new List<string>
                   {
                       p == false ? "aaStatusAutoBringsBack" : "",
                       d == true ? "aaStatusReturnClearsDnd" : "",
                       "aaStatusAutoFact"
                   }
               .Where(s => s.Length > 0).ToList()
    };

    /// <summary>
    /// Shorthand for presence rows: no state key, a known state and no checked value.
    /// </summary>
    static PresencePresentation.Base Row(PresenceCurrent cur, string title, string action, PresenceIcon icon,
        PresenceTone tone, PresenceInteraction interaction, bool arrow = true, string? explain = null)
        => new(cur, title, null, false, arrow, action, icon, tone, interaction, explain, null);

    /// <summary>
    /// The first match wins. Away, which is shown only with pause support, beats DND. DND on shows
    /// CallsPaused even without pause support. Lacking pause support otherwise shows the desk-phone
    /// explanation. Unknown remains when presence is null, or when the user is on-site but DND is
    /// null.
    /// </summary>
    static PresencePresentation.Base PresenceBase(bool? p, bool? d, PresenceCapabilities caps)
    {
        if (p == false && caps.Pause) return Row(PresenceCurrent.Away, "aaStatusAway", "aaStatusReturn", PresenceIcon.Away, PresenceTone.Warm, PresenceInteraction.Command);
        if (d == true) return Row(PresenceCurrent.CallsPaused, "aaStatusCallsPaused", "aaStatusReturn", PresenceIcon.CallsPaused, PresenceTone.Warm, PresenceInteraction.Command);
        if (!caps.Pause) return Row(PresenceCurrent.DeskPhone, "aaStatusPresence", "aaStatusDeskPhone", PresenceIcon.DeskPhone, PresenceTone.Neutral, PresenceInteraction.Explain, arrow: false, explain: "aaStatusPauseCodes");
        if (p == true && d == false) return Row(PresenceCurrent.Here, "aaStatusHere", "aaStatusStepAway", PresenceIcon.Here, PresenceTone.Accent, PresenceInteraction.Command);
        // The with-expression sets StateUnknown, which Row otherwise leaves false.
        return Row(PresenceCurrent.Unknown, "aaStatusPresence", "aaStatusRefresh", PresenceIcon.Unknown, PresenceTone.Neutral, PresenceInteraction.Refresh) with { StateUnknown = true };
    }

    /// <summary>
    /// ActionKey names the opposite state, meaning what a press would switch to. Unknown DND offers
    /// a refresh rather than a toggle, and an unavailable feature only explains itself.
    /// </summary>
    static PresencePresentation.Base DndBase(bool? d, PresenceCapabilities caps)
    {
        if (!caps.DndAvailable)
            return new(PresenceCurrent.Unavailable, "aaBtnDnd", null, StateUnknown: false, Arrow: false, "aaStatusUnavailable", PresenceIcon.Unavailable, PresenceTone.Neutral, PresenceInteraction.Explain, "aaStatusNoDnd", Checked: null);
        if (d is not { } on)
            return new(PresenceCurrent.Unknown, "aaBtnDnd", null, StateUnknown: true, Arrow: true, "aaStatusRefresh", PresenceIcon.Unknown, PresenceTone.Neutral, PresenceInteraction.Refresh, null, Checked: null);
        if (!on)
            return new(PresenceCurrent.Off, "aaBtnDnd", "aaStatusOff", StateUnknown: false, Arrow: true, "aaStatusOn", PresenceIcon.DndOff, PresenceTone.Neutral, PresenceInteraction.Command, null, Checked: false);
        return new(PresenceCurrent.On, "aaBtnDnd", "aaStatusOn", StateUnknown: false, Arrow: true, "aaStatusOff", PresenceIcon.DndOn, PresenceTone.Warm, PresenceInteraction.Command, null, Checked: true);
    }

    /// <summary>
    /// Armed but not active shows Paused. Not armed shows Off whatever the active value is.
    /// </summary>
    static PresencePresentation.Base AutoBase(bool armed, bool active)
    {
        if (armed && active)
            return new(PresenceCurrent.On, "aaBtnAuto", "aaStatusOn", StateUnknown: false, Arrow: true, "aaStatusOff", PresenceIcon.AutoOn, PresenceTone.Accent, PresenceInteraction.Command, null, Checked: true);
        if (armed)
            return new(PresenceCurrent.Paused, "aaBtnAuto", "aaStatusPaused", StateUnknown: false, Arrow: true, "aaStatusOn", PresenceIcon.AutoPaused, PresenceTone.Neutral, PresenceInteraction.Command, null, Checked: false);
        return new(PresenceCurrent.Off, "aaBtnAuto", "aaStatusOff", StateUnknown: false, Arrow: true, "aaStatusOn", PresenceIcon.AutoOff, PresenceTone.Neutral, PresenceInteraction.Command, null, Checked: false);
    }

    /// <summary>
    /// Returns null for Unknown, DeskPhone, Unavailable and any other value not listed. Most
    /// callers then fall back to the unknown-state key.
    /// </summary>
    static string? A11yState(PresenceCurrent c) => c switch
    {
        PresenceCurrent.Here => "aaStatusHere",
        PresenceCurrent.Away => "aaStatusAway",
        PresenceCurrent.CallsPaused => "aaStatusCallsPaused",
        PresenceCurrent.On => "aaStatusA11yOn",
        PresenceCurrent.Off => "aaStatusA11yOff",
        PresenceCurrent.Paused => "aaStatusA11yPaused",
        _ => null
    };

    static PresenceFooter Footer(PresenceFooterKind kind, PresenceFooterTone tone,
        IEnumerable<PresenceFooterLine> lines, params PresenceFooterAction[] actions)
        => new(kind, tone, lines.ToList(), actions);

    /// <summary>
    /// Single-line variant: any variables attach to that one line.
    /// </summary>
    static PresenceFooter Footer(PresenceFooterKind kind, PresenceFooterTone tone, string key,
        IReadOnlyDictionary<string, string>? vars = null, params PresenceFooterAction[] actions)
        => new(kind, tone, [new PresenceFooterLine(key, vars)], actions);

    /// <summary>
    /// The checks run in this order: unknown facts, DND on, away, auto-answer not active, and
    /// finally the auto-answer fact, the only one here that carries an action (sound).
    /// </summary>
    static PresenceFooter FactsFooter(bool? p, bool? d, bool armed, bool active, PresenceCapabilities caps)
    {
        // Without pause support, presence counts as returned unless DND is on, in which case the
        // real on-site value is used. Example: no pause support, DND false and presence null give
        // returns = true, so the footer is not Unknown.
        bool? returns = caps.Pause ? p : (d == true ? p : true);
        if (returns is null || d is null)
            return Lines(PresenceFooterKind.Unknown, [active ? "aaStatusUnknownAuto" : "aaStatusUnknownHint"]);
        // With DND on, the lines depend on whether presence counts as returned and whether
        // auto-answer is armed. The away variants add the both-pauses line.
        if (d == true)
            return Lines(PresenceFooterKind.Facts, returns == true
                ? (armed ? ["aaStatusDndFact", "aaStatusDndOffAuto", "aaStatusReturnClearsDnd"]
                    : ["aaStatusDndFact", "aaStatusReturnClearsDnd"])
                : (armed ? ["aaStatusDndFact", "aaStatusDndOffAway", "aaStatusBothPauses", "aaStatusAutoReturns"]
                    : ["aaStatusDndFact", "aaStatusDndOffAway", "aaStatusBothPauses"]));
        // Away without DND: armed auto-answer uses the returns key, otherwise the brings-back key.
        if (returns == false)
            return Lines(PresenceFooterKind.Facts, [
                "aaStatusAwayFact",
                armed ? "aaStatusAutoReturns" : "aaStatusAutoBringsBack"]);
        if (!active)
            return Lines(PresenceFooterKind.Facts, ["aaStatusManualFact"]);
        return Footer(PresenceFooterKind.Facts, PresenceFooterTone.Info, "aaStatusAutoFact",
            null, new PresenceFooterAction("aaStatusSound", PresenceFooterDoes.Sound));
    }

    /// <summary>
    /// Every line gets Info tone and no variables.
    /// </summary>
    internal static PresenceFooter Lines(PresenceFooterKind kind, string[] keys, params PresenceFooterAction[] actions)
        => Footer(kind, PresenceFooterTone.Info, keys.Select(k => new PresenceFooterLine(k, null)), actions);

    /// <summary>
    /// ToDictionary throws on a duplicate key. Each caller here passes distinct names.
    /// </summary>
    static Dictionary<string, string> Vars(params (string k, string v)[] kv)
        => kv.ToDictionary(x => x.k, x => x.v);

    /// <summary>Facts plus the operation in front of them; the window's only questions.</summary>
    public static PresencePresentationView Project(PresentationInput inp)
    {
        var caps = CapsOf(inp);
        var now = inp.NowMs;
        var p = inp.Facts.OnSite;
        // Unavailable DND is forced to false, so every later check in this method treats it as
        // off.
        var d = caps.DndAvailable ? inp.Facts.Dnd : false;
        // Armed counts only when admin policy does not deny auto-answer.
        var armed = inp.Auto.Armed && inp.Allowed?.AutoAnswer != false;
        var active = AutoActive(inp, caps);
        // Unknown presence or unknown DND still counts as here. Only a definite away or DND on
        // does not.
        var here = p != false && d != true;
        var op = LiveOperation(inp);
        // Without an operation for this scope, the phase is Idle with zero elapsed time and slow
        // not set.
        var info = op is not null ? OperationPhase(op, now) : new PresencePhaseInfo(PresencePhase.Idle, false, 0);
        // A finished operation looks the same as no operation, so its rows go back to ordinary
        // commands.
        var phase = info.Phase == PresencePhase.Done ? PresencePhase.Idle : info.Phase;
        // Failed and Conflict are deliberately not busy, so those rows become pressable again.
        var opBusy = phase is PresencePhase.Sending or PresencePhase.Accepted or PresencePhase.QueuedOffline
            or PresencePhase.NeedsConfirm or PresencePhase.Unconfirmed or PresencePhase.SavingLocal;

        var external = new List<PresenceButton>();
        // Pending changes from outside are reported only when there is no operation here, or when
        // it has ended idle, failed or in conflict. Otherwise the operation's own progress is
        // shown.
        if (op is null || phase is PresencePhase.Idle or PresencePhase.Failed or PresencePhase.Conflict)
        {
            if (inp.Facts.PausePending) external.Add(PresenceButton.OnSite);
            if (inp.Facts.DndPending) external.Add(PresenceButton.Dnd);
        }
        // Busy combines this scope's own busy phases with outside pending changes. PlanPress
        // copies it onto ignored presses.
        bool busy = opBusy || external.Count > 0;

        // The same reducer state drives the admin-denial test and the service-call probe inside
        // Cell.
        var st = ReducerState(inp, caps);
        // There are three cells in this fixed order, so the view's indexer finds each of these
        // buttons.
        var buttons = new[]
        {
            Cell(PresenceButton.OnSite), Cell(PresenceButton.Dnd), Cell(PresenceButton.AutoAnswer)
        };
        // Starts with the facts footer. The chain below overrides it by priority: Unconfirmed,
        // Failed, NeedsConfirm, QueuedOffline, Sending or Accepted, SavingLocal, an outside change
        // in progress, then conflict or changed elsewhere.
        var footer = FactsFooter(p, d, armed, active, caps);
        var opVar = op is not null ? Vars(("action", op.Action)) : new Dictionary<string, string>();
        // An unconfirmed operation offers a check of the real state, not a retry.
        if (op is not null && phase == PresencePhase.Unconfirmed)
            footer = Footer(PresenceFooterKind.Unconfirmed, PresenceFooterTone.Warning, "aaStatusUnconfirmed",
                null, new PresenceFooterAction("aaStatusCheck", PresenceFooterDoes.Check));
        else if (op is not null && phase == PresencePhase.Failed)
        {
            // Only the first failed step supplies the reason and the retry flag.
            var failed = op.Steps.FirstOrDefault(s => s.State == PresenceStepState.Failed);
            var applied = op.Steps.Where(s => s.State == PresenceStepState.Applied).ToList();
            // The reason falls back to the local write's reason when the failure came from saving,
            // then to an empty string.
            var reason = failed?.Reason ?? op.Local?.Reason ?? "";
            // A failed step is retryable only when its flag is explicitly true; null counts as no.
            // Without a failed step, the Failed phase came from the local write, which is then
            // retryable.
            bool retryable = failed is not null
                ? failed.Retryable == true
                : op.Local?.Outcome == PresenceLocalOutcome.Failed;
            // DND came off but the return to on-site failed: only half of
            // what the user meant came out.
            bool partial = applied.Any(s => s.Field == PresenceField.Dnd && s.To is false)
                && failed is { Field: PresenceField.OnSite, To: true };
            // When the failure is not retryable, the action list is empty, so the footer offers no
            // retry.
            var acts = retryable ? new[] { new PresenceFooterAction("aaStatusRetry", PresenceFooterDoes.Retry) } : [];
            footer = partial
                ? Footer(PresenceFooterKind.PartialFailed, PresenceFooterTone.Error, "aaStatusPartialFailed", null, acts)
                : Footer(PresenceFooterKind.Failed, PresenceFooterTone.Error, "aaStatusFailed",
                    Vars(("reason", reason)), acts);
        }
        else if (op is not null && phase == PresencePhase.NeedsConfirm)
            footer = Footer(PresenceFooterKind.StaleAsk, PresenceFooterTone.Warning, "aaStatusStaleAsk",
                Vars(("action", op.Action), ("time", op.TimeLabel ?? "")),
                new PresenceFooterAction("aaStatusApply", PresenceFooterDoes.Apply),
                new PresenceFooterAction("aaStatusDiscard", PresenceFooterDoes.Discard));
        else if (op is not null && phase == PresencePhase.QueuedOffline)
        {
            // Cancel only while every step is still ours.
            bool cancellable = op.Steps.All(s => s.State is PresenceStepState.Queued or PresenceStepState.Skipped);
            // Cancel is offered under the same rule CancelQueued enforces. When applied steps sit
            // beside the queued ones, no cancel action appears.
            footer = Footer(PresenceFooterKind.Queued, PresenceFooterTone.Warning, "aaStatusQueueAction", opVar,
                cancellable ? [new PresenceFooterAction("aaStatusCancel", PresenceFooterDoes.Cancel)] : []);
        }
        else if (op is not null && phase is PresencePhase.Sending or PresencePhase.Accepted)
        {
            // This is the in-progress counterpart of the partial failure: DND has already been
            // cleared while the on-site return is still in flight.
            bool partial = op.Steps.Any(s => s.Field == PresenceField.Dnd && s.To is false && s.State == PresenceStepState.Applied) &&
                op.Steps.Any(s => s.Field == PresenceField.OnSite && IsInFlight(s.State));
            // The service-call message shows only while a service-call step is still in flight.
            bool serviceCall = op.Steps.Any(s => s.ViaServiceCall && IsInFlight(s.State));
            // Slow beats partial, partial beats the service-call message, and that beats the plain
            // sending text.
            footer = info.Slow
                ? Footer(PresenceFooterKind.Slow, PresenceFooterTone.Progress, "aaStatusSlow", opVar)
                : partial
                    ? Footer(PresenceFooterKind.Partial, PresenceFooterTone.Progress, "aaStatusPartial")
                    : serviceCall
                        ? Footer(PresenceFooterKind.ServiceCall, PresenceFooterTone.Progress, "aaStatusServiceCall")
                        : Footer(PresenceFooterKind.Sending, PresenceFooterTone.Progress, "aaStatusSending", opVar);
        }
        else if (op is not null && phase == PresencePhase.SavingLocal)
            // The phone already obeyed; only the local write is pending.
            footer = Footer(PresenceFooterKind.SavingLocal, PresenceFooterTone.Progress, "aaStatusSavingAuto");
        else if (external.Count > 0)
            footer = Footer(PresenceFooterKind.ChangingElsewhere, PresenceFooterTone.Progress, "aaStatusChangingElsewhere");
        else if (op is not null && phase == PresencePhase.Conflict || inp.Facts.ChangedElsewhere)
            footer = Footer(PresenceFooterKind.ChangedElsewhere, PresenceFooterTone.Info, "aaStatusChangedElsewhere");

        // Fresh facts use the plain heading. Stale facts show the last observation time when one
        // is known.
        var heading = !inp.Facts.Stale
            ? new PresenceHeading("aaStatusHeading")
            : inp.Facts.ObservedAt is { } at
                ? new PresenceHeading("aaStatusLastAt", Vars(("time", at)), Stale: true)
                : new PresenceHeading("aaStatusLast", null, Stale: true);

        return new PresencePresentationView(heading, buttons, footer, phase, info.Slow, busy);

        // A local function that captures p, d, caps, op, phase, external, busy and st from this
        // Project call. It applies overrides on top of the base row in order: admin denial,
        // service-call gating, the operation or busy state, then the failure icon.
        PresentationButton Cell(PresenceButton button)
        {
            var b = button switch
            {
                PresenceButton.OnSite => PresenceBase(p, d, caps),
                PresenceButton.Dnd => DndBase(d, caps),
                _ => AutoBase(armed, active)
            };

            // One question decides which operation a row belongs to: its own.
            bool mineRow = op is not null && op.Origin == button;
            bool external_ = external.Contains(button);
            // The auto row showing On keeps its command while the view is busy, so auto-answer can
            // still be switched off during another operation.
            bool autoOnApi = button == PresenceButton.AutoAnswer && b.Current == PresenceCurrent.On;

            // Only commands are replaced. Rows that already explain or refresh keep their
            // interaction.
            if (b.Interaction == PresenceInteraction.Command && PresenceButtons.DeniedByAdmin(st, button))
                b = b with
                {
                    Arrow = false,
                    ActionKey = DisabledByAdminKey,
                    Interaction = PresenceInteraction.Explain,
                    ExplainKey = DisabledByAdminHintKey
                };

            // Presses that need a service call wait until the service is ready.
            if (b.Interaction == PresenceInteraction.Command && caps.ServiceCall != PresenceServiceCall.Ready
                && PresenceButtons.Press(st, button).Requests.Any(q => q.ViaServiceCall))
                b = caps.ServiceCall == PresenceServiceCall.InCall
                    ? b.StateOnly() with { Interaction = PresenceInteraction.Explain, ExplainKey = "aaStatusAfterCall" }
                    : b.StateOnly() with { Interaction = PresenceInteraction.Disabled };

            // The operation's own row reflects its phase, and only the on-site row keeps an action
            // key there. Otherwise, a row with an outside change pending shows progress only while
            // nothing here is busy. Any other row in a busy view becomes AlreadySending unless it
            // is explaining.
            if (mineRow && opBusy)
                switch (phase)
                {
                    // Queued for the phone: disabled until it is sent.
                    case PresencePhase.QueuedOffline or PresencePhase.NeedsConfirm:
                        b = b.StateOnly() with
                        {
                            ActionKey = button == PresenceButton.OnSite ? "aaStatusQueued" : null,
                            Icon = PresenceIcon.Queued,
                            Interaction = PresenceInteraction.Disabled
                        };
                        break;
                    // The apply happened but the reply was lost: pressing again
                    // asks about the state instead of repeating a toggle.
                    case PresencePhase.Unconfirmed:
                        b = b.StateOnly() with
                        {
                            ActionKey = button == PresenceButton.OnSite ? "aaStatusCheck" : null,
                            Icon = PresenceIcon.Unknown,
                            Interaction = PresenceInteraction.CheckResult
                        };
                        break;
                    // Sending, Accepted and SavingLocal show progress on the origin row.
                    default:
                        b = b.StateOnly() with
                        {
                            ActionKey = button == PresenceButton.OnSite ? "aaStatusChanging" : null,
                            Progress = true,
                            Interaction = PresenceInteraction.Disabled
                        };
                        break;
                }
            else if (external_ && !opBusy)
                b = b.StateOnly() with
                {
                    ActionKey = button == PresenceButton.OnSite ? "aaStatusChanging" : null,
                    Progress = true,
                    Interaction = PresenceInteraction.Disabled
                };
            else if (busy && !(autoOnApi && b.Interaction == PresenceInteraction.Command))
                // A second press while sending is explained, not silenced.
                b = b.StateOnly() with { Interaction = b.Interaction == PresenceInteraction.Explain ? b.Interaction : PresenceInteraction.AlreadySending };

            // Failure only swaps the icon on the origin row. Whatever interaction the row reached
            // above stays.
            if (mineRow && phase == PresencePhase.Failed)
                b = b with { Icon = PresenceIcon.Error };

            // The name key appears in every accessibility variant below.
            var name = NameOf(button);
            // Admin denial, the desk phone and unavailable DND all read as unavailable, with the
            // explanation key given as the reason.
            var valueReason = b.ExplainKey == DisabledByAdminHintKey || b.Current is PresenceCurrent.DeskPhone or PresenceCurrent.Unavailable;
            // The first match wins. Each op! use sits behind mineRow, which requires a non-null
            // operation. Queued text prefers the observed-at label over the operation's own time
            // label. The final Ready branch is reached only for states A11yState maps among those
            // the base builders produce, hence the non-null assertion there.
            var a11y = valueReason
                ? new PresenceA11y("aaStatusA11yUnavailable", Vars(("name", name), ("reason", b.ExplainKey ?? "")))
                : mineRow && phase is PresencePhase.QueuedOffline or PresencePhase.NeedsConfirm
                    ? new PresenceA11y("aaStatusA11yQueued", Vars(
                        ("name", name), ("state", A11yState(b.Current) ?? "aaStatusUnknown"),
                        ("time", inp.Facts.ObservedAt ?? op!.TimeLabel ?? ""), ("action", op!.Action)))
                : mineRow && phase == PresencePhase.Unconfirmed
                    ? new PresenceA11y("aaStatusA11yUnconfirmed", Vars(
                        ("name", name), ("state", A11yState(b.Current) ?? "aaStatusUnknown")))
                : b.Progress
                    ? new PresenceA11y("aaStatusA11yPending", Vars(
                        ("name", name), ("state", A11yState(b.Current) ?? "aaStatusUnknown"),
                        ("action", mineRow ? op!.Action : "aaStatusChanging")))
                : b.Current == PresenceCurrent.Unknown
                    ? new PresenceA11y("aaStatusA11yUnknown", Vars(("name", name)))
                    : b.Interaction == PresenceInteraction.Disabled
                        || (b.Interaction == PresenceInteraction.Explain && b.ExplainKey == "aaStatusAfterCall")
                        ? new PresenceA11y("aaStatusA11yBusy", Vars(("name", name), ("state", A11yState(b.Current) ?? "aaStatusUnknown")))
                        : new PresenceA11y("aaStatusA11yReady", Vars(
                            ("name", name), ("state", A11yState(b.Current)!), ("action", ActionFor(button, b.Current, here)),
                            ("consequence", string.Join(' ', Consequences(button, b.Current, p, d, armed)))));

            // Copies the adjusted row into the public button record, adding its stable id and
            // accessibility text.
            return new PresentationButton(IdOf(button), button, b.Current, b.TitleKey, b.StateKey, b.StateUnknown,
                b.Arrow, b.ActionKey, b.Icon, b.Progress, b.Tone, b.Interaction, b.ExplainKey, b.Checked, a11y);
        }
    }

    /// <summary>What a press means and sends.</summary>
    public static PresencePlan PlanPress(PresentationInput inp, PresenceButton button)
    {
        // The press is judged against a fresh projection, so a row shown as anything but a command
        // gets the matching non-command plan.
        var view = Project(inp);
        var b = view[button];
        // Every no-op surface asks its cell for the same explanation.
        switch (b.Interaction)
        {
            // Refresh and check plans carry nothing more.
            case PresenceInteraction.Refresh:
                return new PresencePlan(PresencePlanKind.Refresh, false, null, false, null, null,
                    false, false);
            case PresenceInteraction.CheckResult:
                return new PresencePlan(PresencePlanKind.Check, false, null, false, null, null,
                    false, false);
            // An Explain plan carries the cell's own explanation key. This covers admin denial,
            // the desk phone, unavailable DND and the after-call wait.
            case PresenceInteraction.Explain:
                return new PresencePlan(PresencePlanKind.Explain, false, b.ExplainKey, false, null, null,
                    false, false);
            // Ignored presses carry the view's busy flag in IgnoredBusy.
            case PresenceInteraction.Disabled:
            case PresenceInteraction.AlreadySending:
                return new PresencePlan(PresencePlanKind.Ignored, view.Busy, null, false, null, null,
                    false, false);
        }

        // Only Command, or an interaction not listed above, reaches the reducer.
        var caps = CapsOf(inp);
        var r = PresenceButtons.Press(ReducerState(inp, caps), button);
        // A press the reducer ignores becomes an Ignored plan with IgnoredBusy false.
        if (r.Ignored)
            return new PresencePlan(PresencePlanKind.Ignored, false, null, false, null, null,
                false, false);

        // These are the same derivations Project uses, so the action key matches what the row's
        // accessibility text announced.
        var p = inp.Facts.OnSite;
        var d = caps.DndAvailable ? inp.Facts.Dnd : false;
        var here = p != false && d != true;
        // ConfirmServiceCall is set when any request goes through a service call. LocalOnly is set
        // when the reducer produced no requests, leaving only the armed value to apply.
        return new PresencePlan(
            PresencePlanKind.Command, false, null,
            r.AaArmed, r.Requests,
            ActionFor(button, b.Current, here),
            r.Requests.Any(q => q.ViaServiceCall),
            r.Requests.Count == 0);
    }

    /// <summary>A real operation from a plan; Origin is where its cell shows the busy state.</summary>
    public static PresenceOperation BeginOperation(PresencePlan plan, PresenceBeginContext ctx)
        => new(ctx.Id, ctx.Scope, ctx.Origin, plan.Action ?? "", ctx.NowMs,
            plan.Reqs.Select((q, i) => new PresenceStep(
                q.OnSiteSet ? PresenceField.OnSite : PresenceField.Dnd,
                q.To,
                ctx.Online ? (i == 0 ? PresenceStepState.Sending : PresenceStepState.Waiting) : PresenceStepState.Queued,
                ViaServiceCall: q.ViaServiceCall)).ToList(),
            plan.AaArmed == ctx.AaBefore
                ? null
                : new PresenceLocalWrite(ctx.AaBefore, plan.AaArmed, ctx.Revision + 1,
                    PresenceLocalOutcome.Saving),
            ctx.TimeLabel);

    /// <summary>
    /// A step reply: an applied step starts the next waiting one; a failure or
    /// conflict skips the waiting ones.
    /// </summary>
    public static PresenceOperation StepUpdate(PresenceOperation op, int index, PresenceStepState state,
        string? requestId = null, bool? retryable = null, string? reason = null)
    {
        // Only the step at index is replaced. A null argument keeps that step's earlier request
        // id, retry flag or reason. An index outside the list changes no step.
        var steps = op.Steps.Select((s, i) => i != index ? s : s with
        {
            State = state,
            RequestId = requestId ?? s.RequestId,
            Retryable = retryable ?? s.Retryable,
            Reason = reason ?? s.Reason
        }).ToList();
        // Only the first Waiting step is promoted, so steps go out one at a time and in order.
        // Example: [Applied, Waiting, Waiting] becomes [Applied, Sending, Waiting].
        if (state == PresenceStepState.Applied)
        {
            int next = steps.FindIndex(s => s.State == PresenceStepState.Waiting);
            if (next >= 0) steps[next] = steps[next] with { State = PresenceStepState.Sending };
        }
        else if (state is PresenceStepState.Failed or PresenceStepState.Conflict)
            for (int i = 0; i < steps.Count; i++)
                if (steps[i].State == PresenceStepState.Waiting)
                    steps[i] = steps[i] with { State = PresenceStepState.Skipped };
        // Any other state, such as Accepted or Unknown, changes only the indexed step.
        return op with { Steps = steps };
    }

    /// <summary>
    /// Without a local write the operation comes back unchanged. A null reason keeps the earlier
    /// one.
    /// </summary>
    public static PresenceOperation LocalUpdate(PresenceOperation op, PresenceLocalOutcome outcome, string? reason = null)
        => op.Local is { } l ? op with { Local = l with { Outcome = outcome, Reason = reason ?? l.Reason } } : op;

    /// <summary>
    /// Cancel an offline queue: only while every step is still ours to take
    /// back; the user's live choice stands, so the local write is unwound only
    /// while it is still the exact value this operation wrote.
    /// </summary>
    public static (bool Cancelled, bool AaArmed) CancelQueued(PresenceOperation op, bool armed, long revision)
    {
        // An empty step list is not cancelled, and the armed value is returned unchanged.
        if (op.Steps.Count <= 0 || !op.Steps.All(s => s.State is PresenceStepState.Queued or PresenceStepState.Skipped))
            return (false, armed);
        // Example: the operation moved armed from false to true and recorded revision 5. If the
        // caller still has revision 5 and armed true, the result restores false. A later revision
        // or a different armed value keeps the current value, and so does a missing local write.
        bool untouched = op.Local is { } l && l.Revision == revision && armed == l.Desired;
        return (true, untouched ? op.Local!.Before : armed);
    }

    /// <summary>
    /// The reconnect decision: drop when reality already wants the same, send
    /// while the queue is fresh, ask when the moment has passed.
    /// </summary>
    public static PresenceReconnect ReconnectDecision(PresenceOperation op, bool? onSite, bool? dnd, long nowMs)
    {
        // Only queued steps are compared; applied or skipped steps do not count.
        var queued = op.Steps.Where(s => s.State == PresenceStepState.Queued).ToList();
        // An unknown fact never equals a step's target, so it prevents Drop. With no queued steps,
        // All is true and the result is Drop.
        if (queued.All(s => (s.Field == PresenceField.Dnd ? dnd : onSite) == s.To))
            return PresenceReconnect.Drop;
        // Example: an operation started 90000 ms ago gives Send, and one started 130000 ms ago
        // gives Ask.
        return nowMs - op.StartedAtMs <= QueueFreshMs ? PresenceReconnect.Send : PresenceReconnect.Ask;
    }

    /// <summary>Order intact: the order rule is absolute, even for stale actions.</summary>
    public static PresenceOperation SendQueued(PresenceOperation op, long nowMs)
    {
        // The lambda captures this flag. ToList runs the projection once, so only the first queued
        // step becomes Sending and later ones become Waiting.
        bool first = true;
        var steps = op.Steps.Select(s =>
        {
            if (s.State != PresenceStepState.Queued) return s;
            var next = s with { State = first ? PresenceStepState.Sending : PresenceStepState.Waiting };
            first = false;
            return next;
        }).ToList();
        // Resetting StartedAtMs restarts the slow and unconfirmed timers that OperationPhase
        // measures. Clearing StaleAsk moves the operation out of NeedsConfirm.
        return op with { StaleAsk = false, StartedAtMs = nowMs, Steps = steps };
    }

    /// <summary>Retry: only remembered fields, only what is not already there.</summary>
    public static IReadOnlyList<PresenceRequest> RetryRequests(PresenceOperation op, bool? onSite, bool? dnd)
        => op.Steps.Where(s => s.State != PresenceStepState.Applied
            && (s.Field == PresenceField.Dnd ? dnd : onSite) != s.To).Select(s => s.Request).ToList();

    /// <summary>
    /// An absent event counts when no arming time is known or when it came
    /// after auto-answer was armed.
    /// </summary>
    public static bool AaAbsentApplies(long eventAtMs, long? armedAtMs)
        => armedAtMs == null || eventAtMs > armedAtMs.Value;

    /// <summary>
    /// Working row state inside Project's Cell before it becomes a PresentationButton.
    /// With-expressions layer the admin, service-call, operation and busy overrides onto it.
    /// </summary>
    sealed record Base(
        PresenceCurrent Current,
        string? TitleKey,
        string? StateKey,
        bool StateUnknown,
        bool Arrow,
        string? ActionKey,
        PresenceIcon Icon,
        PresenceTone Tone,
        PresenceInteraction Interaction,
        string? ExplainKey,
        bool? Checked,
        bool Progress = false)
    {
        /// <summary>
        /// Keeps the displayed state but drops the arrow and the action key, so the row no longer
        /// advertises a press. Callers then set the interaction.
        /// </summary>
        public Base StateOnly() => this with { Arrow = false, ActionKey = null };
    }
}
