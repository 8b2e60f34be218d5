/*
 * Immutable records for the projected presence view: the heading, footer lines with their actions,
 * and the button list together with the phase, slow and busy flags.
 */
using System.Collections.Generic;
using System.Linq;
using Garvora.Core;

namespace VelreVan.Home;

public sealed record PresenceHeading(string Key, IReadOnlyDictionary<string, string>? Vars = null, bool Stale = false);

public sealed record PresenceFooterLine(string Key, IReadOnlyDictionary<string, string>? Vars = null);

public sealed record PresenceFooterAction(string Key, PresenceFooterDoes Does);

public sealed record PresenceFooter(PresenceFooterKind Kind, PresenceFooterTone Tone, IReadOnlyList<PresenceFooterLine> Lines, IReadOnlyList<PresenceFooterAction> Actions);

public sealed record PresencePresentationView(
    PresenceHeading Heading,
    IReadOnlyList<PresentationButton> Buttons,
    PresenceFooter Footer,
    PresencePhase Phase,
    bool Slow,
    bool Busy)
{
    /// <summary>
    /// First throws if the button is absent. Project builds a cell for each of the three buttons,
    /// so PlanPress's lookups succeed.
    /// </summary>
    public PresentationButton this[PresenceButton b] => Buttons.First(x => x.Button == b);
}
