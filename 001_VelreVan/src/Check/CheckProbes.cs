using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Garvora.Voip;

namespace VelreVan.Check;

/// <summary>Every probe the Self-check runs, injected. The core never calls a probe's platform directly; each
/// slot can be replaced (a test injects fakes). Defaults either use the managed network APIs or report
/// "nothing available" (null / zero).</summary>
public sealed class CheckProbes
{
    /// <summary>Network interfaces: (anythingUp, vpnName) — a VPN is an interface that is Up and either a Ppp type
    /// or described as a VPN/WireGuard/TAP adapter.</summary>
    public Func<(bool AnythingUp, string? VpnName)> Network { get; init; } = DefaultNetwork;

    /// <summary>
    /// AnythingUp comes from the platform's overall availability flag, not from the scan below, so
    /// it can be true even when no VPN is found.
    /// </summary>
    private static (bool AnythingUp, string? VpnName) DefaultNetwork()
    {
        var up = NetworkInterface.GetIsNetworkAvailable();
        // Only the first matching Up interface is reported. Description matching is
        // case-insensitive, and "TAP-" includes the dash so words like "tape" do not match.
        var vpn = NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up
                && (n.NetworkInterfaceType == NetworkInterfaceType.Ppp ||
                    n.Description.Contains("VPN", StringComparison.OrdinalIgnoreCase) ||
                    n.Description.Contains("WireGuard", StringComparison.OrdinalIgnoreCase) ||
                    n.Description.Contains("TAP-", StringComparison.OrdinalIgnoreCase)));
        // A null VpnName means no interface met the VPN test.
        return (up, vpn?.Name);
    }

    /// <summary>
    /// The elapsed time counts from before the connect starts, so it includes name resolution when
    /// host is a name.
    /// </summary>
    private static async Task<double?> DefaultTcp(string host, int port, CancellationToken ct)
    {
        using var client = new TcpClient();
        var sw = Stopwatch.StartNew();
        try
        {
            // A linked token with a 3000 ms limit means either the caller's token or the limit
            // ends the connect.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(3000);
            await client.ConnectAsync(host, port, timeout.Token);
            // On success this returns the elapsed connect time in milliseconds.
            return sw.Elapsed.TotalMilliseconds;
        }
        catch (Exception e) when ((e is SocketException || e is OperationCanceledException) && !ct.IsCancellationRequested)
        {
            // A timeout or socket error becomes null. When the caller's own token is cancelled,
            // the filter does not match and the cancellation propagates.
            return null;
        }
    }

    /// <summary>
    /// The result is null on a successful handshake and otherwise a short reason string. That is
    /// why the declared non-null string carries a null.
    /// </summary>
    private static async Task<string> DefaultTls(string host, int port, string pin, CancellationToken ct)
    {
        using var client = new TcpClient();
        // The certificate callback writes this so a pin rejection can be reported as itself
        // instead of as a generic handshake error.
        string? verdict = null;
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The TLS probe allows 5000 ms, covering both the connect and the handshake.
            timeout.CancelAfter(5000);
            await client.ConnectAsync(host, port, timeout.Token);
            var policy = TlsPin.PolicyOf(pin);
            using var ssl = new SslStream(client.GetStream(), false,
                (object _, X509Certificate? cert, X509Chain? _, SslPolicyErrors errors) =>
                {
                    // With the default policy kind (no pin), ordinary chain and name validation
                    // decides. Otherwise the pin decides, and platform policy errors are ignored.
                    if (policy.Kind == default(TlsPin.PolicyKind))
                        return errors == SslPolicyErrors.None;
                    // A missing certificate is passed as null raw data, and TlsPin.Decide makes
                    // the decision.
                    var decision = TlsPin.Decide(cert?.GetRawCertData(), policy);
                    if (!decision.Accept)
                        verdict = "pin: " + decision.Reason;
                    return decision.Accept;
                });
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, timeout.Token);
            // Null signals that the handshake succeeded.
            return null!;
        }
        catch (Exception e) when (!ct.IsCancellationRequested)
        {
            // A recorded pin reason wins. Otherwise an AuthenticationException with a message
            // reports "handshake", and any other failure adds its exception type name.
            return verdict ?? (e is AuthenticationException && e.Message.Length > 0 ? "handshake" : "handshake: " + e.GetType().Name);
        }
    }

    /// <summary>Resolves <paramref name="host"/> (returns the addresses; throws SocketException on failure) — the SIP/
    /// STUN host name-resolution step (DIP).</summary>
    public Func<string, CancellationToken, Task<IPAddress[]>> Resolve { get; init; } = (h, ct) => Dns.GetHostAddressesAsync(h, ct);

    /// <summary>A bounded TCP connect to the relay+port; the connect duration on success, or null on a failed/timed-out
    /// connect (DIP — TCP/TLS relay reachability).</summary>
    public Func<string, int, CancellationToken, Task<double?>> TcpConnect { get; init; } = DefaultTcp;

    /// <summary>Connects the relay's TLS (SslStream + SslClientAuthenticationOptions.TargetHost); null = handshake
    /// succeeded, otherwise a diagnostic reason for a handshake/pin/trust failure.</summary>
    public Func<string, int, string, CancellationToken, Task<string>> TlsHandshake { get; init; } = DefaultTls;

    /// <summary>The device's signaling path. Defaults to null (unavailable).</summary>
    public Func<SignalingPath?> SignalingPath { get; init; } = () => null;

    /// <summary>Runs a UDP STUN binding against <paramref name="host"/>:<paramref name="port"/> and returns the
    /// reflexive address, or throws.</summary>
    public Func<string, int, CancellationToken, Task<IPEndPoint>> Stun { get; init; } = StunClient.BindingAsync;

    /// <summary>The device's capture (microphone) count. Defaults to 0 "unknown": the core has no platform API,
    /// and a client that CAN see the microphone overrides it.</summary>
    public Func<Task<int>> Microphones { get; init; } = () => Task.FromResult(0);

    /// <summary>The SIP OPTIONS probe series. Defaults to <see cref="SipOptionsProbe.SeriesAsync"/>.</summary>
    public Func<string, int, bool, string, string, int, int, CancellationToken, Task<SipOptionsSeries>> SipOptions { get; init; } = SipOptionsProbe.SeriesAsync;

    /// <summary>Relay (TURN) credentials. Defaults to not-configured.</summary>
    public Func<CancellationToken, Task<RelayConfig?>> Relay { get; init; } = _ => Task.FromResult<RelayConfig?>(null);

    /// <summary>The relay TURN-binding probe. Defaults to <c>null</c> (not configured).</summary>
    public Func<IReadOnlyList<IceServer>, int, CancellationToken, Task<RelayProbeResult?>> ProbeRelay { get; init; } = (_, _, _) => Task.FromResult<RelayProbeResult?>(null);

    /// <summary>The relay MEDIA probe — whether the relay actually moves packets. Defaults to <c>null</c>.</summary>
    public Func<IReadOnlyList<IceServer>, int, int, int, CancellationToken, Task<RelayMediaTally?>> ProbeRelayMedia { get; init; } = (_, _, _, _, _) => Task.FromResult<RelayMediaTally?>(null);

    /// <summary>The microphone probe: measures the capture for a bounded window. Defaults to <c>null</c>.</summary>
    public Func<int, CancellationToken, Task<MicMeasure?>> Mic { get; init; } = (_, _) => Task.FromResult<MicMeasure?>(null);

    /// <summary>The active audio route + the connected playback devices the client wires; defaults to none connected (OCP — a fake
    /// injects a fixed route; DIP — the core never reads the platform audio manager directly).</summary>
    public Func<Task<(IReadOnlyList<(string Name, string Type)> Connected, string? ActiveRoute)>> AudioOutputs { get; init; } = () => Task.FromResult<(IReadOnlyList<(string, string)>, string?)>((Array.Empty<(string, string)>(), null));

    /// <summary>Reads the current call's live media stats. Defaults to <c>null</c> (not on a call).</summary>
    public Func<Task<MediaStats>> CallStats { get; init; } = () => Task.FromResult<MediaStats>(null)!;

    /// <summary>Whether there is a live media session right now. Defaults to <c>null</c> (unknown).</summary>
    public Func<bool?> CallTestLine { get; init; } = () => null;

    /// <summary>Runs the phone's verification call and reports on it. Defaults to <c>null</c>.</summary>
    public Func<CancellationToken, Task<CallTestRun>> CallTest { get; init; } = _ => Task.FromResult<CallTestRun>(null!);

    /// <summary>The delay the probes wait with — injectable so a suite can use an instant one.</summary>
    public Func<TimeSpan, CancellationToken, Task> Delay { get; init; } = (t, ct) => Task.Delay(t, ct);

    /// <summary>The clock — DIP (never DateTimeOffset.* directly in the classifiers).</summary>
    public Func<DateTimeOffset> Now { get; init; } = () => DateTimeOffset.UtcNow;

    /// <summary>The captive-portal probe. Returns the HTTP status code the probe URL answers, or null when nothing
    /// resolves/connects.</summary>
    public required Func<CancellationToken, Task<int?>> CaptiveProbe { get; init; }

    /// <summary>The server-clock probe — what the network says the time is. Returns the server-side instant, or null
    /// when no verifiable date is answered.</summary>
    public required Func<CancellationToken, Task<DateTimeOffset?>> ServerDate { get; init; }

    /// <summary>The registration probe: returns the registration state, the REGISTER final status (or null) and a
    /// reason.</summary>
    public required Func<bool, CancellationToken, Task<(SipUaRegistrationState State, int? Status, string? Reason)>> Register { get; init; }
}
