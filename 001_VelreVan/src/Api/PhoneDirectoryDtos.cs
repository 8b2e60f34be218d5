/*
 * Immutable records carry a phone directory snapshot: one entry per extension, optional snapshot
 * metadata and call lists, and PBX party and colleague details.
 */
namespace VelreVan.Api;

public sealed record PhoneDirectoryEntry(
    string Extension,
    string Kind,
    string Name,
    string Presence,
    bool Me = false,
    bool? InCall = null,
    string? Since = null,
    string? Direction = null,
    bool? Staff = null)
{
    /// <summary>
    /// Kind is an unchecked string; these constants name values for it that the record itself does
    /// not enforce.
    /// </summary>
    public const string KindPerson = "person";
    public const string KindGroup = "group";
    public const string KindRoom = "room";
    public const string KindBot = "bot";
}

/// <summary>
/// Only Items is required; every other member defaults to null.
/// </summary>
public sealed record PhoneDirectory(
    IReadOnlyList<PhoneDirectoryEntry> Items,
    long? At = null,
    bool? Live = null,
    long? Rev = null,
    string? SourceAt = null,
    IReadOnlyList<PhoneRingingBlock>? Ringing = null,
    IReadOnlyList<PhoneMyCall>? MyCalls = null,
    string? AnsweredByDisplay = null,
    IReadOnlyList<VelreVan.Calls.PhoneLineHint>? LineHints = null);

public sealed record PhonePbxParty(
    string Kind = "",
    string? Number = null,
    string? Name = null,
    string? Extension = null);

public sealed record PhonePbxColleague(
    string Extension,
    string Name,
    bool Hidden = false);
