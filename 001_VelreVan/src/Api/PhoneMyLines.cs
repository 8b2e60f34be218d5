using System;
using System.Collections.Generic;
using System.Linq;

namespace VelreVan.Api;

/// <summary>The local extension's lines. <paramref name="Extension"/> is the line the
/// panel answers and dials from.</summary>
public sealed record PhoneMyLines(
    string? Extension = null,
    bool Enabled = true,
    IReadOnlyList<PhoneLine>? Lines = null,
    string? DefaultVia = null,
    string? DefaultSource = null,
    bool Choice = false,
    bool ChoicePending = false,
    bool CanChangeDefault = false,
    bool Conference = false,
    PhonePark? Park = null,
    bool InboundOnlyPending = false,
    IReadOnlyList<PhoneLine>? Trunks = null)
{
    /// <summary>
    /// Extension is null here; Enabled stays true by default.
    /// </summary>
    public static readonly PhoneMyLines None = new(Extension: null);

    /// <summary>
    /// Null lines read as empty, so callers never need a null check.
    /// </summary>
    public IReadOnlyList<PhoneLine> LineList => Lines ?? Array.Empty<PhoneLine>();

    /// <summary>The extension's outbound-capable lines, in order.</summary>
    public IReadOnlyList<PhoneLine> OutboundLines => LineList.Where(static l => !l.InboundOnly).ToList();

    /// <summary>The default outbound line: the one on the default via, else the line flagged as default.</summary>
    public PhoneLine? DefaultLine =>
        LineList.FirstOrDefault(l => l.Via == DefaultVia && !l.InboundOnly)
            ?? LineList.FirstOrDefault(l => l.IsDefault && !l.InboundOnly);

    public IReadOnlyList<PhoneLine> TrunkList => Trunks ?? Array.Empty<PhoneLine>();
    /// <summary>Choice rows: the extension's own lines, or the server's underlying trunks.</summary>
    public bool ByTrunk => TrunkList.Count > 0;
    /// <summary>
    /// Any trunk present switches the rows to trunks entirely, never a mix with the extension's
    /// lines.
    /// </summary>
    public IReadOnlyList<PhoneLine> ChoiceRows => ByTrunk ? TrunkList : LineList;

    public bool IsDefaultRow(PhoneLine l)
    {
        // With a default via set, a trunk row matches when its own Via or any entry in its Vias
        // equals it; IsDefault is consulted only when DefaultVia is null.
        if (DefaultVia is { } via)
            return l.Via == via || l.Vias is { } vv && vv.Contains(via);
        return l.IsDefault;
    }

    /// <summary>Keep cached inbound-only lines once a choice push strips them from MyLines.</summary>
    public PhoneMyLines KeepInboundOnly(PhoneMyLines previous)
    {
        // Only inbound-only lines whose Via is absent from the new list are carried over, so a
        // line the push still sends is never duplicated.
        var carry = previous.LineList.Where(l => l.InboundOnly && LineList.All(x => x.Via != l.Via)).ToList();
        // When the new list already has any inbound-only line it is taken as complete and nothing
        // is carried.
        if (carry.Count is 0 || LineList.Any(static l => l.InboundOnly))
            return this;
        // Choice stays on if either snapshot allowed it, and the pending flag follows the cached
        // lines it describes.
        return this with
        {
            Lines = LineList.Concat(carry).ToList(),
            InboundOnlyPending = previous.InboundOnlyPending,
            Choice = Choice || previous.Choice,
        };
    }

    /// <summary>A row is selectable when the extension may choose, except inbound-only
    /// rows while an inbound-only offer is pending.</summary>
    public bool Selectable(PhoneLine line) => Choice && (!line.InboundOnly || !InboundOnlyPending);

    /// <summary>
    /// A null Park counts as unsupported.
    /// </summary>
    public bool ParkSupported => Park?.Enabled == true;
}

/// <summary>What the switchboard asks of a recording before it runs.</summary>
public sealed record PhoneRecordPolicy(
    bool Available = false,
    string? Reason = null,
    string Notice = "screen",
    string NoticeMinimum = "",
    int BeepSec = 0,
    int ConsentSec = 0,
    PhoneRecordLaw? Law = null,
    string? PointCountry = null,
    string? PeerCountry = null);

/// <summary>The recording law that applies to a call: the countries it covers, its
/// verdict and its weakest status.</summary>
public sealed record PhoneRecordLaw(
    string Country = "",
    string Verdict = "",
    string WeakestStatus = "",
    string? AsOf = null,
    bool Known = true)
{
    /// <summary>The bound countries, a + joining two law sets.</summary>
    public IReadOnlyList<string> Countries =>
        Country.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
}
