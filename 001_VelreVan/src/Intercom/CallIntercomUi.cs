/*
 * Immutable snapshot of one call's intercom strip, changed only through with-expressions. Enabled
 * and Waiting derive from Available and Phase, and CallIntercomLogic reads the record to build
 * subtitle and dialog text.
 */
namespace VelreVan.Intercom;

/// <summary>
/// 通话条「对讲」状态（UI 读）。
/// <c>Enabled</c> = 服务判定可用。判据不过时 <c>Dialog=false</c>。
/// </summary>
public sealed record CallIntercomUi(string CallId)
{
    /// <summary>
    /// Starts true, so a new record renders nothing until the check completes.
    /// </summary>
    public bool Checking { get; init; } = true;
    public bool? Available { get; init; }
    public string? Reason { get; init; }
    /// <summary>
    /// 当前配置的拥有人位。离线理由挑文案用这一位——副标题与对话框必须说同一句。
    /// </summary>
    public bool Owner { get; init; }
    // ── 以下仅 Enabled=true 有效 ──
    public string? Mode { get; init; }
    public string? PeerExt { get; init; }
    public string? PeerName { get; init; }
    public CallIntercomPhase Phase { get; init; }
    /// <summary>是否铺开对讲对话框。</summary>
    public bool Dialog { get; init; }
    public bool Enabled => Available == true;
    public bool Waiting => Enabled && Phase == CallIntercomPhase.Waiting;
}
