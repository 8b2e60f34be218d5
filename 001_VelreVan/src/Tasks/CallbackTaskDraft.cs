using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace VelreVan.Tasks;

/// <summary>
/// One callback-task create. The deterministic payload builder — byte-for-byte:
/// the Windows UI only feeds it.
///
/// Route semantics the recipient sees: line = contact's default number → assigned
/// line's ring group, plainest resolution; group = a ring group explicitly (group id
/// arrives as the extension wire field); person = one named person; people = a
/// hand-picked person set (≤20); self = solo private, ring only the creator.
///
/// Each wire field:
///
///   op           — always "create".
///   phone        — the call's own contact number, trimmed.
///   locationId   — the location scope.
///   name/comment — operator text, optional; an empty value is omitted, never sent
///                  as "". Caps (80 / 1000) applied pre-wire.
///   route        — {mode, lineId?, extension?, extensions?, includeCreator?}.
///   lineId/lineLabel — the call's line, present when set.
///   notBeforeMs/dueAtMs — the deferral stamps, UTC ms, omitted when off.
///   sourceCallId/sourceCallAtMs/origin — provenance of the originating call.
///   surface      — the originating device class, the literal "phone-windows".
///   requestId    — the create-dedup key, sent only when it matches
///                  <see cref="RequestIdPattern"/>.
///   fillMode     — sent only as "ai".
///   decline      — {callKey, preset, tz?}; replaces the route with mode "self".
/// </summary>
public sealed record CallbackTaskDraft(
    string Phone,
    string LocationId,
    string? Name = null,
    string? Comment = null,
    string? LineId = null,
    string? LineLabel = null,
    string RouteMode = "line",
    string? Extension = null,
    IReadOnlyList<string>? Extensions = null,
    string? SourceCallId = null,
    long SourceCallAtMs = 0,
    string? Origin = null,
    bool IncludeCreator = false,
    long NotBeforeMs = 0,
    long DueAtMs = 0,
    string Surface = CallbackTaskDraft.SurfaceWindows,
    string? RequestId = null,
    string? FillMode = null,
    DeclineBlock? Decline = null)
{
    /// <summary>The literal SURFACE for this app.</summary>
    public const string SurfaceWindows = "phone-windows";

    /// <summary>Caps applied to name and comment before they go on the wire.</summary>
    public const int NameMax = 80;

    public const int CommentMax = 1000;

    /// <summary>The device-call origin token.</summary>
    public const string OriginDeviceCall = "device_call";

    /// <summary>Phone gate: 7-20 digits behind an optional +.
    /// Null when the draft has no valid number — create stays disabled until one exists.</summary>
    public static string? NormalizedPhone(string? raw)
    {
        var t = (raw ?? "").Trim();
        // Only ASCII digits count, so separators and letters drop out: " +1 (555) 123-4567 " gives
        // 11 digits and normalizes to "+15551234567".
        var digits = new string(t.Where(char.IsAsciiDigit).ToArray());
        if (digits.Length is < 7 or > 20)
        {
            return null;
        }

        // A plus is kept only when it is the first character after trimming; one inside the text
        // is discarded.
        return (t.StartsWith('+') ? "+" : "") + digits;
    }

    /// <summary>The requestId token shape: 1-128 characters of letters, digits,
    /// '.', '_', ':' or '-'.</summary>
    public static readonly Regex RequestIdPattern =
        new("^[A-Za-z0-9._:-]{1,128}$", RegexOptions.CultureInvariant);

    public bool PhoneValid => NormalizedPhone(Phone) is not null;

    /// <summary>
    /// People are counted after trimming, dropping blanks and deduping, so ["12", " 12 ", ""]
    /// counts as one pick and passes.
    /// </summary>
    public bool RouteValid => RouteMode switch
    {
        "group" or "person" => !string.IsNullOrWhiteSpace(Extension),
        "people" => PeopleExtensions.Count is >= 1 and <= 20,
        "line" or "self" => true,
        _ => false
    };

    /// <summary>The people-pick extensions: trimmed, blanks dropped, deduped.</summary>
    public IReadOnlyList<string> PeopleExtensions =>
        (Extensions ?? Array.Empty<string>())
            .Select(e => e.Trim()).Where(e => e.Length > 0).Distinct(StringComparer.Ordinal)
            .ToList();

    /// <summary>Wire mode: a single-person pick without the creator lands as
    /// mode "person".</summary>
    string WireMode =>
        RouteMode is "people" && PeopleExtensions.Count == 1 && !IncludeCreator
            ? "person"
            : RouteMode;

    /// <summary>The create body (see the class note). A decline block replaces
    /// the route with mode "self".</summary>
    public JsonObject Json()
    {
        var o = new JsonObject
        {
            ["op"] = "create",
            ["phone"] = Phone.Trim(),
            ["locationId"] = LocationId,
            ["surface"] = Surface
        };

        // Trim first, then measure — "80 chars plus trailing whitespace" must
        // not read as a character too many.
        var name = Name?.Trim();
        if (name is { Length: > 0 })
        {
            o["name"] = Cut(name, NameMax);
        }

        var comment = Comment?.Trim();
        if (comment is { Length: > 0 })
        {
            o["comment"] = Cut(comment, CommentMax);
        }

        if (!string.IsNullOrWhiteSpace(LineId))
        {
            o["lineId"] = LineId;
        }

        if (!string.IsNullOrWhiteSpace(LineLabel))
        {
            o["lineLabel"] = LineLabel;
        }

        // Zero or a negative stamp means the deferral is off and the field is omitted.
        if (NotBeforeMs > 0)
        {
            o["notBeforeMs"] = NotBeforeMs;
        }

        if (DueAtMs > 0)
        {
            o["dueAtMs"] = DueAtMs;
        }

        var srcId = SourceCallId?.Trim();
        if (srcId is { Length: > 0 })
        {
            o["sourceCallId"] = srcId;
        }

        if (SourceCallAtMs > 0)
        {
            o["sourceCallAtMs"] = SourceCallAtMs;
        }

        // Origin travels only for a device call.
        if (Origin == OriginDeviceCall)
        {
            o["origin"] = Origin;
        }

        // The create-replay key: only a well-formed token is sent.
        var requestId = RequestId?.Trim();
        // The key is trimmed before matching; a value with an inner space or over 128 characters
        // is dropped without any error.
        if (requestId is not null && RequestIdPattern.IsMatch(requestId))
        {
            o["requestId"] = requestId;
        }

        // Only the exact lowercase "ai" is sent; any other value omits the field.
        if (FillMode == "ai")
        {
            o["fillMode"] = "ai";
        }

        if (Decline is { } decline)
        {
            var doff = new JsonObject
            {
                ["callKey"] = decline.CallKey,
                ["preset"] = decline.Preset
            };

            if (!string.IsNullOrWhiteSpace(decline.Tz))
            {
                doff["tz"] = decline.Tz;
            }

            o["decline"] = doff;
            // The early return means a declined create never carries lineId, extension, extensions
            // or includeCreator inside route, whatever the draft holds.
            o["route"] = new JsonObject { ["mode"] = "self" };
            return o;
        }

        var wireMode = WireMode;
        var route = new JsonObject { ["mode"] = wireMode };
        // The top-level lineId is sent for every mode, but the route copy only for mode "line".
        if (!string.IsNullOrWhiteSpace(LineId) && RouteMode == "line")
        {
            route["lineId"] = LineId;
        }

        if (RouteMode is "group" or "person")
        {
            var ext = Extension?.Trim();
            if (ext is { Length: > 0 })
            {
                route["extension"] = ext;
            }
        }

        if (RouteMode == "people")
        {
            var people = PeopleExtensions;
            // This branch is taken only when exactly one extension remains, so index 0 always
            // exists.
            if (wireMode == "person")
            {
                // A lone pick without the creator goes out as a single extension, matching the
                // "person" wire mode.
                route["extension"] = people[0];
            }
            else
            {
                // Distinct keeps the first occurrence of each extension, so the wire order follows
                // the operator's pick order.
                route["extensions"] = new JsonArray(people.Select(e => (JsonNode)JsonValue.Create(e)).ToArray());
            }
        }

        // Self already rings only the creator, so the flag is never added there.
        if (IncludeCreator && RouteMode != "self")
        {
            route["includeCreator"] = true;
        }

        o["route"] = route;
        return o;
    }

    /// <summary>
    /// Length is counted in UTF-16 code units: a 95-character name keeps its first 80.
    /// </summary>
    internal static string Cut(string s, int max) => s.Length <= max ? s : s[..max];
}

/// <summary>The decline block of a create: the call key, the decline preset and
/// an optional time zone.</summary>
public sealed record DeclineBlock(string CallKey, string Preset, string? Tz = null);
