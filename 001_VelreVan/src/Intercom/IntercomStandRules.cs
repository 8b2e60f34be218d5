using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace VelreVan.Intercom;

/// One stand row: a device's state, tap action and
/// whether it can be used, already presentation-neutral.
public sealed record IntercomStandRow(
    string       DeviceId,
    string       Title,
    IntercomStandKind Kind,
    IcText       State,
    IntercomStandTap  Tap,
    bool         Enabled)
{
    /// <summary>
    /// Kind is lowercased (Mine gives "mine"); any tap besides the three named ones, Explain
    /// included, is written as "explain".
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["deviceId"] = DeviceId,
        ["title"]    = Title,
        ["kind"]     = Kind.ToString().ToLowerInvariant(),
        ["state"]    = State.ToJson(),
        ["tap"]      = Tap switch
        {
            IntercomStandTap.OpenPoint => "openPoint",
            IntercomStandTap.Open      => "open",
            IntercomStandTap.Connect   => "connect",
            _                          => "explain",
        },
        ["enabled"] = Enabled,
    };
}

/// <summary>
/// CardWhyKey doubles as the enabled flag: the card is enabled exactly when it is null.
/// </summary>
public sealed record IntercomStandRows(
    IReadOnlyList<IntercomStandRow> Rows,
    // The card's reason key when it is disabled.
    string? CardWhyKey,
    bool?   Place)           // null when placing isn't offered
{
    public bool CardEnabled => CardWhyKey == null;

    /// <summary>
    /// Place is false here, not null, so the empty set still writes place.open as false.
    /// </summary>
    public static readonly IntercomStandRows Empty =
        new(Array.Empty<IntercomStandRow>(), null, false);

    public JsonObject ToJson() => new()
    {
        ["rows"] = new JsonArray(Rows.Select(r => (JsonNode)r.ToJson()).ToArray()),
        ["card"] = CardWhyKey != null
            ? new JsonObject { ["enabled"] = false,  ["whyKey"] = CardWhyKey }
            : new JsonObject { ["enabled"] = true },
        ["place"] = Place is bool p ? new JsonObject { ["open"] = p } : null,
    };
}

/// Speakerphone point-mic state.
public static class IntercomPointMic
{
    public const string On       = "on";
    public const string Muted    = "muted";
    public const string Denied   = "denied";
    public const string NeedsTap = "needs_tap";

    /// <summary>
    /// Matching is ordinal, so "On" or "MUTED" count as unknown.
    /// </summary>
    public static readonly IReadOnlyList<string> States =
        [On, Muted, Denied, NeedsTap];

    /// Accept only known states.
    /// Unknown or empty input gives null.
    public static string? Of(string? state)
        => state != null && States.Contains(state) ? state : null;

    /// Status line for a watcher's own point.
    /// `ok` means audio is usable.
    public static IcText? Status(string? pointMic, string? device, out bool ok)
    {
        // ok holds only for the exact "on" value; unknown states give ok false and a null line.
        ok = pointMic == On;
        return Of(pointMic) switch
        {
            On       => new IcText("ctrIsStatusOnline", "device", device),
            NeedsTap => new IcText("ctrIsMicNeedsTap"),
            Denied   => new IcText("ctrIsMicDenied"),
            Muted    => new IcText("ctrIsMicMuted"),
            _        => null,
        };
    }
}

/// This client's receive-language override.
public sealed record IntercomMyLang(string Lang, string Source, string UiLang);

/// A stand-guest call's receive language.
public sealed record IntercomStandGuestLang(string Lang, string Source, string Class);

public static class IntercomStandRules
{
    /// Sort order: own stands, then free, offline, busy; the rest last.
    public static int Rank(IntercomStandKind k) => k switch
    {
        IntercomStandKind.Mine     => 0,
        IntercomStandKind.Free     => 1,
        IntercomStandKind.Offline  => 2,
        IntercomStandKind.Busy     => 3,
        _                          => 4,
    };

    /// <summary>
    /// Checks run in order: this device, Mine, Busy, Offline. A busy own stand therefore shows as
    /// Mine, and a busy offline stand as Busy.
    /// </summary>
    private static IntercomStandRow RowOf(TalkStand s, string? thisDeviceId)
    {
        string title = IcText.DeviceTitle(s.DeviceId, s.Label, s.HostLabel);

        if (!string.IsNullOrEmpty(thisDeviceId) && s.DeviceId == thisDeviceId)
        {
            // The device this phone is stays visible; tapping opens its point.
            return new IntercomStandRow(s.DeviceId, title, IntercomStandKind.This,
                new IcText("ctrIsStandThis"), IntercomStandTap.OpenPoint, true);
        }
        if (s.Mine)
        {
            return new IntercomStandRow(s.DeviceId, title, IntercomStandKind.Mine,
                new IcText("ctrIsStandMine", null, null, s.Online == false ? "ctrIsEntryOffline" : null),
                IntercomStandTap.Open, true);
        }
        if (s.Busy)
        {
            // A blank or whitespace-only BusyBy gives the anonymous text.
            string? host = s.BusyBy?.Trim();
            var state = string.IsNullOrEmpty(host)
                ? new IcText("ctrIsStandBusyAnon")
                : new IcText("ctrIsStandBusy", "name", host);
            // Busy stays visible so the watcher learns why, but only explains.
            return new IntercomStandRow(s.DeviceId, title, IntercomStandKind.Busy,
                state, IntercomStandTap.Explain, false);
        }
        if (s.Online == false)
        {
            return new IntercomStandRow(s.DeviceId, title, IntercomStandKind.Offline,
                new IcText("ctrIsStandOffline"), IntercomStandTap.Connect, true);
        }
        return new IntercomStandRow(s.DeviceId, title, IntercomStandKind.Free,
            new IcText("ctrIsStandFree"), IntercomStandTap.Connect, true);
    }

    /// Rows for paired or pairing stands, sorted by rank, title and device id.
    public static IntercomStandRows Rows(IReadOnlyList<TalkStand> stands, bool canHost,
        string? thisDeviceId, bool canPlace = true)
    {
        // Empty device ids and states other than exactly "pairing" or "paired" are dropped; the
        // ordinal title and id tie-breaks give a fixed order.
        var rows = stands
            .Where(s => s.DeviceId.Length > 0
                && (s.State == "pairing" || s.State == "paired"))
            .Select(s => RowOf(s, thisDeviceId))
            .OrderBy(r => Rank(r.Kind))
            .ThenBy(r => r.Title, StringComparer.Ordinal)
            .ThenBy(r => r.DeviceId, StringComparer.Ordinal)
            .ToList();

        // The card is disabled only when no rows remain and placing isn't offered; no rows with
        // canPlace true stay enabled with place.open set to canHost.
        return new IntercomStandRows(rows,
            CardWhyKey: rows.Count == 0 && !canPlace ? "ctrIsHubNoStands"
                                       : null,
            Place: canPlace ? canHost : null);
    }
}
