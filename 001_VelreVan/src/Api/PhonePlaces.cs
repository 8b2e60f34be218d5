using System.Text.Json;

namespace VelreVan.Api;

// Pure, no-I/O model of GET /api/v1/me/places. The "where can
// this phone go" answer that replaces the fixed per-tenant active
// context: a plain user sees their own account (places == [], nothing
// changes — <see cref="AutoConnect"/> is null), the owner
// sees every licensed place their device is enrolled in and picks one
// of the allow-listed places. Grounded in
// docs/openapi.yaml's PhonePlacesResponse / PhonePlace.
//
// One <see cref="PhonePlace"/> row per enrolled licensed place
// IN THIS tier — a place whose telephony lives on Enterprise is NOT a
// row at all: the server gates the whole subtree before enumerating,
// so there is nothing to badge and nothing to
// connect to there. One enrollment spanning two locations of THIS
// account returns one row per location.
//
// Rules pinned in the spec's own words: extension/displayName null
// mean the device's OWN line is the place ("extension and displayName
// are nothing before a place is connected — this device's own presence
// is the active place"); connect.allowed false on a provisioned place
// means switching is off until the operator says otherwise, connect
// absent means not licensed; maxDevices/devices are the per-place
// device cap (each PLACE carries its own cap, the account
// ceiling seeds it at creation; both absent and treated as 0 on an
// older server that does not report them).
public static class PhonePlaces
{
    // Decodes a places listing body into a <see cref="PhonePlacesResult"/>, keeping only rows that
    // carry a non-blank <c>locationId</c> (Swift places.parse / PhonePlaces.parse). Returns null on
    // malformed JSON or when the body has no "places" array — the "not reported" cases, so a caller
    // keeps its previous list rather than blanking it. A row without its own ownerId inherits the
    // document's top-level one (one-to-a-place).
    public static PhonePlacesResult? Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A non-object root, or a "places" value that is missing or not an array, counts as
            // not reported. An empty array is still a valid result with no places.
            if (root.ValueKind != JsonValueKind.Object ||
                PhoneJson.Prop(root, "places") is not { ValueKind: JsonValueKind.Array })
            {
                return null;
            }

            var top = PhoneJson.Str(root, "ownerId");
            // Rows whose locationId is missing or blank come back null from Place and are dropped
            // here, so the list only holds rows with an id.
            var list = PhoneJson.Objects(root, "places")
                .Select(p => Place(p, top))
                .OfType<PhonePlace>()
                .ToList();
            return new PhonePlacesResult(
                top,
                PhoneJson.Str(root, "accountKind") == "owner",
                PhoneJson.Str(root, "nextAction"),
                list);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // One place row — null without a usable locationId (the row is named by id, the only required
    // field). <paramref name="topOwner"/> is the document's own ownerId, which is what a row without
    // one of its own inherits. Pure — the tests pin the
    // telephony/block wiring without any HTTP (Swift places.place).
    internal static PhonePlace? Place(JsonElement p, string? topOwner = null)
    {
        if (PhoneJson.Str(p, "locationId") is not { Length: > 0 } id)
        {
            return null;
        }

        var extObj = PhoneJson.Obj(p, "extension");
        var connect = PhoneJson.Obj(p, "connect");
        // Only an explicit true counts as allowed; a missing connect object, a missing allowed
        // field or a non-bool value all leave the place not connectable.
        var allowed = connect is { } c && PhoneJson.Bool(c, "allowed") == true;
        var block = allowed
            ? PhonePlaceBlock.None
            : (connect is { } cr ? PhoneJson.Str(cr, "reason") : null) switch
            {
                "no_extension" => PhonePlaceBlock.NoExtension,
                "self_service_disabled" => PhonePlaceBlock.SelfServiceDisabled,
                "device_limit" => PhonePlaceBlock.DeviceLimit,
                "device_disabled" => PhonePlaceBlock.DeviceDisabled,
                _ when extObj is null => PhonePlaceBlock.NoExtension,
                _ => PhonePlaceBlock.None,
            };

        string? ext = extObj is { } ro ? PhoneJson.Str(ro, "extension") : null;
        string? disp = extObj is { } ro2 ? PhoneJson.Str(ro2, "displayName") : null;
        return new PhonePlace(
            id,
            Name: (PhoneJson.Str(p, "name") ?? "").Trim() is { Length: > 0 } n ? n : id,
            Telephony: PhoneJson.Str(p, "telephony") ?? "none",
            Extension: ext,
            DisplayName: disp,
            Allowed: allowed,
            // Not connectable means a reason: keep one in case the server ever omits it.
            Block: allowed ? PhonePlaceBlock.None : block,
            MaxDevices: connect is { } cm ? PhoneJson.Int(cm, "maxDevices") ?? 0 : 0,
            Devices: connect is { } cd ? PhoneJson.Int(cd, "devices") ?? 0 : 0,
            ThisDeviceConnected: PhoneJson.Obj(p, "thisDevice") is { } td && PhoneJson.Bool(td, "connected") == true,
            // Each row carries its own ownerId; older documents defaulted from the top level.
            OwnerId: (PhoneJson.Str(p, "ownerId") is { Length: > 0 } o ? o : topOwner) ?? "",
            OwnerName: PhoneJson.Str(p, "ownerName")?.Trim() is { Length: > 0 } on ? on : null);
    }

    // The owner's first-launch shortcut, pure so the rule is tested once (Swift PhonePlaces.autoConnectPlace).
    // Only when the phone isn't mid-add/join, hasn't been held off, and is idle (no lines): exactly one place,
    // and that one allowed right now. Zero or two or more places → null so the owner picks from the list;
    // not allowed → null so the tapped row shows why.
    public static PhonePlace? AutoConnect(IReadOnlyList<PhonePlace> places, int lines, bool adding, bool heldOff)
    {
        // Every condition must pass: one pending add/join, a hold-off, any live line, a list that
        // is not exactly one place, or a place that is not allowed each yield null.
        if (adding || heldOff || lines != 0 || places.Count != 1 || !places[0].Allowed)
        {
            return null;
        }

        return places[0];
    }

    // The picker's job, pure so the rule is tested once: one group per owning account, in the order the
    // accounts first appear, named by the first non-blank owner name in it.
    // One account keeps today's shape (no header, no indent): every cheap deployment is that case.
    public static IReadOnlyList<PhonePlaceGroup> Groups(IReadOnlyList<PhonePlace> places)
    {
        var owners = places.Select(p => p.OwnerId).Distinct(StringComparer.Ordinal).ToList();
        if (owners.Count < 2)
        {
            // With zero or one distinct owner the group carries no name, which the picker takes as
            // no header. An empty list gives no groups at all rather than one empty group.
            return places.Count == 0
                ? [] : [new PhonePlaceGroup(owners.FirstOrDefault() ?? "", null, places)];
        }

        // Distinct keeps first-seen order, so groups follow the order their owners first appear.
        // With owners A, B, A the rows come out as A's two places, then B's.
        return owners.Select(o =>
        {
            var mine = places.Where(p => p.OwnerId == o).ToList();
            // The group name is the first non-empty OwnerName among its rows. Parse has already
            // trimmed names and turned blank ones into null, so a later row can still name the
            // group.
            return new PhonePlaceGroup(o, mine.Select(p => p.OwnerName).FirstOrDefault(n => n is { Length: > 0 }), mine);
        }).ToList();
    }
}

// The four accepted presentation styles of answeredBy (the server normalises
// lowercase; unknown values are rejected), the same shape <c>PhoneDiversions.RingStates</c> uses.
// Pure, so the daemon's input validation, the lineState key and the wire value agree.
public static class PhoneAnsweredByDisplay
{
    public const string Name = "name";
    public const string NameExt = "name_ext";
    public const string Ext = "ext";
    public const string Hidden = "hidden";

    /// <summary>
    /// Ordinal comparison means validation is case-sensitive, so input has to be lowercased before
    /// the Contains check.
    /// </summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        Name, NameExt, Ext, Hidden,
    };
}

// A configured ring target — one row of the parallel ring.
public sealed record PhoneRingGroup(string Extension, string? Name, bool Queue = false);

// One connected run of the ringing reveal plan: a seconds-from-start window on the shared slot clock.
public sealed record PhoneRingingRun(int FromSec, int ToSec);

// One row of the ringing reveal plan: everything the daemon needs to place that member's resource record,
// with no name fetch (contract: docs/reference/ringing-reveal.md, no-request reveal). state is
// pending | skipped; a skipped row carries just extension + skipReason with no runs.
public sealed record PhoneRingingPlanRow(
    string Extension,
    IReadOnlyList<PhoneRingingRun> Runs,
    string State = "pending",
    string? SkipReason = null);

// The kind:"fallback" directive: place this member at atSec, then end the reveal with fallback.
public sealed record PhoneRingingPlanFallback(string Kind, int AtSec, string? Extension = null);

// totalSec / rows / fallback are only meaningful for kind == "reveal", and slotSec/startedAt/shiftSec/atSec only
// for the other two kinds.
public sealed record PhoneRingingPlan(
    string Kind,
    int? SlotSec = null,
    int? TotalSec = null,
    string? StartedAt = null,
    int ShiftSec = 0,
    int? AtSec = null,
    IReadOnlyList<PhoneRingingPlanRow>? Rows = null,
    PhoneRingingPlanFallback? Fallback = null)
{
    /// <summary>
    /// Gives callers an empty list instead of null when Rows was not supplied, as happens for kinds
    /// other than "reveal".
    /// </summary>
    public IReadOnlyList<PhoneRingingPlanRow> RowList => Rows ?? [];
}
