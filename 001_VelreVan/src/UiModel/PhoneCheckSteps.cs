/*
 * Describes each phone connection check step as string keys and behaviour flags, using one
 * exhaustive switch per question: its camelCase id, its label catalog key, its snake_case report
 * key, the modes it runs in, whether a user must judge it, and the problem keys it can report.
 * LabelKey builds on Id, RunsIn builds on Modes, and Plan builds on RunsIn, so Plan(mode) is the
 * usual way in. Every switch that takes a step throws ArgumentOutOfRangeException on a value it
 * does not list, while Of returns null on an unknown id. Problem keys are shared between steps
 * (for example packet_loss appears under TcpTls, SipOptions and RelayMedia), so a problem key does
 * not identify one step.
 */
using System.Collections.Generic;
using System.Linq;

namespace VelreVan.UiModel;

/// <summary>The steps of the phone connection check.</summary>
public static class PhoneCheckSteps
{
    /// <summary>The step's stable id; <see cref="LabelKey"/> is built from it.</summary>
    public static string Id(this PhoneCheckStep v) => v switch
    {
        PhoneCheckStep.Network => "network",
        PhoneCheckStep.Clock => "clock",
        PhoneCheckStep.Dns => "dns",
        PhoneCheckStep.TcpTls => "tcpTls",
        PhoneCheckStep.SipOptions => "sipOptions",
        PhoneCheckStep.Register => "register",
        PhoneCheckStep.Nat => "nat",
        PhoneCheckStep.Turn => "turn",
        PhoneCheckStep.Permissions => "permissions",
        PhoneCheckStep.Push => "push",
        PhoneCheckStep.RelayMedia => "relayMedia",
        PhoneCheckStep.Mic => "mic",
        PhoneCheckStep.Audio => "audio",
        PhoneCheckStep.Media => "media",
        _ => throw new System.ArgumentOutOfRangeException(nameof(v))
    };

    /// <summary>Inverse of <see cref="Id"/>; null on an unknown id.</summary>
    public static PhoneCheckStep? Of(string id) => id switch
    {
        "network" => PhoneCheckStep.Network,
        "clock" => PhoneCheckStep.Clock,
        "dns" => PhoneCheckStep.Dns,
        "tcpTls" => PhoneCheckStep.TcpTls,
        "sipOptions" => PhoneCheckStep.SipOptions,
        "register" => PhoneCheckStep.Register,
        "nat" => PhoneCheckStep.Nat,
        "turn" => PhoneCheckStep.Turn,
        "permissions" => PhoneCheckStep.Permissions,
        "push" => PhoneCheckStep.Push,
        "relayMedia" => PhoneCheckStep.RelayMedia,
        "mic" => PhoneCheckStep.Mic,
        "audio" => PhoneCheckStep.Audio,
        "media" => PhoneCheckStep.Media,
        _ => (PhoneCheckStep?)null
    };

    /// <summary>The catalog key for the step's label (<c>ChkStep&lt;Id&gt;</c>).</summary>
    public static string LabelKey(this PhoneCheckStep v) => "ChkStep" + char.ToUpperInvariant(v.Id()[0]) + v.Id()[1..];

    /// <summary>The diagnostic report's key (snake_case).</summary>
    public static string ReportKey(this PhoneCheckStep v) => v switch
    {
        PhoneCheckStep.Network => "network",
        PhoneCheckStep.Clock => "clock",
        PhoneCheckStep.Dns => "dns",
        PhoneCheckStep.TcpTls => "tcp_tls",
        PhoneCheckStep.SipOptions => "sip_options",
        PhoneCheckStep.Register => "register",
        PhoneCheckStep.Nat => "nat",
        PhoneCheckStep.Turn => "turn",
        PhoneCheckStep.Permissions => "permissions",
        PhoneCheckStep.Push => "push",
        PhoneCheckStep.RelayMedia => "relay_media",
        PhoneCheckStep.Mic => "mic",
        PhoneCheckStep.Audio => "audio",
        PhoneCheckStep.Media => "media",
        _ => throw new System.ArgumentOutOfRangeException(nameof(v))
    };

    /// <summary>The check modes this step runs in.</summary>
    public static IReadOnlyList<PhoneCheckMode> Modes(this PhoneCheckStep v) => v switch
    {
        PhoneCheckStep.Network => [PhoneCheckMode.Manual, PhoneCheckMode.Remote, PhoneCheckMode.Auto],
        PhoneCheckStep.Clock => [PhoneCheckMode.Manual, PhoneCheckMode.Remote, PhoneCheckMode.Auto],
        PhoneCheckStep.Dns => [PhoneCheckMode.Manual, PhoneCheckMode.Remote, PhoneCheckMode.Auto],
        PhoneCheckStep.TcpTls => [PhoneCheckMode.Manual, PhoneCheckMode.Remote, PhoneCheckMode.Auto],
        PhoneCheckStep.SipOptions => [PhoneCheckMode.Manual, PhoneCheckMode.Remote, PhoneCheckMode.Auto],
        PhoneCheckStep.Register => [PhoneCheckMode.Manual, PhoneCheckMode.Remote, PhoneCheckMode.Auto],
        PhoneCheckStep.Nat => [PhoneCheckMode.Manual, PhoneCheckMode.Remote, PhoneCheckMode.Auto],
        PhoneCheckStep.Turn => [PhoneCheckMode.Manual, PhoneCheckMode.Remote, PhoneCheckMode.Auto],
        PhoneCheckStep.Permissions => [PhoneCheckMode.Manual, PhoneCheckMode.Remote, PhoneCheckMode.Auto],
        PhoneCheckStep.Push => [PhoneCheckMode.Manual, PhoneCheckMode.Remote, PhoneCheckMode.Auto],
        PhoneCheckStep.RelayMedia => [PhoneCheckMode.Manual, PhoneCheckMode.Remote, PhoneCheckMode.Auto],
        PhoneCheckStep.Mic => [PhoneCheckMode.Manual],
        PhoneCheckStep.Audio => [PhoneCheckMode.Manual],
        PhoneCheckStep.Media => [PhoneCheckMode.Manual],
        _ => throw new System.ArgumentOutOfRangeException(nameof(v))
    };

    /// <summary>Needs user interaction to judge (vs machine-verifiable).</summary>
    public static bool Interactive(this PhoneCheckStep v) => v switch
    {
        PhoneCheckStep.Network => false,
        PhoneCheckStep.Clock => false,
        PhoneCheckStep.Dns => false,
        PhoneCheckStep.TcpTls => false,
        PhoneCheckStep.SipOptions => false,
        PhoneCheckStep.Register => false,
        PhoneCheckStep.Nat => false,
        PhoneCheckStep.Turn => false,
        PhoneCheckStep.Permissions => false,
        PhoneCheckStep.Push => false,
        PhoneCheckStep.RelayMedia => false,
        PhoneCheckStep.Mic => true,
        PhoneCheckStep.Audio => true,
        PhoneCheckStep.Media => true,
        _ => throw new System.ArgumentOutOfRangeException(nameof(v))
    };

    /// <summary>The problem keys this step can report.</summary>
    public static IReadOnlyList<string> Problems(this PhoneCheckStep v) => v switch
    {
        PhoneCheckStep.Network => ["no_network", "captive_portal", "vpn_active", "data_saver_on"],
        PhoneCheckStep.Clock => ["clock_skew"],
        PhoneCheckStep.Dns => ["dns_fail"],
        PhoneCheckStep.TcpTls => ["pbx_tcp_unreachable", "tls_handshake_fail", "tls_pin_mismatch", "high_rtt", "packet_loss"],
        PhoneCheckStep.SipOptions => ["high_rtt", "packet_loss"],
        PhoneCheckStep.Register => ["sip_auth_failed", "register_timeout", "register_rejected"],
        PhoneCheckStep.Nat => ["symmetric_nat"],
        PhoneCheckStep.Turn => ["turn_unreachable"],
        PhoneCheckStep.Permissions => ["mic_denied", "notifications_off", "fullscreen_intent_denied", "battery_optimized", "bg_restricted", "standby_restricted", "data_saver_on", "telecom_account_disabled", "dnd_active", "ios_bg_refresh_off", "ios_low_power", "ios_cellular_data_off"],
        PhoneCheckStep.Push => ["push_token_missing", "voip_push_missing", "push_not_delivered"],
        PhoneCheckStep.RelayMedia => ["relay_media_blocked", "packet_loss"],
        PhoneCheckStep.Mic => ["mic_denied"],
        PhoneCheckStep.Audio => [],
        PhoneCheckStep.Media => [],
        _ => throw new System.ArgumentOutOfRangeException(nameof(v))
    };

    /// <summary>Whether this step belongs in <paramref name="mode"/>.</summary>
    public static bool RunsIn(this PhoneCheckStep s, PhoneCheckMode mode) => s.Modes().Contains(mode);

    /// <summary>The ordered plan for a mode — the steps that run in it, in declaration order.</summary>
    public static IReadOnlyList<PhoneCheckStep> Plan(PhoneCheckMode mode)
    {
        // Each call builds a new list, so plans are not cached and one caller's plan never affects
        // another's. In the switches above, Manual takes all fourteen steps, while Remote and Auto
        // take the eleven non-interactive ones. The three steps left out of those two modes, Mic,
        // Audio and Media, are the same three that Interactive marks true.
        var out_ = new List<PhoneCheckStep>();
        // Enum.GetValues returns the members sorted by their numeric values, and that sort sets
        // the plan's order, so renumbering or reordering enum members changes the order in which
        // every mode runs. Each value goes through RunsIn, which calls Modes. A member that the
        // Modes switch does not list therefore makes Plan throw ArgumentOutOfRangeException in
        // every mode, not only in the modes it was meant for. For example, Plan(Remote) keeps
        // Network through RelayMedia and drops Mic because its Modes list holds only Manual.
        out_.AddRange(System.Enum.GetValues<PhoneCheckStep>().Where(s => s.RunsIn(mode)));
        // The read-only wrapper stops callers from adding or removing steps through the returned
        // list. No other code holds the underlying list, so the plan stays fixed once it is
        // returned.
        return out_.AsReadOnly();
    }
}
