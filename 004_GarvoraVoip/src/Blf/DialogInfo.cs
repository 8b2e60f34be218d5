/*
 * Parses dialog-info and PIDF presence XML bodies and Subscription-State header values, and keeps
 * per-subscription dialog state. Parse and ParsePidf turn a body into either a record or an error
 * code, and neither lets SafeXml.XmlError escape. A Doc from Parse is then fed to a Watch. Its
 * Apply merges full and partial documents by version and answers Apply, Ignore or Resync.
 * ParseSubscriptionState stands apart and maps a header value to a SubAction, and Watch is the
 * only type here with mutable state.
 */
using System.Text.RegularExpressions;

namespace Garvora.Voip.Blf;

/// <summary>
/// RFC 4235 dialog-info parsing, absolute-snapshot MERGE semantics, PIDF
/// presence, and RFC 6665 Subscription-State interpretation.
/// </summary>
public static class DialogInfo
{
    public const string Ns = "urn:ietf:params:xml:ns:dialog-info";
    public const string PidfNs = "urn:ietf:params:xml:ns:pidf";

    /// <summary>
    /// Ordinal set, so state text must be lower-cased before lookup, as ParseDoc does.
    /// </summary>
    public static readonly IReadOnlySet<string> States =
        new HashSet<string>(StringComparer.Ordinal)
        { "trying", "proceeding", "early", "confirmed", "terminated" };

    /// <summary>
    /// One to eighteen digits always fits in a long, so the later long.Parse cannot overflow; a
    /// nineteen-digit version is rejected as malformed.
    /// </summary>
    private static readonly Regex Digits =
        new(@"^\d{1,18}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Matched against every note; the word boundaries mean a standalone "dnd" in any case sets
    /// Dnd, while "dndx" does not.
    /// </summary>
    private static readonly Regex DndNote = new(
        @"\bdnd\b|do not disturb|не беспокоить",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    public sealed record Dialog(
        string Id,
        string State,
        string? CallId = null,
        string? LocalTag = null,
        string? RemoteTag = null,
        string? Direction = null,
        string? Event = null,
        int? Code = null,
        string? RemoteIdentity = null,
        string? RemoteDisplay = null,
        string? LocalRendering = null)
    {
        /// <summary>True while the dialog has not yet been confirmed or terminated.</summary>
        public bool Early => State is "trying" or "proceeding" or "early";

        /// <summary>
        /// ids is true only when call-id, local tag and remote tag are all present.
        /// </summary>
        public override string ToString() =>
            $"Dialog(id={Id}, state={State}, direction={Direction}, ids={CallId != null && LocalTag != null && RemoteTag != null})";
    }

    public sealed record Doc(
        long Version,
        string State,
        string Entity,
        IReadOnlyList<Dialog> Dialogs);

    public sealed record Parsed(Doc? Doc, string? Error);

    /// <summary>
    /// Exactly one of Doc or Error is set. A root with another namespace or name gives
    /// "not-dialog-info", and any XmlError, including those raised through Bad, yields its Code.
    /// </summary>
    public static Parsed Parse(string body)
    {
        try
        {
            var root = SafeXml.Parse(body);
            if (root.Ns != Ns || root.Name != "dialog-info")
            {
                return new Parsed(null, "not-dialog-info");
            }
            return new Parsed(ParseDoc(root), null);
        }
        catch (SafeXml.XmlError e)
        {
            return new Parsed(null, e.Code);
        }
    }

    private static SafeXml.XmlError Bad(string msg) => new SafeXml.XmlError("malformed", msg);

    /// <summary>
    /// The first invalid dialog aborts the whole document rather than being skipped; ToList forces
    /// the lazy Select to run here, so its throws reach the catch in Parse.
    /// </summary>
    private static Doc ParseDoc(SafeXml.Element root)
    {
        var version = root.Attrs.GetValueOrDefault("version");
        var state = root.Attrs.GetValueOrDefault("state");
        var entity = root.Attrs.GetValueOrDefault("entity");
        if (version == null || !Digits.IsMatch(version) ||
            state is not ("full" or "partial") ||
            string.IsNullOrEmpty(entity))
        {
            throw Bad("dialog-info attrs");
        }
        var dialogs = root.ChildrenOf(Ns, "dialog").Select(d =>
        {
            var id = d.Attrs.GetValueOrDefault("id");
            if (string.IsNullOrEmpty(id))
            {
                throw Bad("dialog without id");
            }
            var stateEl = d.Child(Ns, "state");
            // State text is lower-cased, so "Confirmed" is accepted and stored as "confirmed"; a
            // missing state element gives null and is rejected.
            var st = stateEl?.Text.ToLowerInvariant();
            if (st == null || !States.Contains(st))
            {
                throw Bad($"dialog state {st}");
            }
            var direction = d.Attrs.GetValueOrDefault("direction");
            if (direction != null
                && direction != "initiator"
                && direction != "recipient")
            {
                throw Bad($"direction {direction}");
            }
            var identity = d.Child(Ns, "remote")?.Child(Ns, "identity");
            var target = d.Child(Ns, "local")?.Child(Ns, "target");
            // When several +sip.rendering params exist, the last one wins; its value is read from
            // pval, falling back to pvalue.
            var last = target?.ChildrenOf(Ns, "param").LastOrDefault(
                p => p.Attrs.GetValueOrDefault("pname") == "+sip.rendering");
            var rendering = last?.Attrs.GetValueOrDefault("pval")
                ?? last?.Attrs.GetValueOrDefault("pvalue");
            // Optional attributes stay null when absent, and a missing or non-numeric state code
            // yields a null Code instead of an error.
            return new Dialog(
                Id: id,
                State: st,
                CallId: d.Attrs.GetValueOrDefault("call-id"),
                LocalTag: d.Attrs.GetValueOrDefault("local-tag"),
                RemoteTag: d.Attrs.GetValueOrDefault("remote-tag"),
                Direction: direction,
                Event: stateEl?.Attrs.GetValueOrDefault("event"),
                Code: int.TryParse(
                    stateEl?.Attrs.GetValueOrDefault("code"), out var c)
                    ? c : null,
                RemoteIdentity: identity?.Text,
                RemoteDisplay: identity?.Attrs.GetValueOrDefault("display"),
                LocalRendering: rendering);
        }).ToList();
        return new Doc(
            long.Parse(version), state, entity, dialogs);
    }

    public sealed record Pidf(string? Basic, string? Note, bool Dnd);

    public sealed record PidfParsed(Pidf? Pidf, string? Error);

    /// <summary>
    /// Same contract as Parse: another root gives "not-pidf", and a missing or empty presence
    /// entity gives the "malformed" code through Bad.
    /// </summary>
    public static PidfParsed ParsePidf(string body)
    {
        try
        {
            var root = SafeXml.Parse(body);
            if (root.Ns != PidfNs || root.Name != "presence")
            {
                return new PidfParsed(null, "not-pidf");
            }
            if (string.IsNullOrEmpty(root.Attrs.GetValueOrDefault("entity")))
            {
                throw Bad("presence without entity");
            }
            // Across tuples, open beats closed whatever the order: tuples closed then open end as
            // "open". Other basic values are ignored, leaving basic null if no tuple says open or
            // closed.
            string? basic = null;
            // Presence-level notes are listed before tuple notes, so Note prefers them and takes
            // the first non-empty one, while Dnd checks every note.
            var notes = root.ChildrenOf(PidfNs, "note")
                .Select(n => n.Text).ToList();
            foreach (var tuple in root.ChildrenOf(PidfNs, "tuple"))
            {
                var b = tuple.Child(PidfNs, "status")
                    ?.Child(PidfNs, "basic")?.Text.ToLowerInvariant();
                if (b == "open")
                {
                    basic = "open";
                }
                else if (b == "closed" && basic == null)
                {
                    basic = "closed";
                }
                notes.AddRange(tuple.ChildrenOf(PidfNs, "note").Select(n => n.Text));
            }
            return new PidfParsed(
                new Pidf(
                    Basic: basic,
                    Note: notes.FirstOrDefault(n => n.Length > 0),
                    Dnd: notes.Any(n => DndNote.IsMatch(n))),
                null);
        }
        catch (SafeXml.XmlError e)
        {
            return new PidfParsed(null, e.Code);
        }
    }

    /// <summary>
    /// Incremental MERGE state for a subscription. The caller owns the actual
    /// subscribe timer and feeds each parsed NOTIFY document into
    /// <see cref="Watch.Apply"/>.
    /// </summary>
    public enum MergeAction { Apply, Ignore, Resync }

    /// <summary>
    /// Snapshot of a Watch after one Apply; Dialogs is a fresh sorted copy, not a live view.
    /// </summary>
    public sealed record Merge(
        MergeAction Action,
        long? Version,
        bool Complete,
        IReadOnlyList<Dialog> Dialogs);

    public sealed class Watch
    {
        /// <summary>
        /// Keyed by dialog id with ordinal comparison, and it only ever holds non-terminated
        /// dialogs.
        /// </summary>
        private readonly Dictionary<string, Dialog> _dialogs =
            new(StringComparer.Ordinal);

        public long? Version { get; private set; }

        public bool Complete { get; private set; }

        /// <summary>
        /// The version check runs first, so even a full document is ignored when it is not newer.
        /// Example with Version 5 and Complete: doc 5 or 3 gives Ignore, full 9 replaces
        /// everything, partial 6 merges, and partial 8 gives Resync.
        /// </summary>
        public Merge Apply(Doc doc)
        {
            if (Version is { } v && doc.Version <= v)
            {
                return new Merge(MergeAction.Ignore, Version, Complete, Active());
            }
            // A full document replaces all stored dialogs and is the only path that sets Complete
            // to true; terminated entries in it are simply not stored.
            if (doc.State == "full")
            {
                _dialogs.Clear();
                foreach (var d in doc.Dialogs)
                {
                    if (d.State != "terminated")
                    {
                        _dialogs[d.Id] = d;
                    }
                }
                Version = doc.Version;
                Complete = true;
                return new Merge(MergeAction.Apply, Version, Complete, Active());
            }
            // A partial applies only as the exact next version after a complete state; each dialog
            // is upserted by id, or removed when terminated.
            if (Version is { } v2 && doc.Version == v2 + 1 && Complete)
            {
                foreach (var d in doc.Dialogs)
                {
                    if (d.State == "terminated")
                    {
                        _dialogs.Remove(d.Id);
                    }
                    else
                    {
                        _dialogs[d.Id] = d;
                    }
                }
                Version = doc.Version;
                return new Merge(MergeAction.Apply, Version, Complete, Active());
            }
            // A gap, or a partial before any full, still advances Version but clears Complete and
            // leaves stored dialogs untouched. Later partials then keep returning Resync until a
            // full document arrives.
            Version = doc.Version;
            Complete = false;
            return new Merge(MergeAction.Resync, Version, Complete, Active());
        }

        /// <summary>
        /// Ordinal sort by id gives callers a stable order that does not depend on dictionary
        /// insertion.
        /// </summary>
        public IReadOnlyList<Dialog> Active()
        {
            var ds = new List<Dialog>();
            ds.AddRange(_dialogs.Values.OrderBy(d => d.Id, StringComparer.Ordinal));
            return ds.AsReadOnly();
        }
    }

    /// <summary>
    /// How to react to a NOTIFY's Subscription-State (RFC 6665 §4.1.3). An
    /// active or pending state keeps the subscription; a terminal state with
    /// retry-after re-subscribes on the retry timer instead of running hot.
    /// </summary>
    public enum SubAction { Keep, Resubscribe, RetryAfter, Stop }

    public sealed record SubState(
        string State,
        string? Reason,
        int? Expires,
        int? RetryAfter,
        SubAction Action)
    {
        public bool Terminated => State == "terminated";
    }

    /// <summary>
    /// The first ';' part is the state token, and the rest are parameters with lower-cased names
    /// and trimmed, unquoted values. A bare parameter maps to an empty value, and a repeated name
    /// keeps its last value.
    /// </summary>
    public static SubState ParseSubscriptionState(string v)
    {
        var parts = v.Split(';');
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var raw in parts.Skip(1))
        {
            var p = raw.Trim();
            if (p.Length == 0)
            {
                continue;
            }
            var eq = p.IndexOf('=');
            if (eq < 0)
            {
                fields[p.ToLowerInvariant()] = "";
            }
            else
            {
                fields[p[..eq].Trim().ToLowerInvariant()] =
                    p[(eq + 1)..].Trim().Trim('"');
            }
        }
        var token2 = parts[0].Trim().ToLowerInvariant();
        var reason = fields.GetValueOrDefault("reason")?.ToLowerInvariant();
        // A missing or non-integer expires or retry-after becomes null rather than failing.
        int? expires = int.TryParse(fields.GetValueOrDefault("expires"), out var e)
            ? e : null;
        int? retryAfter = int.TryParse(fields.GetValueOrDefault("retry-after"), out var r)
            ? r : null;
        SubAction action;
        // Examples: "terminated;reason=timeout;retry-after=30" gives RetryAfter, and with no
        // retry-after or a value of 0 it gives Resubscribe. "terminated;reason=rejected" gives
        // Stop. Terminated with no or an unrecognised reason gives RetryAfter, and any token other
        // than active, pending or terminated gives Stop.
        if (token2 is "active" or "pending")
        {
            action = SubAction.Keep;
        }
        else if (token2 == "terminated")
        {
            action = reason switch
            {
                "deactivated" or "timeout" =>
                    retryAfter is > 0 ? SubAction.RetryAfter : SubAction.Resubscribe,
                "rejected" or "noresource" or "invariant" => SubAction.Stop,
                _ => SubAction.RetryAfter,
            };
        }
        else
        {
            action = SubAction.Stop;
        }
        return new SubState(token2, reason, expires, retryAfter, action);
    }
}
