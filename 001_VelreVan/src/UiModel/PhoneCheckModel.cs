namespace VelreVan.UiModel;

/// How a phone check was started.
public enum PhoneCheckMode { Manual, Remote, Auto }

/// Limits and settings of the phone check.
public static class PhoneCheckModel
{
    /// <summary>
    /// BudgetSec is the whole check's time limit, so the waits below must fit inside it.
    /// </summary>
    public const int BudgetSec = 30;
    public const int RegisterWaitSec = 8;
    public const int TurnWaitSec = 5;
    /// <summary>
    /// ClockSkewSec is the largest clock difference the check allows before it flags it.
    /// </summary>
    public const int ClockSkewSec = 60;
    public const int ProbeAttempts = 5;
    public const int RelayMediaWaitSec = 5;
    /// <summary>
    /// 40 packets sent 20 ms apart give the relay media probe about 0.8 s of sending.
    /// </summary>
    public const int RelayMediaPackets = 40;
    public const int RelayMediaIntervalMs = 20;
    /// <summary>
    /// With 40 packets, a 50 percent limit means up to 20 packets may be lost.
    /// </summary>
    public const int RelayMediaMaxLossPct = 50;
    /// <summary>
    /// The URL is expected to answer with HTTP 204 and no body; any other answer suggests a captive
    /// portal.
    /// </summary>
    public const string CaptiveProbeUrl = "https://connectivitycheck.gstatic.com/generate_204";
    public const int CallTestSec = 10;
    /// <summary>
    /// CallTestCode is the number dialled for the test call.
    /// </summary>
    public const string CallTestCode = "*43";
    /// <summary>
    /// CallTestConnectSec is longer than BudgetSec, so the call test runs apart from the 30 s
    /// budget.
    /// </summary>
    public const int CallTestConnectSec = 25;
    /// <summary>
    /// Loss of 5 percent or more gives a warning, and 15 percent or more needs a fix.
    /// </summary>
    public const int CallTestLossWarnPct = 5;
    public const int CallTestLossFixPct = 15;
}

/// The steps of the phone check, in order.
public enum PhoneCheckStep
{
    /// <summary>
    /// Steps run in this order, from network reach up to media.
    /// </summary>
    Network,
    Clock,
    Dns,
    TcpTls,
    SipOptions,
    Register,
    Nat,
    Turn,
    Permissions,
    Push,
    RelayMedia,
    Mic,
    Audio,
    Media,
}
