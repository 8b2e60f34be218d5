using System.Security.Cryptography;

namespace VelreVan.Calls;

/// <summary>Pure Garvora Talk identity/FAC helpers; path vocabulary stays in PbxCatalog.</summary>
public static class PbxIdentity {
    public const string ParkCode = "*0";
    public const string RoomPrefix = "*3";
    public const int RoomDigits = 8;

    /// <summary>
    /// For example, "&lt;sip:%2A012@pbx;user=phone&gt;" gives "*012". A null address gives "". Only
    /// the first colon is cut, so a scheme is dropped before the host.
    /// </summary>
    public static string UserOf(string address) {
        var u = (address ?? "").Trim();
        var lt = u.IndexOf('<');
        if (lt >= 0) {
            u = u[(lt + 1)..];
            var gt = u.IndexOf('>');
            if (gt >= 0) u = u[..gt];
        }
        var colon = u.IndexOf(':');
        if (colon >= 0) u = u[(colon + 1)..];
        var at = u.IndexOf('@');
        if (at >= 0) u = u[..at];
        var param = u.IndexOf(';');
        if (param >= 0) u = u[..param];
        return u.Replace("%2A", "*", StringComparison.OrdinalIgnoreCase)
            .Replace("%23", "#", StringComparison.Ordinal)
            .Trim();
    }

    /// <summary>
    /// A length of 3 to 6 allows slots of 1 to 4 digits. "*05" gives "05", and "*01234" gives null.
    /// </summary>
    public static string? ParkSlot(string address) =>
        UserOf(address) is var u && u.Length is >= 3 and <= 6 && u.StartsWith(ParkCode, StringComparison.Ordinal)
        && u[2..].All(char.IsAsciiDigit)
            ? u[2..]
            : null;

    public static string PickUp(string slot) => ParkCode + slot;

    /// <summary>
    /// The address must be exactly "*3" plus 8 ASCII digits, e.g. "*312345678".
    /// </summary>
    public static bool IsAdhocRoom(string address) =>
        UserOf(address) is var u && u.Length == RoomPrefix.Length + RoomDigits && u.StartsWith(RoomPrefix, StringComparison.Ordinal)
        && u[2..].All(char.IsAsciiDigit);

    /// <summary>A fresh dial-to-enter room target. Dial-string pure, so injectable for tests.</summary>
    public static string NewRoom(Func<int, int>? next = null) {
        // GetInt32(10) yields 0–9. An injected next must stay in that range, or the room gets
        // non-digit characters.
        next ??= RandomNumberGenerator.GetInt32;
        return RoomPrefix + string.Concat(Enumerable.Range(0, RoomDigits).Select(_ => (char)('0' + next(10))));
    }
}

public abstract record MergeStep {
    /// <summary>REFER the listed legs into one conference.</summary>
    public sealed record Refer(IReadOnlyList<string> Legs) : MergeStep {
        /// <summary>
        /// Compares list contents, since record equality would otherwise compare the list
        /// references.
        /// </summary>
        public bool Equals(Refer? other) => other is not null && Legs.SequenceEqual(other.Legs);
        /// <summary>
        /// Count-only hashing stays consistent with sequence equality, because equal sequences have
        /// equal counts.
        /// </summary>
        public override int GetHashCode() => Legs.Count;
    }

    /// <summary>The merge finished: the joined legs, the legs not joined, the host, and
    /// whether a new conference was created.</summary>
    public sealed record Finished(IReadOnlyList<string> Joined, IReadOnlyList<string> NotJoined, string Host, bool NewConference) : MergeStep {
        public bool Equals(Finished? other) =>
            other is not null && Joined.SequenceEqual(other.Joined) && NotJoined.SequenceEqual(other.NotJoined)
            && Host == other.Host && NewConference == other.NewConference;
        /// <summary>
        /// Counts, host and flag are hashed, all of which agree whenever Equals is true.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(Joined.Count, NotJoined.Count, Host, NewConference);
    }

    /// <summary>The merge could not be carried out.</summary>
    public sealed record Failed() : MergeStep;
}
