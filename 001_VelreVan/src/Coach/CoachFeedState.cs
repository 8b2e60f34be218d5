using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelreVan.Coach;

/// <summary>
/// Zustand des Coach-Feeds eines Anrufs: Transkript-Zeilen, laufender Teiltext,
/// Hinweise, Nudges, Alerts, Anrufer-Karte sowie Pause-, Catchup- und Ende-Status.
/// </summary>
public sealed record CoachFeedState
{
    /// <summary>
    /// LastGuest matches line speakers against this exact string, so a differently written speaker
    /// value is not found.
    /// </summary>
    public const string Guest = "guest";
    public const string Operator = "operator";

    /// <summary>CallId des angehaengten Anrufs; null wenn noch nicht angehaengt.</summary>
    public string? CallId { get; init; }

    /// <summary>True solange ein Anruf angehaengt ist.</summary>
    public bool Captured { get; init; }

    /// <summary>Seite, die angehaengt ist (<see cref="Guest"/> oder <see cref="Operator"/>); null wenn unangehaengt.</summary>
    public string? AttachedBy { get; init; }

    /// <summary>Richtung des angehaengten Anrufs; null wenn unbekannt.</summary>
    public string? Direction { get; init; }

    /// <summary>Transkript-Zeilen in Eingangsreihenfolge.</summary>
    public ImmutableList<CoachFeedLine> Lines { get; init; } = ImmutableList<CoachFeedLine>.Empty;

    /// <summary>Live-Text des laufenden Redebeitrages; null wenn kein Beitrag laeuft.</summary>
    public string? Partial { get; init; }

    public ImmutableList<CoachFeedHint> Hints { get; init; } = ImmutableList<CoachFeedHint>.Empty;

    /// <summary>
    /// Defaults to a fresh instance so the property is never null on a new state.
    /// </summary>
    public CoachHintOrder HintOrder { get; init; } = new();

    public CoachNudgeState Nudges { get; init; } = new();

    public ImmutableList<CoachAlert> Alerts { get; init; } = ImmutableList<CoachAlert>.Empty;

    public CoachGuestCardView? GuestCard { get; init; }

    public bool Paused { get; init; }

    /// <summary>
    /// Set independently of Paused; nothing here clears it when Paused becomes false.
    /// </summary>
    public string? PausedReason { get; init; }

    public CoachCatchupView? Catchup { get; init; }

    /// <summary>True wenn der Anruf beendet ist.</summary>
    public bool Ended { get; init; }

    /// <summary>Letzte Transkript-Zeile des Anrufers.</summary>
    public CoachFeedLine? LastGuest => Lines.LastOrDefault(l => l.Speaker == Guest);

    /// <summary>
    /// True as soon as a catchup exists, even with no lines and no partial text, so a catchup alone
    /// counts as a transcript.
    /// </summary>
    public bool HasTranscript => Lines.Count > 0 || Partial != null || Catchup != null;

    /// <summary>
    /// True when there is an active nudge, any auto nudge, or any alert; hints alone never make a
    /// checklist.
    /// </summary>
    public bool HasChecklist => Nudges.Active != null || Nudges.Auto.Count > 0 || Alerts.Count > 0;
}
