/*
 * Lists a room's name, its members and those not joined.
 */
namespace VelreVan.Calls;

public sealed record RoomInfo(string Room, IReadOnlyList<string> Members, IReadOnlyList<string> NotJoined);
