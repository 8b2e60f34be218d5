namespace VelreVan.Calls;

/// <summary>
/// The call state a headset sees: the unanswered incoming call, the call that holds the line,
/// and whether that call is muted.
/// </summary>
public sealed record HeadsetCallState(string? RingingId, string? ActiveId, bool Muted)
{
    public static readonly HeadsetCallState Idle = new(null, null, false);

    /// <summary>A call rings or holds the line.</summary>
    public bool InCall => RingingId is not null || ActiveId is not null;

    /// <summary>
    /// The first incoming call still ringing, and the first live call that is not such an offer
    /// (a talking call not held here before any other).
    /// </summary>
    public static HeadsetCallState Of(IReadOnlyList<PhoneCallView> calls)
    {
        var ringing = calls.FirstOrDefault(c => !c.Outgoing && c.IsRinging);
        var live = calls.Where(c => c.IsActive && c != ringing).ToList();
        var active = live.FirstOrDefault(c => c.IsTalking && !c.HeldLocal) ?? live.FirstOrDefault();
        return new(ringing?.Id, active?.Id, active?.Muted ?? false);
    }
}
