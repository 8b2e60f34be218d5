using System;
using System.Linq;
using VelreVan.Api;

namespace VelreVan.Coach;

/// <summary>
/// AI consent gate.
/// </summary>
public static class AiConsent
{
    /// <summary>Current disclosure revision; here 1.</summary>
    public const int Version = 1;

    /// <summary>Snooze lasts 24 h.</summary>
    public const long SnoozeMs = 24L * 60 * 60 * 1000;

    /// <summary>brandDomain ends with ".ru" — case-insensitive suffix match.</summary>
    public static bool YandexProviders(string? brandDomain) =>
        (brandDomain ?? "").Trim().ToLowerInvariant().EndsWith(".ru", StringComparison.Ordinal);

    /// <summary>Whether consent still has to be asked for.</summary>
    public static bool ShouldAsk(AiConsentState state, bool coachAllowed) =>
        coachAllowed && state == AiConsentState.Unknown;

    /// <summary>Whether to actually render the prompt: not during a call, not snoozed.</summary>
    public static bool ShouldPrompt(AiConsentState state, bool coachAllowed, bool inCall, long? snoozedAtMs, long nowMs) =>
        ShouldAsk(state, coachAllowed) && !inCall && !Snoozed(snoozedAtMs, nowMs);

    /// <summary>True within 24 h after the snooze.</summary>
    public static bool Snoozed(long? snoozedAtMs, long nowMs) =>
        snoozedAtMs is { } s && nowMs >= s && nowMs - s < SnoozeMs;

    /// <summary>Settings shows the row only once consent became relevant.</summary>
    public static bool SettingVisible(AiConsentState state, bool coachAllowed) =>
        coachAllowed || state != AiConsentState.Unknown;

    /// <summary>
    /// AI tools are allowed only with granted consent.
    /// </summary>
    public static bool ToolsAllowed(AiConsentState state) => state == AiConsentState.Granted;

    /// <summary>
    /// Without granted consent, line and hint frames are dropped while call
    /// start/end still feed the reducer so the panel keeps its call identity;
    /// the AI content is stripped either way.
    /// </summary>
    public static CoachUi Reduce(CoachUi coach, CoachFrame frame, AiConsentState state) =>
        state == AiConsentState.Granted ? CoachReducer.Reduce(coach, frame)
        : frame is CoachFrame.Line or CoachFrame.Hints
            ? WithoutAi(coach)
            : WithoutAi(CoachReducer.Reduce(coach, frame));

    /// <summary>The cards a consent change strips, in the panel's idle-waiting shape.</summary>
    public static CoachUi WithoutAi(CoachUi coach) => coach with
    {
        Connected = false,
        Cards = Array.Empty<CoachCard>(),
        Preliminary = false,
        LastGuest = null,
        Seq = null,
        GuestSeq = null,
    };

    /// <summary>
    /// The panel after a reconnect: the call identity survives and the panel
    /// counts as connected only while a call is known.
    /// </summary>
    public static CoachUi Resumed(CoachUi coach) => coach with { Connected = coach.CallId is not null };

    /// <summary>null for Unknown — the row is deleted, not stored as unknown.</summary>
    public static string? Encode(AiConsentState state, long atMs) =>
        state == AiConsentState.Unknown ? null
            : $"v{Version}|{(state == AiConsentState.Granted ? "granted" : "declined")}|{atMs}";

    /// <summary>Unknown for an absent or unreadable row — never throws.</summary>
    public static AiConsentState Decode(string? raw)
    {
        // A null row leaves parts null, which fails the pattern and decodes as Unknown.
        var parts = raw?.Split('|');
        // Only the version prefix and state are read; extra fields such as the timestamp are
        // ignored, so a row from another disclosure revision asks again.
        return parts is { Length: >= 2 } && parts[0] == $"v{Version}"
            ? (parts[1] switch { "granted" => AiConsentState.Granted, "declined" => AiConsentState.Declined, _ => AiConsentState.Unknown })
            : AiConsentState.Unknown;
    }

    /// <summary>Cloud device; a non-owner needs calls or call-assist.</summary>
    public static bool CoachAllowed(bool cloudWs, PhoneStaffMe? me) =>
        cloudWs && me is not null && (me.IsOwner || (me.RoleSections ?? []).Any(s => s == "calls" || s == "call-assist"));

    /// <summary>
    /// Privacy page on the brand domain; an empty or invalid domain falls back to garvora.com.
    /// </summary>
    public static string PrivacyUrl(string? brandDomain)
    {
        // Only letters, digits, hyphens and dots pass, so a domain carrying a path, port or scheme
        // falls back rather than being pasted into the link.
        var host = (brandDomain ?? "").Trim().ToLowerInvariant();
        // An empty string never counts as valid, so a blank domain also falls back.
        var valid = host.Length > 0 && host.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '.');
        return "https://" + (valid ? host : "garvora.com") + "/privacy";
    }
}
