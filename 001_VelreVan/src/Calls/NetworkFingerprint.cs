using System.Net.NetworkInformation;
using System.Text;

namespace VelreVan.Calls;

/// <summary>
/// A non-identifying fingerprint of the phone's current network, for recognising
/// "we have been on this network before": the connection kind plus a FNV-1a hash
/// over the interface kind, id and sorted gateway IPs — the MAC and hostname are
/// never read. Backend bucketing, not a global id.
/// </summary>
public readonly record struct PhoneNetwork(string? Key, bool Available);

public static class NetworkFingerprint
{
    /// <summary>
    /// Joining with '|' keeps fields apart, so "a"+"bc" and "ab"+"c" hash differently; sorting
    /// gateways makes the key independent of their reported order.
    /// </summary>
    public static string Key(string kind, string? iface, IEnumerable<string> gateways)
    {
        const ulong OffsetBasis = 14695981039346656037;
        const ulong Prime = 1099511628211;
        ulong hash = OffsetBasis;
        // A null interface id hashes as an empty field, keeping the field count stable.
        foreach (var b in Encoding.UTF8.GetBytes(string.Join('|', (new[] { kind, iface ?? "" })
            .Concat(gateways.Order(StringComparer.Ordinal)))))
        {
            // FNV-1a 64-bit: xor the byte in, then multiply; ulong arithmetic wraps silently,
            // which the algorithm expects.
            hash = (hash ^ b) * Prime;
        }
        // The kind prefix stays readable so the backend can bucket by connection type; the hex is
        // lowercase without padding.
        return kind + ":" + hash.ToString("x");
    }

    /// <summary>
    /// Any type not listed, including newer enum values, falls to "other" rather than failing.
    /// </summary>
    public static string Kind(NetworkInterfaceType t) => t switch
    {
        NetworkInterfaceType.Wireless80211 => "wifi",
        NetworkInterfaceType.Ethernet or NetworkInterfaceType.Ethernet3Megabit
            or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.FastEthernetFx
            or NetworkInterfaceType.GigabitEthernet => "ethernet",
        NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2
            or NetworkInterfaceType.Wman => "cellular",
        _ => "other",
    };

    /// <summary>The fingerprint of the first up, non-loopback interface with gateways.</summary>
    public static PhoneNetwork Current()
    {
        try
        {
            // Interface enumeration order decides which network wins when several qualify.
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up
                    || nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                    continue;
                var gateways = nic.GetIPProperties().GatewayAddresses
                    .Select(g => g.Address)
                    .Where(a => a.AddressFamily is
                            System.Net.Sockets.AddressFamily.InterNetwork
                            or System.Net.Sockets.AddressFamily.InterNetworkV6)
                    .Where(a => !a.Equals(System.Net.IPAddress.Any)
                            && !a.Equals(System.Net.IPAddress.IPv6Any))
                    .Select(a => a.ToString())
                    .ToList();
                if (gateways.Count > 0)
                    return new PhoneNetwork(Key(Kind(nic.NetworkInterfaceType), nic.Id, gateways), true);
            }
            // No usable interface means no network at all, unlike the catch below where a network
            // is assumed but unreadable.
            return new PhoneNetwork(null, false);
        }
        catch (NetworkInformationException)
        {
            // Cannot read: no fingerprint is sent.
            return new PhoneNetwork(null, true);
        }
    }
}
