using VelreVan.SelfServe;

namespace VelreVan.Board;

/// <summary>The three monitor modes, addressable from a Coach frame.</summary>
public static class MonitorModes
{
    public const string TargetFeature = "monitor-target-connection";

    /// <summary>Caller-name prefix the three mode slots share.</summary>
    public const string CallerNamePrefix = "Monitor ";

    /// <summary>
    /// Any value other than Whisper or Barge maps to "listen".
    /// </summary>
    public static string Id(PhoneSsMonitorMode m) => m switch
    {
        PhoneSsMonitorMode.Whisper => "whisper",
        PhoneSsMonitorMode.Barge => "barge",
        _ => "listen",
    };

    /// <summary>
    /// Unknown modes fall back to the listen label, matching Id.
    /// </summary>
    public static string LabelKey(PhoneSsMonitorMode m) => m switch
    {
        PhoneSsMonitorMode.Whisper => "brdMonWhisper",
        PhoneSsMonitorMode.Barge => "brdMonBarge",
        _ => "brdMonListen",
    };

    /// <summary>
    /// Inverse of Id for the three known ids; anything else, including case variants, gives null.
    /// </summary>
    public static PhoneSsMonitorMode? Of(string id) => id switch
    {
        "listen" => PhoneSsMonitorMode.Listen,
        "whisper" => PhoneSsMonitorMode.Whisper,
        "barge" => PhoneSsMonitorMode.Barge,
        _ => null,
    };

    /// <summary>
    /// Fixed order Listen, Whisper, Barge, used for the modal's buttons.
    /// </summary>
    public static readonly IReadOnlyList<PhoneSsMonitorMode> All =
    [
        PhoneSsMonitorMode.Listen,
        PhoneSsMonitorMode.Whisper,
        PhoneSsMonitorMode.Barge,
    ];
}

/// <summary>
/// The live console offer for one monitor/whisper/barge click: the target leg the
/// slot asks are built from. Computed, never mutable state.
/// </summary>
/// <param name="OwnerId">The account that placed the call.</param>
/// <param name="LocationId">The console's location.</param>
/// <param name="ConnectionId">The live monitorable leg.</param>
/// <param name="Extension">The extension the monitor originates toward.</param>
public sealed record MonitorTarget(string OwnerId, string LocationId, string ConnectionId, string Extension);

/// <summary>
/// One button in the modal: enabled or blocked-with-reason (blocked options still
/// render — the operator sees WHY). <see cref="NeedsConfirm"/>: every mode other
/// than listening asks for confirmation.
/// </summary>
public sealed record MonitorModeOption(PhoneSsMonitorMode Mode, bool Enabled, string? ReasonKey = null)
{
    /// <summary>
    /// Whisper and Barge are heard by the call, so only Listen skips confirmation.
    /// </summary>
    public bool NeedsConfirm => Mode != PhoneSsMonitorMode.Listen;
}

/// <summary>
/// What one Coach row's Monitor column offers: <see cref="Visible"/> mirrors
/// the console grant, <see cref="Enabled"/> whether the offer can be used;
/// <see cref="OwnCallBusy"/> and <see cref="Modes"/> carry the per-mode status so
/// the modal can render without re-deciding.
/// </summary>
public sealed record MonitorOffer(
    bool Visible,
    bool Enabled,
    string? ReasonKey,
    bool OwnCallBusy,
    IReadOnlyList<MonitorModeOption> Modes)
{
    /// <summary>No console grant: the column is not offered.</summary>
    public static readonly MonitorOffer Hidden = new(false, false, null, false, []);
}
