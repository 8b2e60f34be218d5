/*
 * Describes phone click-to-call lines per location, each with the user's own numbers and an
 * optional connect offer, plus the result of a started call. PhoneClickLine turns the offer and
 * number list into ordering and pending flags, which PhoneClickLines uses to pick a line when no
 * location is given.
 */
using System.Collections.Generic;
using System.Linq;

namespace VelreVan.Api;

public sealed record PhoneMyNumber(string ConnectionId, string Kind, string Last4, string? Label = null);
public sealed record PhoneConnectOffer(
    bool Available = false, string? Reason = null, string? CandidateLast4 = null,
    bool Manual = false, string? ManualReason = null,
    bool LineChoice = false);
public sealed record PhoneClickLine(
    string LocationId, string Extension, bool Ready = false, string? Reason = null,
    IReadOnlyList<PhoneMyNumber>? MyNumbers = null, PhoneConnectOffer? Connect = null)
{
    public IReadOnlyList<PhoneMyNumber> Numbers => MyNumbers ?? System.Array.Empty<PhoneMyNumber>();
    public bool CanConnect => (Connect?.Available ?? false) && Numbers.Count > 0;
    /// <summary>
    /// Pending only when the offer's reason is device_unsupported and at least one number exists.
    /// </summary>
    public bool ConnectPending => Connect?.Reason == "device_unsupported" && Numbers.Count > 0;
    public string? CandidateLast4 => Connect is { Reason: "no_my_number" } ? Connect.CandidateLast4 : null;
    public bool Manual => Connect?.Manual ?? false;
    /// <summary>
    /// Not pending once manual ordering is allowed.
    /// </summary>
    public bool ManualPending => !Manual && Connect?.ManualReason == "device_unsupported";

    public bool CanOrder => CanConnect || Manual;
    public bool ConnectOffered => CanOrder || ConnectPending || ManualPending;

    public bool LineChoice => Connect?.LineChoice ?? false;
}

public sealed record PhoneClickLines(IReadOnlyList<PhoneClickLine>? Lines = null)
{
    public IReadOnlyList<PhoneClickLine> LineList => Lines ?? System.Array.Empty<PhoneClickLine>();
    public PhoneClickLine? ForLocation(string? locationId)
    {
        // Given an id, returns the first matching line or null.
        if (locationId != null) return LineList.FirstOrDefault(l => l.LocationId == locationId);
        var offered = LineList
            .Where(l => l.ConnectOffered || l.CandidateLast4 != null)
            .ToList();
        // Without an id, returns a line only when exactly one qualifies; zero or two give null.
        return offered.Count == 1 ? offered[0] : null;
    }
    public static readonly PhoneClickLines None = new((IReadOnlyList<PhoneClickLine>?)null);
}

public sealed record PhoneClickStarted(
    string CommandId, string LocationId, bool Fast = false,
    string? Number = null, string? Target = null, string? MyNumberLast4 = null,
    bool Manual = false);
