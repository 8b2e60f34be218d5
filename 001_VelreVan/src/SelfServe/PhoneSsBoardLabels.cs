/*
 * Extension methods turn each monitor mode, operator-command state and operator action into two
 * strings: a localisation key with the brd prefix for display, and a lowercase id for the wire.
 * Each enum gets a LabelKey and an Id method, both built as switch expressions. A new enum member
 * therefore needs an arm in both methods, or those calls throw for it.
 */
namespace VelreVan.SelfServe;

/// <summary>
/// Board text surfaces: label keys and wire ids for monitor modes,
/// operator-command states and operator actions. One label per value.
/// </summary>
public static class PhoneSsBoardLabels
{
    /// <summary>
    /// Any value without an arm, such as an integer cast to the enum, throws
    /// ArgumentOutOfRangeException instead of returning a fallback key.
    /// </summary>
    public static string LabelKey(this PhoneSsMonitorMode v) => v switch
    {
        PhoneSsMonitorMode.Listen => "brdMonListen",
        PhoneSsMonitorMode.Whisper => "brdMonWhisper",
        PhoneSsMonitorMode.Barge => "brdMonBarge",
        _ => throw new ArgumentOutOfRangeException(nameof(v))
    };

    public static string Id(this PhoneSsMonitorMode v) => v switch
    {
        PhoneSsMonitorMode.Listen => "listen",
        PhoneSsMonitorMode.Whisper => "whisper",
        PhoneSsMonitorMode.Barge => "barge",
        _ => throw new ArgumentOutOfRangeException(nameof(v))
    };

    /// <summary>
    /// The LabelKey and Id switches for command states must list the same members. A state present
    /// in only one of them would display but fail to serialise, or the reverse.
    /// </summary>
    public static string LabelKey(this PhoneSsCommandState v) => v switch
    {
        PhoneSsCommandState.Sending => "brdCmdSending",
        PhoneSsCommandState.Accepted => "brdCmdAccepted",
        PhoneSsCommandState.Applied => "brdCmdApplied",
        PhoneSsCommandState.Failed => "brdCmdFailed",
        _ => throw new ArgumentOutOfRangeException(nameof(v))
    };

    public static string Id(this PhoneSsCommandState v) => v switch
    {
        PhoneSsCommandState.Sending => "sending",
        PhoneSsCommandState.Accepted => "accepted",
        PhoneSsCommandState.Applied => "applied",
        PhoneSsCommandState.Failed => "failed",
        _ => throw new ArgumentOutOfRangeException(nameof(v))
    };

    public static string LabelKey(this PhoneSsOperatorAction v) => v switch
    {
        PhoneSsOperatorAction.Ready => "brdActReady",
        PhoneSsOperatorAction.Pause => "brdActPause",
        PhoneSsOperatorAction.Dnd => "brdActDnd",
        _ => throw new ArgumentOutOfRangeException(nameof(v))
    };

    public static string Id(this PhoneSsOperatorAction v) => v switch
    {
        PhoneSsOperatorAction.Ready => "ready",
        PhoneSsOperatorAction.Pause => "pause",
        PhoneSsOperatorAction.Dnd => "dnd",
        _ => throw new ArgumentOutOfRangeException(nameof(v))
    };
}
