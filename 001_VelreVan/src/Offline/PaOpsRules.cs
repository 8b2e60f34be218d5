using System.Text.Json;
using System.Text.Json.Serialization;
using Garvora.Voip;

namespace VelreVan.Offline;

/// <summary>The offline decision logic factored out of the phone and needed on
/// both lines — keeping one set of task fates without the
/// phone taking a `PhoneAccountService` dependency (downward direction: the account already reads
/// the store).</summary>
public static class PaOpsRules
{
    /// <summary>What one requested operation became — decided once, before dispatch:
    /// a repeated Back click through suspend+resume+restart rereads the same entry instead of writing
    /// another action, so the PBC spends at most one time.</summary>
    public abstract record Decision
    {
        /// <summary>Dispatch with a freshly minted intent (and on through the device).</summary>
        public sealed record New : Decision;

        /// <summary>An open self-settings intent of the same op: show it, re-send at most once
        /// (`maySend` decided at the call site's debounce).</summary>
        public sealed record Reuse(PaOpIntent Intent) : Decision;

        /// <summary>An open intent of another op or other arguments — the first stays authoritative
        /// until its own end.</summary>
        public sealed record Busy(PaOpIntent Intent) : Decision;

        /// <summary>A `self.set` already equal to the last accepted revision of its topic — no send,
        /// no write, no event: an identical sequence is redelivered, an equal fact changes nothing.</summary>
        public sealed record Noop : Decision;
    }

    /// <summary>The freshness window, in milliseconds: safe-to-stop and
    /// self-settings hosts re-send only past it.</summary>
    public const long FreshMs = 120_000;

    /// <summary>Diagnostic code → local copy key — the PBC table; unknown codes read as
    /// "needs PBX".</summary>
    public static readonly IReadOnlyDictionary<string, string> Reasons =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["lease_expired"] = "paReasonLeaseExpired",
            ["revoked"] = "paSignIn",
            ["not_authorized"] = "paReasonNoRight",
            ["unsupported_version"] = "paReasonNotOnPbx",
            ["unsupported_op"] = "paReasonNotOnPbx",
            ["policy_required"] = "paReasonNotOnPbx",
            ["transport_required"] = "paReasonNotOnPbx",
            ["capacity"] = "paReasonNotOnPbx",
            ["rate_limited"] = "paReasonRetryLater",
            ["unavailable"] = "paReasonNeedsPbx",
            ["deadline_expired"] = "paReasonNeedsPbx",
            ["indeterminate"] = "paReasonUnknownResult",
            ["storage_full"] = "paReasonStorageFull",
            ["stale_revision"] = "paReasonChanged",
            ["policy_changed"] = "paReasonChanged",
            ["not_found"] = "paReasonNotFound",
            ["bad_request"] = "paReasonNotOnPbx",
            ["expired_id"] = "paReasonUnknownResult",
            ["clock_skew"] = "paReasonClock",
            ["id_conflict"] = "paReasonUnknownResult",
            ["needs_cloud"] = "paReasonNeedsCloud",
            ["spend_limit"] = "paReasonSpendLimit",
        };

    /// <summary>Diagnostic → structured-details key → method name — an ACKNOWLEDGED `spend_limit`
    /// names its cap (`details.limit`); an unlisted value keeps the code's copy.
    /// Table-driven: new limit kinds grow by rows, never branches.</summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Details =
        new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal)
        {
            ["spend_limit"] = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["no_limits"] = "paReasonSpendNoLimits",
                ["direction"] = "paReasonSpendDirection",
                ["calls"] = "paReasonSpendCalls",
                ["minutes"] = "paReasonSpendMinutes",
            },
        };

    /// <summary>The copy key a code and its optional machine `details` resolve to — argument-free
    /// keys by name, never a message fragment (substring mapping was fragile).</summary>
    public static string CopyKeyOf(string code, string? detail = null) =>
        detail is not null && Details.TryGetValue(code, out IReadOnlyDictionary<string, string>? byDetail)
            && byDetail.TryGetValue(detail, out string? key) ? key
            : Reasons.GetValueOrDefault(code, "paReasonNeedsPbx");

    /// <summary>The Back decision: a `self.set` already equal to the last
    /// accepted revision → no send, no write (identical sequence, equal fact —
    /// a parked open same-args intent must not bring the spinner back for an equal value; the
    /// park is withdrawn by the acceptance callback); same op+intent non-terminal → reuse it
    /// asynchronously; same op+intent TERMINAL-unknown and not a settled self.set → mint the
    /// SAME id again (the PBC answers Idempotent for the FRESH host); different open intent →
    /// busy. Unknown state is never success.</summary>
    public static Decision Decide(PaOpsView? view, PaOpRequest r)
    {
        // THE key rule: an equal args TOKEN, never decoded fields — PBC command with
        // whitespace-different JSON is StaleRevision/IdConflict only on the wire, not a reuse.
        string args = r.ArgsJson;
        // Only an intent filed under the same key is weighed here; a null view or an unknown key
        // falls through to the self.set check and then to New.
        if (view?.IntentMap.TryGetValue(r.Key, out PaOpIntent? prior) == true)
        {
            // An open intent wins over everything below: equal args reuse it unless the self.set
            // already equals the accepted fact (Noop), and any other args report Busy.
            if (prior.Open && prior.Args == args && r.Op == "self.set" && view?.Fact is { } pf && pf.Matches(r))
                return new Decision.Noop();
            if (prior.Open)
                return prior.Args == args ? new Decision.Reuse(prior) : new Decision.Busy(prior);
            // A recovered terminal unknown of the SAME op/args reuses the SAME id: the PBC's
            // command lookup keeps its terminal fate (Idempotent/IdConflict) and the foreground
            // sees the REAL result instead of the stale copy — `maySend` debounces any send
            // (the phone-only reuse rule is freshness-free)
            if (prior.Phase == PaOpPhase.Unknown && prior.Id.Length > 0 && prior.Args == args)
                return new Decision.Reuse(prior);
        }
        // the dedup key the architecture promised: an equal self-setting the
        // PBC already applied changes nothing — no send, no write, no event
        if (r.Op == "self.set" && view?.Fact is { } f && f.Matches(r))
            return new Decision.Noop();
        // Everything else, including a closed intent that is not Unknown or has no id, gets a
        // fresh dispatch.
        return new Decision.New();
    }

    /// <summary>StaleRevision/PolicyChanged conflicts: a reissue needs a fresh SELECT first.</summary>
    public static bool IsConflict(string code) =>
        code is "stale_revision" or "policy_changed";

    /// <summary>A v1 PBC wire state → the two-layer projection's ladder slot:
    /// applied/rejected/failed/superseded close, the rest are pending, indeterminate is Unknown.</summary>
    public static PaOpPhase PhaseOfState(string state) => state switch
    {
        "applied" => PaOpPhase.Applied,
        "pending" or "prepared" or "accepted" or "executing" => PaOpPhase.Pending,
        "indeterminate" => PaOpPhase.Unknown,
        // the policy seam's own terminal: drop a now-unauthorized changer
        // — the copy key chooses drop-or-keep
        "superseded_by_policy" => PaOpPhase.Conflict,
        _ => PaOpPhase.Failed,
    };

    /// <summary>The reissue gate for "stop recording after this call" and self-settings: fresh
    /// local `At` only.</summary>
    public static bool MayReissue(PaOpIntent i, long nowMs) =>
        i.Op == "self.set" || i.SafeStop
            ? nowMs - i.AtMs is >= 0 and var age && age <= FreshMs
            : false;

    /// <summary>The one PBX-RPC route predicate: connected PBX line with the verb.</summary>
    public static bool PbxRoute(PaCapabilities? c, PaOpRequest r) =>
        c is { State: PaCapabilities.Kind.Pa, Connected: true }
        && r.Feature is { } f && c.Features.Contains(f);

    /// <summary>The durable task store's shape — intents only, never a command wire; secrets live
    /// in their own slot.</summary>
    static readonly JsonSerializerOptions Store = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// The sequence is materialised once so a lazy query is enumerated a single time during
    /// serialisation.
    /// </summary>
    public static string Encode(IEnumerable<PaOpIntent> intents) =>
        JsonSerializer.Serialize(intents.ToList(), Store);

    /// <summary>An unreadable store reads as empty; stale nonterminal intents wait under Reissue
    /// (run once at load, purely from the local record).</summary>
    public static IReadOnlyList<PaOpIntent> Decode(string? s)
    {
        // Null and empty text both mean no stored intents, without touching the serializer.
        if (string.IsNullOrEmpty(s))
            return [];
        try
        {
            // Entries with an empty Key or Op are dropped, so the map built from this list never
            // holds a blank key; a JSON null document also reads as empty.
            return JsonSerializer.Deserialize<List<PaOpIntent>>(s, Store)?
                       .Where(i => i.Key.Length > 0 && i.Op.Length > 0).ToList() ?? [];
        }
        catch (JsonException)
        {
            // Malformed JSON or an enum name the converter cannot parse discards the whole slot
            // rather than keeping a partial list.
            return [];
        }
    }
}
