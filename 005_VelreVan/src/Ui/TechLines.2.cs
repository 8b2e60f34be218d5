using Garvora.Core.Support;
using VelreVan.Calls;
using VelreVan.Device;
using VelreVan.Strings;
using Garvora.UI.Controls;
using Garvora.Voip;
using Garvora.Voip.Windows;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VelreVan.Ui;

/// <summary>
/// Техническая строка в моно: тот же состав годится и для лога,
/// и для списка строк обращения в поддержку. Пароль SIP сюда
/// не попадает
/// </summary>
internal static class TechLines
{
    /// <summary>
    /// Хвост строки SIP — то, что ядро помнит о последней попытке
    /// (SipLineStateV01): код и причина. На этой строке оператор видит,
    /// почему регистрация не встала, а не верит, что «окно ждёт»
    /// </summary>
    public static IReadOnlyList<string> Lines(PhoneHost host)
    {
        var lines = new List<string>();
        var line = host.Engine?.Line;
        // Account, SIP and ICE lines appear only while the connector has an account.
        if (host.Connector.Account is { } account)
        {
            // The SIP password is not part of these lines; only user, host, port and transport are
            // shown.
            var sip = account.ToVoip(PhoneHost.UserAgent, host.Prefs.ForceTurnsOnly, null);
            lines.Add($"{account.LocationName} · {PhoneStrings.InternalNumber(account.Extension)}");
            lines.Add($"SIP {sip.Username}@{sip.Host}:{sip.Port} {sip.Transport}"
                      + (sip.TlsPinSha256 is null ? "" : " · " + PhoneStrings.SecureConnection));
            // Example: "ICE: 2 · TURN ≤ <local time>", with "TURN —" appended when TURN is marked
            // unavailable.
            lines.Add($"ICE: {account.Transport.IceServers.Count}"
                      + (account.Transport.TurnExpiresAt is { } turnUntil
                          ? $" · TURN ≤ {turnUntil.ToLocalTime():g}" : "")
                      + (account.Transport.TurnUnavailable ? " · TURN —" : ""));
        }

        // With no engine line all three parts are empty, the trimmed string is empty, and the SIP
        // status line is skipped.
        var sipState = $"{line?.State} {line?.Code} {line?.Reason}".Trim();
        if (sipState.Length > 0)
        {
            lines.Add("SIP: " + sipState);
        }

        // Always the last line; shows "?" when the WebView2 runtime version cannot be read.
        lines.Add(PhoneHost.UserAgent + " · WebView2 " +
                  (WebView2RtcHost.RuntimeVersion() ?? "?"));
        return lines;
    }

    public static StackPanel Panel(PhoneHost host)
    {
        var panel = new StackPanel();
        var mono = new FontFamily("Cascadia Mono, Consolas");
        foreach (var l in Lines(host))
        {
            var tb = Kit.Caption(l);
            tb.FontFamily = mono;
            panel.Children.Add(tb);
        }

        // The signaling path is passed only while the line is registered; otherwise null goes in,
        // and a null result adds no row.
        var signaling = TransportFallbackLine.SignalingTechLine(
            host.Engine?.Line?.Registered == true ? host.Engine?.SignalingPath : null);
        if (signaling is not null)
        {
            panel.Children.Add(Kit.Caption(signaling).TestId("transport-signaling"));
        }

        // The media line is always added, even when no media path has been recorded yet.
        panel.Children.Add(Kit.Caption(TransportFallbackLine.MediaTechLine(
            host.Engine?.LastMediaPath)).TestId("transport-media"));
        return panel;
    }
}
