using System.Text.Json;

namespace VelreVan.Api;

/// <summary>Outcome of a caller-save or link-phone attempt, so the UI never sees a wire code.</summary>
public abstract record CallerSaveResult
{
    /// <summary>
    /// The private constructor keeps the set of outcomes closed to the nested records, so a switch
    /// over them can rely on this list being complete.
    /// </summary>
    private CallerSaveResult() { }

    /// <summary>A counterparty was created and linked (the 200 `created:true` path). The desktop's
    /// page navigation is dropped on phone — the caller switches its own screen to the profile.</summary>
    public sealed record Created(string Id, string Name) : CallerSaveResult;

    /// <summary><see cref="PhoneApi.LinkCounterparty" /> wrote back (200 `linked:true`); Already is
    /// true on the idempotent linked-already no-op.</summary>
    public sealed record Linked(string Id, string Name, bool Already = false) : CallerSaveResult;

    /// <summary>A first-save call was noted on the existing counterparty (200 `noted:true`) —
    /// deliberately not a link.</summary>
    public sealed record Noted(string Id, string Name, string? ActivityId) : CallerSaveResult;

    /// <summary>AlreadyExists (409) — the caller's retry echoes `Id` as `counterpartyId` and re-POSTs.</summary>
    public sealed record AlreadyExists(string Id, string Name, int? Matches = null) : CallerSaveResult;
    /// <summary><see cref="PhoneApi.LinkCounterparty" /> refused: the counterparty id didn't resolve (404 `not_found`).</summary>
    public sealed record NotFound : CallerSaveResult;
    /// <summary><see cref="PhoneApi.LinkCounterparty" /> refused (409 `counterparty_mismatch`): a
    /// different counterparty already matches this exact number, or the sample and the resolved
    /// id disagree — a real conflict the user resolves by selecting different names.</summary>
    public sealed record Mismatch : CallerSaveResult;

    /// <summary>403 `quick_clients_disabled` — the org's quick-save switch is off; both endpoints refuse.</summary>
    public sealed record Disabled : CallerSaveResult;
    /// <summary>403 without that code — the caller lacks the catalog write grant (or owner bind rights).</summary>
    public sealed record Forbidden : CallerSaveResult;
    /// <summary>400 — bad payload/phone shape (the caller owns prevention; this is a safety net).</summary>
    public sealed record Invalid(string Code) : CallerSaveResult;
    /// <summary>Network down (`Status` 0) or any other status — the organizer keeps the profile's
    /// input usable.</summary>
    public sealed record Unavailable(int Status, string Code) : CallerSaveResult;

    /// <summary>True when this is a save that left the number matchable (the desktop's Success).</summary>
    public bool Success => this is Created or Noted or Linked;

    /// <summary>Maps a 2xx body: created / noted / linked (linked_already carries the profile back).</summary>
    public static CallerSaveResult FromOk(JsonElement o)
    {
        // `counterparty` may be absent on a link/noted body — id and name then fall back to empty.
        var cp = PhoneJson.Obj(o, "counterparty");
        // Missing id or name becomes an empty string, never null; the Created check below relies
        // on the id's length.
        var id = StrOf(cp, "id") ?? "";
        var name = StrOf(cp, "name") ?? "";
        // Order matters: noted is checked before linked and created, so a body flagging several
        // wins as Noted, then Linked. A body with `noted:true` is never treated as a link.
        if (PhoneJson.Bool(o, "noted") == true) return new Noted(id, name, PhoneJson.Str(o, "activityId"));
        if (PhoneJson.Bool(o, "linked") == true) return new Linked(id, name, PhoneJson.Bool(o, "already") == true);
        // Any non-empty id counts as created even without the `created` flag, so a body carrying
        // only a counterparty still reads as a save. An empty body with no flags falls through to
        // Unavailable.
        if (PhoneJson.Bool(o, "created") == true || id.Length > 0) return new Created(id, name);
        return new Unavailable(200, "bad_response"); // a 200 we couldn't read — treat as transient
    }

    /// <summary>Maps a failed latest attempt (`null` body for network/timeout/HTTP-0).</summary>
    public static CallerSaveResult FromError(PhoneApiException e)
    {
        // Only an object body is read; an array, string or null body leaves `o` null, so
        // AlreadyExists then gets empty id and name and no match count.
        var o = e.Body?.ValueKind == JsonValueKind.Object ? e.Body : null;
        return e switch
        {
            { Offline: true } => new Unavailable(0, e.Code),
            // AlreadyExists carries the existing counterparty + the retry code the caller echoes.
            { Status: 409, Code: "already_exists" } => new AlreadyExists(
                StrOf(CounterpartyOf(o), "id") ?? "",
                StrOf(CounterpartyOf(o), "name") ?? "",
                o is { } body ? PhoneJson.Int(body, "matches") : null),
            { Status: 409, Code: "counterparty_mismatch" } => new Mismatch(),
            { Status: 404, Code: "not_found" } => new NotFound(),
            { Status: 403, Code: "quick_clients_disabled" } => new Disabled(),
            { Status: 401 } => new Unavailable(401, e.Code),
            { Status: 403 } => new Forbidden(),
            // Safety net: the caller owns prevention (the pill's validity band, required kind/segment).
            { Status: 400 } => new Invalid(e.Code.Length > 0 ? e.Code : "invalid"),
            // Any other status (500s, other 404s, …) — the organizer keeps the caller's input usable.
            _ => new Unavailable(e.Status, e.Code),
        };
    }

    /// <summary>
    /// Returns null when there is no body, letting StrOf fall back to null and the caller to an
    /// empty string.
    /// </summary>
    private static JsonElement? CounterpartyOf(JsonElement? o) =>
        o is { } body ? PhoneJson.Obj(body, "counterparty") : null;

    private static string? StrOf(JsonElement? el, string key) =>
        el is { } value ? PhoneJson.Str(value, key) : null;
}
