using Voip = Garvora.Voip;
namespace VelreVan.Check;
public interface ICheckLine
{
    bool Busy { get; }
    Calls.PhoneCallView? ActiveCall(string id);
    string? LastIncomingId { get; }
    string? Dial(string code);
    void Hangup(string id);
    IEchoLoopMeter? EchoLoopMeter(string callId);
    long RegisteredAtMs { get; }

    /// Delta line stats for the call media quality check.
    /// Default is null so existing implementations keep compiling.
    Task<Voip.MediaStats?> CallStatsAsync(string callId) => Task.FromResult<Voip.MediaStats?>(null);
}
