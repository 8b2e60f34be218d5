/*
 * Builds a short key identifying the network the device is using, so moving between Wi‑Fi,
 * cellular or ethernet yields a different key. Current walks the interfaces, skips any that are
 * down, loopback or tunnel, takes the first with a usable gateway, and passes its mapped kind,
 * interface id and gateway addresses to Key.
 */
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace VelreVan.Calls;

/// <summary>
/// Stable identity of the network the device currently rides — the one
/// that flips when the device roams between Wi‑Fi and cellular.
/// </summary>
public static class NetworkFingerprint
{
    /// <summary>
    /// FNV‑1a over kind, interface, and the gateways, prefixed with the kind.
    /// </summary>
    public static string Key(string kind, string iface, IEnumerable<string> gateways)
    {
        const ulong OffsetBasis = 14695981039346656037UL;
        const ulong Prime = 1099511628211UL;
        // Gateways are sorted ordinally so the same set reported in another order gives the same
        // key; a null iface counts as empty.
        var text = string.Join('|', new[] { kind, iface ?? "" }.Concat(gateways.Order(StringComparer.Ordinal)));
        var hash = OffsetBasis;
        foreach (var b in System.Text.Encoding.UTF8.GetBytes(text))
        {
            // FNV-1a order: xor the byte in first, then multiply by the prime.
            hash ^= b;
            hash *= Prime;
        }
        // Unpadded hex, so the part after the colon is 1 to 16 characters, e.g. "wifi:" plus the
        // hash.
        return kind + ":" + hash.ToString("x", CultureInfo.InvariantCulture);
    }

    public static string Kind(NetworkInterfaceType t) => t switch
    {
        NetworkInterfaceType.Wireless80211 => "wifi",
        NetworkInterfaceType.Ethernet or NetworkInterfaceType.Ethernet3Megabit
            or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.FastEthernetFx
            or NetworkInterfaceType.GigabitEthernet => "ethernet",
        NetworkInterfaceType.Wman or NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2 => "cellular",
        _ => "other",
    };

    /// <summary>The first up interface with a gateway, right now. Nothing leaves the device.</summary>
    public static PhoneNetwork Current()
    {
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;

                // Only IPv4 and IPv6 gateways that are not the unspecified address count.
                var gateways = nic.GetIPProperties().GatewayAddresses
                    .Select(g => g.Address)
                    .Where(a => a.AddressFamily is AddressFamily.InterNetwork or AddressFamily.InterNetworkV6)
                    .Where(a => !a.Equals(IPAddress.Any) && !a.Equals(IPAddress.IPv6Any))
                    .Select(a => a.ToString())
                    .ToList();
                if (gateways.Count == 0) continue;

                return new PhoneNetwork(Key(Kind(nic.NetworkInterfaceType), nic.Id, gateways), true);
            }
            // No qualifying interface: null key, flag false.
            return new PhoneNetwork(null, false);
        }
        catch (NetworkInformationException)
        {
            // Interface enumeration threw: null key, but flag true.
            return new PhoneNetwork(null, true);
        }
    }
}
