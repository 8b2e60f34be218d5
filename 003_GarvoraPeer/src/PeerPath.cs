namespace Garvora.Peer;

public sealed record SelectedPair(string LocalType, string LocalAddr, string RemoteType, string RemoteAddr, string? RelayProtocol, string? PairId);

//Класс пути выбранной пары кандидатов: lan, direct или relay
public static class PeerPath
{
    /// <summary>
    /// Classify returns one of these, or null when the pair or either candidate type is missing.
    /// </summary>
    public const string Lan = "lan", Direct = "direct", Relay = "relay";

    //relay, если хоть одна сторона relay; lan, если обе стороны host или prflx с приватным адресом; иначе direct
    public static string? Classify(SelectedPair? p)
        => p is null || string.IsNullOrEmpty(p.LocalType) || string.IsNullOrEmpty(p.RemoteType) ? null
            : p.LocalType == Relay || p.RemoteType == Relay ? Relay
            : LanLike(p.LocalType, p.LocalAddr) && LanLike(p.RemoteType, p.RemoteAddr) ? Lan : Direct;

    /// <summary>
    /// host counts as local at any address, and types other than host and prflx never do.
    /// </summary>
    private static bool LanLike(string type, string addr)
        => type is "host" || (type is "prflx" && IsPrivate(addr)); //id: prflx считается своим лишь при приватном адресе

    //приватные диапазоны, loopback, link-local и .local — всё, что не выходит за пределы своей сети
    public static bool IsPrivate(string addr)
    {
        if (string.IsNullOrEmpty(addr)) return false;
        if (addr.EndsWith(".local", StringComparison.OrdinalIgnoreCase)) return true; //id: mDNS-суффикс проходит и без парсинга
        // Brackets are trimmed so "[fe80::1]" parses like "fe80::1".
        if (!System.Net.IPAddress.TryParse(addr.Trim('[', ']'), out var ip)) return false; //id: не адрес (мусор) — не приватный
        if (System.Net.IPAddress.IsLoopback(ip)) return true;
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        // The ranges are 10/8, 172.16/12, 192.168/16, 169.254/16 and 100.64/10. For example 172.31
        // passes (0x1f & 0xf0 = 16) but 172.32 does not.
        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) { var b = ip.GetAddressBytes(); return b[0] is 10 || (b[0] is 172 && (b[1] & 0xf0) == 16) || (b[0] is 192 && b[1] == 168) || (b[0] is 169 && b[1] == 254) || (b[0] is 100 && (b[1] & 0xc0) == 64); }
        return (ip.GetAddressBytes()[0] & 0xfe) == 0xfc || ip.IsIPv6LinkLocal; //id: fc00::/7 unique-local и fe80::/10 link-local
    }
}
