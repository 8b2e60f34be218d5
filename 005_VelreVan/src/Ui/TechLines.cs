/*
 * Builds diagnostic text about the device account, its SIP endpoint, ICE/TURN state, line
 * registration and the runtime. `Lines` returns these as plain strings. `Panel` draws them in a
 * monospaced font and then appends separate signaling-path and media-path lines.
 */
using System.Windows.Controls;
using System.Windows.Media;
using VelreVan.Calls;
using VelreVan.Device;
using VelreVan.Strings;
using Garvora.UI.Controls;
using Garvora.Voip;
using Garvora.Voip.Windows;

namespace VelreVan.Ui;

/// <summary>Technik-Zeilen fürs Einstellungs-Panel: Konto, SIP, ICE/TURN, Registrierung, Laufzeit und Transportpfade.</summary>
internal static class TechLines
{
    /// <summary>Rohe Zeilen — getrennt vom Zeichnen, damit der Inhalt testbar bleibt.</summary>
    public static IReadOnlyList<string> Lines(PhoneHost host)
    {
        List<string> lines = [];
        // The engine may be absent, leaving `line` null.
        PhoneLineState? line = host.Engine?.Line;
        PhoneDeviceAccount? account = host.Connector.Account;
        if (account is not null)
        {
            // The account is converted with the user agent and the TURNS-only preference to read
            // the SIP endpoint values.
            SipUaAccount ua = account.ToVoip(PhoneHost.UserAgent, host.Prefs.ForceTurnsOnly);
            lines.Add(account.LocationName + " · " + PhoneStrings.InternalNumber(account.Extension));
            lines.Add(
                $"SIP {ua.Username}@{ua.Host}:{ua.Port} {ua.Transport}"
                + (ua.TlsPinSha256 is null ? "" : " · " + PhoneStrings.SecureConnection));
            lines.Add(
                $"ICE: {account.Transport.IceServers.Count}"
                + (account.Transport.TurnExpiresAt is { } ttl ? $" · TURN ≤ {ttl.ToLocalTime():g}" : "")
                + (account.Transport.TurnUnavailable ? " · TURN —" : ""));
        }

        // With a null line, the interpolation gives only spaces, which Trim empties, so no SIP
        // registration line is added.
        string regLine = $"{line?.State} {line?.Code} {line?.Reason}".Trim();
        if (regLine.Length > 0) lines.Add("SIP: " + regLine);
        // A "?" is shown when no WebView2 runtime version is reported.
        lines.Add(PhoneHost.UserAgent + " · WebView2 " + (WebView2RtcHost.RuntimeVersion() ?? "?"));
        return lines;
    }

    public static StackPanel Panel(PhoneHost host)
    {
        StackPanel box = new();
        FontFamily mono = new("Cascadia Mono, Consolas");
        foreach (string l in Lines(host))
        {
            TextBlock t = Kit.Caption(l);
            t.FontFamily = mono;
            box.Children.Add(t);
        }

        // Aushandlung und Pfad sind getrennte Wahrheiten; der Signalisierungspfad zählt nur
        // bei registrierter Leitung.
        SignalingPath? signaling = host.Engine?.Line?.Registered == true
            ? host.Engine?.SignalingPath
            : null;
        if (TransportFallbackLine.SignalingTechLine(signaling) is { } signalingLine)
            box.Children.Add(Kit.Caption(signalingLine).TestId("transport-signaling"));
        // Medienpfad getrennt vom Signalisierungspfad.
        box.Children.Add(Kit.Caption(TransportFallbackLine.MediaTechLine(host.Engine?.LastMediaPath)).TestId("transport-media"));
        return box;
    }
}
