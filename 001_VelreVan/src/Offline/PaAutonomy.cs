using System;
using System.Collections.Generic;
using System.Linq;

namespace VelreVan.Offline;

/// <summary>
/// One row of the customer-facing banner (UiSemantics.Rules). The rule's meaning is the same as the
/// support status (paRuleMatches); `copyKey` is only the caption — a rule of degradation designator
/// is never shown by its name, but as normal human text.
/// </summary>
public sealed record PaUiRule(string Id, bool Primary, string CopyKey,
    IReadOnlyDictionary<string, string[]> When);

/// <summary>
/// Primary is null when no primary rule matched; Secondary keeps rule order and may be empty.
/// </summary>
public sealed record PaUiView(string? Primary, IReadOnlyList<string> Secondary);

/// <summary>
/// THE customer-facing banner rule (the block marked AUTONOMY_UI_RULES). The same document feeds the
/// C# and TS runtime — one rule is both the evaluation and the data, not a hand translation.
/// Singular chain: the first Primary match wins; every matching non-Primary rule is kept as secondary.
/// The order of Rules mirrors UiSemantics.Rules of PhoneAutonomyModel exactly — evaluation is
/// first-match, the order is the spec.
/// </summary>
public static class PaAutonomy
{
    /// <summary>
    /// Order matters: noConnection must precede pbxUnreachable, since sip=failed with cloud down
    /// matches both and only the first primary is kept.
    /// </summary>
    public static readonly IReadOnlyList<PaUiRule> Rules =
    [
        new("signIn", true, "paSignIn", W(("grant", new[] { "loggedOut" }))),
        new("needOnline", true, "paNeedOnline", W(("grant", new[] { "needOnline" }))),
        new("grantExpired", true, "paGrantExpired", W(("grant", new[] { "phoneExpired" }))),
        new("noConnection", true, "paNoConnection", W(("sip", new[] { "failed" }), ("cloud", new[] { "down" }))),
        new("pbxUnreachable", true, "paPbxUnreachable", W(("sip", new[] { "failed" }))),
        new("audioFailed", true, "paAudioFailed", W(("sip", new[] { "registered" }), ("media", new[] { "failed" }))),
        new("checkingAudio", true, "paCheckingAudio", W(("sip", new[] { "registered" }),
            ("media", new[] { "checking", "unknown" }), ("cloud", new[] { "down" }))),
        new("cloudDownPhoneWorks", true, "paCloudDownPhoneWorks", W(("sip", new[] { "registered" }),
            ("media", new[] { "ok" }), ("cloud", new[] { "down" }))),
        new("pushAtRisk", false, "paPushAtRisk", W(("push", new[] { "degraded", "unavailable" }),
            ("registration", new[] { "pushOnly" }), ("grant", new[] { "ok", "privilegedExpired", "dataExpired" }))),
        new("offlineRemaining", false, "paOfflineRemaining", W(("cloud", new[] { "down" }),
            ("grant", new[] { "ok", "privilegedExpired" }))),
        new("privilegedLocked", false, "paPrivilegedLocked", W(("grant", new[] { "privilegedExpired", "dataExpired" }))),
        new("dataStale", false, "paDataStale", W(("grant", new[] { "dataExpired" }))),
        new("dataFromCache", false, "paDataAge", W(("pbxData", new[] { "cache" }), ("grant", new[] { "ok", "privilegedExpired" }))),
    ];

    public static PaUiView Evaluate(PaAxes axes) => Evaluate(Rules, axes);

    /// <summary>
    /// A rule matches only when every axis it names is present and holds one of the listed values;
    /// an axis that Of returns null for fails the rule.
    /// </summary>
    public static PaUiView Evaluate(IEnumerable<PaUiRule> rules, PaAxes axes)
    {
        string? primary = null;
        var secondary = new List<string>();
        foreach (var rule in rules)
        {
            // A rule with an empty When would match every input, because All over no entries is
            // true.
            if (!rule.When.All(w => axes.Of(w.Key) is { } v && w.Value.Contains(v))) continue;
            // Later primary matches are ignored once one is set, but the loop still runs to
            // collect every secondary.
            if (rule.Primary) primary ??= rule.Id;
            else secondary.Add(rule.Id);
        }
        return new PaUiView(primary, secondary);
    }

    /// <summary>
    /// Throws on an id absent from Rules, unlike PaCopy.Get, so only ids produced by Evaluate
    /// should reach it.
    /// </summary>
    public static string CopyKeyOf(string ruleId) => Rules.First(r => r.Id == ruleId).CopyKey;

    /// <summary>
    /// Any state other than Degraded or Down, including values added later, reads as "ok".
    /// </summary>
    public static string CloudAxis(PaCloudState s) => s switch
    {
        PaCloudState.Degraded => "degraded",
        PaCloudState.Down => "down",
        _ => "ok",
    };

    /// <summary>
    /// Never yields "failed"; without fresh audio evidence the axis stays "unknown". A relayed call
    /// counts only while TURN is still usable.
    /// </summary>
    public static string MediaAxis(bool registered, bool lastCallHadAudio, bool lastViaRelay, bool turnUsable)
        => registered && lastCallHadAudio && (!lastViaRelay || turnUsable) ? "ok" : "unknown";

    /// <summary>
    /// ToDictionary throws on a repeated axis key, so each rule may name an axis once.
    /// </summary>
    private static Dictionary<string, string[]> W(params (string Key, string[] Allowed)[] w)
        => w.ToDictionary(x => x.Key, x => x.Allowed);
}
