using System.Text.Json;
using Garvora.Core.Interop;

namespace VelreVan.Api;

/// <summary>
/// "Which locations does this domain span?" The owner's <c>userprofile.json</c>
/// <c>locations</c> map lists them; each name comes from that location's
/// <c>profile.location.json</c>, else from the map entry, else the id itself.
/// </summary>
public static class PhoneLocations
{
    /// <summary>
    /// The selectable locations for the given owner.
    /// <list type="bullet">
    ///   <item>The owner sees their own <c>locations</c> map.</item>
    ///   <item>A staff member sees that map narrowed to what <see cref="StaffAllowed"/> grants.</item>
    ///   <item>With no profile locations to read, staff fall back to the allowed ids, else
    ///     their own location id.</item>
    /// </list>
    /// <paramref name="read"/> resolves an object key to its text (null when absent or
    /// unreadable).
    /// </summary>
    public static async Task<IReadOnlyList<PhoneLocation>> LoadAsync(
        string ownerId, string sub, Func<string, Task<string?>> read, Func<Task<PhoneStaffMe>> staffMe)
    {
        var fromProfile = await FromProfileAsync(ownerId, read).ConfigureAwait(false);
        // The owner gets the profile list unfiltered; staffMe is never called for them.
        if (ownerId == sub)
            return fromProfile ?? [];

        var me      = await staffMe().ConfigureAwait(false);
        var allowed = StaffAllowed(me);

        // Staff filtering keeps the profile's order and names; an allowed id missing from the
        // profile map is dropped, not added.
        if (fromProfile is { Count: > 0 })
            return allowed == null
                ? fromProfile
                : fromProfile.Where(l => allowed.Contains(l.Id, StringComparer.OrdinalIgnoreCase)).ToList();

        // This path runs only when the profile is unreadable or lists no locations; ids then come
        // from the staff grants, so names fall back to the id.
        IReadOnlyList<string> ids = allowed ?? (me.LocationId is { } ownLocation ? [ownLocation] : []);
        return await Task.WhenAll(ids.Distinct(StringComparer.OrdinalIgnoreCase).Select(async id =>
        {
            var capturedId = id;
            var name = NameOf(await read($"users/{ownerId}/locations/{id}/profile.location.json").ConfigureAwait(false));
            return new PhoneLocation(capturedId, name ?? id);
        })).ConfigureAwait(false);
    }

    /// <summary>
    /// The location ids a staff member may claim: what their profile grants, narrowed by
    /// their scope. Null = unrestricted (the owner).
    /// </summary>
    public static IReadOnlyList<string>? StaffAllowed(PhoneStaffMe me)
    {
        if (me.IsOwner)
            return null;

        // An empty list counts as no restriction on that side, the same as null.
        IReadOnlyList<string>? bindingScope = me.LocationScope is { Count: > 0 } s ? s : null;
        IReadOnlyList<string>? person       = me.LocationIds   is { Count: > 0 } a ? a : null;
        if (bindingScope == null) return person;
        if (person == null)       return bindingScope;
        // Both sides set: the result is their intersection, in scope order, and can be empty,
        // which grants nothing rather than everything.
        return bindingScope.Where(id => person.Contains(id, StringComparer.OrdinalIgnoreCase)).ToList();
    }

    internal static async Task<IReadOnlyList<PhoneLocation>?> FromProfileAsync(
        string ownerId, Func<string, Task<string?>> read)
    {
        var raw = await read($"users/{ownerId}/userprofile.json").ConfigureAwait(false);
        if (raw == null) return null;

        List<(string Id, string? Name)> entries;
        try
        {
            using var doc = JsonDocument.Parse(raw);
            // A readable profile without a locations object yields an empty list, not null, so
            // staff do not take this as a reason to skip filtering.
            if (PhoneJson.Obj(doc.RootElement, "locations") is not { } locs) return [];
            entries = [.. locs.EnumerateObject()
                .Select(p => (Id: p.Name,
                              Name: p.Value.ValueKind == JsonValueKind.Object
                                    ? PhoneJson.Str(p.Value, "name") ?? PhoneJson.Str(p.Value, "domainName")
                                    : null))];
        }
        catch (JsonException) { return null; }

        return await Task.WhenAll(entries.Select(async e =>
        {
            var name = NameOf(await read($"users/{ownerId}/locations/{e.Id}/profile.location.json").ConfigureAwait(false));
            // Order of preference: the location's own profile name, then the map entry's name or
            // domainName, then the id.
            return new PhoneLocation(e.Id, name ?? e.Name ?? e.Id);
        })).ConfigureAwait(false);
    }

    internal static string? NameOf(string? profileJson)
    {
        if (string.IsNullOrWhiteSpace(profileJson)) return null;
        try
        {
            using var doc = JsonDocument.Parse(profileJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            var raw = PhoneJson.Str(doc.RootElement, "name") ?? PhoneJson.Str(doc.RootElement, "domainName");
            var trimmed = raw?.Trim();
            // A whitespace-only name counts as absent so the caller falls back.
            return trimmed is { Length: > 0 } ? trimmed : null;
        }
        catch (JsonException) { return null; }
    }
}
