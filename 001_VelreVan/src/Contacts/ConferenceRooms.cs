using VelreVan.Api;

namespace VelreVan.Contacts;

/// <summary>The meeting rooms from the PBX directory, as "start a conference" candidates.</summary>
public static class ConferenceRooms
{
    /// <summary>
    /// Only entries of kind "room" count; a null directory means no rooms.
    /// </summary>
    public static bool HasRooms(PhoneDirectory? dir) => dir?.Items.Any(i => i.Kind == "room") == true;

    /// <summary>
    /// Each room in the directory, as a conference target without a PIN, in extension order,
    /// so the list reads the same every time it is opened.
    /// </summary>
    public static IReadOnlyList<PhoneConference> FromDirectory(PhoneDirectory? dir) => dir?.Items
            .Where(i => i.Kind == "room")
            .Select(i => new PhoneConference(i.Extension, i.Name, i.Extension, null, false))
            .OrderBy(c => c.Extension, StringComparer.Ordinal)
            .ToList() ?? [];
}
