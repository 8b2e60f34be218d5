namespace Garvora.Voip;

using System;
using System.Collections.Generic;

/// <summary>Restricts an ICE configuration to TURN-over-TLS relays.</summary>
public static class TurnsOnly
{
    /// <summary>
    /// The <c>turns:</c> URLs with no <c>transport</c> option or with <c>transport=tcp</c>,
    /// or an empty list when the configuration offers none.
    /// </summary>
    public static List<string> Urls(IEnumerable<IceServer> iceServers)
    {
        var result = new List<string>();
        foreach (IceServer server in iceServers)
        foreach (string raw in server.Urls)
        {
            string url = raw.Trim();
            // The scheme test ignores case and surrounding whitespace; stun:, turn: and all other
            // schemes are dropped.
            if (!url.StartsWith("turns:", StringComparison.OrdinalIgnoreCase)) continue;

            int query = url.IndexOf('?');
            string? transport = null;
            if (query >= 0)
                foreach (string option in url[(query + 1)..].Split('&'))
                {
                    // Only the first transport option counts, and an option without '=' is
                    // ignored.
                    string[] parts = option.Split('=', 2);
                    if (parts.Length == 2 && parts[0].Equals("transport", StringComparison.OrdinalIgnoreCase))
                    {
                        transport = parts[1].ToLowerInvariant();
                        break;
                    }
                }

            // With no transport option, or transport=tcp in any case, the URL is kept. Any other
            // transport, such as udp, excludes it.
            if (transport is null or "tcp") result.Add(url);
        }
        return result;
    }

    /// <summary>
    /// A copy of <paramref name="iceServers"/> left with only the entries that carry credentials
    /// and qualifying <c>turns:</c> URLs, each stripped of its other URLs — or <c>null</c> when
    /// nothing usable remains.
    /// </summary>
    public static List<IceServer>? Servers(IEnumerable<IceServer> iceServers)
    {
        var result = new List<IceServer>();
        foreach (IceServer server in iceServers)
        {
            // Usable only with both a username and a credential.
            if (string.IsNullOrEmpty(server.Username) || string.IsNullOrEmpty(server.Credential)) continue;

            // Only this server's own qualifying URLs are kept, so no credential ends up on URLs it
            // was not issued for.
            List<string> urls = Urls([server]);
            if (urls.Count > 0) result.Add(server with { Urls = urls });
        }
        // Null, never an empty list, means no usable relay remains.
        return result.Count > 0 ? result : null;
    }
}
