using System;
using System.Linq;

namespace VelreVan.Calls;

/// <summary>
/// The PBX's own namespaces, kept in ONE place so a dial plan change touches one class.
/// </summary>
public static class PbxIdentity
{
    /// <summary>
    /// The parking feature code: <c>*0</c> plus the slot number of 1–4 digits, hence the bounded check in
    /// <see cref="ParkSlot"/> rather than a generic prefix match.
    /// </summary>
    public const string ParkCode = "*0";

    /// <summary>
    /// The conference room namespace: <c>*3</c> plus <see cref="RoomDigits"/> digits of the same room name.
    /// </summary>
    public const string RoomPrefix = "*3";

    /// <summary>Digits in a freshly minted room name.</summary>
    public const int RoomDigits = 8;

    /// <summary>The dialled user out of an address of record:
    /// <c>&lt;sip:*31234@pbx;parameters&gt;</c>, <c>sip:*31234@host</c>, or a bare user. Display names are
    /// dropped; an encoded <c>*</c> or <c>#</c> is decoded.</summary>
    public static string UserOf(string address)
    {
        // A null address is treated as empty, so every check below simply fails rather than
        // throwing.
        var s = (address ?? "").Trim();
        var uri = s;
        var lt = s.IndexOf('<');
        // Only the text inside the angle brackets is kept, which drops any display name; a missing
        // closing bracket keeps the rest of the string.
        if (lt >= 0) { uri = s[(lt + 1)..]; var gt = uri.IndexOf('>'); if (gt >= 0) uri = uri[..gt]; }
        var colon = uri.IndexOf(':');
        // Cutting at the first colon removes the scheme, such as sip:; a bare user has no colon
        // and passes through whole.
        var user = colon >= 0 ? uri[(colon + 1)..] : uri;
        var at = user.IndexOf('@'); if (at >= 0) user = user[..at];
        var semi = user.IndexOf(';'); if (semi >= 0) user = user[..semi];
        // Dialled feature codes often arrive percent-encoded, so %2A and %23 are turned back into
        // * and # before any prefix test.
        return user.Replace("%2A", "*", StringComparison.OrdinalIgnoreCase)
                   .Replace("%23", "#", StringComparison.Ordinal).Trim();
    }

    /// <summary>The slot number when <paramref name="address"/> is a parking target; null otherwise.</summary>
    public static string ParkSlot(string address)
    {
        var uri = UserOf(address);
        var len = uri.Length;
        // The length range 3 to 6 means the code plus 1 to 4 digits, so "*0" alone and "*012345"
        // both give null.
        return len >= 3 && len <= 2 + 4
            && uri.StartsWith(ParkCode, StringComparison.Ordinal)
            && uri[2..].All(char.IsAsciiDigit) ? uri[2..] : null;
    }

    /// <summary>Builds the pick-up address for a parking slot.</summary>
    public static string PickUp(string slot) => ParkCode + slot;

    /// <summary>True for a freshly minted conference room: <c>*3</c> followed by <see cref="RoomDigits"/> digits.</summary>
    public static bool IsAdhocRoom(string address)
    {
        var uri = UserOf(address);
        // The length must be exact, so a shorter, hand-picked *3 room is not counted as freshly
        // minted.
        return uri.Length == RoomPrefix.Length + RoomDigits
            && uri.StartsWith(RoomPrefix, StringComparison.Ordinal)
            && uri[RoomPrefix.Length..].All(char.IsAsciiDigit);
    }

    /// <summary>Mints a fresh room name (<see cref="RoomDigits"/> random digits under the prefix). The
    /// randomness source is a parameter; the default is the platform CSPRNG.</summary>
    public static string NewRoom(Func<int, int> next = null) =>
        RoomPrefix + new string(Enumerable.Range(0, RoomDigits)
            .Select(_ => (char)('0' + (next ?? System.Security.Cryptography.RandomNumberGenerator.GetInt32)(10))).ToArray());
}
