/*
 * Names the modes and steps of a phone check, from network through media, and holds its time
 * budgets, probe counts and loss thresholds as constants.
 */
namespace VelreVan.UiModel;

public enum PhoneCheckMode { Manual, Remote, Auto }

public enum PhoneCheckStep
{
    Network, Clock, Dns, TcpTls, SipOptions, Register, Nat, Turn,
    Permissions, Push, RelayMedia, Mic, Audio, Media
}

public static class PhoneCheckModel
{
    public const int BudgetSec = 30;
    public const int RegisterWaitSec = 8;
    public const int TurnWaitSec = 5;
    public const int ClockSkewSec = 60;
    public const int ProbeAttempts = 5;
    public const int RelayMediaWaitSec = 5;
    /// <summary>
    /// 40 packets sent 20 ms apart span about 800 ms, and the 50 percent cap equals 20 packets.
    /// </summary>
    public const int RelayMediaPackets = 40;
    public const int RelayMediaIntervalMs = 20;
    public const int RelayMediaMaxLossPct = 50;
    public const string CaptiveProbeUrl = "https://connectivitycheck.gstatic.com/generate_204";
    public const int CallTestSec = 10;
    public const string CallTestCode = "*43";
    public const int CallTestConnectSec = 25;
    public const int CallTestLossWarnPct = 5;
    public const int CallTestLossFixPct = 15;
}
