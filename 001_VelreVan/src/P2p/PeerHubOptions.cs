/*
 * Holds the settings for a peer hub as an immutable record: a required directory, secret store and
 * media factory, plus defaults for sockets, discovery, naming, region, LAN port and logging.
 * Services are given as factories, so each instance is built only when a consumer calls the
 * delegate.
 */
using System.Net;
using System.Text.Json;
using Garvora.Auth;
using Garvora.Core.Platform;
using Garvora.Peer;
using VelreVan;
using Garvora.Voip.Cloud;

namespace VelreVan.P2p
{
    public sealed record PeerHubOptions
    {
        public required string Dir { get; init; }
        public required Func<ISecretStore> Secrets { get; init; }
        public required Func<IPeerMediaFactory> Media { get; init; }
        public Func<ICloudSocketFactory> Sockets { get; init; }
            = () => new ClientWebSocketCloudSockets(10000, 65536);
        public Func<IPeerDiscovery> Discovery { get; init; }
            = () => new PeerMdnsDiscovery(new PeerMdns());
        public Func<string> DefaultName { get; init; } = () => "Computer";
        /// <summary>
        /// The default reads the current region's two-letter ISO code on every call, not once when
        /// the record is built.
        /// </summary>
        public Func<string> Region { get; init; }
            = () => System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName;
        public string RuStandKey { get; init; }
        public (string Base, string Key)? PostmanOverride { get; init; }
        public string Ver { get; init; } = "1";
        public int LanPort { get; init; } = 42917;
        public IPAddress LanBind { get; init; }
        public Func<int, IReadOnlyList<string>> LanAddrs { get; init; }
        /// <summary>
        /// The default logger discards each message.
        /// </summary>
        public Action<string> Log { get; init; } = _ => { };
        /// <summary>
        /// The default factory returns null rather than an executor.
        /// </summary>
        public Func<IP2pExec> Exec { get; init; } = () => null;
    }
}
